// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model so the add-in builds and runs without Revit.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

public enum StorageType { None, Integer, Double, String, ElementId }

public sealed class Definition
{
    private readonly ForgeTypeId _dataType;

    internal Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        _dataType = dataType;
    }

    public string Name { get; }
    public ForgeTypeId GetDataType() => _dataType;
}

/// <summary>A parameter holding one value; made with the Element.Add...Parameter methods.</summary>
public sealed class Parameter
{
    private static readonly Regex NumberWithUnit =
        new(@"^\s*(?<num>[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(?<unit>.*?)\s*$");

    private readonly ForgeTypeId _unit;

    internal Parameter(string name, StorageType storageType, ForgeTypeId dataType, ForgeTypeId? displayUnit, bool isReadOnly)
    {
        Definition = new Definition(name, dataType);
        StorageType = storageType;
        IsReadOnly = isReadOnly;
        _unit = displayUnit ?? UnitUtils.DefaultUnitFor(dataType);
        if (UnitUtils.SpecOf(_unit) is { } unitSpec && unitSpec != dataType)
            throw new ArgumentException($"Unit {_unit} does not measure {dataType}.", nameof(displayUnit));
    }

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; set; }

    internal string? Text { get; set; }
    internal int Integer { get; set; }
    internal double Double { get; set; }
    internal ElementId Id { get; set; } = ElementId.InvalidElementId;

    /// <summary>The display unit (General for values that are not measured).</summary>
    public ForgeTypeId GetUnitTypeId() => _unit;

    public string? AsString() => StorageType == StorageType.String ? Text : null;
    public int AsInteger() => StorageType == StorageType.Integer ? Integer : 0;
    public double AsDouble() => StorageType == StorageType.Double ? Double : 0;

    public string? AsValueString() => StorageType switch
    {
        StorageType.String => Text,
        StorageType.Integer when Definition.GetDataType() == SpecTypeId.Boolean.YesNo => Integer == 0 ? "No" : "Yes",
        StorageType.Integer => Integer.ToString(CultureInfo.InvariantCulture),
        StorageType.Double => FormatDouble(),
        StorageType.ElementId => Id.ToString(),
        _ => null
    };

    public bool Set(string value)
    {
        if (!CanSet(StorageType.String)) return false;
        Text = value;
        return true;
    }

    public bool Set(int value)
    {
        if (!CanSet(StorageType.Integer)) return false;
        Integer = value;
        return true;
    }

    public bool Set(double value)
    {
        if (!CanSet(StorageType.Double)) return false;
        Double = value;
        return true;
    }

    /// <summary>
    /// Text as typed: a string is stored as is, an integer parsed, and a double parsed with an
    /// optional unit suffix ("250 mm", "2.5 m", "3 ft"); a bare number is in the display unit.
    /// </summary>
    public bool SetValueString(string text)
    {
        if (IsReadOnly || text is null) return false;
        switch (StorageType)
        {
            case StorageType.String:
                return Set(text);
            case StorageType.Integer:
                return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && Set(i);
            case StorageType.Double:
                // Only one number followed by one suffix from the Units table is understood, so a
                // feet-and-inches entry such as 5' 6" gives false here, whereas Revit parses it.
                var match = NumberWithUnit.Match(text);
                if (!match.Success
                    || !double.TryParse(match.Groups["num"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    return false;
                var suffix = match.Groups["unit"].Value;
                var unit = suffix.Length == 0 ? _unit : UnitUtils.UnitForSuffix(suffix, Definition.GetDataType());
                return unit is not null && Set(UnitUtils.ConvertToInternalUnits(n, unit));
            default:
                return false;
        }
    }

    private bool CanSet(StorageType storageType) => !IsReadOnly && StorageType == storageType;

    private string FormatDouble()
    {
        // Revit formats by the project's unit settings; this stub always uses the parameter's own
        // display unit, four decimals at most and the invariant culture, so 0.5 internal feet
        // shown in millimeters gives "152.4 mm".
        var number = Math.Round(UnitUtils.ConvertFromInternalUnits(Double, _unit), 4).ToString("0.####", CultureInfo.InvariantCulture);
        var symbol = UnitUtils.SymbolOf(_unit);
        return symbol.Length == 0 ? number : symbol == "°" ? number + symbol : number + " " + symbol;
    }
}

public sealed class ForgeTypeId(string typeId) : IEquatable<ForgeTypeId>
{
    public string TypeId { get; } = typeId ?? string.Empty;

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;

    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class SpecTypeId
{
    /// <summary>
    /// These ids are short fixed strings, not the schema identifiers Revit returns from TypeId, so
    /// comparing TypeId text with Revit's own strings finds no match.
    /// </summary>
    public static ForgeTypeId Length { get; } = new("spec:length");
    public static ForgeTypeId Area { get; } = new("spec:area");
    public static ForgeTypeId Angle { get; } = new("spec:angle");
    public static ForgeTypeId Number { get; } = new("spec:number");

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("spec:yesno");
    }

    public static class Int
    {
        public static ForgeTypeId Integer { get; } = new("spec:integer");
    }

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("spec:text");
    }
}

public static class UnitTypeId
{
    public static ForgeTypeId Millimeters { get; } = new("unit:millimeters");
    public static ForgeTypeId Centimeters { get; } = new("unit:centimeters");
    public static ForgeTypeId Meters { get; } = new("unit:meters");
    public static ForgeTypeId Feet { get; } = new("unit:feet");
    public static ForgeTypeId Inches { get; } = new("unit:inches");
    public static ForgeTypeId SquareMeters { get; } = new("unit:squareMeters");
    public static ForgeTypeId SquareFeet { get; } = new("unit:squareFeet");
    public static ForgeTypeId Degrees { get; } = new("unit:degrees");
    public static ForgeTypeId Radians { get; } = new("unit:radians");
    public static ForgeTypeId General { get; } = new("unit:general");
}

public static class UnitUtils
{
    private sealed record Unit(ForgeTypeId Id, ForgeTypeId? Spec, double PerInternal, string Label, string Symbol, params string[] Suffixes);

    // Each unit: what it measures (null: nothing), display units per internal unit, label, symbol, typed suffixes.
    private static readonly Unit[] Units =
    [
        new(UnitTypeId.Millimeters, SpecTypeId.Length, 304.8, "Millimeters", "mm", "mm"),
        new(UnitTypeId.Centimeters, SpecTypeId.Length, 30.48, "Centimeters", "cm", "cm"),
        new(UnitTypeId.Meters, SpecTypeId.Length, 0.3048, "Meters", "m", "m"),
        new(UnitTypeId.Feet, SpecTypeId.Length, 1.0, "Feet", "ft", "ft", "'"),
        new(UnitTypeId.Inches, SpecTypeId.Length, 12.0, "Inches", "in", "in", "\""),
        new(UnitTypeId.SquareMeters, SpecTypeId.Area, 0.09290304, "Square Meters", "m²", "m²", "m2"),
        new(UnitTypeId.SquareFeet, SpecTypeId.Area, 1.0, "Square Feet", "ft²", "ft²", "ft2"),
        new(UnitTypeId.Degrees, SpecTypeId.Angle, 180.0 / Math.PI, "Degrees", "°", "°", "deg"),
        new(UnitTypeId.Radians, SpecTypeId.Angle, 1.0, "Radians", "rad", "rad"),
        new(UnitTypeId.General, null, 1.0, "General", "")
    ];

    /// <summary>
    /// Only Length, Area and Angle count as measurable here, while Revit also counts its many other
    /// measured specs, such as volume.
    /// </summary>
    public static bool IsMeasurableSpec(ForgeTypeId spec) =>
        spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Angle;

    /// <summary>
    /// Only the ten units in the Units table are known here; any other unit makes Find throw
    /// ArgumentException.
    /// </summary>
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Find(unit).PerInternal;

    public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Find(unit).PerInternal;

    internal static string Label(ForgeTypeId unit) => Find(unit).Label;
    internal static string SymbolOf(ForgeTypeId unit) => Find(unit).Symbol;
    internal static ForgeTypeId? SpecOf(ForgeTypeId unit) => Find(unit).Spec;

    internal static ForgeTypeId DefaultUnitFor(ForgeTypeId spec) =>
        spec == SpecTypeId.Length ? UnitTypeId.Feet
        : spec == SpecTypeId.Area ? UnitTypeId.SquareFeet
        : spec == SpecTypeId.Angle ? UnitTypeId.Degrees
        : UnitTypeId.General;

    /// <summary>The unit a typed suffix names, if it measures the given spec; else null.</summary>
    internal static ForgeTypeId? UnitForSuffix(string suffix, ForgeTypeId spec) =>
        Units.FirstOrDefault(u => u.Spec == spec && u.Suffixes.Contains(suffix, StringComparer.OrdinalIgnoreCase))?.Id;

    private static Unit Find(ForgeTypeId unit) =>
        Units.FirstOrDefault(u => u.Id == unit) ?? throw new ArgumentException($"Unknown unit '{unit}'.", nameof(unit));
}

public static class LabelUtils
{
    public static string GetLabelForUnit(ForgeTypeId unit) => UnitUtils.Label(unit);
}
