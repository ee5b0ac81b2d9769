/*
 * Lets the user choose one schedule or category target and whether type parameters are included.
 * The results are published through properties only when OK is accepted.
 */
using System.Collections.Generic;
using System.Windows;
using SheetBridge.Revit.Services;

namespace SheetBridge.Revit.UI;

/// <summary>
/// Picks the schedule or category to export, and whether type parameters become columns too.
/// </summary>
public partial class ExcelSchedulePickerDialog : Window
{
    public ExcelSchedulePickerDialog(IReadOnlyList<ScheduleExportTarget> targets)
    {
        InitializeComponent();
        TargetList.ItemsSource = targets;
        // The first target is selected in advance so OK works without a click. With an empty list
        // nothing is selected, and OK only shows the prompt.
        if (targets.Count > 0) TargetList.SelectedIndex = 0;
    }

    /// <summary>Set when OK is pressed.</summary>
    public ScheduleExportTarget? SelectedTarget { get; private set; }

    public bool IncludeTypeParameters { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A null or non-target selection keeps the dialog open, with DialogResult unset.
        if (TargetList.SelectedItem is not ScheduleExportTarget target)
        {
            MessageBox.Show(this, "Choose a schedule or category.", "SheetBridge",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedTarget = target;
        // IsChecked is nullable, so an indeterminate box counts as unchecked.
        IncludeTypeParameters = IncludeTypeParametersCheck.IsChecked == true;
        DialogResult = true;
    }
}
