/*
 * Defines the shared terms of a batch export: where output files go, which formats a run produces,
 * how each item ends and how serious a pre-flight issue is. It also declares the two adapters that
 * write single-sheet files and combined files.
 */
using System;
using System.Collections.Generic;

namespace SheetBridge.Core.BatchExport
{
    public enum OutputFolderLayout
    {
        Flat,
        SeparateSubFolders
    }

    /// <summary>
    /// Values combine bit by bit, so Pdf (1) with CombinedPdf (4) gives 5, and None is 0.
    /// </summary>
    [Flags]
    public enum ExportFormatFlags
    {
        None = 0,
        Pdf = 1,
        Dwg = 2,
        CombinedPdf = 4,
        PdfAndDwg = Pdf | Dwg,
        AllFormats = Pdf | Dwg | CombinedPdf
    }

    public enum ExportItemStatus
    {
        Succeeded,
        SkippedExisting,
        Failed
    }

    public enum PreFlightSeverity
    {
        Warning,
        Error
    }

    /// <summary>
    /// Writes one sheet to the given path; a failure is thrown and BatchExportRunner records it.
    /// </summary>
    public interface ISheetExportAdapter
    {
        void ExportPdf(PlannedSheetExportItem item, string outputPdfPath);

        void ExportDwg(PlannedSheetExportItem item, string outputDwgPath);
    }

    public interface ICombinedPdfExportAdapter
    {
        void ExportCombinedPdf(IReadOnlyList<PlannedSheetExportItem> items, string outputPdfPath);
    }
}
