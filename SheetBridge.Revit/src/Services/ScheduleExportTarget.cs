/*
 * Two data holders set once through init: one names a schedule to export with its id, category and
 * display name, the other a title block type and its label.
 */
using Autodesk.Revit.DB;
using SheetBridge.Core.BatchExport;

namespace SheetBridge.Revit.Services;

public sealed class ScheduleExportTarget
{
    public ElementId ScheduleId { get; init; } = null!;

    public bool IsViewSchedule { get; init; }

    public BuiltInCategory Category { get; init; }

    public string DisplayName { get; init; } = string.Empty;
}

public sealed class TitleBlockTypeItem
{
    public ElementId TypeId { get; init; } = ElementId.InvalidElementId;

    public string DisplayName { get; init; } = string.Empty;
}
