using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SheetBridge.Core.BatchExport;

namespace SheetBridge.Revit.Services;

public sealed class RevitSheetCollector
{
    public IReadOnlyList<SheetExportSource> CollectSheets(Document doc)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));

        // ProjectInformation can be absent, so "PRJ" stands in; a blank number is also replaced
        // with "PRJ" where the source is built.
        var projectNumber = doc.ProjectInformation?.Number ?? "PRJ";

        // 1. Ordered collection of non-placeholder ViewSheets
        var sheets = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // 2. One-shot pass caching all title block instances mapped by owner view
        var titleBlocksBySheetOwnerView = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .GroupBy(tb => tb.OwnerViewId.Value)
            .ToDictionary(g => g.Key, g => g.First());

        var sources = new List<SheetExportSource>(sheets.Count);

        foreach (var sheet in sheets)
        {
            // Physical size resolution from the title block's bounding box on the sheet
            double physW = 0.0;
            double physH = 0.0;

            // A sheet with no title block, or a box Revit cannot compute, reports 0 x 0 feet.
            if (titleBlocksBySheetOwnerView.TryGetValue(sheet.Id.Value, out var titleBlockInstance))
            {
                // Extract absolute extents in feet from the bounding box
                var boundingBox = titleBlockInstance.get_BoundingBox(sheet);
                if (boundingBox != null)
                {
                    physW = Math.Abs(boundingBox.Max.X - boundingBox.Min.X);
                    physH = Math.Abs(boundingBox.Max.Y - boundingBox.Min.Y);
                }
            }

            // Extract full parameter bag for naming template tokens
            var customParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in sheet.Parameters)
            {
                if (p.Definition != null)
                {
                    var paramName = p.Definition.Name;
                    if (string.IsNullOrWhiteSpace(paramName)) continue;
                    
                    // The formatted value with units is preferred; non-string parameters with no
                    // formatted value give an empty string.
                    var paramValue = p.AsValueString() ?? p.AsString() ?? string.Empty;
                    // Names are compared ignoring case, so when two parameters share a name, only
                    // the first one seen is kept.
                    if (!customParams.ContainsKey(paramName))
                    {
                        customParams[paramName] = paramValue;
                    }
                }
            }

            // Discipline from parameter, else inferred from the sheet number prefix
            var extractedDiscipline = customParams.TryGetValue("Discipline", out var dVal) && !string.IsNullOrWhiteSpace(dVal) 
                ? dVal 
                : InferDisciplinePrefix(sheet.SheetNumber);

            // A missing or blank current-revision value becomes "0".
            var revision = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? "0";
            var placedViewCount = 0;
            // Any failure while listing placed views counts as zero rather than dropping the
            // sheet.
            try { placedViewCount = sheet.GetAllPlacedViews().Count; } catch { placedViewCount = 0; }

            sources.Add(new SheetExportSource
            {
                ElementId = sheet.Id.Value,
                SheetNumber = sheet.SheetNumber ?? string.Empty,
                SheetName = sheet.Name ?? string.Empty,
                Revision = string.IsNullOrWhiteSpace(revision) ? "0" : revision,
                ProjectNumber = string.IsNullOrWhiteSpace(projectNumber) ? "PRJ" : projectNumber,
                Discipline = extractedDiscipline,
                TitleBlockWidthFeet = physW,
                TitleBlockHeightFeet = physH,
                PlacedViewCount = placedViewCount,
                CustomParameters = customParams
            });
        }

        return sources;
    }

    /// <summary>
    /// Extracts user-created View Sheet Sets with ViewSheet-only membership.
    ///
    /// Scope filter: Only ViewSheet instances are included. View (non-sheet) instances in the
    /// ViewSheetSet (if any) are ignored.
    ///
    /// Empty behavior: If no user Sheet Sets exist, returns an empty dictionary. Sets with a
    /// blank name are skipped.
    ///
    /// Output is keyed by Sheet Set.Name; sets are visited in alphabetical order.
    /// </summary>
    public IReadOnlyDictionary<string, HashSet<long>> CollectSheetSets(Document doc)
    {
        // Keys ignore case, and sets are visited alphabetically, so of two names differing only in
        // case the later one replaces the earlier.
        var sheetSets = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);

        // Retrieve all ViewSheetSet instances, ordered alphabetically for deterministic output.
        var sheetSetCollector = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheetSet))
            .Cast<ViewSheetSet>()
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var sheetSet in sheetSetCollector)
        {
            var sheetSetMembers = new HashSet<long>();

            // Iterate through Views in the Sheet Set, filtering to ViewSheet instances only.
            foreach (var viewObj in sheetSet.Views)
            {
                if (viewObj is ViewSheet viewSheet)
                {
                    sheetSetMembers.Add(viewSheet.Id.Value);
                }
            }

            // Populate the dictionary entry, but only if the Sheet Set name is non-empty.
            if (!string.IsNullOrWhiteSpace(sheetSet.Name))
            {
                // The member list is built even for a blank-named set and then discarded; a set
                // with no sheets still gets an empty entry.
                sheetSets[sheetSet.Name] = sheetSetMembers;
            }
        }

        return sheetSets;
    }

    /// <summary>
    /// Retrieves the list of predefined DWG export setup names for the current Revit document.
    /// Always includes the built-in default option "(Default R2018)", placed at index 0.
    /// </summary>
    public IReadOnlyList<string> CollectDwgExportSetupNames(Document doc)
    {
        // The default stays at index 0 whatever the model holds. Predefined names follow in
        // alphabetical order, and blanks are skipped.
        var names = new List<string> { "(Default R2018)" };

        try
        {
            var predefinedSetups = BaseExportOptions.GetPredefinedSetupNames(doc);
            if (predefinedSetups is not null)
            {
                // Order alphabetically for clear selection
                foreach (var setup in predefinedSetups.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(setup))
                    {
                        names.Add(setup);
                    }
                }
            }
        }
        catch
        {
            // Fallback to just "(Default R2018)" if Revit API enumeration fails
        }

        return names;
    }

    /// <summary>
    /// Takes the leading letters of the sheet number in upper case: "a101" gives "A", "M-201" gives
    /// "M", and "101" or blank gives "GEN".
    /// </summary>
    private static string InferDisciplinePrefix(string? sheetNumber)
    {
        if (string.IsNullOrWhiteSpace(sheetNumber)) return "GEN";
        
        var alphaPrefix = new string(sheetNumber.TakeWhile(char.IsLetter).ToArray());
        return string.IsNullOrWhiteSpace(alphaPrefix) ? "GEN" : alphaPrefix.ToUpperInvariant();
    }
}
