using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;

namespace SheetBridge.Revit.Commands;

/// <summary>
/// Shows the entitlement, activates a licence file and removes the per-user licence. A licence
/// is saved only when LicenseGate accepts it.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class LicenseCommand : IExternalCommand
{
    private const string Title = "SheetBridge Licence";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var storage = new LocalLicenseStorage();
            var gate = new LicenseGate();
            var entitlement = gate.Evaluate(storage.ReadSavedLicense());

            var dialog = new TaskDialog(Title)
            {
                MainInstruction = entitlement.Mode switch
                {
                    LicenseTierMode.Licensed => "Licensed",
                    LicenseTierMode.Trial => "14-day trial",
                    _ => "Free tier"
                },
                MainContent = DescribeEntitlement(entitlement, storage.ResolveActiveLicense().SourcePath),
                CommonButtons = TaskDialogCommonButtons.Close
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Activate a licence file (.sblic)...");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Remove the per-user licence");

            return dialog.Show() switch
            {
                TaskDialogResult.CommandLink1 => Activate(storage, gate),
                TaskDialogResult.CommandLink2 => Remove(storage),
                _ => Result.Cancelled
            };
        }
        catch (Exception ex)
        {
            TaskDialog.Show("SheetBridge Notice", $"The licence could not be managed:\n{ex.Message}");
            return Result.Failed;
        }
    }

    private static string DescribeEntitlement(LicenseEntitlement entitlement, string? licenseFilePath)
    {
        string status = entitlement.Mode switch
        {
            LicenseTierMode.Licensed =>
                $"Licensed to {entitlement.Licensee}, valid until {entitlement.ExpiresUtc:yyyy-MM-dd}.",
            LicenseTierMode.Trial =>
                $"Trial: {entitlement.TrialDaysRemaining} day(s) left, with no limits.",
            _ =>
                $"Free tier: up to {entitlement.MaxBatchExportSheets} sheets per batch export " +
                $"and {entitlement.MaxExcelSyncRows} rows per Excel sync."
        };

        string text = $"{status}\n\nLicence file: {licenseFilePath ?? "none"}";
        if (!string.IsNullOrEmpty(entitlement.RefusalReason))
            text += $"\n\nLicence not accepted: {entitlement.RefusalReason}";
        return text;
    }

    /// <summary>The file is saved only when the gate accepts it as a valid licence.</summary>
    private static Result Activate(LocalLicenseStorage storage, LicenseGate gate)
    {
        var ofd = new OpenFileDialog
        {
            Title = "Activate a SheetBridge licence",
            Filter = "SheetBridge licence (*.sblic)|*.sblic|All files (*.*)|*.*"
        };
        if (ofd.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        string text = File.ReadAllText(ofd.FileName);
        var checkedEntitlement = gate.Evaluate(text);
        if (checkedEntitlement.Mode != LicenseTierMode.Licensed)
        {
            TaskDialog.Show(Title,
                $"The licence was not activated:\n{checkedEntitlement.RefusalReason ?? "The file holds no licence."}");
            return Result.Cancelled;
        }

        storage.SaveLicense(text);
        TaskDialog.Show(Title,
            $"Licence activated for {checkedEntitlement.Licensee}, valid until {checkedEntitlement.ExpiresUtc:yyyy-MM-dd}.\n" +
            $"Saved to {storage.LicenseFilePath}");
        return Result.Succeeded;
    }

    /// <summary>Only the per-user file is removed; a machine-wide licence still applies.</summary>
    private static Result Remove(LocalLicenseStorage storage)
    {
        storage.ClearLicense();
        string? remaining = storage.ResolveActiveLicense().SourcePath;
        TaskDialog.Show(Title,
            "The per-user licence was removed." +
            (remaining is null ? string.Empty : $"\nA machine-wide licence still applies: {remaining}"));
        return Result.Succeeded;
    }
}
