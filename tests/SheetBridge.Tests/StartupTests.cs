/*
 * Loads the SheetBridge.addin manifest copied beside the test output and checks it against the
 * built assembly: its file name, an IExternalApplication entry class, four IExternalCommand types
 * and both icon sizes as embedded resources.
 */
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace SheetBridge.Tests;

public class StartupTests
{
    [Fact]
    public void Manifest_names_the_app_and_the_assembly_holds_every_ribbon_command_and_icon()
    {
        var assembly = typeof(SheetBridge.Revit.App).Assembly;
        var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SheetBridge.addin")).Root!.Element("AddIn")!;

        Assert.Equal(Path.GetFileName(assembly.Location), addIn.Element("Assembly")!.Value);
        // If the named class is missing, GetType returns null and IsAssignableFrom yields false,
        // so the assertion fails instead of throwing.
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(assembly.GetType(addIn.Element("FullClassName")!.Value)));
        foreach (var command in new[] { "BatchExportCommand", "ExcelExportCommand", "ExcelImportCommand", "LicenseCommand" })
        {
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(assembly.GetType("SheetBridge.Revit.Commands." + command)), command);
        }

        var resources = assembly.GetManifestResourceNames();
        foreach (var icon in new[] { "batch_export", "excel_export", "excel_import", "license" })
        {
            // Suffix matching is used because embedded resource names carry a namespace and folder
            // prefix.
            Assert.Contains(resources, r => r.EndsWith($".{icon}_32.png"));
            Assert.Contains(resources, r => r.EndsWith($".{icon}_16.png"));
        }
    }
}
