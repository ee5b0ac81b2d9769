/*
 * Turns a batch export plan, its export results and its pre-flight findings into a register table,
 * then saves it as an Excel workbook through ClosedXML or as UTF-8 CSV. Both writers use
 * BuildRows, so both files hold the same rows in plan order, and both create the target folder
 * first. Each PDF and DWG cell is found in the export report by element id and format, and QA
 * issues are matched to a sheet by its sheet number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace SheetBridge.Core.BatchExport
{
    /// <summary>
    /// Writes the submission register: one row per planned sheet with its file name, paper, the
    /// status of each of its exports and its pre-flight QA issues.
    /// </summary>
    public sealed class TransmittalRegisterWriter
    {
        private static readonly string[] Headers =
        {
            "Sheet Number", "Sheet Name", "Discipline", "Revision", "File Name", "Paper", "PDF", "DWG", "QA Issues"
        };

        public void WriteXlsx(BatchExportPlan plan, ExportAuditReport exportReport, PreFlightAuditReport auditReport, string filePath)
        {
            var rows = BuildRows(plan, exportReport, auditReport);
            CreateDirectoryFor(filePath);

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Transmittal Register");
            // Row 1 holds the headers, and ClosedXML cells count from 1, so data rows start at row
            // 2.
            for (int c = 0; c < Headers.Length; c++) ws.Cell(1, c + 1).Value = Headers[c];
            ws.Range(1, 1, 1, Headers.Length).Style.Font.Bold = true;

            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < Headers.Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
            }

            ws.SheetView.FreezeRows(1);
            // Column widths fit their contents but stay between 8 and 60 character widths.
            ws.Columns().AdjustToContents(8.0, 60.0);
            wb.SaveAs(filePath);
        }

        public void WriteCsv(BatchExportPlan plan, ExportAuditReport exportReport, PreFlightAuditReport auditReport, string filePath)
        {
            var rows = BuildRows(plan, exportReport, auditReport);
            CreateDirectoryFor(filePath);

            var builder = new StringBuilder();
            builder.AppendLine(string.Join(",", Headers));
            foreach (string[] row in rows)
            {
                builder.AppendLine(string.Join(",", row.Select(BatchExportRunner.CsvEscape)));
            }

            File.WriteAllText(filePath, builder.ToString(), Encoding.UTF8);
        }

        private static List<string[]> BuildRows(BatchExportPlan plan, ExportAuditReport exportReport, PreFlightAuditReport auditReport)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (exportReport == null) throw new ArgumentNullException(nameof(exportReport));
            if (auditReport == null) throw new ArgumentNullException(nameof(auditReport));

            // The cells follow the order of Headers, so a new column needs an entry in both
            // places.
            return plan.Items.Select(item => new[]
            {
                item.SheetNumber,
                item.SheetName,
                item.Discipline,
                item.Revision,
                item.BaseFileName,
                $"{item.PaperMatch.DisplayName} {item.PaperMatch.Orientation}",
                ExportStatus(exportReport, item, "PDF"),
                ExportStatus(exportReport, item, "DWG"),
                string.Join("; ", auditReport.Issues
                    .Where(i => i.SheetNumber == item.SheetNumber)
                    .Select(i => $"{i.Severity}: {i.Message}"))
            }).ToList();
        }

        /// <summary>
        /// Empty when the format was not exported for the sheet; a failure carries its message.
        /// </summary>
        private static string ExportStatus(ExportAuditReport report, PlannedSheetExportItem item, string format)
        {
            // The first matching entry wins if the report holds several for one element and
            // format, and the format text must match exactly because == on strings is ordinal.
            var entry = report.Entries.FirstOrDefault(e => e.ElementId == item.ElementId && e.Format == format);
            if (entry == null) return string.Empty;
            return entry.ErrorMessage == null ? entry.Status.ToString() : $"{entry.Status}: {entry.ErrorMessage}";
        }

        private static void CreateDirectoryFor(string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
    }
}
