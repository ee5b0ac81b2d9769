/*
 * Runs the Excel import from start to finish. It reads the chosen workbook and the live values of
 * the elements it names, and evaluates the saved licence. It then hands a diff function to the
 * preview dialog, which can call it many times. Nothing is written until the dialog returns true.
 * Only then is the report shown last sent to ExcelSyncApplier, which writes every cell and sheet
 * inside one transaction group.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using SheetBridge.Core.ExcelSync;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;
using SheetBridge.Revit.UI;

namespace SheetBridge.Revit.Commands;

/// <summary>
/// Manual mode: the only writes happen inside the sync applier's transaction group.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ExcelImportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                TaskDialog.Show("SheetBridge", "Open a Revit project before importing from Excel.");
                return Result.Cancelled;
            }

            // 1. Pick and read the workbook
            var ofd = new OpenFileDialog
            {
                Title = "Import & Sync Excel Workbook (.xlsx)",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx"
            };
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (ofd.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            var imported = new ExcelWorkbookCodec().ImportFromFile(ofd.FileName);

            // 2. Read the live values of the elements the workbook names
            var schedService = new RevitScheduleService();
            // The live values are read once, here. Every time the preview recomputes the diff, it
            // reuses this same snapshot.
            var live = schedService.CollectLiveSnapshotsForImportedWorkbook(doc, imported);

            // 3. The entitlement caps the rows the diff lets through
            var entitlement = new LicenseGate().Evaluate(new LocalLicenseStorage().ReadSavedLicense());
            var diffEngine = new ExcelDiffEngine();
            // The model's creation GUID goes to the diff engine, and the preview shows any warning
            // the report carries about it.
            var modelGuid = doc.CreationGUID.ToString();

            // 4. Preview: the dialog recomputes the diff whenever its options change
            var dialog = new ExcelSyncPreviewDialog(
                options => diffEngine.ComputeDiff(imported, live, modelGuid, options, entitlement),
                schedService.ListTitleBlockTypes(doc));
            // Cancelling here writes nothing: no transaction has been opened yet.
            if (dialog.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // 5. Apply inside one TransactionGroup
            var report = dialog.Report;
            // The title block id is InvalidElementId when none is chosen. The applier is disposed
            // when Execute returns, after the result dialogs.
            using var applier = new RevitTransactionApplier(doc, dialog.SelectedTitleBlockTypeId);
            var result = new ExcelSyncApplier().Apply(report, applier);

            // RolledBack is set only when the applier threw during the group. A single cell that
            // fails is counted in FailedCount instead.
            if (result.RolledBack)
            {
                TaskDialog.Show(
                    "SheetBridge Excel Sync Rolled Back",
                    $"The sync was rolled back and the model is unchanged:\n{result.FatalError}");
                return Result.Failed;
            }

            TaskDialog.Show(
                "SheetBridge Excel Sync Complete",
                $"Applied: {result.AppliedCount}\n" +
                $"Created sheets: {result.CreatedSheetsCount}\n" +
                $"Skipped (read-only): {result.SkippedReadOnlyCount}\n" +
                $"Failed: {result.FailedCount}\n\n" +
                "All changes form one undo step (Ctrl+Z).");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // This catches failures outside the applier's group, such as reading the workbook or
            // collecting live values.
            TaskDialog.Show("SheetBridge Notice", $"Excel Import stopped safely:\n{ex.Message}");
            return Result.Failed;
        }
    }
}
