// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>Filters the document's elements; every filter narrows the same collector and returns it.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    public FilteredElementCollector(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _elements = document.Elements;
    }

    /// <summary>
    /// The elements a view shows: for a schedule, the elements of its category that are not types;
    /// for any other view, the elements it owns (OwnerViewId).
    /// </summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        ArgumentNullException.ThrowIfNull(document);
        _elements = document.GetElement(viewId) switch
        {
            ViewSchedule schedule => document.Elements.Where(e =>
                e is not ElementType && e.Category?.BuiltInCategory == schedule.ScheduledCategory),
            View => document.Elements.Where(e => e.OwnerViewId == viewId),
            _ => throw new ArgumentException("The id is not a view of the document.", nameof(viewId))
        };
    }

    public FilteredElementCollector OfClass(Type type)
    {
        _elements = _elements.Where(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category)
    {
        _elements = _elements.Where(e => e.Category?.BuiltInCategory == category);
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _elements = _elements.Where(e => e is not ElementType);
        return this;
    }

    public IList<Element> ToElements() => _elements.ToList();

    public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
