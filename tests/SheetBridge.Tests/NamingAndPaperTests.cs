/*
 * Tests how Iso19650NamingEngine fills templates, sanitises names and handles conflicts, and how
 * TitleBlockPaperMatcher picks a standard paper from a title block size. Sheet fixes revision,
 * project and discipline, so only number, name and custom values vary.
 */
using SheetBridge.Core.Naming;
using SheetBridge.Core.PaperSize;
using Xunit;

namespace SheetBridge.Tests;

public class NamingAndPaperTests
{
    private static SheetNamingInput Sheet(string number, string name, IReadOnlyDictionary<string, string>? custom = null) => new()
    {
        SheetNumber = number,
        SheetName = name,
        Revision = "P01",
        ProjectNumber = "PRJ1",
        Discipline = "A",
        CustomParameters = custom
    };

    [Fact]
    public void Template_fills_standard_and_custom_tokens_and_warns_about_unknown_or_empty_ones()
    {
        var custom = new Dictionary<string, string> { ["Originator"] = "XYZ", ["Zone"] = "" };
        // {originator} matches the custom key Originator ignoring case; the empty {Zone} and the
        // unknown {Level} both resolve to nothing, which gives the three dashes, and each adds a
        // warning.
        var options = new NamingOptions { NamingTemplate = "{ProjectNumber}-{originator}-{Zone}-{Level}-{SheetNumber}-{SheetName}_Rev{Revision}" };

        var result = new Iso19650NamingEngine().ResolveBatch(new[] { Sheet("A101", "Plan: Level 1/2", custom) }, options);

        var item = Assert.Single(result.Items);
        // The colon and the slash in the sheet name become underscores.
        Assert.Equal("PRJ1-XYZ---A101-Plan_ Level 1_2_RevP01", item.SanitizedFileName);
        Assert.Equal(2, item.Warnings.Count);
        Assert.Contains(item.Warnings, w => w.Contains("{Zone}") && w.Contains("empty"));
        Assert.Contains(item.Warnings, w => w.Contains("{Level}") && w.Contains("unknown"));
    }

    [Fact]
    public void Names_equal_ignoring_case_conflict_unless_auto_suffix_numbers_the_later_ones()
    {
        // A101 Plan and A101 PLAN give file names that are equal ignoring case.
        var sheets = new[] { Sheet("A101", "Plan"), Sheet("A102", "Other"), Sheet("A101", "PLAN") };
        var engine = new Iso19650NamingEngine();

        var blocked = engine.ResolveBatch(sheets, new NamingOptions());
        var conflict = Assert.Single(blocked.Conflicts);
        Assert.Equal(new[] { "A101", "A101" }, conflict.SheetNumbers);

        var suffixed = engine.ResolveBatch(sheets, new NamingOptions { AutoSuffixConflicts = true });
        Assert.Empty(suffixed.Conflicts);
        // The default template gives ProjectNumber-Discipline-SheetNumber-SheetName_RevRevision;
        // the first name keeps it and the later one gets _2.
        Assert.Equal("PRJ1-A-A101-Plan_RevP01", suffixed.Items[0].SanitizedFileName);
        Assert.Equal("PRJ1-A-A101-PLAN_RevP01_2", suffixed.Items[2].SanitizedFileName);
    }

    [Theory]
    [InlineData(841.0, 594.0, StandardPaperSize.A1, SheetOrientation.Landscape, "ISO A1")]
    [InlineData(297.0, 420.0, StandardPaperSize.A3, SheetOrientation.Portrait, "ISO A3")]
    [InlineData(1003.0, 705.0, StandardPaperSize.B1, SheetOrientation.Landscape, "ISO B1")]
    [InlineData(500.0, 707.0, StandardPaperSize.B2, SheetOrientation.Portrait, "ISO B2")]
    [InlineData(700.0, 500.0, StandardPaperSize.Custom, SheetOrientation.Landscape, "Custom 700 x 500 mm")]
    [InlineData(0.0, 0.0, StandardPaperSize.Custom, SheetOrientation.Portrait, "No title block")]
    public void Title_block_size_matches_the_closest_standard_paper_within_tolerance(
        double widthMm, double heightMm, StandardPaperSize expected, SheetOrientation orientation, string displayName)
    {
        // Sizes are given in millimetres and divided by 304.8 to get feet; 5.0 is the tolerance.
        var match = new TitleBlockPaperMatcher().MatchFromFeet(widthMm / 304.8, heightMm / 304.8, 5.0);

        Assert.Equal(expected, match.PaperSize);
        Assert.Equal(orientation, match.Orientation);
        Assert.Equal(displayName, match.DisplayName);
        // A warning is expected only for Custom results, and the zero size with no title block is
        // one of them.
        Assert.Equal(expected == StandardPaperSize.Custom, match.WarningMessage.Length > 0);
    }
}
