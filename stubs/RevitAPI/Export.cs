// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Only two AutoCAD versions are offered here, while Revit's ACADVersion also lists older releases
/// and a Default value.
/// </summary>
public enum ACADVersion { R2013, R2018 }
public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, ISO_B1, ISO_B2, ISO_B3, ISO_B4, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E }
public enum PageOrientationType { Auto, Portrait, Landscape }
public enum ColorDepthType { Color, GrayScale, BlackLine }
public enum RasterQualityType { Low, Medium, High }
public enum PDFExportQualityType { DPI150, DPI300, DPI600 }
public enum ZoomType { FitToPage, Zoom }

public class BaseExportOptions
{
    /// <summary>The names of the document's DWG setups (Document.DwgExportSetups).</summary>
    public static IList<string> GetPredefinedSetupNames(Document document) => document.DwgExportSetups.Keys.ToList();
}

public class DWGExportOptions : BaseExportOptions
{
    public bool MergedViews { get; set; }
    public ACADVersion FileVersion { get; set; } = ACADVersion.R2018;
    public bool SharedCoords { get; set; }

    /// <summary>The setup stored under that name in Document.DwgExportSetups, or null.</summary>
    public static DWGExportOptions? GetPredefinedOptions(Document document, string name) =>
        document.DwgExportSetups.TryGetValue(name, out var options) ? options : null;
}

public class PDFExportOptions
{
    public string FileName { get; set; } = string.Empty;
    public bool Combine { get; set; }
    public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
    public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
    public bool HideCropBoundaries { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool HideReferencePlane { get; set; }
    public bool HideUnreferencedViewTags { get; set; }
    public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
    public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
    public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
    public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
    public int ZoomPercentage { get; set; } = 100;
}
