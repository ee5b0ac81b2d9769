// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    OST_Sheets,
    OST_Doors,
    OST_Windows,
    OST_Rooms,
    OST_MechanicalEquipment,
    OST_ElectricalEquipment,
    OST_Walls,
    OST_StructuralFraming,
    OST_Furniture,
    OST_PlumbingFixtures,
    OST_TitleBlocks
}

public enum BuiltInParameter { SHEET_CURRENT_REVISION, SHEET_CURRENT_REVISION_ID }

public sealed class ElementId(long value) : IEquatable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new(-1);

    public long Value { get; } = value;

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

/// <summary>A category; its name defaults to the spaced enum name ("OST_TitleBlocks" gives "Title Blocks").</summary>
public sealed class Category(BuiltInCategory builtInCategory, string? name = null)
{
    public BuiltInCategory BuiltInCategory { get; } = builtInCategory;
    public string Name { get; } = name ?? Regex.Replace(builtInCategory.ToString()[4..], "(?<=[a-z])(?=[A-Z])", " ");
}

public sealed record XYZ(double X, double Y, double Z);

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new(0, 0, 0);
    public XYZ Max { get; set; } = new(0, 0, 0);
}

public class Element
{
    private readonly List<Parameter> _parameters = [];
    private readonly Dictionary<BuiltInParameter, Parameter> _builtIn = [];

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    internal Document? Document { get; set; }
    public virtual string Name { get; set; } = string.Empty;
    public Category? Category { get; set; }
    public IEnumerable<Parameter> Parameters => _parameters;

    /// <summary>The id of this element's type; <see cref="GetTypeId"/> returns it.</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

    /// <summary>The box <see cref="get_BoundingBox"/> returns, in feet; null when none.</summary>
    public BoundingBoxXYZ? BoundingBox { get; set; }

    public ElementId GetTypeId() => TypeId;
    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;
    public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
    public Parameter? get_Parameter(BuiltInParameter id) => _builtIn.GetValueOrDefault(id);

    /// <summary>Makes <see cref="get_Parameter"/> return this parameter (which need not be in <see cref="Parameters"/>).</summary>
    public void SetBuiltInParameter(BuiltInParameter id, Parameter parameter) => _builtIn[id] = parameter;

    public Parameter AddTextParameter(string name, string? value, bool isReadOnly = false) =>
        Add(new Parameter(name, StorageType.String, SpecTypeId.String.Text, null, isReadOnly) { Text = value });

    public Parameter AddIntegerParameter(string name, int value, bool isReadOnly = false) =>
        Add(new Parameter(name, StorageType.Integer, SpecTypeId.Int.Integer, null, isReadOnly) { Integer = value });

    public Parameter AddYesNoParameter(string name, bool value, bool isReadOnly = false) =>
        Add(new Parameter(name, StorageType.Integer, SpecTypeId.Boolean.YesNo, null, isReadOnly) { Integer = value ? 1 : 0 });

    /// <summary>
    /// A double stored in internal units (feet, square feet, radians). The display unit defaults to
    /// feet, square feet or degrees for Length, Area or Angle, and to General otherwise.
    /// </summary>
    public Parameter AddDoubleParameter(string name, double internalValue, ForgeTypeId spec,
        ForgeTypeId? displayUnit = null, bool isReadOnly = false) =>
        Add(new Parameter(name, StorageType.Double, spec, displayUnit, isReadOnly) { Double = internalValue });

    public Parameter AddElementIdParameter(string name, ElementId value, bool isReadOnly = false) =>
        Add(new Parameter(name, StorageType.ElementId, new ForgeTypeId(string.Empty), null, isReadOnly) { Id = value });

    private Parameter Add(Parameter parameter)
    {
        _parameters.Add(parameter);
        return parameter;
    }
}

public class ElementType : Element
{
    public string FamilyName { get; set; } = string.Empty;
}

public class FamilySymbol : ElementType
{
    public bool IsActive { get; set; }

    /// <summary>Title block sheet size in feet; <see cref="ViewSheet.Create"/> gives its instance this size.</summary>
    public double SheetWidth { get; set; }
    public double SheetHeight { get; set; }

    public void Activate() => IsActive = true;
}

public class FamilyInstance : Element
{
}

public class ProjectInfo : Element
{
    public string Number { get; set; } = string.Empty;
}
