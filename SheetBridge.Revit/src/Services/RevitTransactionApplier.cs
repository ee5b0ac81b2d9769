/*
 * Applies spreadsheet-derived edits to the open Revit model: single parameter cells and new
 * sheets. The caller must call BeginTransactionGroup first, then ApplyCell or CreateNewSheet as
 * often as needed, then AssimilateTransactionGroup to keep the work or RollBackTransactionGroup to
 * discard it, then Dispose. All edits run in one Transaction inside a TransactionGroup. Each new
 * sheet also gets its own SubTransaction, so one failed creation is undone without losing the
 * other edits. Rejected edits come back as outcomes with Applied set to false rather than as
 * exceptions.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using SheetBridge.Core.ExcelSync;

namespace SheetBridge.Revit.Services;

/// <summary>
/// Concrete Revit API applier using TransactionGroup + SubTransaction rollback safety.
/// Maintains existing sheets (no model deletions).
/// </summary>
public sealed class RevitTransactionApplier : ISheetCreatorTransactionApplier, IParameterTransactionApplier, IDisposable
{
    private readonly Document _doc;
    /// <summary>
    /// When no title block type is given this stays InvalidElementId. The activation step is then
    /// skipped, and ViewSheet.Create receives the invalid id, which the Revit API treats as a sheet
    /// without a title block.
    /// </summary>
    private readonly ElementId _defaultTitleBlockTypeId;

    /// <summary>
    /// Both stay null until BeginTransactionGroup runs. The commit, rollback and dispose methods
    /// check for null before using them.
    /// </summary>
    private TransactionGroup? _group;
    private Transaction? _innerTx;

    public RevitTransactionApplier(Document doc, ElementId? defaultTitleBlockTypeId = null)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _defaultTitleBlockTypeId = defaultTitleBlockTypeId ?? ElementId.InvalidElementId;
    }

    public void BeginTransactionGroup(string groupName)
    {
        // The group is started before the single inner transaction that every ApplyCell and
        // CreateNewSheet call relies on. Revit rejects model changes made when no transaction is
        // open.
        _group = new TransactionGroup(_doc, groupName);
        _group.Start();

        // Single Transaction wrapper for all parameter modifications & new sheet creations
        _innerTx = new Transaction(_doc, "Apply Excel Parameter Diff & New Sheets");
        _innerTx.Start();
    }

    public SyncApplyCellOutcome ApplyCell(DiffCellChange change)
    {
        // A missing element produces a not-applied outcome instead of an exception.
        var element = _doc.GetElement(new ElementId(change.ElementId));
        if (element is null)
        {
            return new SyncApplyCellOutcome
            {
                ElementId = change.ElementId,
                ColumnName = change.ColumnName,
                Applied = false,
                ErrorMessage = $"ElementId {change.ElementId} not found in document."
            };
        }

        // Parameter routes to the instance or its Type Element
        Element targetElement = element;
        // If the element has no type element, the lookup quietly falls back to the instance
        // itself.
        if (change.IsTypeParameter)
        {
            var typeElem = _doc.GetElement(element.GetTypeId());
            if (typeElem is not null)
            {
                targetElement = typeElem;
            }
        }

        var param = targetElement.LookupParameter(change.ColumnName);
        if (param is null)
        {
            return new SyncApplyCellOutcome
            {
                ElementId = change.ElementId,
                ColumnName = change.ColumnName,
                Applied = false,
                ErrorMessage = $"Parameter '{change.ColumnName}' not found on element {change.ElementId}."
            };
        }

        // Read-only parameters get their own flag, so callers can tell them apart from rejected
        // values.
        if (param.IsReadOnly)
        {
            return new SyncApplyCellOutcome
            {
                ElementId = change.ElementId,
                ColumnName = change.ColumnName,
                Applied = false,
                SkippedReadOnlyAtRuntime = true,
                ErrorMessage = $"Parameter '{change.ColumnName}' is read-only at runtime; row preserved."
            };
        }

        try
        {
            bool success;
            // ElementId and other storage types reach the default branch and are reported as
            // rejected.
            switch (param.StorageType)
            {
                case StorageType.String:
                    // A null NewValue writes an empty string, which clears the text parameter.
                    success = param.Set(change.NewValue ?? string.Empty);
                    break;

                case StorageType.Integer:
                    // Handles Yes/No and Integer parameters
                    success = SetIntegerOrYesNo(param, change);
                    break;

                case StorageType.Double:
                    // Unit-safe conversion to internal units
                    success = SetDoubleUnitSafe(param, change.NewValue ?? string.Empty);
                    break;

                default:
                    success = false;
                    break;
            }

            return new SyncApplyCellOutcome
            {
                ElementId = change.ElementId,
                ColumnName = change.ColumnName,
                Applied = success,
                ErrorMessage = success ? null : $"Revit rejected value '{change.NewValue}' for parameter '{change.ColumnName}'."
            };
        }
        catch (Exception ex)
        {
            return new SyncApplyCellOutcome
            {
                ElementId = change.ElementId,
                ColumnName = change.ColumnName,
                Applied = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Must run while the inner transaction is open. A rollback here undoes the activation and the
    /// partly built sheet but keeps earlier cell edits. A failed creation is reported with
    /// ElementId 0.
    /// </summary>
    public SyncApplyCellOutcome CreateNewSheet(NewSheetSpec spec)
    {
        // Execute creation inside a sub-transaction
        using var sub = new SubTransaction(_doc);
        try
        {
            sub.Start();

            // Activate the requested Title Block symbol if needed
            if (_defaultTitleBlockTypeId != ElementId.InvalidElementId)
            {
                var symbol = _doc.GetElement(_defaultTitleBlockTypeId) as FamilySymbol;
                if (symbol is not null && !symbol.IsActive)
                {
                    symbol.Activate();
                    // Regenerating after activation makes the newly activated symbol usable by
                    // ViewSheet.Create.
                    _doc.Regenerate();
                }
            }

            // Create new ViewSheet using the Title Block type ID
            var newSheet = ViewSheet.Create(_doc, _defaultTitleBlockTypeId);
            // Revit throws when the sheet number is already taken. The catch below then rolls the
            // whole sheet back.
            newSheet.SheetNumber = spec.SheetNumber;
            newSheet.Name = spec.SheetName;

            // Apply optional metadata parameters (custom/shared)
            foreach (var kvp in spec.AdditionalParameters)
            {
                // Extra parameters are best effort. Missing or read-only ones, unparsable integers
                // and other storage types are skipped, and Set results are ignored, so the sheet
                // still reports Applied.
                var p = newSheet.LookupParameter(kvp.Key);
                if (p is not null && !p.IsReadOnly)
                {
                    if (p.StorageType == StorageType.String)
                    {
                        p.Set(kvp.Value);
                    }
                    else if (p.StorageType == StorageType.Double)
                    {
                        // Unit-safe conversion for new sheet custom parameters
                        SetDoubleUnitSafe(p, kvp.Value);
                    }
                    else if (p.StorageType == StorageType.Integer)
                    {
                        if (int.TryParse(kvp.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
                        {
                            p.Set(iv);
                        }
                    }
                }
            }

            // Committing the sub-transaction only folds the sheet into the inner transaction.
            // Nothing reaches the model history until the group is assimilated.
            sub.Commit();

            return new SyncApplyCellOutcome
            {
                ElementId = newSheet.Id.Value,
                ColumnName = "CreateNew_Sheet",
                Applied = true
            };
        }
        catch (Exception ex)
        {
            // The HasStarted check matters because the exception may come from sub.Start itself,
            // when there is nothing to roll back.
            if (sub.HasStarted())
            {
                sub.RollBack();
            }
            return new SyncApplyCellOutcome
            {
                ElementId = 0,
                ColumnName = "CreateNew_Sheet",
                Applied = false,
                ErrorMessage = $"Failed to create sheet '{spec.SheetNumber}': {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The inner transaction must be committed first, because a group cannot close while a
    /// transaction inside it is still open. Assimilate then merges everything into one undo step.
    /// </summary>
    public void AssimilateTransactionGroup()
    {
        if (_innerTx is not null && _innerTx.HasStarted())
        {
            _innerTx.Commit();
        }

        if (_group is not null && _group.HasStarted())
        {
            _group.Assimilate();
        }
    }

    /// <summary>
    /// Rolling back the inner transaction and then the group discards all cell edits and sheets,
    /// including sub-transactions that were already committed.
    /// </summary>
    public void RollBackTransactionGroup()
    {
        if (_innerTx is not null && _innerTx.HasStarted())
        {
            _innerTx.RollBack();
        }

        if (_group is not null && _group.HasStarted())
        {
            _group.RollBack();
        }
    }

    /// <summary>
    /// If neither finishing method was called, the objects are disposed while still started, and
    /// Revit rolls them back.
    /// </summary>
    public void Dispose()
    {
        _innerTx?.Dispose();
        _group?.Dispose();
    }

    /// <summary>
    /// Measurable specs parse invariant-culture numbers as display units. For a length shown in
    /// millimetres, "250" becomes 250/304.8, about 0.8202 internal feet. Text such as "250 mm" or
    /// "2,5" fails that parse and goes to SetValueString. Non-measurable doubles accept only plain
    /// numbers. Empty input returns false.
    /// </summary>
    private static bool SetDoubleUnitSafe(Parameter param, string rawValue)
    {
        var cleanValue = (rawValue ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(cleanValue)) return false;

        // Unit-Safe Double Conversion stage:
        // Check if the parameter is a measured quantity (length, area, etc.)
        if (UnitUtils.IsMeasurableSpec(param.Definition.GetDataType()))
        {
            if (double.TryParse(cleanValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var activeValue))
            {
                // Convert from the parameter's display unit to Revit Internal Unit
                var projectUnitForgeId = param.GetUnitTypeId();
                var internalValue = UnitUtils.ConvertToInternalUnits(activeValue, projectUnitForgeId);
                return param.Set(internalValue);
            }
            else
            {
                // Fallback parser for string values containing explicit suffixes (e.g. "250 mm", "2' 6\"", "12.5%")
                return param.SetValueString(cleanValue);
            }
        }
        else
        {
            if (double.TryParse(cleanValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            {
                return param.Set(n);
            }
        }

        return false;
    }

    private static bool SetIntegerOrYesNo(Parameter param, DiffCellChange change)
    {
        // A value that TryParseYesNo rejects falls through to plain integer parsing. Non-YesNo
        // kinds go straight to that parse, so "3" is stored as 3.
        if (change.StorageKind == ParameterStorageKind.YesNo
            && ExcelDiffEngine.TryParseYesNo(change.NewValue, out var boolVal))
        {
            return param.Set(boolVal ? 1 : 0);
        }

        if (int.TryParse(change.NewValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iVal))
        {
            return param.Set(iVal);
        }

        return false;
    }
}
