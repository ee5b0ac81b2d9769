// Stand-in for the Revit API (RevitAPIUI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Succeeded, Failed, Cancelled }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

/// <summary>
/// ElementSet has no members in this stub, unlike the Revit class, which is a collection of
/// elements.
/// </summary>
public class ElementSet
{
}

/// <summary>The ribbon as an add-in builds it: tabs, each holding panels.</summary>
public class UIControlledApplication
{
    private readonly List<(string Tab, List<RibbonPanel> Panels)> _tabs = [];

    public IReadOnlyList<string> Tabs => _tabs.Select(t => t.Tab).ToList();

    public void CreateRibbonTab(string tabName)
    {
        if (_tabs.Any(t => t.Tab == tabName))
            throw new ArgumentException($"A tab named '{tabName}' already exists.", nameof(tabName));
        _tabs.Add((tabName, []));
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        var tab = _tabs.FirstOrDefault(t => t.Tab == tabName);
        if (tab.Panels is null)
            throw new ArgumentException($"There is no tab named '{tabName}'.", nameof(tabName));
        var panel = new RibbonPanel(panelName);
        tab.Panels.Add(panel);
        return panel;
    }

    public IReadOnlyList<RibbonPanel> GetRibbonPanels(string tabName) =>
        _tabs.FirstOrDefault(t => t.Tab == tabName).Panels ?? [];
}

public class RibbonPanel
{
    private readonly List<PushButtonData?> _items = [];

    internal RibbonPanel(string name) => Name = name;

    public string Name { get; }

    /// <summary>The buttons in order; a null entry is a separator.</summary>
    public IReadOnlyList<PushButtonData?> Items => _items;

    /// <summary>
    /// AddItem returns nothing here, while Revit's RibbonPanel.AddItem returns the RibbonItem it
    /// creates.
    /// </summary>
    public void AddItem(PushButtonData item) => _items.Add(item);

    public void AddSeparator() => _items.Add(null);
}

public class PushButtonData(string name, string text, string assemblyName, string className)
{
    public string Name { get; } = name;
    public string Text { get; } = text;
    public string AssemblyName { get; } = assemblyName;
    public string ClassName { get; } = className;
    public string? ToolTip { get; set; }
    public ImageSource? LargeImage { get; set; }
    public ImageSource? Image { get; set; }
}

public class UIDocument(Document document)
{
    public Document Document { get; } = document;
}

public class UIApplication(UIDocument? activeUIDocument = null)
{
    /// <summary>
    /// ActiveUIDocument has a setter in this stub; in Revit the property is read-only.
    /// </summary>
    public UIDocument? ActiveUIDocument { get; set; } = activeUIDocument;
}

public class ExternalCommandData(UIApplication application)
{
    public UIApplication Application { get; } = application;
}
