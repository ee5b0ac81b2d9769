/*
 * Runs the batch export pipeline end to end on a small in-memory model and checks the files it
 * writes. BuildModel gives three sheets that differ in title block and placed views. The first
 * test runs collector, planner, pre-flight auditor, runner, manifests and register in the order
 * the export command uses. The second checks audit codes, and the third drives the runner through
 * an adapter whose DWG export always fails.
 */
using Autodesk.Revit.DB;
using SheetBridge.Core.BatchExport;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;
using Xunit;

namespace SheetBridge.Tests;

public class BatchExportJobTests
{
    /// <summary>
    /// A101 sits on an A1 title block, S201 on a B2 one, and M301 has neither a title block nor a
    /// placed view; all three are at revision P02 under project P100.
    /// </summary>
    private static Document BuildModel()
    {
        var doc = new Document { Title = "Tower" };
        doc.ProjectInformation.Number = "P100";
        // Sizes are given in millimetres and divided by 304.8 to get feet, so 841 × 594 mm becomes
        // about 2.76 × 1.95 ft.
        var a1 = doc.AddElement(new FamilySymbol
        {
            Name = "A1", FamilyName = "TB", Category = new Category(BuiltInCategory.OST_TitleBlocks),
            SheetWidth = 841 / 304.8, SheetHeight = 594 / 304.8
        });
        var b2 = doc.AddElement(new FamilySymbol
        {
            Name = "B2", FamilyName = "TB", Category = new Category(BuiltInCategory.OST_TitleBlocks),
            SheetWidth = 500 / 304.8, SheetHeight = 707 / 304.8
        });

        foreach (var (number, name, titleBlock) in new[] { ("A101", "Plan", a1.Id), ("S201", "Frame", b2.Id), ("M301", "Ducts", ElementId.InvalidElementId) })
        {
            var sheet = ViewSheet.Create(doc, titleBlock);
            sheet.SheetNumber = number;
            sheet.Name = name;
            // The revision text P02 set here is what appears as _RevP02 in every file name.
            sheet.SetBuiltInParameter(BuiltInParameter.SHEET_CURRENT_REVISION_ID, sheet.AddElementIdParameter("Current Revision Id", new ElementId(900)));
            sheet.SetBuiltInParameter(BuiltInParameter.SHEET_CURRENT_REVISION, sheet.AddTextParameter("Current Revision", "P02"));
            // M301 gets no placed view, so the auditor raises NO_PLACED_VIEWS for it.
            if (number != "M301") sheet.PlacedViewIds.Add(new ElementId(5));
        }

        return doc;
    }

    [Fact]
    public void Sheets_export_to_iso_named_pdf_and_dwg_files_with_manifests_and_register()
    {
        var doc = BuildModel();
        string outDir = Directory.CreateTempSubdirectory().FullName;

        // The chain BatchExportCommand runs below its dialog.
        var entitlement = new LicenseGate().Evaluate(new LocalLicenseStorage().ReadSavedLicense());
        var sources = new RevitSheetCollector().CollectSheets(doc);
        // Every generated name starts with P100, a discipline letter and the sheet number, such as
        // P100-A-A101-, so every sheet matches this pattern.
        var options = new BatchExportOptions
        {
            OutputDirectory = outDir,
            Layout = OutputFolderLayout.SeparateSubFolders,
            Formats = ExportFormatFlags.AllFormats,
            IsoComplianceRegex = @"^P100-[A-Z]+-[A-Z]\d{3}-"
        };
        // The entitlement comes from the machine's saved licence, but three sheets stay under the
        // 25-sheet free cap, so the plan is never trimmed whatever the tier.
        var plan = new BatchExportPlanner().BuildPlan(sources, options, entitlement);
        Assert.False(plan.HasBlockingConflicts);
        var audit = new SubmissionPreFlightAuditor().Audit(plan, sources, options);
        var report = new BatchExportRunner().Execute(plan, options, new RevitPdfDwgExporter(doc, options.DwgExportSetupName));
        BatchExportRunner.WriteJsonManifest(report, Path.Combine(outDir, "export.json"));
        BatchExportRunner.WriteCsvManifest(report, Path.Combine(outDir, "export.csv"));
        var register = new TransmittalRegisterWriter();
        register.WriteXlsx(plan, report, audit, Path.Combine(outDir, "register.xlsx"));
        register.WriteCsv(plan, report, audit, Path.Combine(outDir, "register.csv"));

        // Seven tasks: a PDF and a DWG for each of the three sheets, plus the combined PDF.
        Assert.Equal((7, 0), (report.SucceededTasks, report.FailedTasks));
        // The PDF is read back as text, and its content names the paper size and orientation taken
        // from the title block; M301, with no title block, gets Default.
        string a101 = File.ReadAllText(Path.Combine(outDir, "PDF", "P100-A-A101-Plan_RevP02.pdf"));
        Assert.Contains("ISO_A1", a101);
        Assert.Contains("Landscape", a101);
        Assert.Contains("ISO_B2", File.ReadAllText(Path.Combine(outDir, "PDF", "P100-S-S201-Frame_RevP02.pdf")));
        Assert.Contains("Default", File.ReadAllText(Path.Combine(outDir, "PDF", "P100-M-M301-Ducts_RevP02.pdf")));
        Assert.True(File.Exists(Path.Combine(outDir, "DWG", "P100-M-M301-Ducts_RevP02.dwg")));
        Assert.Contains("Sheet: S201 - Frame", File.ReadAllText(Path.Combine(outDir, "PDF", "Combined-Submission-Set.pdf")));
        // With SeparateSubFolders the files sit directly in the PDF and DWG folders, with no
        // deeper nesting.
        Assert.Empty(Directory.GetDirectories(Path.Combine(outDir, "PDF")));

        // Eight lines are the header plus one line per task.
        Assert.Equal(8, File.ReadAllLines(Path.Combine(outDir, "export.csv")).Length);
        Assert.Contains("\"SucceededTasks\": 7", File.ReadAllText(Path.Combine(outDir, "export.json")));
        var registerRows = File.ReadAllLines(Path.Combine(outDir, "register.csv"));
        // Four rows are the header plus one row per sheet; index 2 holds M301, not S201 as the
        // creation order would give.
        Assert.Equal(4, registerRows.Length);
        Assert.StartsWith("M301,Ducts,M,P02,P100-M-M301-Ducts_RevP02,No title block Portrait,Succeeded,Succeeded,", registerRows[2]);
        Assert.Contains("Warning: The sheet has no title block.", registerRows[2]);
        Assert.True(new FileInfo(Path.Combine(outDir, "register.xlsx")).Length > 0);
    }

    [Fact]
    public void Auditor_flags_non_compliant_names_as_errors_and_missing_title_blocks_and_views_as_warnings()
    {
        var doc = BuildModel();
        var sources = new RevitSheetCollector().CollectSheets(doc);
        var options = new BatchExportOptions { IsoComplianceRegex = "^P100-A-" };
        var plan = new BatchExportPlanner().BuildPlan(sources, options, new LicenseEntitlement { IsUnlimited = true });

        var audit = new SubmissionPreFlightAuditor().Audit(plan, sources, options);

        // Only A101's name matches ^P100-A-, so S201 and M301 each give one error and A101 is the
        // one clean sheet.
        Assert.Equal(3, audit.TotalSheetsChecked);
        Assert.Equal(1, audit.CleanSheets);
        Assert.Equal(2, audit.ErrorCount);
        Assert.Equal(
            new[] { "NO_TITLE_BLOCK", "NO_PLACED_VIEWS", "PLAN_WARNING" },
            audit.Issues.Where(i => i.SheetNumber == "M301" && i.Severity == PreFlightSeverity.Warning).Select(i => i.Code));
    }

    /// <summary>
    /// Records every PDF path it is given and throws on every DWG, so the PDF tasks go through and
    /// the DWG tasks fail.
    /// </summary>
    private sealed class FailingDwgAdapter : ISheetExportAdapter
    {
        public List<string> Written { get; } = new();
        public void ExportPdf(PlannedSheetExportItem item, string outputPdfPath) => Written.Add(outputPdfPath);
        public void ExportDwg(PlannedSheetExportItem item, string outputDwgPath) => throw new IOException("disk full");
    }

    [Fact]
    public void Runner_records_failures_and_skips_existing_files_without_stopping_but_refuses_conflicts()
    {
        string outDir = Directory.CreateTempSubdirectory().FullName;
        var sheets = new[]
        {
            new SheetExportSource { ElementId = 1, SheetNumber = "A101", SheetName = "Plan" },
            new SheetExportSource { ElementId = 2, SheetNumber = "A102", SheetName = "Roof" }
        };
        var options = new BatchExportOptions { OutputDirectory = outDir, SkipExistingFiles = true };
        var unlimited = new LicenseEntitlement { IsUnlimited = true };
        var plan = new BatchExportPlanner().BuildPlan(sheets, options, unlimited);
        // Because A101's PDF already exists, the four tasks end as one skipped PDF, one written
        // PDF and two failed DWGs, giving (1, 1, 2); Written then holds only A102's path.
        File.WriteAllText(plan.Items[0].PdfOutputPath!, "already there");
        var adapter = new FailingDwgAdapter();

        var report = new BatchExportRunner().Execute(plan, options, adapter);

        Assert.Equal((1, 1, 2), (report.SucceededTasks, report.SkippedTasks, report.FailedTasks));
        Assert.Equal(new[] { plan.Items[1].PdfOutputPath }, adapter.Written);
        Assert.All(report.Entries.Where(e => e.Format == "DWG"), e => Assert.Equal("disk full", e.ErrorMessage));
        Assert.Null(report.CombinedPdfOutputPath);

        // The same sheet twice gives two items with the same outputs; BuildPlan still returns this
        // plan, and the refusal comes from Execute.
        var clash = new BatchExportPlanner().BuildPlan(new[] { sheets[0], sheets[0] }, options, unlimited);
        Assert.Throws<InvalidOperationException>(() => new BatchExportRunner().Execute(clash, options, adapter));
    }
}
