/*
 * Checks a batch export plan sheet by sheet before export and collects what it finds into a
 * report. Audit walks plan.Items in order, looks up each item's source sheet by element id, and
 * adds PreFlightIssue records through the Issue helper. A sheet counts as clean only if it added
 * no issue. The warning, error and blocking values on the report are derived from its issue list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SheetBridge.Core.BatchExport
{
    public sealed class PreFlightIssue
    {
        public PreFlightSeverity Severity { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
    }

    /// <summary>
    /// The counts are recomputed from Issues on each read. Any Error blocks, while Warnings do not.
    /// </summary>
    public sealed class PreFlightAuditReport
    {
        public int TotalSheetsChecked { get; init; }
        /// <summary>
        /// CleanSheets is stored rather than derived, so it keeps the value Audit computed.
        /// </summary>
        public int CleanSheets { get; init; }
        public int WarningCount => Issues.Count(i => i.Severity == PreFlightSeverity.Warning);
        public int ErrorCount => Issues.Count(i => i.Severity == PreFlightSeverity.Error);
        public bool HasBlockingErrors => ErrorCount > 0;
        public IReadOnlyList<PreFlightIssue> Issues { get; init; } = Array.Empty<PreFlightIssue>();
    }

    public sealed class SubmissionPreFlightAuditor
    {
        /// <summary>
        /// Checks each planned sheet against its source data: the ISO compliance pattern (an
        /// error), a missing title block, no placed views and each plan warning (warnings).
        /// </summary>
        public PreFlightAuditReport Audit(
            BatchExportPlan plan,
            IReadOnlyList<SheetExportSource> sheets,
            BatchExportOptions options)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (sheets == null) throw new ArgumentNullException(nameof(sheets));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // A blank pattern turns the name check off. An invalid pattern makes the Regex
            // constructor throw ArgumentException before any sheet is checked.
            Regex? compliance = string.IsNullOrWhiteSpace(options.IsoComplianceRegex)
                ? null
                : new Regex(options.IsoComplianceRegex);
            // When element ids repeat, the first source in list order wins, so ToDictionary never
            // sees a duplicate key.
            var sourcesById = sheets.GroupBy(s => s.ElementId).ToDictionary(g => g.Key, g => g.First());

            var issues = new List<PreFlightIssue>();
            int cleanSheets = 0;
            foreach (PlannedSheetExportItem item in plan.Items)
            {
                // Compared with the issue count after this sheet's checks. For example, 3 before
                // and 3 after means the sheet is clean.
                int before = issues.Count;
                // IsMatch succeeds on a match anywhere in the name unless the pattern is anchored
                // with ^ and $.
                if (compliance != null && !compliance.IsMatch(item.BaseFileName))
                {
                    issues.Add(Issue(PreFlightSeverity.Error, item, "NAME_NOT_COMPLIANT",
                        $"File name '{item.BaseFileName}' does not match the ISO compliance pattern."));
                }

                // An item with no matching source skips these checks, so it can still count as
                // clean.
                if (sourcesById.TryGetValue(item.ElementId, out SheetExportSource? source))
                {
                    if (!source.HasTitleBlock)
                        issues.Add(Issue(PreFlightSeverity.Warning, item, "NO_TITLE_BLOCK", "The sheet has no title block."));
                    if (source.PlacedViewCount == 0)
                        issues.Add(Issue(PreFlightSeverity.Warning, item, "NO_PLACED_VIEWS", "The sheet has no placed views."));
                }

                // Each plan warning becomes its own issue, so two warnings on one sheet add two
                // entries.
                foreach (string warning in item.Warnings)
                {
                    issues.Add(Issue(PreFlightSeverity.Warning, item, "PLAN_WARNING", warning));
                }

                if (issues.Count == before) cleanSheets++;
            }

            return new PreFlightAuditReport
            {
                TotalSheetsChecked = plan.Items.Count,
                CleanSheets = cleanSheets,
                Issues = issues
            };
        }

        private static PreFlightIssue Issue(PreFlightSeverity severity, PlannedSheetExportItem item, string code, string message) =>
            new PreFlightIssue { Severity = severity, SheetNumber = item.SheetNumber, Code = code, Message = message };
    }
}
