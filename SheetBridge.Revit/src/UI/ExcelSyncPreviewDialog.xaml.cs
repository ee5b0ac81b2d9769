using System;
using System.Collections.Generic;
using System.Windows;
using SheetBridge.Core.ExcelSync;
using SheetBridge.Revit.Services;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace SheetBridge.Revit.UI;

/// <summary>
/// Shows the cell-by-cell diff before anything is written. Changing either option recomputes the
/// diff through the function the command supplies.
/// </summary>
public partial class ExcelSyncPreviewDialog : Window
{
    private readonly Func<ExcelDiffOptions, ExcelDiffReport> _computeDiff;

    /// <param name="computeDiff">Computes the diff for the chosen options; nothing is written.</param>
    /// <param name="titleBlockTypes">From RevitScheduleService.ListTitleBlockTypes.</param>
    public ExcelSyncPreviewDialog(
        Func<ExcelDiffOptions, ExcelDiffReport> computeDiff,
        IReadOnlyList<TitleBlockTypeItem> titleBlockTypes)
    {
        InitializeComponent();
        _computeDiff = computeDiff;

        // The first entry is the "no title block" placeholder, so a real title block is preferred.
        TitleBlockCombo.ItemsSource = titleBlockTypes;
        TitleBlockCombo.SelectedIndex = titleBlockTypes.Count > 1 ? 1 : 0;

        var defaults = new ExcelDiffOptions();
        AllowTypeWritesCheck.IsChecked = defaults.AllowTypeParameterWrites;
        AllowNewSheetsCheck.IsChecked = defaults.AllowCreateNewSheets;
        Report = ShowReport(defaults);
    }

    /// <summary>The diff for the options chosen last; Apply writes exactly this.</summary>
    public ExcelDiffReport Report { get; private set; }

    /// <summary>Title block type for new sheets; InvalidElementId for none.</summary>
    public ElementId SelectedTitleBlockTypeId =>
        (TitleBlockCombo.SelectedItem as TitleBlockTypeItem)?.TypeId ?? ElementId.InvalidElementId;

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        Report = ShowReport(new ExcelDiffOptions
        {
            AllowTypeParameterWrites = AllowTypeWritesCheck.IsChecked == true,
            AllowCreateNewSheets = AllowNewSheetsCheck.IsChecked == true
        });
    }

    private ExcelDiffReport ShowReport(ExcelDiffOptions options)
    {
        var report = _computeDiff(options);

        ChangesGrid.ItemsSource = report.Changes;
        CountsText.Text =
            $"Changed: {report.ChangedCount}   Unchanged: {report.UnchangedCount}   " +
            $"Read-only skipped: {report.ReadOnlySkippedCount}   Type protected: {report.TypeProtectedCount}   " +
            $"Invalid: {report.InvalidTypeErrorCount}   Missing elements: {report.MissingElementErrorCount}   " +
            $"New sheets: {report.CreateNewSheetCount}";

        GuidWarningText.Text = report.ModelGuidWarningMessage ?? string.Empty;
        GuidWarningText.Visibility = string.IsNullOrEmpty(report.ModelGuidWarningMessage) ? Visibility.Collapsed : Visibility.Visible;

        QuotaText.Text = report.WasQuotaTruncated
            ? $"Free tier: only the first {report.WritableRowsProcessed} of {report.TotalRowsImported} rows are synced; {report.SkippedByQuotaRows} row(s) skipped."
            : string.Empty;
        QuotaText.Visibility = report.WasQuotaTruncated ? Visibility.Visible : Visibility.Collapsed;

        RowErrorsList.ItemsSource = report.RowErrors;
        RowErrorsList.Visibility = report.RowErrors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        TitleBlockPanel.Visibility = report.CreateNewSheetCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        return report;
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
