namespace SheetBridge.Core.ExcelSync
{
    /// <summary>
    /// Text and String name the same kind: both hold text.
    /// </summary>
    public enum ParameterStorageKind
    {
        Text,
        String = Text,
        Integer,
        Double,
        YesNo
    }

    public enum ParameterScope
    {
        Instance,
        Type
    }

    public enum DiffCellStatus
    {
        Unchanged,
        Changed,
        ReadOnly_Skipped,
        TypeParameter_Protected,
        InvalidType_Error,
        MissingElement_Error
    }

    /// <summary>
    /// One workbook column. UnitSymbol is the display unit label, such as "Millimeters", and both
    /// unit strings are empty for columns that are not measured doubles.
    /// </summary>
    public sealed class ScheduleColumnSchema
    {
        public string Name { get; init; } = string.Empty;
        public ParameterStorageKind StorageKind { get; init; }
        public bool IsReadOnly { get; init; }
        public ParameterScope Scope { get; init; }
        public string UnitSymbol { get; init; } = string.Empty;
        public string ForgeUnitTypeId { get; init; } = string.Empty;
    }
}
