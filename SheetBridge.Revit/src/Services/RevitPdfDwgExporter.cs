/*
 * Exports Revit sheets to PDF, either one sheet per file or many sheets in one file, and single
 * sheets to DWG. Each export creates a uniquely named scratch folder beside the target and has
 * Revit write into it. It then takes the first file with the expected extension, moves it over the
 * target, and deletes the folder in a finally block. A false return from Export, or no file
 * produced, becomes an exception that names the sheet. PDF paper size and orientation come from
 * the item's paper match; DWG uses the named setup when it can be loaded and fixed defaults
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SheetBridge.Core.BatchExport;
using SheetBridge.Core.PaperSize;

namespace SheetBridge.Revit.Services;

/// <summary>
/// Headless per-sheet PDF and DWG export via Revit's API.
/// Export writes into a scratch directory then the result file is moved to the
/// output path, because Revit only honors a base filename and picks
/// its own extension.
/// </summary>
public sealed class RevitPdfDwgExporter : ISheetExportAdapter, ICombinedPdfExportAdapter
{
    private readonly Document _doc;
    /// <summary>
    /// Null means no named setup, and ExportDwg then builds its own default options.
    /// </summary>
    private readonly string? _dwgSetupName;

    public RevitPdfDwgExporter(Document doc, string? dwgSetupName = null)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        // Any name starting with "(" counts as no setup; other names are trimmed, so " Setup A "
        // becomes "Setup A".
        _dwgSetupName = string.IsNullOrWhiteSpace(dwgSetupName) || dwgSetupName!.StartsWith("(")
            ? null
            : dwgSetupName.Trim();
    }

    public void ExportPdf(PlannedSheetExportItem item, string outputPdfPath)
    {
        var outDir = Path.GetDirectoryName(outputPdfPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(outputPdfPath);
        Directory.CreateDirectory(outDir);

        // The "N" format gives 32 hex digits without hyphens, so exports into the same folder get
        // separate scratch folders.
        var scratch = Path.Combine(outDir, ".sb_pdf_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            var options = BuildPdfOptions(baseName, item.PaperMatch);
            // The list holds exactly one sheet, so Combine = true still yields a single PDF for
            // that sheet.
            var ids = new List<ElementId> { new(item.ElementId) };

            if (!_doc.Export(scratch, ids, options))
                throw new InvalidOperationException(
                    "Revit PDF export returned false for sheet '" + item.SheetNumber + "'.");

            // The scratch folder starts empty, so the first .pdf found is Revit's output.
            var produced = Directory.GetFiles(scratch, "*.pdf", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (string.IsNullOrEmpty(produced))
                throw new IOException(
                    "Revit PDF export succeeded but produced no .pdf file for sheet '" + item.SheetNumber + "'.");

            MoveOverwrite(produced, outputPdfPath);
        }
        finally
        {
            // The finally block also runs after a throw, so a failed export leaves no scratch
            // folder behind.
            SafeDeleteDirectory(scratch);
        }
    }

    public void ExportCombinedPdf(IReadOnlyList<PlannedSheetExportItem> items, string outputPdfPath)
    {
        // A null or empty list writes no file and raises no error.
        if (items == null || items.Count == 0) return;

        var outDir = Path.GetDirectoryName(outputPdfPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(outputPdfPath);
        Directory.CreateDirectory(outDir);

        var scratch = Path.Combine(outDir, ".sb_cpdf_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            var options = BuildCombinedPdfOptions(baseName);
            // Sheets are passed to Revit in the order of items.
            var ids = items.Select(i => new ElementId(i.ElementId)).ToList();

            if (!_doc.Export(scratch, ids, options))
                throw new InvalidOperationException(
                    $"Revit Combined PDF export returned false for {items.Count} sheet(s).");

            var produced = Directory.GetFiles(scratch, "*.pdf", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (string.IsNullOrEmpty(produced))
                throw new IOException(
                    "Revit Combined PDF export succeeded but produced no .pdf file.");

            MoveOverwrite(produced, outputPdfPath);
        }
        finally
        {
            SafeDeleteDirectory(scratch);
        }
    }

    public void ExportDwg(PlannedSheetExportItem item, string outputDwgPath)
    {
        var outDir = Path.GetDirectoryName(outputDwgPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(outputDwgPath);
        Directory.CreateDirectory(outDir);

        var scratch = Path.Combine(outDir, ".sb_dwg_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            DWGExportOptions? dwgOptions = null;
            if (!string.IsNullOrEmpty(_dwgSetupName))
            {
                // A setup name that makes the lookup throw is handled the same way as a null
                // result, and both fall back to the defaults below.
                try { dwgOptions = DWGExportOptions.GetPredefinedOptions(_doc, _dwgSetupName); }
                catch { dwgOptions = null; }
            }
            // Fallback settings are merged views, AutoCAD 2018 file format and no shared
            // coordinates.
            if (dwgOptions == null)
                dwgOptions = new DWGExportOptions
                {
                    MergedViews = true,
                    FileVersion = ACADVersion.R2018,
                    SharedCoords = false
                };
            var ids = new List<ElementId> { new(item.ElementId) };

            // This overload takes the base file name directly, whereas PDF export takes it through
            // options.FileName.
            if (!_doc.Export(scratch, baseName, ids, dwgOptions))
                throw new InvalidOperationException(
                    "Revit DWG export returned false for sheet '" + item.SheetNumber + "'.");

            var produced = Directory.GetFiles(scratch, "*.dwg", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (string.IsNullOrEmpty(produced))
                throw new IOException(
                    "Revit DWG export succeeded but produced no .dwg file for sheet '" + item.SheetNumber + "'.");

            MoveOverwrite(produced, outputDwgPath);
        }
        finally
        {
            SafeDeleteDirectory(scratch);
        }
    }

    private static PDFExportOptions BuildPdfOptions(string fileNameNoExt, PaperMatchResult paper)
    {
        // For example, A3 maps to ISO_A3, while B6 maps to Default.
        var format = MapPaperFormat(paper.PaperSize);

        // With Default format the orientation is Auto; otherwise Portrait is used only when the
        // match says Portrait, and every other value gives Landscape.
        var options = new PDFExportOptions
        {
            FileName = fileNameNoExt,
            // One PDF per export call; the sheet selection itself is driven by
            // the ElementIds list passed to Export.
            Combine = true,

            PaperFormat = format,
            PaperOrientation = format == ExportPaperFormat.Default
                ? PageOrientationType.Auto
                : paper.Orientation == SheetOrientation.Portrait
                    ? PageOrientationType.Portrait
                    : PageOrientationType.Landscape,

            // Sheet-only PDF (no view chrome).
            HideCropBoundaries = true,
            HideScopeBoxes = true,
            HideReferencePlane = true,
            HideUnreferencedViewTags = true,

            ColorDepth = ColorDepthType.Color,
            RasterQuality = RasterQualityType.High,
            ExportQuality = PDFExportQualityType.DPI300
        };

        // Explicit paper size: print at 100% zoom.
        if (format != ExportPaperFormat.Default)
        {
            options.ZoomType = ZoomType.Zoom;
            options.ZoomPercentage = 100;
        }

        return options;
    }

    private static PDFExportOptions BuildCombinedPdfOptions(string fileNameNoExt)
    {
        // Uses the same hide and quality settings as BuildPdfOptions but no paper mapping or zoom,
        // because one options object serves every sheet in the set.
        return new PDFExportOptions
        {
            FileName = fileNameNoExt,
            Combine = true,
            
            // Let Revit auto-match paper size and orientation from the sheet.
            PaperFormat = ExportPaperFormat.Default,
            PaperOrientation = PageOrientationType.Auto,

            // Sheet-only PDF (no view chrome).
            HideCropBoundaries = true,
            HideScopeBoxes = true,
            HideReferencePlane = true,
            HideUnreferencedViewTags = true,

            ColorDepth = ColorDepthType.Color,
            RasterQuality = RasterQualityType.High,
            ExportQuality = PDFExportQualityType.DPI300
        };
    }

    private static void MoveOverwrite(string sourcePath, string destinationPath)
    {
        // File.Move without an overwrite flag fails when the destination exists, so any old file
        // is deleted first.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);
        File.Move(sourcePath, destinationPath);
    }

    private static void SafeDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { /* scratch dir cleanup is best-effort */ }
    }

    /// <summary>
    /// Unlisted sizes, B0 and B5 to B8 among them, map to Default, which makes BuildPdfOptions use
    /// Auto orientation and skip the fixed 100% zoom.
    /// </summary>
    private static ExportPaperFormat MapPaperFormat(StandardPaperSize size)
    {
        // Only A0 to A4 and B1 to B4 have explicit ISO formats; for example, A2 maps to ISO_A2.
        return size switch
        {
            StandardPaperSize.A0 => ExportPaperFormat.ISO_A0,
            StandardPaperSize.A1 => ExportPaperFormat.ISO_A1,
            StandardPaperSize.A2 => ExportPaperFormat.ISO_A2,
            StandardPaperSize.A3 => ExportPaperFormat.ISO_A3,
            StandardPaperSize.A4 => ExportPaperFormat.ISO_A4,
            StandardPaperSize.B1 => ExportPaperFormat.ISO_B1,
            StandardPaperSize.B2 => ExportPaperFormat.ISO_B2,
            StandardPaperSize.B3 => ExportPaperFormat.ISO_B3,
            StandardPaperSize.B4 => ExportPaperFormat.ISO_B4,
            // Anything else: use the sheet's own size.
            _ => ExportPaperFormat.Default
        };
    }
}
