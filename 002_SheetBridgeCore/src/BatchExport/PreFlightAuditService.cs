using System;
using System.Collections.Generic;
using System.Linq;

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
        public int CleanSheets { get; init; }
        public int WarningCount => Issues.Count(i => i.Severity == PreFlightSeverity.Warning);
        public int ErrorCount => Issues.Count(i => i.Severity == PreFlightSeverity.Error);
        public bool HasBlockingErrors => ErrorCount > 0;
        public IReadOnlyList<PreFlightIssue> Issues { get; init; } = Array.Empty<PreFlightIssue>();
    }
}
