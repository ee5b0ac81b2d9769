/*
 * Runs a whole batch sheet export inside Revit. It reads the saved license once into an
 * entitlement and collects the model's sheets, sheet sets and DWG setup names. It then lets the
 * user pick sheets and options in a dialog and turns that choice into a plan, which is audited and
 * handed to the runner with a Revit exporter. The runner's result drives the JSON and CSV
 * manifests, the optional transmittal register and the closing summary. Each step feeds the next,
 * and any exception from any step ends in one catch that reports Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using SheetBridge.Core.BatchExport;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;
using SheetBridge.Revit.UI;

namespace SheetBridge.Revit.Commands;

/// <summary>
/// With manual mode, Revit opens no transaction around Execute, so any model change made during the
/// export has to start its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class BatchExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // ActiveUIDocument is null when no project is open, so the null-conditional yields a
            // null document instead of throwing.
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                TaskDialog.Show("SheetBridge", "Open a Revit project before running Batch Export.");
                return Result.Cancelled;
            }

            // 1. Evaluate License Entitlement state
            var storage = new LocalLicenseStorage();
            var gate = new LicenseGate();
            // The entitlement is evaluated once and the same object goes to the dialog, the
            // planner and, through the plan, the runner, so every step sees one license state.
            var entitlement = gate.Evaluate(storage.ReadSavedLicense());

            // 2. Scan active model sheets
            var collector = new RevitSheetCollector();
            var sources = collector.CollectSheets(doc);
            // An empty sheet list ends the command here, before any dialog or file work.
            if (sources.Count == 0)
            {
                TaskDialog.Show("SheetBridge", "No non-placeholder sheets were found in this model.");
                return Result.Cancelled;
            }

            var sheetSets = collector.CollectSheetSets(doc);
            var dwgSetupNames = collector.CollectDwgExportSetupNames(doc);

            // 3. Present parameterized batch export UI dialog
            var dialog = new BatchExportDialog(sources, sheetSets, dwgSetupNames, entitlement);
            // ShowDialog returns a nullable bool, so both false and null count as cancel. The
            // null-options and empty-selection checks let later steps dereference SelectedOptions
            // and SelectedSheets without further guards.
            if (dialog.ShowDialog() != true || dialog.SelectedOptions is null || dialog.SelectedSheets.Count == 0)
            {
                return Result.Cancelled;
            }

            // 4. Build Plan
            var planner = new BatchExportPlanner();
            var plan = planner.BuildPlan(dialog.SelectedSheets, dialog.SelectedOptions, entitlement);

            // Conflicts are checked before any export, so a blocked plan writes no files at all.
            if (plan.HasBlockingConflicts)
            {
                TaskDialog.Show(
                    "SheetBridge — Duplicate Filename Conflict",
                    $"Export halted: {plan.Conflicts.Count} duplicate filename conflict(s) detected. " +
                    "Adjust the naming template or enable Auto-Suffix.");
                return Result.Cancelled;
            }

            // 5. Pre-Flight QA Audit compliance checking
            var auditor = new SubmissionPreFlightAuditor();
            // The audit never stops the export. Only its WarningCount in the summary and the
            // transmittal register use it.
            var auditReport = auditor.Audit(plan, dialog.SelectedSheets, dialog.SelectedOptions);

            // 6. Execute Batch Export Adapter Runner
            var runner = new BatchExportRunner();
            var adapter = new RevitPdfDwgExporter(doc, dialog.SelectedOptions.DwgExportSetupName);
            
            // The runner's result, not the plan, supplies the counts and the truncation flag used
            // by the manifests and the summary.
            var auditReportExport = runner.Execute(plan, dialog.SelectedOptions, adapter);

            // 7. Write Machine-Readable Manifest
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var baseDir = dialog.SelectedOptions.OutputDirectory;
            var jsonManifestPath = System.IO.Path.Combine(baseDir, $"sheetbridge-export-{stamp}.json");
            var csvManifestPath = System.IO.Path.Combine(baseDir, $"sheetbridge-export-{stamp}.csv");

            BatchExportRunner.WriteJsonManifest(auditReportExport, jsonManifestPath);
            BatchExportRunner.WriteCsvManifest(auditReportExport, csvManifestPath);

            // 8. Optional Excel Transmittal Register Export
            string transmittalPathText = string.Empty;
            // When the register is off, transmittalPathText stays empty, so the summary line
            // simply ends after the warning count.
            if (dialog.SelectedOptions.GenerateTransmittalRegister)
            {
                var transmittalWriter = new TransmittalRegisterWriter();
                var xlsxTransmittalPath = System.IO.Path.Combine(baseDir, $"Transmittal-Register-{stamp}.xlsx");
                var csvTransmittalPath = System.IO.Path.Combine(baseDir, $"Transmittal-Register-{stamp}.csv");
                
                transmittalWriter.WriteXlsx(plan, auditReportExport, auditReport, xlsxTransmittalPath);
                transmittalWriter.WriteCsv(plan, auditReportExport, auditReport, csvTransmittalPath);
                transmittalPathText = $"\nTransmittal Register: {System.IO.Path.GetFileName(xlsxTransmittalPath)}";
            }

            // When the free-tier cap cut the batch, PlannedSheets is the count shown as exported.
            var quotaNotice = auditReportExport.WasQuotaTruncated
                ? $"\n\nFree Tier cap applied: exported {auditReportExport.PlannedSheets} sheets (upgrade to unlock unlimited batch size)."
                : string.Empty;

            TaskDialog.Show(
                "SheetBridge Submission Release Complete",
                $"Succeeded: {auditReportExport.SucceededTasks}\n" +
                $"Skipped (existing): {auditReportExport.SkippedTasks}\n" +
                $"Failed: {auditReportExport.FailedTasks}\n" +
                $"Pre-Flight QA Warnings: {auditReport.WarningCount}{transmittalPathText}\n" +
                $"Output: {baseDir}{quotaNotice}");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Every exception from any step above lands here and is shown in a dialog. It is not
            // propagated to Revit.
            TaskDialog.Show("SheetBridge Notice", $"Batch Export stopped safely without modifying your model:\n{ex.Message}");
            return Result.Failed;
        }
    }
}
