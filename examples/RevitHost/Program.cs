using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetBridge.Revit;

namespace RevitHost;

/// <summary>
/// Plays Revit for the add-in: a small in-memory model, OnStartup, the panel's buttons, then the
/// command named on the command line, created from its button's class name. Windows only (WPF).
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var doc = BuildModel();
        var ui = new UIControlledApplication();
        var app = new App();
        Console.WriteLine($"OnStartup: {app.OnStartup(ui)}");

        var buttons = ui.Tabs
            .SelectMany(tab => ui.GetRibbonPanels(tab).Select(panel => (tab, panel)))
            .SelectMany(p => p.panel.Items.OfType<PushButtonData>().Select(b => (p.tab, p.panel, button: b)))
            .ToList();
        foreach (var (tab, panel, button) in buttons)
            Console.WriteLine($"{tab} / {panel.Name}: {button.Text.Replace('\n', ' ')} -> {button.ClassName}");

        if (args.Length > 0)
        {
            var data = buttons.Select(b => b.button).FirstOrDefault(b => b.ClassName == args[0])
                       ?? throw new ArgumentException($"No button runs '{args[0]}'.");
            var command = (IExternalCommand)Assembly.LoadFrom(data.AssemblyName).CreateInstance(data.ClassName)!;
            string message = string.Empty;
            var result = command.Execute(new ExternalCommandData(new UIApplication(new UIDocument(doc))), ref message, new ElementSet());
            Console.WriteLine($"{data.ClassName}: {result} {message}");
        }

        Console.WriteLine($"OnShutdown: {app.OnShutdown(ui)}");
        return 0;
    }

    private static Document BuildModel()
    {
        var doc = new Document { Title = "Example Tower" };
        doc.ProjectInformation.Number = "EX01";
        var titleBlock = doc.AddElement(new FamilySymbol
        {
            Name = "A1", FamilyName = "Title Block", Category = new Category(BuiltInCategory.OST_TitleBlocks),
            SheetWidth = 841 / 304.8, SheetHeight = 594 / 304.8
        });
        foreach (var (number, name) in new[] { ("A101", "Ground Floor Plan"), ("A102", "First Floor Plan"), ("A201", "Sections") })
        {
            var sheet = ViewSheet.Create(doc, titleBlock.Id);
            sheet.SheetNumber = number;
            sheet.Name = name;
            sheet.AddTextParameter("Drawn By", "EX");
        }

        var doorType = doc.AddElement(new FamilySymbol { Name = "900x2100", FamilyName = "Single Door", Category = new Category(BuiltInCategory.OST_Doors) });
        doorType.AddDoubleParameter("Width", 900 / 304.8, SpecTypeId.Length, UnitTypeId.Millimeters);
        foreach (var mark in new[] { "D01", "D02", "D03" })
        {
            var door = doc.AddElement(new FamilyInstance { Category = new Category(BuiltInCategory.OST_Doors), TypeId = doorType.Id });
            door.AddTextParameter("Mark", mark);
            door.AddDoubleParameter("Height", 2100 / 304.8, SpecTypeId.Length, UnitTypeId.Millimeters);
        }

        var schedule = doc.AddElement(new ViewSchedule(BuiltInCategory.OST_Doors) { Name = "Door Schedule" });
        schedule.Definition.AddField("Mark");
        schedule.Definition.AddField("Height");
        schedule.Definition.AddField("Width", ScheduleFieldType.ElementType);
        return doc;
    }
}
