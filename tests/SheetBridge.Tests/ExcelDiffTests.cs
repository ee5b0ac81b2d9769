/*
 * Tests the Excel diff engine and sync applier on fixed in-memory data, with no workbook file or
 * model. Columns gives each column its storage kind, unit, scope and read-only flag. Live holds
 * door 100 and sheet 200 as text values, and Row and Workbook build imported rows. ComputeDiff
 * compares these rows with Live and with the model GUID it is passed. The last test gives
 * ExcelSyncApplier a ready report and an applier that fails.
 */
using SheetBridge.Core.ExcelSync;
using SheetBridge.Core.Licensing;
using Xunit;

namespace SheetBridge.Tests;

public class ExcelDiffTests
{
    private static readonly ScheduleColumnSchema[] Columns =
    {
        new() { Name = "Mark", StorageKind = ParameterStorageKind.Text },
        new() { Name = "Width", StorageKind = ParameterStorageKind.Double, UnitSymbol = "Millimeters", Scope = ParameterScope.Type },
        new() { Name = "Height", StorageKind = ParameterStorageKind.Double, UnitSymbol = "Millimeters" },
        new() { Name = "Area", StorageKind = ParameterStorageKind.Double, UnitSymbol = "Square Meters", IsReadOnly = true },
        new() { Name = "Leaves", StorageKind = ParameterStorageKind.Integer },
        new() { Name = "Fire Rated", StorageKind = ParameterStorageKind.YesNo },
        new() { Name = "Sheet Number", StorageKind = ParameterStorageKind.String },
        new() { Name = "Sheet Name", StorageKind = ParameterStorageKind.String }
    };

    /// <summary>
    /// Door 100 lists Width in TypeParameters, so an edit to it is protected by default; sheet 200
    /// holds the existing number A101, which a new-sheet row may not reuse.
    /// </summary>
    private static readonly ModelElementSnapshot[] Live =
    {
        new()
        {
            ElementId = 100,
            Parameters = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Mark"] = "D1", ["Width"] = "900", ["Height"] = "2100", ["Area"] = "1.89", ["Leaves"] = "1", ["Fire Rated"] = "No"
            },
            TypeParameters = new(StringComparer.OrdinalIgnoreCase) { "Width" }
        },
        new()
        {
            ElementId = 200,
            Parameters = new(StringComparer.OrdinalIgnoreCase) { ["Sheet Number"] = "A101", ["Sheet Name"] = "Plan" }
        }
    };

    /// <summary>
    /// ParsedElementId stays null when the id text is not a whole number, such as "12a" or an empty
    /// cell.
    /// </summary>
    private static ImportedExcelRow Row(int number, string rawId, params (string Column, string Value)[] values) => new()
    {
        ExcelRowNumber = number,
        RawElementId = rawId,
        ParsedElementId = long.TryParse(rawId, out var id) ? id : null,
        Values = values.ToDictionary(v => v.Column, v => v.Value, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// The workbook's GUID is guid-a, so passing guid-a to ComputeDiff clears the mismatch warning,
    /// and any other value sets it.
    /// </summary>
    private static ImportedExcelWorkbook Workbook(params ImportedExcelRow[] rows) => new()
    {
        Metadata = new ExcelExportMetadata { ModelGuid = "guid-a", Columns = Columns },
        Rows = rows
    };

    private static readonly LicenseEntitlement Unlimited = new() { Mode = LicenseTierMode.Licensed, IsUnlimited = true };

    [Fact]
    public void Each_cell_is_unchanged_changed_protected_or_invalid_by_its_column_rules()
    {
        // D1-A differs from D1; 0.9 m equals the live 900 mm; 7' is 7 × 304.8 = 2133.6 mm, not
        // 2100; Area is read-only, so its new value is skipped; "two" is no integer.
        var workbook = Workbook(Row(2, "100",
            ("Mark", "D1-A"), ("Width", "0.9 m"), ("Height", "7'"), ("Area", "2.5"), ("Leaves", "two"), ("Fire Rated", "1")));

        var report = new ExcelDiffEngine().ComputeDiff(workbook, Live, "guid-a", new ExcelDiffOptions(), Unlimited);
        var status = report.Changes.ToDictionary(c => c.ColumnName, c => c.Status);

        Assert.Equal(DiffCellStatus.Changed, status["Mark"]);
        Assert.Equal(DiffCellStatus.Unchanged, status["Width"]);
        Assert.Equal(DiffCellStatus.Changed, status["Height"]);
        Assert.Equal(DiffCellStatus.ReadOnly_Skipped, status["Area"]);
        Assert.Equal(DiffCellStatus.InvalidType_Error, status["Leaves"]);
        // The cell "1" counts here as a change from No, although TryParseYesNo on its own rejects
        // digits, as the theory below shows.
        Assert.Equal(DiffCellStatus.Changed, status["Fire Rated"]);
        Assert.False(report.ModelGuidMismatchWarning);

        // Width is a type parameter of door 100, so a real change to it is held back unless
        // AllowTypeParameterWrites is set.
        var typeEdit = Workbook(Row(2, "100", ("Width", "1000")));
        var engine = new ExcelDiffEngine();
        Assert.Equal(DiffCellStatus.TypeParameter_Protected,
            engine.ComputeDiff(typeEdit, Live, "guid-a", new ExcelDiffOptions(), Unlimited).Changes.Single().Status);
        Assert.Equal(DiffCellStatus.Changed,
            engine.ComputeDiff(typeEdit, Live, "guid-a", new ExcelDiffOptions { AllowTypeParameterWrites = true }, Unlimited).Changes.Single().Status);

        // Minus zero feet six inches is -152.4 mm, not the live +152.4 mm.
        var sixInches = new[] { new ModelElementSnapshot { ElementId = 100, Parameters = new(StringComparer.OrdinalIgnoreCase) { ["Height"] = "152.4" } } };
        Assert.Equal(DiffCellStatus.Changed,
            engine.ComputeDiff(Workbook(Row(2, "100", ("Height", "-0'-6\""))), sixInches, "guid-a", new ExcelDiffOptions(), Unlimited).Changes.Single().Status);
    }

    [Fact]
    public void Rows_without_a_known_element_become_new_sheets_missing_elements_or_row_errors()
    {
        // 999 is no live element; 12a is no number; row 4 has no id and a new sheet number, so it
        // becomes a sheet to create; a101 matches the live A101 ignoring case; row 6 has neither
        // an id nor a sheet number.
        var workbook = Workbook(
            Row(2, "999", ("Mark", "X")),
            Row(3, "12a", ("Mark", "X")),
            Row(4, "", ("Sheet Number", "A102"), ("Sheet Name", "Sections"), ("Drawn By", "JD"), ("_Category", "Sheets")),
            Row(5, "", ("Sheet Number", "a101"), ("Sheet Name", "Copy")),
            Row(6, "", ("Mark", "orphan")));

        var report = new ExcelDiffEngine().ComputeDiff(workbook, Live, "guid-b", new ExcelDiffOptions(), Unlimited);

        Assert.Equal(DiffCellStatus.MissingElement_Error, Assert.Single(report.Changes).Status);
        var sheet = Assert.Single(report.SheetsToCreate);
        Assert.Equal(("A102", "Sections"), (sheet.SheetNumber, sheet.SheetName));
        // Sheet Number and Sheet Name fill their own fields and _Category is not carried over,
        // which leaves Drawn By as the only additional parameter.
        Assert.Equal(new[] { "Drawn By" }, sheet.AdditionalParameters.Keys);
        // The three row errors come from rows 3, 5 and 6, and the first of them is row 3.
        Assert.Equal(3, report.RowErrors.Count);
        Assert.StartsWith("Row 3:", report.RowErrors[0]);
        Assert.True(report.ModelGuidMismatchWarning);

        // Without AllowCreateNewSheets the A102 row becomes a fourth row error instead of a sheet
        // to create.
        var noCreate = new ExcelDiffEngine().ComputeDiff(workbook, Live, "guid-a", new ExcelDiffOptions { AllowCreateNewSheets = false }, Unlimited);
        Assert.Empty(noCreate.SheetsToCreate);
        Assert.Equal(4, noCreate.RowErrors.Count);
    }

    [Fact]
    public void Free_tier_diffs_only_its_row_cap()
    {
        // Sixty rows all edit door 100; the free tier's 50-row cap lets 50 be diffed and skips 10.
        var rows = Enumerable.Range(0, 60).Select(i => Row(i + 2, "100", ("Mark", $"D{i}"))).ToArray();

        var report = new ExcelDiffEngine().ComputeDiff(Workbook(rows), Live, "guid-a", new ExcelDiffOptions(), new LicenseEntitlement());

        Assert.True(report.WasQuotaTruncated);
        Assert.Equal((60, 50, 10), (report.TotalRowsImported, report.WritableRowsProcessed, report.SkippedByQuotaRows));
        Assert.Equal(50, report.Changes.Count);
    }

    [Theory]
    [InlineData("Yes", true, true)]
    [InlineData("false", true, false)]
    [InlineData("1", false, false)]
    public void Yes_no_words_parse_but_digits_do_not(string text, bool parses, bool value)
    {
        // result is false whenever parsing fails, as the "1" case shows.
        Assert.Equal(parses, ExcelDiffEngine.TryParseYesNo(text, out var result));
        Assert.Equal(value, result);
    }

    /// <summary>
    /// ApplyCell always throws. AssimilateTransactionGroup throws an xunit failure, so any commit
    /// would fail the test, and RollBackTransactionGroup only records that it ran.
    /// </summary>
    private sealed class ThrowingApplier : IParameterTransactionApplier
    {
        public bool RolledBack { get; private set; }
        public void BeginTransactionGroup(string groupName) { }
        public SyncApplyCellOutcome ApplyCell(DiffCellChange change) => throw new InvalidOperationException("model locked");
        public void AssimilateTransactionGroup() => throw new Xunit.Sdk.XunitException("must not assimilate");
        public void RollBackTransactionGroup() => RolledBack = true;
    }

    [Fact]
    public void Sync_rolls_the_group_back_and_reports_a_fatal_error()
    {
        var report = new ExcelDiffReport { Changes = new[] { new DiffCellChange { ElementId = 100, ColumnName = "Mark", Status = DiffCellStatus.Changed } } };
        var applier = new ThrowingApplier();

        // The exception from ApplyCell does not escape Apply: the group is rolled back and the
        // exception's message becomes FatalError.
        var result = new ExcelSyncApplier().Apply(report, applier);

        Assert.True(applier.RolledBack);
        Assert.Equal((false, true, "model locked"), (result.Committed, result.RolledBack, result.FatalError));
    }
}
