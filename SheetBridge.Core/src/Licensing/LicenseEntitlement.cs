using System;

namespace SheetBridge.Core.Licensing
{
    public enum LicenseTierMode
    {
        Trial,
        Free,
        Licensed
    }

    /// <summary>
    /// A new instance is the free tier: 25 sheets per batch export and 50 rows per Excel sync.
    /// </summary>
    public sealed class LicenseEntitlement
    {
        public LicenseTierMode Mode { get; init; } = LicenseTierMode.Free;
        public bool IsUnlimited { get; init; }
        public int MaxBatchExportSheets { get; init; } = 25;
        public int MaxExcelSyncRows { get; init; } = 50;
        public int TrialDaysRemaining { get; init; }
        public string? Licensee { get; init; }
        public DateTime? ExpiresUtc { get; init; }
        /// <summary>
        /// Why a licence that was offered was refused; null when none was offered or it was
        /// accepted.
        /// </summary>
        public string? RefusalReason { get; init; }
    }
}
