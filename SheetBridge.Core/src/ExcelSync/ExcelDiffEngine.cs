/*
 * Works out what an imported schedule workbook would change in the model, without writing
 * anything. ComputeDiff caps the rows at the licence quota, indexes the live snapshots by element
 * id and collects the existing sheet numbers. It then sends each row one of three ways: an
 * unreadable id becomes a row error, a blank id becomes a new-sheet request through AddNewSheet,
 * and a known id is compared column by column in DiffCell. AreEqual and IsValidValue read numbers
 * through the unit helper and Yes/No values through TryParseYesNoOrInteger, and this gives each
 * cell exactly one status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SheetBridge.Core.Licensing;

namespace SheetBridge.Core.ExcelSync
{
    /// <summary>
    /// Compares an imported workbook with the live model cell by cell. Nothing is written here.
    /// </summary>
    public sealed class ExcelDiffEngine
    {
        public const string SheetNumberColumn = "Sheet Number";
        public const string SheetNameColumn = "Sheet Name";

        /// <summary>
        /// Two measured values closer than this in internal units count as equal.
        /// </summary>
        private const double NumericTolerance = 1e-6;

        /// <summary>
        /// Reads yes/no words (yes, no, true, false, y, n in any case), not digits.
        /// </summary>
        public static bool TryParseYesNo(string? value, out bool result)
        {
            // Null becomes empty text and falls to the default, which returns false. Outer spaces
            // are trimmed, so ' Yes ' is accepted.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "yes":
                case "y":
                case "true":
                    result = true;
                    return true;
                case "no":
                case "n":
                case "false":
                    result = false;
                    return true;
                default:
                    result = false;
                    return false;
            }
        }

        public ExcelDiffReport ComputeDiff(
            ImportedExcelWorkbook imported,
            IReadOnlyList<ModelElementSnapshot> liveSnapshots,
            string modelGuid,
            ExcelDiffOptions options,
            LicenseEntitlement entitlement)
        {
            if (imported == null) throw new ArgumentNullException(nameof(imported));
            if (liveSnapshots == null) throw new ArgumentNullException(nameof(liveSnapshots));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (entitlement == null) throw new ArgumentNullException(nameof(entitlement));

            // The free tier keeps the first rows in workbook order and counts the rest as skipped.
            int permitted = entitlement.IsUnlimited
                ? imported.Rows.Count
                : Math.Min(imported.Rows.Count, entitlement.MaxExcelSyncRows);

            // Snapshots are grouped first because ToDictionary throws on a duplicate key. The
            // first snapshot for an id is used and later ones are ignored.
            var live = liveSnapshots.GroupBy(s => s.ElementId).ToDictionary(g => g.Key, g => g.First());
            // Holds the sheet numbers already in the model, compared ignoring case, so 'A-101' and
            // 'a-101' clash. AddNewSheet adds each sheet it accepts, and snapshots without a Sheet
            // Number add nothing.
            var sheetNumbers = new HashSet<string>(
                liveSnapshots.Select(s => s.Parameters.TryGetValue(SheetNumberColumn, out var n) ? n : string.Empty)
                    .Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);

            var changes = new List<DiffCellChange>();
            var rowErrors = new List<string>();
            var sheetsToCreate = new List<NewSheetSpec>();

            // Take stops at the permitted count. For example, 250 rows with a quota of 100
            // processes rows 1 to 100 and reports 150 as skipped, and the skipped rows are not
            // checked even for errors.
            foreach (ImportedExcelRow row in imported.Rows.Take(permitted))
            {
                // A row without a parsed id is either a malformed id (text present) or a new-sheet
                // request (id blank). Neither case produces cell changes.
                if (!row.ParsedElementId.HasValue)
                {
                    if (!string.IsNullOrWhiteSpace(row.RawElementId))
                    {
                        rowErrors.Add($"Row {row.ExcelRowNumber}: ElementId '{row.RawElementId}' is not a number.");
                    }
                    else
                    {
                        AddNewSheet(row, options, sheetNumbers, sheetsToCreate, rowErrors);
                    }

                    continue;
                }

                long id = row.ParsedElementId.Value;
                // An id that is not in the model gives one error entry against the ElementId
                // column rather than one entry per cell.
                if (!live.TryGetValue(id, out ModelElementSnapshot? snapshot))
                {
                    changes.Add(new DiffCellChange
                    {
                        ExcelRowNumber = row.ExcelRowNumber,
                        ElementId = id,
                        ColumnName = ExcelWorkbookCodec.ElementIdHeader,
                        Status = DiffCellStatus.MissingElement_Error,
                        Message = $"ElementId {id} was not found in the model."
                    });
                    continue;
                }

                // Columns follow the workbook metadata order. A column the row has no value for is
                // skipped, not treated as cleared.
                foreach (ScheduleColumnSchema column in imported.Metadata.Columns)
                {
                    if (!row.Values.TryGetValue(column.Name, out var newValue)) continue;
                    changes.Add(DiffCell(row, id, column, snapshot, newValue, options));
                }
            }

            // A blank stored GUID skips the check. Otherwise both GUIDs are trimmed and compared
            // ignoring case, and a null live GUID counts as a mismatch.
            bool guidMismatch = !string.IsNullOrWhiteSpace(imported.Metadata.ModelGuid)
                                && !string.Equals(imported.Metadata.ModelGuid.Trim(), modelGuid?.Trim(), StringComparison.OrdinalIgnoreCase);

            // A mismatch only raises a warning; the changes are still computed.
            return new ExcelDiffReport
            {
                ModelGuidMismatchWarning = guidMismatch,
                ModelGuidWarningMessage = guidMismatch
                    ? $"The workbook was exported from another model ('{imported.Metadata.ModelTitle}', {imported.Metadata.ModelGuid}). ElementIds may point to different elements."
                    : null,
                WasQuotaTruncated = permitted < imported.Rows.Count,
                TotalRowsImported = imported.Rows.Count,
                WritableRowsProcessed = permitted,
                SkippedByQuotaRows = imported.Rows.Count - permitted,
                LicenseMode = entitlement.Mode,
                Changes = changes,
                RowErrors = rowErrors,
                SheetsToCreate = sheetsToCreate
            };
        }

        /// <summary>
        /// A row with no id but a Sheet Number and a Sheet Name asks for a new sheet; its other
        /// filled cells become parameters of that sheet.
        /// </summary>
        private static void AddNewSheet(
            ImportedExcelRow row,
            ExcelDiffOptions options,
            HashSet<string> sheetNumbers,
            List<NewSheetSpec> sheetsToCreate,
            List<string> rowErrors)
        {
            // TryGetValue leaves number or name null when the column is absent, and the blank test
            // below catches that.
            row.Values.TryGetValue(SheetNumberColumn, out var number);
            row.Values.TryGetValue(SheetNameColumn, out var name);
            if (string.IsNullOrWhiteSpace(number) || string.IsNullOrWhiteSpace(name))
            {
                rowErrors.Add($"Row {row.ExcelRowNumber}: no ElementId, and no Sheet Number and Sheet Name for a new sheet.");
                return;
            }

            // This runs after the blank test, so a row missing its number or name reports that
            // problem even when creation is turned off.
            if (!options.AllowCreateNewSheets)
            {
                rowErrors.Add($"Row {row.ExcelRowNumber}: creating new sheets is turned off (sheet {number}).");
                return;
            }

            // Adding the number also stops a second row with the same new number.
            if (!sheetNumbers.Add(number))
            {
                rowErrors.Add($"Row {row.ExcelRowNumber}: a sheet numbered '{number}' already exists.");
                return;
            }

            // Copies every filled cell except the number, name, category and family type, keyed
            // ignoring case. A blank cell is dropped rather than set as empty.
            var additional = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in row.Values)
            {
                if (string.IsNullOrWhiteSpace(pair.Value)
                    || pair.Key.Equals(SheetNumberColumn, StringComparison.OrdinalIgnoreCase)
                    || pair.Key.Equals(SheetNameColumn, StringComparison.OrdinalIgnoreCase)
                    || pair.Key.Equals(ExcelWorkbookCodec.CategoryHeader, StringComparison.OrdinalIgnoreCase)
                    || pair.Key.Equals(ExcelWorkbookCodec.FamilyTypeHeader, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                additional[pair.Key] = pair.Value;
            }

            sheetsToCreate.Add(new NewSheetSpec
            {
                ExcelRowNumber = row.ExcelRowNumber,
                SheetNumber = number.Trim(),
                SheetName = name.Trim(),
                AdditionalParameters = additional
            });
        }

        private static DiffCellChange DiffCell(
            ImportedExcelRow row,
            long id,
            ScheduleColumnSchema column,
            ModelElementSnapshot snapshot,
            string newValue,
            ExcelDiffOptions options)
        {
            // A parameter the snapshot lacks reads as empty text, so any non-empty new value
            // differs from it.
            string oldValue = snapshot.Parameters.TryGetValue(column.Name, out var v) ? v : string.Empty;
            // A cell counts as a type parameter, or as read-only, if either the schema column or
            // the snapshot says so.
            bool isType = column.Scope == ParameterScope.Type || snapshot.TypeParameters.Contains(column.Name);
            bool isReadOnly = column.IsReadOnly || snapshot.ReadOnlyParameters.Contains(column.Name);

            // The first test that applies sets the status. An equal value is Unchanged even on a
            // read-only or type column, read-only comes before type protection, and validity is
            // checked only for a value that would be written. For example, '12x' in a read-only
            // column reports ReadOnly_Skipped, not InvalidType_Error.
            DiffCellStatus status;
            string? message = null;
            if (AreEqual(column, oldValue, newValue))
            {
                status = DiffCellStatus.Unchanged;
            }
            else if (isReadOnly)
            {
                status = DiffCellStatus.ReadOnly_Skipped;
                message = $"'{column.Name}' is read-only.";
            }
            else if (isType && !options.AllowTypeParameterWrites)
            {
                status = DiffCellStatus.TypeParameter_Protected;
                message = $"'{column.Name}' is a type parameter; type writes are turned off.";
            }
            else if (!IsValidValue(column, newValue, out message))
            {
                // The message here is the error text that IsValidValue set.
                status = DiffCellStatus.InvalidType_Error;
            }
            else
            {
                status = DiffCellStatus.Changed;
            }

            // Unchanged cells are returned too, so the report lists every compared cell.
            return new DiffCellChange
            {
                ExcelRowNumber = row.ExcelRowNumber,
                ElementId = id,
                ColumnName = column.Name,
                StorageKind = column.StorageKind,
                UnitSymbol = column.UnitSymbol,
                OldValue = oldValue,
                NewValue = newValue,
                IsTypeParameter = isType,
                Status = status,
                Message = message
            };
        }

        /// <summary>
        /// Numbers are compared in internal units, so "0.9 m" equals "900" in a millimetre
        /// column; yes/no and integers by value; text exactly.
        /// </summary>
        private static bool AreEqual(ScheduleColumnSchema column, string oldValue, string newValue)
        {
            // Identical text counts as equal for every storage kind. Kinds that reach the default
            // branch can match only this way.
            if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) return true;

            switch (column.StorageKind)
            {
                case ParameterStorageKind.Double:
                    // Both values must parse. If either fails, the cell counts as changed and
                    // IsValidValue then judges the new value. For example, '900' against '0.9 m'
                    // in a millimetre column converts to the same internal length and falls within
                    // 1e-6.
                    return UnitConversionHelper.TryParseToRevitInternalUnits(oldValue, column.UnitSymbol, out double oldInternal, out _)
                           && UnitConversionHelper.TryParseToRevitInternalUnits(newValue, column.UnitSymbol, out double newInternal, out _)
                           && Math.Abs(oldInternal - newInternal) < NumericTolerance;
                case ParameterStorageKind.YesNo:
                    // 'Yes', 'true' and '1' are all equal, and '2' also reads as true because any
                    // non-zero integer does.
                    return TryParseYesNoOrInteger(oldValue, out bool oldBool)
                           && TryParseYesNoOrInteger(newValue, out bool newBool)
                           && oldBool == newBool;
                case ParameterStorageKind.Integer:
                    // Parsing removes format differences such as '+5' against '5' or ' 5' against
                    // '5'.
                    return int.TryParse(oldValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int oldInt)
                           && int.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int newInt)
                           && oldInt == newInt;
                default:
                    // Text reaches this branch only after the ordinal test failed, so a difference
                    // in case or spacing counts as a change.
                    return false;
            }
        }

        private static bool IsValidValue(ScheduleColumnSchema column, string value, out string? error)
        {
            error = null;
            switch (column.StorageKind)
            {
                case ParameterStorageKind.Double:
                    return UnitConversionHelper.TryParseToRevitInternalUnits(value, column.UnitSymbol, out _, out error);
                case ParameterStorageKind.YesNo:
                    if (TryParseYesNoOrInteger(value, out _)) return true;
                    error = $"'{value}' is not Yes or No.";
                    return false;
                case ParameterStorageKind.Integer:
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) return true;
                    error = $"'{value}' is not a whole number.";
                    return false;
                default:
                    // Any text is accepted for other storage kinds.
                    return true;
            }
        }

        /// <summary>
        /// RevitTransactionApplier also takes 1 and 0 for a Yes/No parameter.
        /// </summary>
        private static bool TryParseYesNoOrInteger(string value, out bool result)
        {
            if (TryParseYesNo(value, out result)) return true;
            // Words are tried first. Then '0' gives false and any other whole number gives true.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                result = i != 0;
                return true;
            }

            return false;
        }
    }
}
