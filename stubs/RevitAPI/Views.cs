// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

public class View : Element
{
    public bool IsTemplate { get; set; }
}

/// <summary>A sheet (category "Sheets"); its number and name are also its "Sheet Number" and "Sheet Name" text parameters.</summary>
public class ViewSheet : View
{
    private readonly Parameter _number;
    private readonly Parameter _name;

    public ViewSheet()
    {
        Category = new Category(BuiltInCategory.OST_Sheets);
        _number = AddTextParameter("Sheet Number", string.Empty);
        _name = AddTextParameter("Sheet Name", string.Empty);
    }

    public string SheetNumber
    {
        get => _number.Text ?? string.Empty;
        set => _number.Text = value;
    }

    public override string Name
    {
        get => _name.Text ?? string.Empty;
        set => _name.Text = value;
    }

    public bool IsPlaceholder { get; set; }

    /// <summary>Ids of the views placed on this sheet; <see cref="GetAllPlacedViews"/> returns a copy.</summary>
    public ISet<ElementId> PlacedViewIds { get; } = new HashSet<ElementId>();

    public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(PlacedViewIds);

    /// <summary>
    /// Adds a new sheet to the document and, when the type id is valid, a title block instance of that
    /// FamilySymbol owned by the sheet, sized SheetWidth by SheetHeight feet.
    /// </summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        ArgumentNullException.ThrowIfNull(document);
        FamilySymbol? symbol = null;
        if (titleBlockTypeId is not null && titleBlockTypeId != ElementId.InvalidElementId)
        {
            symbol = document.GetElement(titleBlockTypeId) as FamilySymbol
                     ?? throw new ArgumentException("The title block type id is not a FamilySymbol of the document.", nameof(titleBlockTypeId));
        }

        var sheet = document.AddElement(new ViewSheet());
        if (symbol is not null)
        {
            document.AddElement(new FamilyInstance
            {
                Name = symbol.Name,
                Category = new Category(BuiltInCategory.OST_TitleBlocks),
                TypeId = symbol.Id,
                OwnerViewId = sheet.Id,
                BoundingBox = new BoundingBoxXYZ { Max = new XYZ(symbol.SheetWidth, symbol.SheetHeight, 0) }
            });
        }
        return sheet;
    }
}

/// <summary>A schedule of one category: it shows that category's elements that are not types.</summary>
public class ViewSchedule(BuiltInCategory scheduledCategory) : View
{
    public BuiltInCategory ScheduledCategory { get; } = scheduledCategory;
    public ScheduleDefinition Definition { get; } = new();
    public bool IsTitleblockRevisionSchedule { get; set; }
    public bool IsInternalKeynoteSchedule { get; set; }
}

public sealed record ScheduleFieldId(int Value);

public enum ScheduleFieldType { Instance, ElementType, Count }

public sealed class ScheduleField
{
    private readonly string _name;

    internal ScheduleField(string name, ScheduleFieldType fieldType)
    {
        _name = name;
        FieldType = fieldType;
    }

    public ScheduleFieldType FieldType { get; }
    public bool IsHidden { get; set; }
    public bool IsCalculatedField { get; set; }
    public bool IsCombinedParameterField { get; set; }

    public string GetName() => _name;
}

public sealed class ScheduleDefinition
{
    private readonly List<(ScheduleFieldId Id, ScheduleField Field)> _fields = [];

    /// <summary>Appends a field (a column) and returns it.</summary>
    public ScheduleField AddField(string name, ScheduleFieldType fieldType = ScheduleFieldType.Instance)
    {
        var field = new ScheduleField(name, fieldType);
        _fields.Add((new ScheduleFieldId(_fields.Count), field));
        return field;
    }

    public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.Id).ToList();

    public ScheduleField GetField(ScheduleFieldId fieldId) =>
        _fields.FirstOrDefault(f => f.Id == fieldId).Field
        ?? throw new ArgumentException("No such field in this schedule.", nameof(fieldId));
}

public class ViewSheetSet : Element
{
    public IList<View> Views { get; } = new List<View>();
}
