/*
 * Identifies the paper a title block was drawn for. Its width and height in feet are converted to
 * millimetres and compared with a fixed table of ISO A and B sizes. The result names the closest
 * size within the tolerance and the orientation, or reports a custom size or a missing title block
 * with a warning.
 */
using System;
using System.Globalization;

namespace SheetBridge.Core.PaperSize
{
    /// <summary>
    /// Custom, the default, means no standard size. A0 to A4 and B0 to B8 are the ISO A and B
    /// sizes.
    /// </summary>
    public enum StandardPaperSize
    {
        Custom,
        A0,
        A1,
        A2,
        A3,
        A4,
        B0,
        B1,
        B2,
        B3,
        B4,
        B5,
        B6,
        B7,
        B8
    }

    public enum SheetOrientation
    {
        Portrait,
        Landscape
    }

    public sealed class PaperMatchResult
    {
        public StandardPaperSize PaperSize { get; init; }
        public SheetOrientation Orientation { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string WarningMessage { get; init; } = string.Empty;
    }

    public sealed class TitleBlockPaperMatcher
    {
        /// <summary>
        /// Exact, since one foot is defined as 304.8 mm.
        /// </summary>
        private const double MillimetersPerFoot = 304.8;

        /// <summary>
        /// Short and long side in mm, portrait.
        /// </summary>
        private static readonly (StandardPaperSize Size, string Name, double ShortMm, double LongMm)[] Sizes =
        {
            (StandardPaperSize.A0, "ISO A0", 841.0, 1189.0),
            (StandardPaperSize.A1, "ISO A1", 594.0, 841.0),
            (StandardPaperSize.A2, "ISO A2", 420.0, 594.0),
            (StandardPaperSize.A3, "ISO A3", 297.0, 420.0),
            (StandardPaperSize.A4, "ISO A4", 210.0, 297.0),
            (StandardPaperSize.B0, "ISO B0", 1000.0, 1414.0),
            (StandardPaperSize.B1, "ISO B1", 707.0, 1000.0),
            (StandardPaperSize.B2, "ISO B2", 500.0, 707.0),
            (StandardPaperSize.B3, "ISO B3", 353.0, 500.0),
            (StandardPaperSize.B4, "ISO B4", 250.0, 353.0),
            (StandardPaperSize.B5, "ISO B5", 176.0, 250.0),
            (StandardPaperSize.B6, "ISO B6", 125.0, 176.0),
            (StandardPaperSize.B7, "ISO B7", 88.0, 125.0),
            (StandardPaperSize.B8, "ISO B8", 62.0, 88.0)
        };

        /// <summary>
        /// Sides are compared in mm in either orientation, and the closest size within the
        /// tolerance wins. No title block or no size within tolerance gives Custom with a warning.
        /// </summary>
        public PaperMatchResult MatchFromFeet(double widthFeet, double heightFeet, double toleranceMm)
        {
            // Signs are dropped. For example, 2.7588 × 1.9488 ft becomes about 840.9 × 594.0 mm.
            double widthMm = Math.Abs(widthFeet) * MillimetersPerFoot;
            double heightMm = Math.Abs(heightFeet) * MillimetersPerFoot;
            // Equal sides count as portrait.
            var orientation = widthMm > heightMm ? SheetOrientation.Landscape : SheetOrientation.Portrait;

            // A zero side counts as no title block. The orientation is computed before this test
            // and is still reported.
            if (widthMm <= 0.0 || heightMm <= 0.0)
            {
                return new PaperMatchResult
                {
                    Orientation = orientation,
                    DisplayName = "No title block",
                    WarningMessage = "No title block found; the sheet's own size is used for the PDF."
                };
            }

            // Comparing short side with short side and long with long makes the match independent
            // of orientation.
            double shortMm = Math.Min(widthMm, heightMm);
            double longMm = Math.Max(widthMm, heightMm);
            int best = -1;
            double bestDeviation = double.MaxValue;
            for (int i = 0; i < Sizes.Length; i++)
            {
                // The deviation is the larger of the two side errors. For example, 840.9 × 594.0
                // mm against A1 (594 × 841) gives max(0.0, 0.1) = 0.1 mm.
                double deviation = Math.Max(Math.Abs(Sizes[i].ShortMm - shortMm), Math.Abs(Sizes[i].LongMm - longMm));
                // Strict less-than keeps the earlier table entry on a tie, and a negative
                // tolerance never matches.
                if (deviation <= toleranceMm && deviation < bestDeviation)
                {
                    best = i;
                    bestDeviation = deviation;
                }
            }

            // Shown in drawn order, rounded to whole mm with invariant formatting, for example
            // '841 x 594 mm'.
            string size = string.Format(CultureInfo.InvariantCulture, "{0:0} x {1:0} mm", widthMm, heightMm);
            if (best < 0)
            {
                return new PaperMatchResult
                {
                    Orientation = orientation,
                    DisplayName = "Custom " + size,
                    WarningMessage = $"Title block size {size} matches no standard paper size within {toleranceMm.ToString(CultureInfo.InvariantCulture)} mm."
                };
            }

            // A match carries no warning, so WarningMessage stays empty.
            return new PaperMatchResult
            {
                PaperSize = Sizes[best].Size,
                Orientation = orientation,
                DisplayName = Sizes[best].Name
            };
        }
    }
}
