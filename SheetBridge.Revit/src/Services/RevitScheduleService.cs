/*
 * Turns a Revit document into snapshots and column metadata for an Excel export, and rereads the
 * live model when a workbook comes back. ListExportTargets and ListTitleBlockTypes build picker
 * lists. ExportTargetSnapshot sends a chosen target either to the ViewSchedule export or to the
 * built-in category export. Both exports pick columns through ProbeColumnSchema, then turn each
 * element into a ModelElementSnapshot through BuildSingleSnapshot, and wrap the columns in
 * ExcelExportMetadata. CollectLiveSnapshotsForImportedWorkbook reuses the workbook's own column
 * metadata to reread the elements it names. Values are rendered by ReadParameterDisplayValue as
 * invariant-culture strings, and the only state is a static, read-only category table.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using SheetBridge.Core.ExcelSync;

namespace SheetBridge.Revit.Services;

public sealed class RevitScheduleService
{
    /// <summary>
    /// Fixed list of model categories offered for export; its order is the order the category
    /// targets appear after the schedules.
    /// </summary>
    private static readonly (string DisplayName, BuiltInCategory Category)[] SupportedCategories =
    [
        ("Sheets (OST_Sheets)", BuiltInCategory.OST_Sheets),
        ("Doors (OST_Doors)", BuiltInCategory.OST_Doors),
        ("Windows (OST_Windows)", BuiltInCategory.OST_Windows),
        ("Rooms (OST_Rooms)", BuiltInCategory.OST_Rooms),
        ("Mechanical Equipment (OST_MechanicalEquipment)", BuiltInCategory.OST_MechanicalEquipment),
        ("Electrical Equipment (OST_ElectricalEquipment)", BuiltInCategory.OST_ElectricalEquipment),
        ("Walls (OST_Walls)", BuiltInCategory.OST_Walls),
        ("Structural Framing (OST_StructuralFraming)", BuiltInCategory.OST_StructuralFraming),
        ("Furniture (OST_Furniture)", BuiltInCategory.OST_Furniture),
        ("Plumbing Fixtures (OST_PlumbingFixtures)", BuiltInCategory.OST_PlumbingFixtures)
    ];

    /// <summary>
    /// Aggregates native Revit ViewSchedules and built-in model categories.
    /// </summary>
    public IReadOnlyList<ScheduleExportTarget> ListExportTargets(Document doc)
    {
        // A null document fails here, before any collector is created.
        if (doc == null) throw new ArgumentNullException(nameof(doc));

        var targets = new List<ScheduleExportTarget>();

        // 1. User-created ViewSchedules
        var viewSchedules = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Where(vs => !vs.IsTemplate && !vs.IsTitleblockRevisionSchedule && !vs.IsInternalKeynoteSchedule)
            .OrderBy(vs => vs.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Schedules come first, sorted case-insensitively by name; templates, title-block revision
        // schedules and internal keynote schedules were filtered out above.
        foreach (var vs in viewSchedules)
        {
            // Only IsViewSchedule and ScheduleId are set here; ExportTargetSnapshot needs both to
            // choose the schedule branch.
            targets.Add(new ScheduleExportTarget
            {
                DisplayName = $"[Schedule] {vs.Name}",
                IsViewSchedule = true,
                ScheduleId = vs.Id
            });
        }

        // 2. Standard built-in model categories
        foreach (var cat in SupportedCategories)
        {
            // Category targets leave ScheduleId unset, so ExportTargetSnapshot sends them to
            // ExportCategorySnapshot.
            targets.Add(new ScheduleExportTarget
            {
                DisplayName = $"[Category] {cat.DisplayName}",
                IsViewSchedule = false,
                Category = cat.Category
            });
        }

        return targets;
    }

    public IReadOnlyList<TitleBlockTypeItem> ListTitleBlockTypes(Document doc)
    {
        // The first entry carries InvalidElementId, so the list is never empty, even in a document
        // with no title block families.
        var items = new List<TitleBlockTypeItem>
        {
            new TitleBlockTypeItem { TypeId = ElementId.InvalidElementId, DisplayName = "(Placeholder / No Title Block)" }
        };

        // Title block types are sorted by family name and then by type name, case-insensitively,
        // and shown as "Family : Type".
        var symbols = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .OrderBy(fs => fs.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(fs => fs.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var fs in symbols)
        {
            items.Add(new TitleBlockTypeItem
            {
                TypeId = fs.Id,
                DisplayName = $"{fs.FamilyName} : {fs.Name}"
            });
        }
        return items;
    }

    public (ExcelExportMetadata Metadata, IReadOnlyList<ModelElementSnapshot> Elements) ExportTargetSnapshot(Document doc, ScheduleExportTarget target, bool includeTypeParameters)
    {
        // The schedule path runs only when the flag is set and an id is present; otherwise the
        // target's Category is exported.
        if (target.IsViewSchedule && target.ScheduleId != null)
        {
            // An id that no longer resolves to a ViewSchedule throws instead of producing an empty
            // export.
            var schedule = doc.GetElement(target.ScheduleId) as ViewSchedule
                           ?? throw new InvalidOperationException("Selected ViewSchedule was not found in document.");
            return ExportViewScheduleSnapshot(doc, schedule, includeTypeParameters);
        }
        else
        {
            return ExportCategorySnapshot(doc, target.Category, includeTypeParameters);
        }
    }

    /// <summary>
    /// Builds column schemas from the visible fields of the schedule definition.
    /// Calculated, combined and non-parameter fields are marked read-only.
    /// </summary>
    public (ExcelExportMetadata Metadata, IReadOnlyList<ModelElementSnapshot> Elements) ExportViewScheduleSnapshot(
        Document doc,
        ViewSchedule schedule,
        bool includeTypeParameters)
    {
        // A collector scoped to the schedule's view id yields the elements that schedule shows;
        // element types are excluded.
        var matchingElements = new FilteredElementCollector(doc, schedule.Id)
            .WhereElementIsNotElementType()
            .ToElements()
            .ToList();

        var definition = schedule.Definition;
        // Field order follows the schedule's own column order, so the exported columns appear in
        // the same order.
        var fieldOrder = definition.GetFieldOrder();
        
        var columns = new List<ScheduleColumnSchema>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fieldId in fieldOrder)
        {
            var field = definition.GetField(fieldId);
            if (field.IsHidden) continue;

            var name = field.GetName();
            // Names are deduplicated case-insensitively because snapshots key values by name; if
            // "Mark" and "MARK" both appear, only the first becomes a column.
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;

            // Every field type other than Instance and ElementType is treated as not backed by an
            // editable parameter and forced read-only.
            bool isFormulaType = field.FieldType != ScheduleFieldType.Instance && field.FieldType != ScheduleFieldType.ElementType;
            bool forcedReadOnly = field.IsCalculatedField || field.IsCombinedParameterField || isFormulaType;

            var colSchema = ProbeColumnSchema(doc, matchingElements, name!, forcedReadOnly, includeTypeParameters);
            if (colSchema != null) columns.Add(colSchema);
        }

        // Snapshots are built only after every column is known, because each snapshot reads one
        // value per column.
        var snapshots = BuildElementSnapshots(doc, matchingElements, columns, includeTypeParameters);

        // The model is identified by its creation GUID; the title, schedule name and version fall
        // back to fixed text when null.
        var metadata = new ExcelExportMetadata
        {
            SchemaVersion = "1.5",
            ModelGuid = doc.CreationGUID.ToString(),
            ModelTitle = doc.Title ?? "Untitled",
            ScheduleName = schedule.Name ?? "Schedule",
            ExportedUtc = DateTime.UtcNow.ToString("O"),
            RevitVersion = doc.Application?.VersionNumber ?? "2026",
            Columns = columns
        };

        return (metadata, snapshots);
    }

    /// <summary>
    /// Exports a built-in category, choosing up to 24 parameter columns ordered by priority rank.
    /// </summary>
    public (ExcelExportMetadata Metadata, IReadOnlyList<ModelElementSnapshot> Elements) ExportCategorySnapshot(
        Document doc,
        BuiltInCategory category,
        bool includeTypeParameters)
    {
        var collector = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType();
        // Placeholder sheets are dropped; all other non-type elements of the category are kept.
        var matchingElements = collector.ToElements()
            .Where(e => e is not ViewSheet vs || !vs.IsPlaceholder)
            .ToList();

        // Collect parameter names from the first elements
        var allParamNames = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the first 25 elements are scanned for names, so a parameter that exists only on
        // later elements never becomes a column.
        foreach (var el in matchingElements.Take(25))
        {
            foreach (Parameter p in el.Parameters)
            {
                if (p.Definition == null) continue;
                var storage = p.StorageType;
                // Parameters with no storage or with element-reference storage are never offered
                // as category columns.
                if (storage == StorageType.None || storage == StorageType.ElementId) continue;

                var name = p.Definition.Name;
                // The shared set keeps the first spelling seen and ignores later case variants.
                if (!string.IsNullOrWhiteSpace(name) && seen.Add(name))
                    allParamNames.Add(name);
            }

            // Type parameters go into the same set, so a type parameter whose name matches an
            // instance parameter is not listed twice.
            if (includeTypeParameters)
            {
                var typeElem = doc.GetElement(el.GetTypeId());
                if (typeElem != null)
                {
                    foreach (Parameter p in typeElem.Parameters)
                    {
                        if (p.Definition == null) continue;
                        var storage = p.StorageType;
                        if (storage == StorageType.None || storage == StorageType.ElementId) continue;

                        var name = p.Definition.Name;
                        if (!string.IsNullOrWhiteSpace(name) && seen.Add(name))
                            allParamNames.Add(name);
                    }
                }
            }
        }

        // Sort parameter names by priority rank, then alphabetically
        var prioritizedParams = allParamNames
            .OrderBy(n => PriorityRank(n))
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();

        // The names above are ordered by PriorityRank and then alphabetically, and at most 24 are
        // kept; for example, "Mark" (0) comes before "Comments" (1), then "Fire Rating" (2), then
        // "Level" (10).
        var columns = new List<ScheduleColumnSchema>();
        foreach (var colName in prioritizedParams)
        {
            // Category columns are not forced read-only; a column is read-only only if the probed
            // parameter itself is.
            var col = ProbeColumnSchema(doc, matchingElements, colName, false, includeTypeParameters);
            if (col != null) columns.Add(col);
        }

        var snapshots = BuildElementSnapshots(doc, matchingElements, columns, includeTypeParameters);

        // The sheet name comes from the enum name without its prefix, so OST_Doors becomes
        // "Doors".
        var metadata = new ExcelExportMetadata
        {
            SchemaVersion = "1.5",
            ModelGuid = doc.CreationGUID.ToString(),
            ModelTitle = doc.Title ?? "Untitled",
            ScheduleName = category.ToString().Replace("OST_", string.Empty),
            ExportedUtc = DateTime.UtcNow.ToString("O"),
            RevitVersion = doc.Application?.VersionNumber ?? "2026",
            Columns = columns
        };

        return (metadata, snapshots);
    }

    public IReadOnlyList<ModelElementSnapshot> CollectLiveSnapshotsForImportedWorkbook(
        Document doc,
        ImportedExcelWorkbook imported)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        if (imported == null) throw new ArgumentNullException(nameof(imported));

        var columns = imported.Metadata.Columns;
        var list = new List<ModelElementSnapshot>();
        // Ids seen so far, shared by the row loop and the sheet loop so that no element is listed
        // twice.
        var indexed = new HashSet<long>();

        foreach (var row in imported.Rows)
        {
            // Rows without a parsed id are skipped, and a repeated id is handled only at its first
            // row.
            if (!row.ParsedElementId.HasValue) continue;
            if (!indexed.Add(row.ParsedElementId.Value)) continue;

            var elem = doc.GetElement(new ElementId(row.ParsedElementId.Value));
            // Elements that no longer exist in the document are dropped without error.
            if (elem == null) continue;

            // Type lookup is always on here, so Type-scoped columns from the workbook can resolve
            // against the element's type.
            list.Add(BuildSingleSnapshot(doc, elem, columns, true));
        }

        // Every ViewSheet not already listed is appended with only its sheet number and name,
        // whatever columns the workbook has.
        foreach (var obj in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
        {
            if (obj is not ViewSheet vs) continue;
            if (!indexed.Add(vs.Id.Value)) continue;

            list.Add(new ModelElementSnapshot
            {
                ElementId = vs.Id.Value,
                Category = vs.Category?.Name ?? "Sheets",
                FamilyType = "ViewSheet",
                Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Sheet Number"] = vs.SheetNumber ?? string.Empty,
                    ["Sheet Name"] = vs.Name ?? string.Empty
                }
            });
        }

        return list;
    }

    private static ScheduleColumnSchema? ProbeColumnSchema(
        Document doc,
        IReadOnlyList<Element> elements,
        string colName,
        bool forcedReadOnly,
        bool includeTypeParameters)
    {
        // Only the first 20 elements are probed; on each one the instance parameter is tried
        // before the type parameter, and the first hit decides the column's kind, scope and units.
        foreach (var elem in elements.Take(20))
        {
            var instParam = elem.LookupParameter(colName);
            if (instParam != null)
            {
                return BuildSchemaFromParameter(colName, instParam, ParameterScope.Instance, forcedReadOnly);
            }

            if (includeTypeParameters)
            {
                var typeElem = doc.GetElement(elem.GetTypeId());
                var typeParam = typeElem?.LookupParameter(colName);
                if (typeParam != null)
                {
                    return BuildSchemaFromParameter(colName, typeParam, ParameterScope.Type, forcedReadOnly);
                }
            }
        }

        // If none of the probed elements has the parameter, the column is still kept, as read-only
        // text with Instance scope.
        return new ScheduleColumnSchema
        {
            Name = colName,
            StorageKind = ParameterStorageKind.Text,
            IsReadOnly = true,
            Scope = ParameterScope.Instance
        };
    }

    private static ScheduleColumnSchema BuildSchemaFromParameter(
        string colName,
        Parameter param,
        ParameterScope scope,
        bool forcedReadOnly)
    {
        var kind = MapStorageKind(param);
        var (unitSymbol, unitTypeId) = ExtractUnitMetadata(param);

        // Parameters that store element references or nothing are read-only even when Revit
        // reports them as writable.
        bool isBuiltInReadOnly = param.IsReadOnly || param.StorageType == StorageType.ElementId || param.StorageType == StorageType.None;

        return new ScheduleColumnSchema
        {
            Name = colName,
            StorageKind = kind,
            IsReadOnly = forcedReadOnly || isBuiltInReadOnly,
            Scope = scope,
            UnitSymbol = unitSymbol,
            ForgeUnitTypeId = unitTypeId
        };
    }

    private static IReadOnlyList<ModelElementSnapshot> BuildElementSnapshots(
        Document doc,
        IReadOnlyList<Element> elements,
        IReadOnlyList<ScheduleColumnSchema> columns,
        bool includeTypeParameters)
    {
        // One snapshot per element, in the same order as the input list.
        var snapshots = new List<ModelElementSnapshot>(elements.Count);
        foreach (var elem in elements)
        {
            snapshots.Add(BuildSingleSnapshot(doc, elem, columns, includeTypeParameters));
        }
        return snapshots;
    }

    private static ModelElementSnapshot BuildSingleSnapshot(
        Document doc,
        Element el,
        IReadOnlyList<ScheduleColumnSchema> columns,
        bool includeTypeParameters)
    {
        // The type element is fetched only when type parameters are requested; otherwise every
        // type lookup below is skipped.
        var typeElem = includeTypeParameters ? doc.GetElement(el.GetTypeId()) : null;
        var paramsDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var readOnlySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var typeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var col in columns)
        {
            Parameter? param = null;
            bool isType = false;

            // Lookup order is: the type first for Type-scoped columns, then the instance, then the
            // type again as a fallback, so an Instance-scoped column found only on the type is
            // still read and marked as a type value.
            if (col.Scope == ParameterScope.Type && typeElem != null)
            {
                param = typeElem.LookupParameter(col.Name);
                isType = param != null;
            }

            if (param == null)
            {
                param = el.LookupParameter(col.Name);
            }

            if (param == null && typeElem != null)
            {
                param = typeElem.LookupParameter(col.Name);
                isType = param != null;
            }

            if (param != null)
            {
                paramsDict[col.Name] = ReadParameterDisplayValue(param);
                // A value is read-only if either the live parameter or the column schema says so.
                if (param.IsReadOnly || col.IsReadOnly) readOnlySet.Add(col.Name);
                if (isType || col.Scope == ParameterScope.Type) typeSet.Add(col.Name);
            }
            else
            {
                // A missing parameter still gets an empty entry, so every snapshot has a key for
                // every column.
                paramsDict[col.Name] = string.Empty;
                if (col.IsReadOnly) readOnlySet.Add(col.Name);
                if (col.Scope == ParameterScope.Type) typeSet.Add(col.Name);
            }
        }

        // With a type element this gives "Family : Type"; without one, such as when type
        // parameters are off, the element's own name is used.
        var typeName = typeElem is ElementType et ? $"{et.FamilyName} : {et.Name}" : el.Name;

        return new ModelElementSnapshot
        {
            ElementId = el.Id.Value,
            Category = el.Category?.Name ?? "Elements",
            FamilyType = typeName ?? string.Empty,
            Parameters = paramsDict,
            ReadOnlyParameters = readOnlySet,
            TypeParameters = typeSet
        };
    }

    /// <summary>
    /// Returns an invariant-culture string; measurable doubles are converted from internal units via UnitUtils.ConvertFromInternalUnits.
    /// </summary>
    public static string ReadParameterDisplayValue(Parameter param)
    {
        switch (param.StorageType)
        {
            case StorageType.String:
                return param.AsString() ?? string.Empty;
            case StorageType.Integer:
                // Yes/No integers become "Yes" or "No"; any nonzero value counts as "Yes".
                if (IsYesNoParameter(param))
                {
                    return param.AsInteger() == 0 ? "No" : "Yes";
                }
                return param.AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.Double:
                try
                {
                    // Measurable doubles are converted from internal units to the parameter's
                    // display unit and rounded to 4 places; a length of 3.280839895 internal feet
                    // shown in millimetres becomes "1000".
                    if (UnitUtils.IsMeasurableSpec(param.Definition.GetDataType()))
                    {
                        var unitTypeId = param.GetUnitTypeId();
                        var val = UnitUtils.ConvertFromInternalUnits(param.AsDouble(), unitTypeId);
                        return Math.Round(val, 4).ToString("G15", CultureInfo.InvariantCulture);
                    }
                    // Doubles that are not measurable keep their internal value, rounded to 6
                    // places.
                    return Math.Round(param.AsDouble(), 6).ToString("G15", CultureInfo.InvariantCulture);
                }
                catch
                {
                    // If the spec or unit lookup throws, the raw internal value rounded to 6
                    // places is used instead.
                    return Math.Round(param.AsDouble(), 6).ToString("G15", CultureInfo.InvariantCulture);
                }
            default:
                // Element-reference and untyped parameters use Revit's own formatted text.
                return param.AsValueString() ?? string.Empty;
        }
    }

    private static ParameterStorageKind MapStorageKind(Parameter param)
    {
        // Integer maps to YesNo or Integer, Double maps to Double, and every other storage type
        // maps to Text.
        return param.StorageType switch
        {
            StorageType.Integer => IsYesNoParameter(param) ? ParameterStorageKind.YesNo : ParameterStorageKind.Integer,
            StorageType.Double => ParameterStorageKind.Double,
            _ => ParameterStorageKind.Text
        };
    }

    private static bool IsYesNoParameter(Parameter param)
    {
        try
        {
            // A definition whose data type cannot be read counts as not Yes/No, so the value is
            // treated as a plain integer.
            return param.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
        }
        catch
        {
            return false;
        }
    }

    private static (string? Symbol, string? TypeId) ExtractUnitMetadata(Parameter param)
    {
        // Non-double parameters get empty strings rather than nulls for both unit fields.
        if (param.StorageType != StorageType.Double)
            return (string.Empty, string.Empty);

        try
        {
            var spec = param.Definition.GetDataType();
            if (!UnitUtils.IsMeasurableSpec(spec)) return (string.Empty, string.Empty);

            var unitTypeId = param.GetUnitTypeId();
            // Returns the unit's display label together with its Forge type id string, which are
            // stored on the column schema.
            return (LabelUtils.GetLabelForUnit(unitTypeId) ?? string.Empty, unitTypeId.TypeId ?? string.Empty);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Scores standard architectural naming conventions to position critical parameters at the forefront of the 24-column grid.
    /// </summary>
    private static int PriorityRank(string name)
    {
        // Names are lowercased first, so matching ignores case: exact names rank 0 or 1, names
        // containing a keyword rank 2, and everything else ranks 10; for example, "Fire Rating"
        // and "Frame Width" both rank 2, and the caller breaks ties alphabetically.
        var lower = name.ToLowerInvariant();
        if (lower == "sheet number" || lower == "mark" || lower == "number") return 0;
        if (lower == "sheet name" || lower == "name" || lower == "comments") return 1;
        if (lower.Contains("fire") || lower.Contains("width") || lower.Contains("height") ||
            lower.Contains("revision") || lower.Contains("discipline")) return 2;
        
        return 10;
    }
}
