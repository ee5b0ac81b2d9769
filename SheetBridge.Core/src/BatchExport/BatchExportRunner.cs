/*
 * Carries out a BatchExportPlan through an ISheetExportAdapter, records every export attempt as an
 * audit entry, and can write the resulting report as a JSON or CSV manifest. Execute walks the
 * planned items in order. For each item it runs the PDF export and then the DWG export when the
 * item has the matching path. Afterwards it makes one combined PDF when the options ask for it and
 * the adapter supports it. RunSingleExport wraps each attempt: it creates the target folder,
 * honours SkipExistingFiles, times the call and turns any exception into a Failed entry, so one
 * bad sheet does not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SheetBridge.Core.Licensing;

namespace SheetBridge.Core.BatchExport
{
    /// <summary>
    /// One row per export attempt, so a sheet exported as both PDF and DWG yields two entries, and
    /// the combined PDF adds one more with ElementId 0.
    /// </summary>
    public sealed class ExportAuditEntry
    {
        public long ElementId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string Format { get; init; } = string.Empty;
        public string OutputPath { get; init; } = string.Empty;
        public string PaperSize { get; init; } = string.Empty;
        public string Orientation { get; init; } = string.Empty;
        public ExportItemStatus Status { get; init; }
        public string? ErrorMessage { get; init; }
        public long DurationMs { get; init; }
    }

    /// <summary>
    /// PlannedSheets counts plan items, while the three task counts count entries; for example, 10
    /// sheets in both formats plus a combined PDF give 21 tasks.
    /// </summary>
    public sealed class ExportAuditReport
    {
        public DateTime StartedUtc { get; init; }
        public DateTime CompletedUtc { get; init; }
        public string OutputDirectory { get; init; } = string.Empty;
        public LicenseTierMode LicenseMode { get; init; }
        public int PlannedSheets { get; init; }
        public int SucceededTasks { get; init; }
        public int SkippedTasks { get; init; }
        public int FailedTasks { get; init; }
        public bool WasQuotaTruncated { get; init; }
        public string? CombinedPdfOutputPath { get; init; }
        public IReadOnlyList<ExportAuditEntry> Entries { get; init; } = Array.Empty<ExportAuditEntry>();
    }

    public sealed class BatchExportRunner
    {
        public ExportAuditReport Execute(
            BatchExportPlan plan,
            BatchExportOptions options,
            ISheetExportAdapter adapter,
            Action<int, int, string>? onProgress = null)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (adapter == null) throw new ArgumentNullException(nameof(adapter));
            // Any naming conflict stops the run before any export starts, so no two sheets are
            // exported while they could share an output file name.
            if (plan.HasBlockingConflicts)
            {
                throw new InvalidOperationException(
                    $"Cannot execute batch export while {plan.Conflicts.Count} duplicate filename conflict(s) remain unresolved.");
            }

            // Timestamps are UTC and are taken only after validation, so a rejected plan produces
            // no report at all.
            DateTime started = DateTime.UtcNow;
            var entries = new List<ExportAuditEntry>();
            int total = plan.Items.Count;

            for (int i = 0; i < total; i++)
            {
                PlannedSheetExportItem item = plan.Items[i];
                // Progress is reported before the item's exports run, with a 1-based position, for
                // example (1, 40, "A-101") for the first of 40 items.
                onProgress?.Invoke(i + 1, total, item.SheetNumber);

                // A null or empty path means the planner left that format out, so no entry is
                // recorded for it.
                if (!string.IsNullOrEmpty(item.PdfOutputPath))
                {
                    entries.Add(RunSingleExport(item, "PDF", item.PdfOutputPath!, options.SkipExistingFiles, () => adapter.ExportPdf(item, item.PdfOutputPath!)));
                }

                if (!string.IsNullOrEmpty(item.DwgOutputPath))
                {
                    entries.Add(RunSingleExport(item, "DWG", item.DwgOutputPath!, options.SkipExistingFiles, () =>
                        adapter.ExportDwg(item, item.DwgOutputPath!)));
                }
            }

            string? combinedPdfPath = null;
            // The combined PDF is attempted only when the flag is set, at least one item exists,
            // and the adapter also implements ICombinedPdfExportAdapter. If the adapter lacks that
            // interface, no entry is added, CombinedPdfOutputPath stays null and no error is
            // raised.
            if (options.Formats.HasFlag(ExportFormatFlags.CombinedPdf) && plan.Items.Count > 0 && adapter is ICombinedPdfExportAdapter combinedAdapter)
            {
                string baseDir = string.IsNullOrWhiteSpace(options.OutputDirectory) ? "." : options.OutputDirectory;
                // Repeats the planner's PDF folder rule so the combined file lands beside the
                // single-sheet PDFs.
                string outDir = options.Layout == OutputFolderLayout.SeparateSubFolders
                    ? Path.Combine(baseDir, "PDF")
                    : baseDir;
                string combinedName = string.IsNullOrWhiteSpace(options.CombinedPdfFileName)
                    ? "Combined-Submission-Set"
                    : options.CombinedPdfFileName.Trim();
                // The check ignores case, so "Set" becomes "Set.pdf" while "Set.PDF" is kept as it
                // is.
                if (!combinedName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) combinedName += ".pdf";
                combinedPdfPath = Path.Combine(outDir, combinedName);

                // This item exists only to describe the combined file in its audit entry.
                // ElementId 0 and a summary sheet number mark it, and it borrows the first sheet's
                // paper match, so the recorded paper size and orientation are those of the first
                // sheet.
                var combinedItem = new PlannedSheetExportItem
                {
                    ElementId = 0,
                    SheetNumber = $"ALL ({plan.Items.Count} sheets)",
                    BaseFileName = Path.GetFileNameWithoutExtension(combinedName),
                    PaperMatch = plan.Items[0].PaperMatch
                };

                // The adapter receives all planned items, including ones whose own exports failed
                // or were skipped.
                entries.Add(RunSingleExport(combinedItem, "COMBINED_PDF", combinedPdfPath, options.SkipExistingFiles, () =>
                    combinedAdapter.ExportCombinedPdf(plan.Items, combinedPdfPath)));
            }

            DateTime completedUtc = DateTime.UtcNow;
            // Files skipped because they already existed count as SkippedTasks, not as successes.
            // OutputDirectory is the raw option, so it stays empty even when the export used ".".
            return new ExportAuditReport
            {
                StartedUtc = started,
                CompletedUtc = completedUtc,
                OutputDirectory = options.OutputDirectory,
                LicenseMode = plan.Entitlement.Mode,
                PlannedSheets = total,
                SucceededTasks = entries.Count(e => e.Status == ExportItemStatus.Succeeded),
                SkippedTasks = entries.Count(e => e.Status == ExportItemStatus.SkippedExisting),
                FailedTasks = entries.Count(e => e.Status == ExportItemStatus.Failed),
                WasQuotaTruncated = plan.WasQuotaTruncated,
                CombinedPdfOutputPath = combinedPdfPath,
                Entries = entries
            };
        }

        /// <summary>
        /// Creates the target folder if the path names one, then writes the whole report as
        /// indented JSON, replacing any existing file. Enums are written by name, such as
        /// Succeeded. Encoding.UTF8 makes File.WriteAllText start the file with a UTF-8 byte order
        /// mark.
        /// </summary>
        public static void WriteJsonManifest(ExportAuditReport report, string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter() }
            };
            string json = JsonSerializer.Serialize(report, options);
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        public static void WriteCsvManifest(ExportAuditReport report, string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            StringBuilder builder = new StringBuilder();
            // The header columns must stay in the same order as the appends below.
            builder.AppendLine("ElementId,SheetNumber,Format,PaperSize,Orientation,Status,DurationMs,OutputPath,ErrorMessage");
            foreach (ExportAuditEntry entry in report.Entries)
            {
                // ElementId and DurationMs are plain integers and are written unescaped; every
                // text field goes through CsvEscape.
                builder.Append(entry.ElementId).Append(',');
                builder.Append(CsvEscape(entry.SheetNumber)).Append(',');
                builder.Append(CsvEscape(entry.Format)).Append(',');
                builder.Append(CsvEscape(entry.PaperSize)).Append(',');
                builder.Append(CsvEscape(entry.Orientation)).Append(',');
                builder.Append(entry.Status).Append(',');
                builder.Append(entry.DurationMs).Append(',');
                builder.Append(CsvEscape(entry.OutputPath)).Append(',');
                // A null error message becomes an empty last field, because CsvEscape would throw
                // on null.
                builder.AppendLine(CsvEscape(entry.ErrorMessage ?? string.Empty));
            }
            File.WriteAllText(filePath, builder.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Folder creation and the existence check sit inside the try, so a failure there, such as
        /// an invalid path, is recorded as Failed just like a failing export. DurationMs includes
        /// the folder step, and exceptions are never rethrown.
        /// </summary>
        private static ExportAuditEntry RunSingleExport(
            PlannedSheetExportItem item,
            string format,
            string outputPath,
            bool skipExisting,
            Action exportAction)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                string? dir = Path.GetDirectoryName(outputPath);
                // The folder is created even when the file is then skipped.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Skipping depends on existence alone, so any file already at the path counts as
                // exported, whatever its content or age.
                if (skipExisting && File.Exists(outputPath))
                {
                    watch.Stop();
                    return new ExportAuditEntry
                    {
                        ElementId = item.ElementId,
                        SheetNumber = item.SheetNumber,
                        Format = format,
                        OutputPath = outputPath,
                        PaperSize = item.PaperMatch.DisplayName,
                        Orientation = item.PaperMatch.Orientation.ToString(),
                        Status = ExportItemStatus.SkippedExisting,
                        DurationMs = watch.ElapsedMilliseconds
                    };
                }

                // Success means only that the action returned without throwing; the runner does
                // not check that outputPath was written.
                exportAction();
                watch.Stop();
                return new ExportAuditEntry
                {
                    ElementId = item.ElementId,
                    SheetNumber = item.SheetNumber,
                    Format = format,
                    OutputPath = outputPath,
                    PaperSize = item.PaperMatch.DisplayName,
                    Orientation = item.PaperMatch.Orientation.ToString(),
                    Status = ExportItemStatus.Succeeded,
                    DurationMs = watch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                watch.Stop();
                // Only the exception's Message is kept, not its type or stack trace.
                return new ExportAuditEntry
                {
                    ElementId = item.ElementId,
                    SheetNumber = item.SheetNumber,
                    Format = format,
                    OutputPath = outputPath,
                    PaperSize = item.PaperMatch.DisplayName,
                    Orientation = item.PaperMatch.Orientation.ToString(),
                    Status = ExportItemStatus.Failed,
                    ErrorMessage = ex.Message,
                    DurationMs = watch.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, a double quote or a line break, and doubles
        /// any embedded quotes. For example, the text A-101, "Plan" becomes "A-101, ""Plan"""
        /// wrapped in one pair of quotes.
        /// </summary>
        internal static string CsvEscape(string value)
        {
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }
    }
}
