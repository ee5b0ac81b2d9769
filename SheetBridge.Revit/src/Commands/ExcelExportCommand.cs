/*
 * Exports one schedule or element category, chosen by the user, to an .xlsx workbook. It lists
 * export targets and shows a picker that also chooses whether type parameters are included. It
 * then snapshots the matching elements into metadata plus rows, asks for a save path and hands
 * both to the workbook codec. Cancelling any dialog, or finding no elements, returns Cancelled
 * before a file is written.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using SheetBridge.Core.ExcelSync;
using SheetBridge.Revit.Services;
using SheetBridge.Revit.UI;

namespace SheetBridge.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class ExcelExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                TaskDialog.Show("SheetBridge", "Open a Revit project before exporting to Excel.");
                return Result.Cancelled;
            }

            // 1. Resolve schedules & categories for export selection
            var schedService = new RevitScheduleService();
            var targets = schedService.ListExportTargets(doc);
            var targetPickerDialog = new ExcelSchedulePickerDialog(targets);

            // Closing the picker, cancelling it or leaving nothing selected all count as cancel.
            if (targetPickerDialog.ShowDialog() != true || targetPickerDialog.SelectedTarget is null)
            {
                return Result.Cancelled;
            }

            var target = targetPickerDialog.SelectedTarget;
            var includeTypes = targetPickerDialog.IncludeTypeParameters;

            // 2. Extract snapshots & Export Metadata
            var (metadata, snapshots) = schedService.ExportTargetSnapshot(doc, target, includeTypes);
            // An empty target stops before the save dialog appears, so no empty workbook is ever
            // written.
            if (snapshots.Count == 0)
            {
                TaskDialog.Show("SheetBridge", $"No elements were found in '{target.DisplayName}'.");
                return Result.Cancelled;
            }

            // 3. Save XLSX File
            var sfd = new SaveFileDialog
            {
                Title = "Export Revit Schedule / Category to Excel (.xlsx)",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"{SanitizeFilePart(doc.Title)}-{SanitizeFilePart(metadata.ScheduleName)}.xlsx"
            };
            // This is the same nullable-bool check as the picker. A path is only used after an
            // explicit OK.
            if (sfd.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            var codec = new ExcelWorkbookCodec();
            codec.ExportToFile(sfd.FileName, metadata, snapshots);

            TaskDialog.Show(
                "SheetBridge Excel Export Complete",
                $"Exported {snapshots.Count} element(s) across {metadata.Columns.Count} parameter column(s) " +
                $"with 64-bit ElementId & unit metadata to:\n{sfd.FileName}");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("SheetBridge Notice", $"Excel Export stopped safely:\n{ex.Message}");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Builds one part of the default file name. Null or blank input becomes "RevitModel".
    /// Otherwise each character that is invalid in file names is replaced one-for-one by '_', so
    /// the length stays the same. On Windows, for example, "Tower: Phase 1" becomes "Tower_ Phase
    /// 1".
    /// </summary>
    private static string SanitizeFilePart(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "RevitModel";
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        return new string(raw.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
