/*
 * Runs the schedule export and the Excel round trip against the in-memory Revit model, following
 * the steps the Excel commands take. The first test exports a door schedule through
 * RevitScheduleService and ExcelWorkbookCodec, then reads the file back to check columns and
 * values. The second exports all sheets and edits the saved workbook with ClosedXML as a user
 * would. It then imports the workbook, diffs it against live snapshots and applies the report
 * through RevitTransactionApplier.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using SheetBridge.Core.ExcelSync;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;
using Xunit;

namespace SheetBridge.Tests;

public class ExcelJobTests
{
    [Fact]
    public void Door_schedule_exports_to_a_workbook_with_values_in_display_units_and_column_metadata()
    {
        var doc = new Document { Title = "Tower" };
        var type = doc.AddElement(new FamilySymbol { Name = "900x2100", FamilyName = "Single Door", Category = new Category(BuiltInCategory.OST_Doors) });
        // Width is stored in feet (900 / 304.8) with Millimeters as its display unit, which is why
        // the workbook reads 900.
        type.AddDoubleParameter("Width", 900 / 304.8, SpecTypeId.Length, UnitTypeId.Millimeters);
        foreach (var (mark, fire) in new[] { ("D1", true), ("D2", false) })
        {
            var door = doc.AddElement(new FamilyInstance { Category = new Category(BuiltInCategory.OST_Doors), TypeId = type.Id });
            door.AddTextParameter("Mark", mark);
            door.AddYesNoParameter("Fire Rated", fire);
        }
        var schedule = doc.AddElement(new ViewSchedule(BuiltInCategory.OST_Doors) { Name = "Door Schedule" });
        schedule.Definition.AddField("Mark");
        // Width comes from the door type, so its column is exported with Type scope.
        schedule.Definition.AddField("Width", ScheduleFieldType.ElementType);
        schedule.Definition.AddField("Fire Rated");
        schedule.Definition.AddField("Count", ScheduleFieldType.Count);
        // Comments is hidden in the schedule, so it is left out of the exported columns; Count is
        // exported but read-only.
        schedule.Definition.AddField("Comments").IsHidden = true;

        // The chain ExcelExportCommand runs around its two dialogs.
        var service = new RevitScheduleService();
        var target = service.ListExportTargets(doc).First(t => t.DisplayName == "[Schedule] Door Schedule");
        var (metadata, snapshots) = service.ExportTargetSnapshot(doc, target, includeTypeParameters: true);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "doors.xlsx");
        new ExcelWorkbookCodec().ExportToFile(path, metadata, snapshots);

        var imported = new ExcelWorkbookCodec().ImportFromFile(path);
        Assert.Equal(doc.CreationGUID.ToString(), imported.Metadata.ModelGuid);
        var columns = imported.Metadata.Columns.ToDictionary(c => c.Name);
        Assert.Equal(new[] { "Mark", "Width", "Fire Rated", "Count" }, columns.Keys);
        Assert.Equal((ParameterStorageKind.Double, ParameterScope.Type, "Millimeters"), (columns["Width"].StorageKind, columns["Width"].Scope, columns["Width"].UnitSymbol));
        Assert.Equal(ParameterStorageKind.YesNo, columns["Fire Rated"].StorageKind);
        Assert.True(columns["Count"].IsReadOnly);
        Assert.Equal(2, imported.Rows.Count);
        // Fire Rated true is written as the word Yes, not as a digit.
        Assert.Equal(("D1", "900", "Yes"), (imported.Rows[0].Values["Mark"], imported.Rows[0].Values["Width"], imported.Rows[0].Values["Fire Rated"]));
    }

    [Fact]
    public void Edited_sheet_workbook_syncs_back_into_the_model_in_one_transaction_group()
    {
        var doc = new Document { Title = "Tower" };
        // 2.76 × 1.95 ft is about 841 × 594 mm, an A1 sheet.
        var titleBlock = doc.AddElement(new FamilySymbol
        {
            Name = "A1", FamilyName = "TB", Category = new Category(BuiltInCategory.OST_TitleBlocks), SheetWidth = 2.76, SheetHeight = 1.95
        });
        var sheets = new[] { ("A101", "Plan"), ("A102", "Roof") }.Select(s =>
        {
            var sheet = ViewSheet.Create(doc, titleBlock.Id);
            sheet.SheetNumber = s.Item1;
            sheet.Name = s.Item2;
            // Each sheet gets an editable text, a length stored in feet and shown as 10 mm, and a
            // read-only revision text.
            sheet.AddTextParameter("Drawn By", "JD");
            sheet.AddDoubleParameter("Plot Margin", 10 / 304.8, SpecTypeId.Length, UnitTypeId.Millimeters);
            sheet.AddTextParameter("Current Revision", "P02", isReadOnly: true);
            return sheet;
        }).ToList();

        var service = new RevitScheduleService();
        var target = service.ListExportTargets(doc).First(t => !t.IsViewSchedule && t.Category == BuiltInCategory.OST_Sheets);
        var (metadata, snapshots) = service.ExportTargetSnapshot(doc, target, includeTypeParameters: false);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sheets.xlsx");
        new ExcelWorkbookCodec().ExportToFile(path, metadata, snapshots);

        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(1);
            // Finds a column by its header text in row 1, so the edits do not depend on column
            // order.
            int Col(string header) => ws.Row(1).CellsUsed().First(c => c.GetString() == header).Address.ColumnNumber;
            // Rows 2 and 3 hold A101 and A102 under the header; row 4 lies past the data, so
            // filling only number and name there makes a row with no element id.
            ws.Cell(2, Col("Drawn By")).Value = "AB";
            // 1.5 cm is 15 mm, a valid change from 10 mm; the "wide" on A102 is no length and P09
            // goes to a read-only column, so neither reaches the model.
            ws.Cell(2, Col("Plot Margin")).Value = "1.5 cm";
            ws.Cell(2, Col("Current Revision")).Value = "P09";
            ws.Cell(3, Col("Plot Margin")).Value = "wide";
            ws.Cell(4, Col("Sheet Number")).Value = "A103";
            ws.Cell(4, Col("Sheet Name")).Value = "Details";
            wb.Save();
        }

        // The chain ExcelImportCommand runs around its dialogs.
        var imported = new ExcelWorkbookCodec().ImportFromFile(path);
        var live = service.CollectLiveSnapshotsForImportedWorkbook(doc, imported);
        // Three data rows stay under the 50-row free cap, so the saved licence, whatever it is,
        // leaves the report unchanged.
        var entitlement = new LicenseGate().Evaluate(new LocalLicenseStorage().ReadSavedLicense());
        var report = new ExcelDiffEngine().ComputeDiff(imported, live, doc.CreationGUID.ToString(), new ExcelDiffOptions(), entitlement);
        // Two changes on A101 (Drawn By and Plot Margin), the read-only revision, the invalid
        // "wide" and the new sheet A103.
        Assert.Equal((2, 1, 1, 1), (report.ChangedCount, report.ReadOnlySkippedCount, report.InvalidTypeErrorCount, report.CreateNewSheetCount));
        ExcelSyncApplyResult result;
        // The second entry of ListTitleBlockTypes gives the title block type used for sheets the
        // applier creates.
        using (var applier = new RevitTransactionApplier(doc, service.ListTitleBlockTypes(doc)[1].TypeId))
        {
            result = new ExcelSyncApplier().Apply(report, applier);
        }

        Assert.Equal((true, 2, 1, 0), (result.Committed, result.AppliedCount, result.CreatedSheetsCount, result.FailedCount));
        Assert.Equal("AB", sheets[0].LookupParameter("Drawn By")!.AsString());
        // AsDouble is in feet, so the 15 mm is checked as feet × 304.8 to six decimal places.
        Assert.Equal(15.0, sheets[0].LookupParameter("Plot Margin")!.AsDouble() * 304.8, 6);
        Assert.Equal("P02", sheets[0].LookupParameter("Current Revision")!.AsString());
        Assert.Equal(10.0, sheets[1].LookupParameter("Plot Margin")!.AsDouble() * 304.8, 6);
        var created = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single(s => s.SheetNumber == "A103");
        Assert.Equal("Details", created.Name);
        // The created sheet owns a placed family instance, its title block.
        Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)), e => e.OwnerViewId == created.Id);
        // All edits ran in one transaction group, which ended assimilated, not rolled back.
        Assert.Equal(TransactionStatus.Assimilated, doc.Transactions.OfType<TransactionGroup>().Single().Status);
    }
}
