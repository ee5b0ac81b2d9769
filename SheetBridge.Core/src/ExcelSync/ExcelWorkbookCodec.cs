/*
 * Writes element snapshots to an Excel workbook through ClosedXML and reads such a workbook back
 * as rows of normalized strings. Export builds a data worksheet with three fixed identity columns
 * followed by one column per schema column. It also adds a very hidden key/value sheet that holds
 * the metadata and a per-column schema. Import takes the first worksheet not named like the meta
 * sheet as data, locates columns by header text, skips blank rows, and rebuilds metadata from the
 * meta sheet or, if that sheet is absent, from the headers alone. The header constants and the
 * meta-sheet row layout (keys in rows 2 to 8, schema from row 10) must stay in step between
 * ExportToFile and ReadMetadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace SheetBridge.Core.ExcelSync
{
    /// <summary>
    /// Flat element snapshot exported to Excel. Dictionary key = schedule column name; value = normalized string.
    /// </summary>
    public sealed class ModelElementSnapshot
    {
        /// <summary>
        /// Written to column 1 as invariant-culture digits so that import can parse it back with
        /// long.TryParse.
        /// </summary>
        public long ElementId { get; init; }
        public string Category { get; init; } = string.Empty;
        public string FamilyType { get; init; } = string.Empty;
        /// <summary>
        /// Keyed case-insensitively, so a lookup by a schema column name matches regardless of
        /// letter case; a column with no entry here exports as an empty cell.
        /// </summary>
        public Dictionary<string, string> Parameters { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Column names that are read-only in Revit (informational for Excel coloring/diff guard).</summary>
        public HashSet<string> ReadOnlyParameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Column names whose scope is TYPE for this element's category (informational for Excel coloring/diff guard).</summary>
        public HashSet<string> TypeParameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stored in the hidden meta sheet; when a key is missing on import, ReadMetadata uses its own
    /// fallbacks (for example SchemaVersion becomes "1.0" and ExportedUtc becomes empty) rather
    /// than these defaults.
    /// </summary>
    public sealed class ExcelExportMetadata
    {
        public string SchemaVersion { get; init; } = "1.5";
        public string ModelGuid { get; init; } = string.Empty;
        public string ModelTitle { get; init; } = string.Empty;
        public string ScheduleName { get; init; } = "Schedule";
        /// <summary>
        /// Evaluated when the instance is constructed, in round-trip "O" format, so it records
        /// creation time rather than save time.
        /// </summary>
        public string ExportedUtc { get; init; } = DateTime.UtcNow.ToString("O");
        public string RevitVersion { get; init; } = "2026";
        /// <summary>
        /// The order sets the data columns from column 4 onward and the meta-sheet schema rows from
        /// row 10 onward.
        /// </summary>
        public IReadOnlyList<ScheduleColumnSchema> Columns { get; init; } = Array.Empty<ScheduleColumnSchema>();
    }

    /// <summary>
    /// ExcelRowNumber is the worksheet's 1-based row; RawElementId keeps the trimmed text even when
    /// it fails to parse, in which case ParsedElementId is null.
    /// </summary>
    public sealed class ImportedExcelRow
    {
        public int ExcelRowNumber { get; init; }
        public string RawElementId { get; init; } = string.Empty;
        public long? ParsedElementId { get; init; }
        public string Category { get; init; } = string.Empty;
        public string FamilyType { get; init; } = string.Empty;
        /// <summary>
        /// Holds every named column except the element id, including _Category and _FamilyType; if
        /// a header repeats, the later column's value overwrites the earlier one.
        /// </summary>
        public Dictionary<string, string> Values { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ImportedExcelWorkbook
    {
        public ExcelExportMetadata Metadata { get; init; } = new();
        /// <summary>
        /// One entry per column of the used range, blanks included, so the header for column c is
        /// at index c minus the first used column.
        /// </summary>
        public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
        public IReadOnlyList<ImportedExcelRow> Rows { get; init; } = Array.Empty<ImportedExcelRow>();
    }

    public sealed class ExcelDiffOptions
    {
        public bool AllowTypeParameterWrites { get; init; }

        public bool AllowCreateNewSheets { get; init; } = true;
    }

    public sealed class NewSheetSpec
    {
        public int ExcelRowNumber { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        public Dictionary<string, string> AdditionalParameters { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class DiffCellChange
    {
        public int ExcelRowNumber { get; init; }
        public long ElementId { get; init; }
        public string ColumnName { get; init; } = string.Empty;
        public ParameterStorageKind StorageKind { get; init; }
        public string UnitSymbol { get; init; } = string.Empty;
        public string OldValue { get; init; } = string.Empty;
        public string NewValue { get; init; } = string.Empty;
        public bool IsTypeParameter { get; init; }
        public DiffCellStatus Status { get; init; }
        public string? Message { get; init; }
    }

    public sealed class ExcelDiffReport
    {
        public bool ModelGuidMismatchWarning { get; init; }
        public string? ModelGuidWarningMessage { get; init; }

        public bool WasQuotaTruncated { get; init; }
        public int TotalRowsImported { get; init; }
        public int WritableRowsProcessed { get; init; }
        
        public int SkippedByQuotaRows { get; init; }

        public SheetBridge.Core.Licensing.LicenseTierMode LicenseMode { get; init; }
        public IReadOnlyList<DiffCellChange> Changes { get; init; } = Array.Empty<DiffCellChange>();
        public IReadOnlyList<string> RowErrors { get; init; } = Array.Empty<string>();
        public IReadOnlyList<NewSheetSpec> SheetsToCreate { get; init; } = Array.Empty<NewSheetSpec>();

        /// <summary>
        /// Each count rescans Changes on every read.
        /// </summary>
        public int ChangedCount => Changes.Count(c => c.Status == DiffCellStatus.Changed);
        public int UnchangedCount => Changes.Count(c => c.Status == DiffCellStatus.Unchanged);
        public int ReadOnlySkippedCount => Changes.Count(c => c.Status == DiffCellStatus.ReadOnly_Skipped);
        public int TypeProtectedCount => Changes.Count(c => c.Status == DiffCellStatus.TypeParameter_Protected);
        public int CreateNewSheetCount => SheetsToCreate.Count;
        public int InvalidTypeErrorCount => Changes.Count(c => c.Status == DiffCellStatus.InvalidType_Error);
        public int MissingElementErrorCount => Changes.Count(c => c.Status == DiffCellStatus.MissingElement_Error);
    }

    public sealed class SyncApplyCellOutcome
    {
        public long ElementId { get; init; }
        public string ColumnName { get; init; } = string.Empty;
        public bool Applied { get; init; }
        public bool SkippedReadOnlyAtRuntime { get; init; }
        public string? ErrorMessage { get; init; }
    }

    public sealed class ExcelSyncApplyResult
    {
        public bool Committed { get; init; }
        public bool RolledBack { get; init; }
        public int AppliedCount { get; init; }
        public int CreatedSheetsCount { get; init; }
        public int SkippedReadOnlyCount { get; init; }
        public int FailedCount { get; init; }
        public string? FatalError { get; init; }
        public IReadOnlyList<SyncApplyCellOutcome> Outcomes { get; init; } = Array.Empty<SyncApplyCellOutcome>();
    }

    public sealed class ExcelWorkbookCodec
    {
        /// <summary>
        /// Matched case-insensitively on import, so renaming any of these breaks files that were
        /// already exported.
        /// </summary>
        public const string ElementIdHeader = "_SheetBridge_ElementId";
        public const string CategoryHeader = "_Category";
        public const string FamilyTypeHeader = "_FamilyType";
        public const string MetaSheetName = "_SheetBridge_Meta";

        public void ExportToFile(
            string filePath,
            ExcelExportMetadata metadata,
            IReadOnlyList<ModelElementSnapshot> elements)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path is required.", nameof(filePath));
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            var dir = Path.GetDirectoryName(filePath);
            // GetDirectoryName yields an empty string for a bare file name, so no directory is
            // created and the path is used as given.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using var wb = new XLWorkbook();
            // Worksheet names are restricted, so the schedule name is cleaned before use.
            var sheetName = SanitizeWorksheetName(metadata.ScheduleName);
            var ws = wb.Worksheets.Add(sheetName);

            ws.Cell(1, 1).Value = ElementIdHeader;
            ws.Cell(1, 2).Value = CategoryHeader;
            ws.Cell(1, 3).Value = FamilyTypeHeader;
            // Schema columns start at column 4; for example, two schema columns land in columns 4
            // and 5, and the header range spans columns 1 to 5.
            for (var c = 0; c < metadata.Columns.Count; c++)
                ws.Cell(1, 4 + c).Value = metadata.Columns[c].Name;

            var header = ws.Range(1, 1, 1, 3 + metadata.Columns.Count);
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
            header.Style.Font.FontColor = XLColor.White;

            for (var r = 0; r < elements.Count; r++)
            {
                var el = elements[r];
                // Row 1 is the header, so element 0 goes to row 2.
                var row = r + 2;
                // Written as a string value; import still accepts it if a user retypes it as a
                // number, because ReadCellAsNormalizedString prints whole numbers without
                // exponents.
                ws.Cell(row, 1).Value = el.ElementId.ToString(CultureInfo.InvariantCulture);
                ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
                ws.Cell(row, 2).Value = el.Category;
                ws.Cell(row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
                ws.Cell(row, 3).Value = el.FamilyType;
                ws.Cell(row, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                for (var c = 0; c < metadata.Columns.Count; c++)
                {
                    var column = metadata.Columns[c];
                    // TryGetValue leaves val null when the column is missing, which the next lines
                    // turn into an empty cell.
                    el.Parameters.TryGetValue(column.Name, out var val);
                    
                    var cell = ws.Cell(row, 4 + c);
                    cell.Value = val ?? string.Empty;

                    // A read-only flag from either the schema or the element's own set takes
                    // precedence: a column that is both read-only and type-scoped gets only the
                    // read-only fill, and a column that is neither gets no fill.
                    if (column.IsReadOnly || el.ReadOnlyParameters.Contains(column.Name))
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
                    else if (column.Scope == ParameterScope.Type || el.TypeParameters.Contains(column.Name))
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
                }
            }

            ws.SheetView.FreezeRows(1);
            // Widths are fitted after all values are written and clamped between 8 and 50.
            ws.Columns().AdjustToContents(8.0, 50.0);

            // Layout: header in row 1, keys in rows 2 to 7, row 8 blank, schema header in row 9,
            // one row per column from row 10; ReadMetadata depends on these positions.
            var meta = wb.Worksheets.Add(MetaSheetName);
            meta.Cell(1, 1).Value = "Key";
            meta.Cell(1, 2).Value = "Value";
            meta.Cell(2, 1).Value = "SchemaVersion";
            meta.Cell(2, 2).Value = metadata.SchemaVersion;
            meta.Cell(3, 1).Value = "ModelGuid";
            meta.Cell(3, 2).Value = metadata.ModelGuid;
            meta.Cell(4, 1).Value = "ModelTitle";
            meta.Cell(4, 2).Value = metadata.ModelTitle;
            meta.Cell(5, 1).Value = "ScheduleName";
            meta.Cell(5, 2).Value = metadata.ScheduleName;
            meta.Cell(6, 1).Value = "ExportedUtc";
            meta.Cell(6, 2).Value = metadata.ExportedUtc;
            meta.Cell(7, 1).Value = "RevitVersion";
            meta.Cell(7, 2).Value = metadata.RevitVersion;

            meta.Cell(9, 1).Value = "ColumnName";
            meta.Cell(9, 2).Value = "StorageKind";
            meta.Cell(9, 3).Value = "IsReadOnly";
            meta.Cell(9, 4).Value = "Scope";
            meta.Cell(9, 5).Value = "UnitSymbol";
            meta.Cell(9, 6).Value = "ForgeUnitTypeId";

            for (var i = 0; i < metadata.Columns.Count; i++)
            {
                var col = metadata.Columns[i];
                meta.Cell(10 + i, 1).Value = col.Name;
                meta.Cell(10 + i, 2).Value = col.StorageKind.ToString();
                // Read back case-insensitively, with "1" also accepted as true.
                meta.Cell(10 + i, 3).Value = col.IsReadOnly ? "true" : "false";
                meta.Cell(10 + i, 4).Value = col.Scope.ToString();
                meta.Cell(10 + i, 5).Value = col.UnitSymbol;
                meta.Cell(10 + i, 6).Value = col.ForgeUnitTypeId;
            }

            // VeryHidden keeps the sheet out of the ordinary unhide list in Excel, while import
            // still finds it by name.
            meta.Visibility = XLWorksheetVisibility.VeryHidden;
            wb.SaveAs(filePath);
        }

        public ImportedExcelWorkbook ImportFromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path is required.", nameof(filePath));
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Excel workbook not found.", filePath);

            using var wb = new XLWorkbook(filePath);
            // The data sheet is whichever non-meta sheet comes first in workbook order.
            var ws = wb.Worksheets.FirstOrDefault(w =>
                         !w.Name.Equals(MetaSheetName, StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException("Workbook does not contain a data worksheet.");

            var used = ws.RangeUsed();
            // RangeUsed returns null when the sheet has no used cells.
            if (used == null) throw new InvalidOperationException("Data worksheet is empty.");

            // The header row is the first used row, not necessarily row 1, so a table that starts
            // at B3 still imports.
            int firstRow = used.FirstRow().RowNumber();
            int lastRow = used.LastRow().RowNumber();
            int firstCol = used.FirstColumn().ColumnNumber();
            int lastCol = used.LastColumn().ColumnNumber();

            var headers = new List<string>();
            int idIndex = -1;
            int catIndex = -1;
            int famIndex = -1;

            // The index variables hold absolute column numbers, not offsets into headers; if a
            // header appears twice, the last occurrence wins.
            for (int c = firstCol; c <= lastCol; c++)
            {
                var h = ws.Cell(firstRow, c).GetString().Trim();
                headers.Add(h);
                if (h.Equals(ElementIdHeader, StringComparison.OrdinalIgnoreCase)) idIndex = c;
                else if (h.Equals(CategoryHeader, StringComparison.OrdinalIgnoreCase)) catIndex = c;
                else if (h.Equals(FamilyTypeHeader, StringComparison.OrdinalIgnoreCase)) famIndex = c;
            }
            // Only the element id column is required; category and family type are optional.
            if (idIndex < 0)
                throw new InvalidOperationException($"Required column '{ElementIdHeader}' was not found in row {firstRow}.");

            var meta = ReadMetadata(wb, headers);
            var rows = new List<ImportedExcelRow>();

            for (int r = firstRow + 1; r <= lastRow; r++)
            {
                bool hasAnyData = false;
                for (int c = firstCol; c <= lastCol; c++)
                {
                    if (!string.IsNullOrWhiteSpace(ReadCellAsNormalizedString(ws.Cell(r, c))))
                    {
                        hasAnyData = true;
                        break;
                    }
                }
                // Rows whose every cell normalizes to whitespace are skipped, so ExcelRowNumber
                // values can have gaps.
                if (!hasAnyData) continue;

                var rawId = ReadCellAsNormalizedString(ws.Cell(r, idIndex)).Trim();
                // For example, "12345" parses to 12345, while "12a" or "" gives null; the row is
                // still kept with its raw text.
                long? parsedId = long.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pId)
                    ? pId
                    : null;

                // Column numbers are 1-based, so the sentinel -1 fails this test and the value
                // becomes empty.
                var cat = catIndex > 0 ? ReadCellAsNormalizedString(ws.Cell(r, catIndex)).Trim() : string.Empty;
                var fam = famIndex > 0 ? ReadCellAsNormalizedString(ws.Cell(r, famIndex)).Trim() : string.Empty;

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int c = firstCol; c <= lastCol; c++)
                {
                    var colName = headers[c - firstCol];
                    // Columns with blank headers contribute no values.
                    if (string.IsNullOrWhiteSpace(colName)) continue;
                    if (colName.Equals(ElementIdHeader, StringComparison.OrdinalIgnoreCase)) continue;

                    values[colName] = ReadCellAsNormalizedString(ws.Cell(r, c)).Trim();
                }

                rows.Add(new ImportedExcelRow
                {
                    ExcelRowNumber = r,
                    RawElementId = rawId,
                    ParsedElementId = parsedId,
                    Category = cat,
                    FamilyType = fam,
                    Values = values
                });
            }

            return new ImportedExcelWorkbook { Metadata = meta, Headers = headers, Rows = rows };
        }

        /// <summary>
        /// Returns metadata from the meta sheet, or, when that sheet is missing, treats every
        /// non-blank header other than the three fixed ones as a writable string column, leaving
        /// all other fields at their ExcelExportMetadata defaults.
        /// </summary>
        private static ExcelExportMetadata ReadMetadata(XLWorkbook wb, IReadOnlyList<string> headers)
        {
            var ws = wb.Worksheets.FirstOrDefault(w =>
                w.Name.Equals(MetaSheetName, StringComparison.OrdinalIgnoreCase));
            if (ws == null)
            {
                var cols = headers
                    .Where(h => !string.IsNullOrWhiteSpace(h)
                                && !h.Equals(ElementIdHeader, StringComparison.OrdinalIgnoreCase)
                                && !h.Equals(CategoryHeader, StringComparison.OrdinalIgnoreCase)
                                && !h.Equals(FamilyTypeHeader, StringComparison.OrdinalIgnoreCase))
                    .Select(h => new ScheduleColumnSchema
                    {
                        Name = h,
                        StorageKind = ParameterStorageKind.String,
                        IsReadOnly = false
                    })
                    .ToList();

                return new ExcelExportMetadata { Columns = cols };
            }

            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only rows 2 to 8 are scanned for keys; blank keys are ignored and a repeated key
            // keeps its last value.
            for (int r = 2; r <= 8; r++)
            {
                var k = ws.Cell(r, 1).GetString().Trim();
                if (!string.IsNullOrEmpty(k)) kv[k] = ws.Cell(r, 2).GetString().Trim();
            }

            var columns = new List<ScheduleColumnSchema>();
            // LastRowUsed is null on an empty sheet; the fallback of 9 then makes the column loop
            // run zero times.
            int last = ws.LastRowUsed()?.RowNumber() ?? 9;
            for (int r = 10; r <= last; r++)
            {
                var name = ws.Cell(r, 1).GetString().Trim();
                if (string.IsNullOrEmpty(name)) continue;

                var skStr = ws.Cell(r, 2).GetString().Trim();
                // An unrecognized storage kind falls back to String, just as an unrecognized scope
                // falls back to Instance below.
                if (!Enum.TryParse(skStr, true, out ParameterStorageKind sk)) sk = ParameterStorageKind.String;

                var rdStr = ws.Cell(r, 3).GetString().Trim();
                // Only "true" in any case or "1" counts as read-only; anything else, including
                // "yes", means writable.
                bool isReadOnly = rdStr.Equals("true", StringComparison.OrdinalIgnoreCase) || rdStr == "1";

                var sc = ws.Cell(r, 4).GetString().Trim();
                if (!Enum.TryParse(sc, true, out ParameterScope pScope)) pScope = ParameterScope.Instance;

                var us = ws.Cell(r, 5).GetString().Trim();
                var forgeId = ws.Cell(r, 6).GetString().Trim();

                columns.Add(new ScheduleColumnSchema
                {
                    Name = name,
                    StorageKind = sk,
                    IsReadOnly = isReadOnly,
                    Scope = pScope,
                    UnitSymbol = us,
                    ForgeUnitTypeId = forgeId
                });
            }

            return new ExcelExportMetadata
            {
                SchemaVersion = kv.TryGetValue("SchemaVersion", out var sv) ? sv : "1.0",
                ModelGuid = kv.TryGetValue("ModelGuid", out var mg) ? mg : string.Empty,
                ModelTitle = kv.TryGetValue("ModelTitle", out var mt) ? mt : string.Empty,
                ScheduleName = kv.TryGetValue("ScheduleName", out var sn) ? sn : "Schedule",
                ExportedUtc = kv.TryGetValue("ExportedUtc", out var eu) ? eu : string.Empty,
                RevitVersion = kv.TryGetValue("RevitVersion", out var rv) ? rv : string.Empty,
                Columns = columns
            };
        }

        /// <summary>
        /// Turns a cell into the string form used for comparison: empty cells give "", booleans
        /// give Yes/No, numbers are printed invariantly, and anything else gives the displayed
        /// text.
        /// </summary>
        private static string ReadCellAsNormalizedString(IXLCell cell)
        {
            if (cell.IsEmpty()) return string.Empty;
            if (cell.DataType == XLDataType.Number)
            {
                // Handle numbers safely without converting large parameters (like ElementId) into scientific notation
                double d = cell.GetDouble();
                // Whole numbers under 9e15 fit exactly in a double and a long, so 1234567.0
                // becomes "1234567"; 3.5 becomes "3.5" through G15, and 1e16 exceeds the bound and
                // becomes "1E+16".
                if (Math.Abs(d - Math.Truncate(d)) < 1e-9 && Math.Abs(d) < 9e15)
                {
                    return ((long)Math.Truncate(d)).ToString(CultureInfo.InvariantCulture);
                }
                return d.ToString("G15", CultureInfo.InvariantCulture);
            }
            if (cell.DataType == XLDataType.Boolean) return cell.GetBoolean() ? "Yes" : "No";

            // Uses the cell's number format, so dates and text come back as Excel displays them.
            return cell.GetFormattedString();
        }

        /// <summary>
        /// Blank input becomes "Schedule", each character Excel forbids in sheet names becomes '_',
        /// and the result is cut to Excel's 31-character limit; for example, "A/B: Doors" becomes
        /// "A_B_ Doors".
        /// </summary>
        private static string SanitizeWorksheetName(string raw)
        {
            var invalid = new[] { '\\', '/', '?', '*', '[', ']', ':' };
            var candidate = string.IsNullOrWhiteSpace(raw) ? "Schedule" : raw.Trim();
            foreach (var ch in invalid) candidate = candidate.Replace(ch, '_');
            if (candidate.Length > 31) candidate = candidate.Substring(0, 31);
            return candidate;
        }
    }
}
