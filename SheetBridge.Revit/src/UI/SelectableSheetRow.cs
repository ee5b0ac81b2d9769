/*
 * Wraps one sheet as a row for a selection list, passing its number, name, discipline and revision
 * through from the source. Only IsSelected raises change notification.
 */
using System.ComponentModel;
using SheetBridge.Core.BatchExport;

namespace SheetBridge.Revit.UI;

public sealed class SelectableSheetRow : INotifyPropertyChanged
{
    /// <summary>
    /// Every row starts checked, so all sheets are selected until the user clears them.
    /// </summary>
    private bool _isSelected = true;

    public SheetExportSource Source { get; init; } = new();
    public string SheetNumber => Source.SheetNumber;
    public string SheetName => Source.SheetName;
    public string Discipline => Source.Discipline;
    public string Revision => Source.Revision;

    /// <summary>
    /// These three setters raise no PropertyChanged event, so values changed after a view has bound
    /// to them are not pushed to it.
    /// </summary>
    public string OutputName { get; set; } = string.Empty;
    public string Paper { get; set; } = string.Empty;
    public string QaNote { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping equal values avoids raising redundant change events.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
