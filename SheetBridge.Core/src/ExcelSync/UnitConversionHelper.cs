/*
 * Converts measurements between the units a user sees and internal units, in which length is feet,
 * area square feet, flow cubic feet per second and angle radians. Every conversion first reduces
 * the unit text to a canonical symbol through CanonicalizeUnit, so spellings such as "Millimetres"
 * or "sq m" reach the same case. TryParseToRevitInternalUnits accepts free text: it tries a
 * feet-and-inches form first, then a number with an optional unit, and uses a default unit when
 * none is written. Unknown units in the two conversion methods leave the value unchanged instead
 * of failing.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SheetBridge.Core.ExcelSync
{
    public static class UnitConversionHelper
    {
        /// <summary>
        /// Length factors give units per foot, so ToRevitInternalUnits divides by them and
        /// FromRevitInternalUnits multiplies; for example, 1000 mm / 304.8 = 3.2808 ft.
        /// </summary>
        public const double MillimetersPerFoot = 304.8;
        public const double CentimetersPerFoot = 30.48;
        public const double MetersPerFoot = 0.3048;
        public const double InchesPerFoot = 12.0;

        /// <summary>
        /// Each area factor is the square of its length factor: 0.3048² = 0.09290304 and 304.8² =
        /// 92903.04.
        /// </summary>
        public const double SquareMetersPerSquareFoot = 0.09290304;
        public const double SquareMillimetersPerSquareFoot = 92903.04;

        /// <summary>
        /// Litres in one cubic foot, 0.3048³ × 1000, so 1 l/s is about 0.035315 ft³/s. The cfm
        /// factor is 60 seconds per minute, so 120 cfm is 2 ft³/s.
        /// </summary>
        public const double LitersPerSecondPerCubicFootPerSecond = 28.316846592;
        public const double CfmPerCubicFootPerSecond = 60.0;

        /// <summary>
        /// Needs an apostrophe after the feet and matches forms such as 5'6", 5' 6 in, 5'-6" or
        /// just 5'. The feet may be negative or decimal; the inches are unsigned and optional.
        /// </summary>
        private static readonly Regex FeetInchesRegex = new Regex(
            @"^\s*(?<ft>-?\d+(?:\.\d+)?)\s*'\s*-?\s*(?:(?<in>\d+(?:\.\d+)?)\s*(?:""|in)?)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Needs a digit before any decimal point, then optional unit text that starts with a
        /// letter, one of ° ² ³ / -, or a space. "+5", ".5" and "1,5" therefore fail here.
        /// </summary>
        private static readonly Regex NumberWithUnitRegex = new Regex(
            @"^\s*(?<num>-?\d+(?:\.\d+)?)\s*(?<unit>[a-zA-Z°²³/\-\s][a-zA-Z0-9°²³/\-\s]*)?\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Unknown or blank unit text reaches the default case and returns the value unchanged. A
        /// known case converts, for example 90 deg gives π/2 ≈ 1.5708 rad.
        /// </summary>
        public static double ToRevitInternalUnits(double displayValue, string unitSymbol)
        {
            string canonical = CanonicalizeUnit(unitSymbol);
            switch (canonical)
            {
                case "mm": return displayValue / MillimetersPerFoot;
                case "cm": return displayValue / CentimetersPerFoot;
                case "m": return displayValue / MetersPerFoot;
                case "in": return displayValue / InchesPerFoot;
                case "ft": return displayValue;

                case "m2": return displayValue / SquareMetersPerSquareFoot;
                case "mm2": return displayValue / SquareMillimetersPerSquareFoot;
                case "ft2": return displayValue;

                case "l/s": return displayValue / LitersPerSecondPerCubicFootPerSecond;
                case "cfm": return displayValue / CfmPerCubicFootPerSecond;
                case "ft3/s": return displayValue;

                case "deg": return displayValue * (Math.PI / 180.0);
                case "rad": return displayValue;

                default: return displayValue;
            }
        }

        /// <summary>
        /// Inverse of ToRevitInternalUnits for each canonical unit, so 1.5708 rad shown in deg
        /// gives about 90; unknown units likewise pass through unchanged.
        /// </summary>
        public static double FromRevitInternalUnits(double internalValue, string unitSymbol)
        {
            string canonical = CanonicalizeUnit(unitSymbol);
            switch (canonical)
            {
                case "mm": return internalValue * MillimetersPerFoot;
                case "cm": return internalValue * CentimetersPerFoot;
                case "m": return internalValue * MetersPerFoot;
                case "in": return internalValue * InchesPerFoot;
                case "ft": return internalValue;

                case "m2": return internalValue * SquareMetersPerSquareFoot;
                case "mm2": return internalValue * SquareMillimetersPerSquareFoot;
                case "ft2": return internalValue;

                case "l/s": return internalValue * LitersPerSecondPerCubicFootPerSecond;
                case "cfm": return internalValue * CfmPerCubicFootPerSecond;
                case "ft3/s": return internalValue;

                case "deg": return internalValue * (180.0 / Math.PI);
                case "rad": return internalValue;

                default: return internalValue;
            }
        }

        public static bool TryParseToRevitInternalUnits(
            string rawInput,
            string defaultUnitSymbol,
            out double internalValue,
            out string error)
        {
            internalValue = 0.0;
            error = null;

            // Null, empty or whitespace-only input fails with an error instead of parsing as zero.
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                error = "Empty numeric value.";
                return false;
            }

            string trimmed = rawInput.Trim();

            Match feetInches = FeetInchesRegex.Match(trimmed);
            // A feet-and-inches match ignores defaultUnitSymbol. The regex guarantees both groups
            // are plain decimal numbers, so double.Parse cannot fail here; for 5'6" the result is
            // 5 + 6/12 = 5.5 ft.
            if (feetInches.Success)
            {
                double feetPart = double.Parse(feetInches.Groups["ft"].Value, CultureInfo.InvariantCulture);
                double inchesPart = feetInches.Groups["in"].Success && !string.IsNullOrEmpty(feetInches.Groups["in"].Value)
                    ? double.Parse(feetInches.Groups["in"].Value, CultureInfo.InvariantCulture)
                    : 0.0;

                // The feet sign applies to the inches too, so -5'-6" gives -5.5 ft, not -4.5, and
                // -0'-6" gives -0.5 ft.
                internalValue = !double.IsNegative(feetPart)
                    ? feetPart + (inchesPart / InchesPerFoot)
                    : feetPart - (inchesPart / InchesPerFoot);
                return true;
            }

            Match withUnit = NumberWithUnitRegex.Match(trimmed);
            if (!withUnit.Success)
            {
                error = $"Value '{trimmed}' is not a valid numeric or unit-qualified measurement.";
                return false;
            }

            // Rejects a failed parse and any NaN or infinite result, so only finite values reach
            // the conversion.
            if (!double.TryParse(withUnit.Groups["num"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedNum) ||
                double.IsNaN(parsedNum) || double.IsInfinity(parsedNum))
            {
                error = $"Value '{trimmed}' is not a finite number.";
                return false;
            }

            string suffix = withUnit.Groups["unit"].Value.Trim();
            // With no suffix the default unit applies, so "250" with default "mm" gives 250 /
            // 304.8 ≈ 0.8202 ft. The default is not checked, so an unknown default returns the
            // number unchanged.
            string effectiveUnit = string.IsNullOrEmpty(suffix) ? defaultUnitSymbol : suffix;

            // A written suffix must be a known unit; "1e3" parses as 1 with suffix "e3" and is
            // rejected here.
            if (!string.IsNullOrEmpty(suffix) && !IsKnownUnit(suffix))
            {
                error = $"Unrecognized unit suffix '{suffix}' in '{trimmed}'.";
                return false;
            }

            internalValue = ToRevitInternalUnits(parsedNum, effectiveUnit);
            return true;
        }

        public static bool IsKnownUnit(string unitSymbol)
        {
            return CanonicalizeUnit(unitSymbol) != null;
        }

        /// <summary>
        /// Returns null for blank or unrecognised text, which IsKnownUnit relies on. The lookup
        /// runs on the normalized form, so "Square Metres", "square_metres" and "SQM" all give
        /// "m2".
        /// </summary>
        public static string CanonicalizeUnit(string unitSymbol)
        {
            string normalized = NormalizeUnit(unitSymbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }

            switch (normalized)
            {
                case "mm":
                case "millimeter":
                case "millimetre":
                case "millimeters":
                case "millimetres":
                    return "mm";

                case "cm":
                case "centimeter":
                case "centimetre":
                case "centimeters":
                case "centimetres":
                    return "cm";

                case "meter":
                case "metre":
                case "meters":
                case "metres":
                case "m":
                    return "m";

                case "in":
                case "inches":
                case "inch":
                case "fractionalinches":
                case "decimalinches":
                    return "in";

                // Survey-foot and feet-and-inches names map to plain feet, and no survey-foot
                // correction is applied.
                case "ft":
                case "decimalfeet":
                case "foot":
                case "feet":
                case "feetandfractionalinches":
                case "feetfractionalinches":
                case "ussurveyfeet":
                    return "ft";

                case "m2":
                case "m²":
                case "squaremeter":
                case "squaremetre":
                case "squaremeters":
                case "squaremetres":
                case "sqm":
                    return "m2";

                case "sqmm":
                case "squaremillimeter":
                case "squaremillimetre":
                case "mm2":
                case "mm²":
                case "squaremillimeters":
                case "squaremillimetres":
                    return "mm2";

                case "squarefoot":
                case "squarefeet":
                case "sqft":
                case "ft2":
                case "ft²":
                    return "ft2";

                case "l/s":
                case "lps":
                case "literpersecond":
                case "litrepersecond":
                case "literspersecond":
                case "litrespersecond":
                    return "l/s";

                case "cfm":
                case "ft3/min":
                case "ft³/min":
                case "cubicfeetperminute":
                case "cubicfootperminute":
                    return "cfm";

                case "ft3/s":
                case "ft³/s":
                case "cfs":
                case "cubicfeetpersecond":
                case "cubicfootpersecond":
                    return "ft3/s";

                // "degreesminutesseconds" maps to plain degrees, so the value is still read as one
                // decimal number.
                case "degree":
                case "deg":
                case "decimaldegrees":
                case "degrees":
                case "degreesminutesseconds":
                case "°":
                    return "deg";

                case "radian":
                case "rad":
                case "radians":
                    return "rad";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Lowercases, then removes spaces, hyphens and underscores, so "Cubic-Feet per Minute"
        /// becomes "cubicfeetperminute"; null becomes an empty string.
        /// </summary>
        private static string NormalizeUnit(string unitSymbol)
        {
            return (unitSymbol ?? string.Empty)
                .Trim()
                .ToLowerInvariant()
                .Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty);
        }
    }
}
