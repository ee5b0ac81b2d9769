/*
 * Registers the add-in's ribbon UI when Revit starts and undoes its assembly resolver hook at
 * shutdown. OnStartup registers the resolver first, then creates the tab, a panel and four push
 * buttons, each tied to a command class by full type name and to this assembly's path. Button
 * icons are read from PNGs embedded in the assembly.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using SheetBridge.Revit.Services;
using Media = System.Windows.Media;

namespace SheetBridge.Revit;

public sealed class App : IExternalApplication
{
    private const string TabName = "SheetBridge";
    private const string PanelName = "Batch Export & Excel Sync";

    public Result OnStartup(UIControlledApplication application)
    {
        // Registered before the try block and paired with Unregister in OnShutdown, so it is in
        // place even if ribbon setup fails.
        AddinAssemblyResolver.Register();
        try
        {
            // Any exception here is swallowed so panel creation still runs; if the tab really is
            // missing, CreateRibbonPanel throws and the outer catch reports it.
            try { application.CreateRibbonTab(TabName); }
            catch
            {
                /* Tab likely already exists */
            }

            var panel = application.CreateRibbonPanel(TabName, PanelName);
            // Every button points at this same assembly, and the command class names below are
            // plain strings, so they must match the command types' full names exactly.
            string asm = Assembly.GetExecutingAssembly().Location;

            AddButton(panel, "SheetBridge_BatchExport", "Batch Export\nPDF + DWG",
                asm, "SheetBridge.Revit.Commands.BatchExportCommand",
                "Export selected sheets concurrently to PDF and DWG with ISO 19650 naming and automatic Title Block paper-size matching.",
                "batch_export_32.png", "batch_export_16.png");

            AddButton(panel, "SheetBridge_ExcelExport", "Export to\nExcel (.xlsx)",
                asm, "SheetBridge.Revit.Commands.ExcelExportCommand",
                "Export Revit sheets or schedule parameters to a native .xlsx workbook locked by 64-bit ElementId.",
                "excel_export_32.png", "excel_export_16.png");

            AddButton(panel, "SheetBridge_ExcelImport", "Import & Sync\nExcel (.xlsx)",
                asm, "SheetBridge.Revit.Commands.ExcelImportCommand",
                "Preview cell-by-cell Diff changes and write back safely inside a single Revit TransactionGroup with Ctrl+Z rollback.",
                "excel_import_32.png", "excel_import_16.png");

            // Buttons appear in the order they are added, so the separator splits the three export
            // and sync buttons from the license button.
            panel.AddSeparator();

            AddButton(panel, "SheetBridge_License", "License &\n14-Day Trial",
                asm, "SheetBridge.Revit.Commands.LicenseCommand",
                "Inspect 14-day trial status or activate an offline Ed25519 office license (.sblic).",
                "license_32.png", "license_16.png");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Failure is shown to the user and reported as Failed rather than thrown, so Revit
            // keeps running without the panel.
            TaskDialog.Show("SheetBridge Startup Notice", $"SheetBridge could not initialize its ribbon panel cleanly: {ex.Message}");
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        AddinAssemblyResolver.Unregister();
        return Result.Succeeded;
    }

    /// <summary>
    /// Adds a Large-size Push Button with an embedded 32×32 PNG icon and a
    /// 16×16 small Image. Icons are loaded from the add-in manifest
    /// resources so no loose files are required on disk.
    /// </summary>
    private static void AddButton(RibbonPanel panel, string internalName, string text,
        string assemblyPath, string className, string toolTip,
        string largeIconName, string smallIconName)
    {
        var data = new PushButtonData(internalName, text, assemblyPath, className)
        {
            ToolTip = toolTip,
            LargeImage = LoadEmbeddedPng(largeIconName),
            Image = LoadEmbeddedPng(smallIconName)
        };
        // If an icon failed to load, its image property is null and the button is still added.
        panel.AddItem(data);
    }

    /// <summary>
    /// Returns null when no resource matches or loading fails, so a missing icon never aborts
    /// startup.
    /// </summary>
    private static Media.ImageSource? LoadEmbeddedPng(string fileName)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Matching on a leading dot plus the file name, case-insensitively, lets
            // "license_32.png" find a resource such as "X.Resources.license_32.png" whatever its
            // namespace prefix; the first match wins.
            string suffix = "." + fileName;
            string? resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resource)) return null;

            using var s = asm.GetManifestResourceStream(resource);
            if (s is null) return null;

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = s;
            // OnLoad reads the whole image during EndInit, which is required because the stream is
            // disposed when the method returns.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
