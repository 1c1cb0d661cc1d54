using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Scores how likely a drawing style is meant to be a given standard style, from 0 (no
    /// likeness) to 100, for the suggested matches of StyleReviewBuilder.
    /// </summary>
    public static class StyleMatchScorer
    {
        // Scores at or above this are acted on; lower ones stay visible suggestions.
        private const int Threshold = 70;

        private const int NameWeight = 40;
        private const double Tolerance = 0.001;

        // Words and numbers of a name: "Romans_2.5" gives ROMANS and 2.5, "DIM-1-100" gives DIM, 1, 100.
        private static readonly Regex TokenPattern = new Regex(@"\p{L}+|\d+(?:\.\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Name likeness, up to 40 (see NameSimilarity), plus 30 when the fonts are equivalent
        /// (StyleFontResolver; a missing font never matches), plus the shape, up to 30: 15 for
        /// the same height (both 0, variable, counts as the same), 10 for the same width factor,
        /// 5 for the same oblique angle. The shape counts only when the name or the font already
        /// scored, so two unrelated styles that share default proportions score 0.
        /// </summary>
        public static int ScoreTextStyle(TextStyleStandard current, TextStyleStandard standard)
        {
            if (current == null || standard == null) return 0;

            int identity = (int)Math.Round(NameWeight * NameSimilarity(current.Name, standard.Name));
            if (!string.IsNullOrWhiteSpace(current.FontName) && !string.IsNullOrWhiteSpace(standard.FontName)
                && StyleFontResolver.IsEquivalent(current.FontName, standard.FontName))
                identity += 30;

            int shape = 0;
            if (Math.Abs(current.Height - standard.Height) <= Tolerance) shape += 15;
            if (Math.Abs(current.WidthFactor - standard.WidthFactor) <= 0.01) shape += 10;
            if (Math.Abs(current.ObliqueAngle - standard.ObliqueAngle) <= 0.01) shape += 5;

            return identity > 0 ? identity + shape : 0;
        }

        /// <summary>
        /// Name likeness, up to 40 (see NameSimilarity), plus the settings, up to 60: 10 each for
        /// the same unit format, precision, text height, arrow size and text style (names compared
        /// by StyleNameNormalizer, two empty names alike), 5 each for the same linear scale factor
        /// and dimension scale. The settings count only when the name scored or all of them
        /// match, so an unrelated style that merely shares the usual defaults scores 0.
        /// </summary>
        public static int ScoreDimStyle(DimStyleStandard current, DimStyleStandard standard)
        {
            if (current == null || standard == null) return 0;

            int name = (int)Math.Round(NameWeight * NameSimilarity(current.Name, standard.Name));

            int settings = 0;
            if (current.UnitFormat == standard.UnitFormat) settings += 10;
            if (current.Precision == standard.Precision) settings += 10;
            if (Math.Abs(current.TextHeight - standard.TextHeight) <= Tolerance) settings += 10;
            if (Math.Abs(current.ArrowSize - standard.ArrowSize) <= Tolerance) settings += 10;
            bool noTextStyles = string.IsNullOrWhiteSpace(current.TextStyleName) && string.IsNullOrWhiteSpace(standard.TextStyleName);
            if (noTextStyles || StyleNameNormalizer.IsEquivalent(current.TextStyleName, standard.TextStyleName)) settings += 10;
            if (Math.Abs(current.LinearScaleFactor - standard.LinearScaleFactor) <= Tolerance) settings += 5;
            if (Math.Abs(current.DimScale - standard.DimScale) <= Tolerance) settings += 5;

            return name > 0 || settings == 60 ? name + settings : 0;
        }

        /// <summary>True when a score is at least 70.</summary>
        public static bool IsAboveThreshold(int score)
        {
            return score >= Threshold;
        }

        /// <summary>
        /// 1 for equivalent names (StyleNameNormalizer); otherwise the Dice coefficient of the
        /// two names' sets of words and numbers, case ignored: 2 x shared / (count A + count B).
        /// For example "ROMANS 2.5" and "Romans-3.5" share ROMANS of 2 + 2 tokens, giving 0.5.
        /// </summary>
        private static double NameSimilarity(string a, string b)
        {
            if (StyleNameNormalizer.IsEquivalent(a, b)) return 1.0;
            var ta = Tokens(a);
            var tb = Tokens(b);
            if (ta.Count == 0 || tb.Count == 0) return 0.0;
            int shared = ta.Count(tb.Contains);
            return 2.0 * shared / (ta.Count + tb.Count);
        }

        private static HashSet<string> Tokens(string name)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(name)) return set;
            foreach (Match m in TokenPattern.Matches(name.ToUpperInvariant()))
                set.Add(m.Value);
            return set;
        }
    }
}
