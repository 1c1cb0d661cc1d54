/*
 * Turns dimension-style and text-style definitions into lists of PropertyLine rows for display,
 * either one style at a time in Value or as current/target pairs in CurrentValue and TargetValue.
 * Each row gets its Category from StylePolicy.GetCategory, keyed by the style kind and the
 * property name. Its IsDifferent flag comes from HasDiff, which looks the property name up in the
 * supplied DiffAnalysis. Numbers are turned into text here, so rows carry strings only. A
 * text-style height of zero is shown as a "Variable" label, built from the entity range or sample
 * data the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalio.Plugin;

namespace Ai
{
    /// <summary>
    /// Resolves current and target property values into a List&lt;PropertyLine&gt;
    /// for DataTemplate rendering.
    /// </summary>
    internal static class PropertyLineBuilder
    {
        /// <summary>
        /// Sentinel lines produced when one side of the comparison is missing.
        /// Defined once so both single-style builders return identical sequences and
        /// callers don't have to allocate their own per-row wrapper.
        /// </summary>
        static readonly IReadOnlyList<PropertyLine> _sentinelNewStyle = new[]
        {
            new PropertyLine { Name = "(new style)", Value = "", Category = DiffCategory.Informational },
        };
        /// <summary>
        /// Both sentinels are single array instances shared by every call, so a caller that cast
        /// one back to an array and changed it would change that row for all later calls.
        /// </summary>
        static readonly IReadOnlyList<PropertyLine> _sentinelNoTarget = new[]
        {
            new PropertyLine { Name = "(no target)", Value = "", Category = DiffCategory.Informational },
        };

        /// <summary>
        /// Resolve properties for a single style.
        /// If style is null and isCurrent is false, returns one-element "(new style)" list.
        /// If style is null and isCurrent is true, returns one-element "(no target)" list.
        /// </summary>
        public static IReadOnlyList<PropertyLine> BuildDimStyleLines(DimStyleStandard? s, DiffAnalysis? analysis, bool isCurrent)
        {
            // A null style returns a shared sentinel straight away, so the analysis argument is
            // not consulted for it.
            if (s == null)
            {
                return isCurrent ? _sentinelNoTarget : _sentinelNewStyle;
            }

            // The single-style view has ten rows, four fewer than CompareDimStyles: the tolerance
            // precision, extension line offset, extension line extension and dimension line gap
            // rows are not produced here.
            var lines = new List<PropertyLine>();

            // Text / Linear properties
            AddDimLine(lines, analysis, "UnitFormat", s.UnitFormat.ToString());
            AddDimLine(lines, analysis, "Precision", s.Precision.ToString());
            // "G4" keeps at most four significant digits, e.g. 0.18 stays "0.18" while 123.456
            // becomes "123.5"; formatting follows the current culture.
            AddDimLine(lines, analysis, "LinearScaleFactor", s.LinearScaleFactor.ToString("G4"));
            AddDimLine(lines, analysis, "TextHeight", s.TextHeight.ToString("G4"));
            AddDimLine(lines, analysis, "ArrowSize", s.ArrowSize.ToString("G4"));
            AddDimLine(lines, analysis, "DimScale", s.DimScale.ToString("G4"));
            // Null names become "" so every row's Value is a non-null string.
            AddDimLine(lines, analysis, "TextStyleName", s.TextStyleName ?? "");
            AddDimLine(lines, analysis, "ArrowBlock1", s.ArrowBlock1 ?? "");
            AddDimLine(lines, analysis, "DimensionLineColor", s.DimensionLineColor.ToString());
            AddDimLine(lines, analysis, "TextColor", s.TextColor.ToString());

            // Row order is the order of the calls above, which is the order a template bound to
            // this list shows them in.
            return lines;
        }

        /// <summary>
        /// Resolve properties for a TextStyleStandard (sentinel line when null)
        /// </summary>
        public static IReadOnlyList<PropertyLine> BuildTextStyleLines(TextStyleStandard? s, DiffAnalysis? analysis, bool isCurrent)
        {
            if (s == null)
            {
                return isCurrent ? _sentinelNoTarget : _sentinelNewStyle;
            }

            var lines = new List<PropertyLine>();

            // Five rows; null font names become "".
            AddTextLine(lines, analysis, "FontName", s.FontName ?? "");
            AddTextLine(lines, analysis, "BigFontName", s.BigFontName ?? "");
            // Height is formatted plainly here, so a zero height shows "0" rather than the
            // "Variable" label CompareTextStyles produces.
            AddTextLine(lines, analysis, "Height", s.Height.ToString("G4"));
            // "G3" keeps three significant digits, e.g. 1.2345 becomes "1.23".
            AddTextLine(lines, analysis, "WidthFactor", s.WidthFactor.ToString("G3"));
            AddTextLine(lines, analysis, "ObliqueAngle", s.ObliqueAngle.ToString("G3"));

            return lines;
        }

        /// <summary>
        /// Category is looked up under the "dimstyle" key; IsDifferent is true when any diff in the
        /// analysis names this property, ignoring case.
        /// </summary>
        static void AddDimLine(List<PropertyLine> lines, DiffAnalysis? analysis, string name, string value)
        {
            var cat = StylePolicy.GetCategory("dimstyle", name);
            bool isDiff = HasDiff(analysis, name);
            lines.Add(new PropertyLine
            {
                Name = name,
                Value = value,
                Category = cat,
                IsDifferent = isDiff,
            });
        }

        /// <summary>
        /// Same as AddDimLine except the category is looked up under the "textstyle" key.
        /// </summary>
        static void AddTextLine(List<PropertyLine> lines, DiffAnalysis? analysis, string name, string value)
        {
            var cat = StylePolicy.GetCategory("textstyle", name);
            bool isDiff = HasDiff(analysis, name);
            lines.Add(new PropertyLine
            {
                Name = name,
                Value = value,
                Category = cat,
                IsDifferent = isDiff,
            });
        }

        // ── Style-vs-style comparison ───────────────────────────────────
        //
        // Either side may be null (new standard style, or standard style not in drawing);
        // the missing side's values are shown as empty strings.

        /// <summary>
        /// Unified comparison for DimStyleStandard pairs.
        /// Returns one line per compared property.
        /// Each PropertyLine carries CurrentValue and TargetValue separately.
        /// </summary>
        public static IReadOnlyList<PropertyLine> CompareDimStyles(
            DimStyleStandard? current, DimStyleStandard? target, DiffAnalysis? analysis)
        {
            // Every property yields a row even when both styles are null; a null side's ?. chain
            // yields null, which AddComparisonPair turns into "".
            var lines = new List<PropertyLine>();

            AddComparisonPair(lines, analysis, "dimstyle",
                "UnitFormat",
                current?.UnitFormat.ToString(),
                target?.UnitFormat.ToString());
            AddComparisonPair(lines, analysis, "dimstyle",
                "Precision",
                current?.Precision.ToString(),
                target?.Precision.ToString());
            AddComparisonPair(lines, analysis, "dimstyle",
                "TolerancePrecision",
                current?.TolerancePrecision.ToString(),
                target?.TolerancePrecision.ToString());
            AddComparisonPair(lines, analysis, "dimstyle",
                "LinearScaleFactor",
                current?.LinearScaleFactor.ToString("G4"),
                target?.LinearScaleFactor.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "TextHeight",
                current?.TextHeight.ToString("G4"),
                target?.TextHeight.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "ArrowSize",
                current?.ArrowSize.ToString("G4"),
                target?.ArrowSize.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "DimScale",
                current?.DimScale.ToString("G4"),
                target?.DimScale.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "ExtensionLineOffset",
                current?.ExtensionLineOffset.ToString("G4"),
                target?.ExtensionLineOffset.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "ExtensionLineExtension",
                current?.ExtensionLineExtension.ToString("G4"),
                target?.ExtensionLineExtension.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "DimensionLineGap",
                current?.DimensionLineGap.ToString("G4"),
                target?.DimensionLineGap.ToString("G4"));
            AddComparisonPair(lines, analysis, "dimstyle",
                "TextStyleName",
                current?.TextStyleName,
                target?.TextStyleName);
            AddComparisonPair(lines, analysis, "dimstyle",
                "ArrowBlock1",
                current?.ArrowBlock1,
                target?.ArrowBlock1);
            AddComparisonPair(lines, analysis, "dimstyle",
                "DimensionLineColor",
                current?.DimensionLineColor.ToString(),
                target?.DimensionLineColor.ToString());
            AddComparisonPair(lines, analysis, "dimstyle",
                "TextColor",
                current?.TextColor.ToString(),
                target?.TextColor.ToString());

            return lines;
        }

        /// <summary>
        /// Unified comparison for TextStyleStandard pairs.
        /// If the current Height is 0 (variable), the display uses the entity
        /// height range or the sample height when available.
        /// </summary>
        public static IReadOnlyList<PropertyLine> CompareTextStyles(
            TextStyleStandard? current, TextStyleStandard? target, DiffAnalysis? analysis,
            StyleEntitySample? sample = null, double heightMin = 0, double heightMax = 0, int heightEntityCount = 0)
        {
            var lines = new List<PropertyLine>();

            AddComparisonPair(lines, analysis, "textstyle",
                "FontName",
                current?.FontName,
                target?.FontName);
            AddComparisonPair(lines, analysis, "textstyle",
                "BigFontName",
                current?.BigFontName,
                target?.BigFontName);

            // Height: expand variable (0) using sample or per-entity range
            string? currentHeight = current != null ? FormatHeight(current.Height, sample?.ActualHeight, heightMin, heightMax, heightEntityCount) : null;
            // The target is formatted without sample or range data, so a target height of zero or
            // less always reads "Variable".
            string? targetHeight = target != null ? FormatHeight(target.Height) : null;
            // When current is null, currentHeight is null and the row shows "" on that side.
            AddComparisonPair(lines, analysis, "textstyle", "Height", currentHeight, targetHeight);

            AddComparisonPair(lines, analysis, "textstyle",
                "WidthFactor",
                current?.WidthFactor.ToString("G3"),
                target?.WidthFactor.ToString("G3"));
            AddComparisonPair(lines, analysis, "textstyle",
                "ObliqueAngle",
                current?.ObliqueAngle.ToString("G3"),
                target?.ObliqueAngle.ToString("G3"));

            return lines;
        }

        /// <summary>
        /// Resolve TextStyle height display. When height is 0 (variable/not set),
        /// uses the best available data: entity height range > sample height > generic.
        /// </summary>
        private static string FormatHeight(double height, double? sampleHeight = null, double heightMin = 0,
            double heightMax = 0, int entityCount = 0)
        {
            // Only positive heights print as numbers; zero and negative heights fall through to
            // the "Variable" forms below.
            if (height > 0)
                return height.ToString("G4");
            // The range form needs all three of min, max and count to be positive; otherwise the
            // sample is tried next.
            if (heightMin > 0 && heightMax > 0 && entityCount > 0)
            {
                var diff = Math.Abs(heightMin - heightMax);
                // Min and max closer than 0.001 print as one value, e.g. min 2.5, max 2.5004,
                // count 3 gives "Variable (2.5, 3 entities)", while max 3.5 gives "Variable (2.5 -
                // 3.5, 3 entities)".
                if (diff < 0.001)
                    return $"Variable ({heightMin:G4}, {entityCount} entities)";
                return $"Variable ({heightMin:G4} - {heightMax:G4}, {entityCount} entities)";
            }
            // Used only when no usable range exists, e.g. sample height 3 gives "Variable (entity:
            // 3)".
            if (sampleHeight != null && sampleHeight.Value > 0)
                return $"Variable (entity: {sampleHeight.Value:G4})";
            return "Variable";
        }

        /// <summary>
        /// The caller passes the style-kind key used for the category lookup; null values become
        /// "", so an empty row side looks the same whether the style is missing or the value is
        /// empty.
        /// </summary>
        static void AddComparisonPair(List<PropertyLine> lines, DiffAnalysis? analysis,
            string styleType, string name,
            string? currentValue, string? targetValue)
        {
            var cat = StylePolicy.GetCategory(styleType, name);
            bool isDiff = HasDiff(analysis, name);
            lines.Add(new PropertyLine
            {
                Name = name,
                CurrentValue = currentValue ?? "",
                TargetValue = targetValue ?? "",
                Category = cat,
                IsDifferent = isDiff,
            });
        }

        static bool HasDiff(DiffAnalysis? analysis, string propertyName)
        {
            // A null analysis, null Diffs or an empty list all mean "not different"; otherwise the
            // list is scanned once per row.
            if (analysis?.Diffs == null || analysis.Diffs.Count == 0) return false;
            return analysis.Diffs.Any(d =>
                string.Equals(d.PropertyName, propertyName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
