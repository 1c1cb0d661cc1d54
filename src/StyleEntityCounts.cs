using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// How the entities of a drawing use its dimension and text styles, filled by
    /// StyleEntityScanner. Style names are looked up without regard to case, as AutoCAD symbol
    /// names are. Every getter returns 0 (or null for a sample) for a style no entity uses.
    /// </summary>
    public class StyleEntityCounts
    {
        private readonly Dictionary<string, int> _dimStyleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _textStyleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _textHeightOverrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _annotativeByLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (double Min, double Max)> _heightRanges = new Dictionary<string, (double Min, double Max)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StyleEntitySample> _textSamples = new Dictionary<string, StyleEntitySample>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Number of text entities (DBText and MText) counted by IncrementTextStyle.</summary>
        public int TotalTexts { get; private set; }

        /// <summary>Number of text entities whose height differs from their style's height.</summary>
        public int TotalTextHeightOverrides { get; private set; }

        /// <summary>Counts one dimension using the style.</summary>
        public void IncrementDimStyle(string styleName)
        {
            Increment(_dimStyleCounts, styleName);
        }

        /// <summary>Counts one text entity using the style; also adds to TotalTexts.</summary>
        public void IncrementTextStyle(string styleName)
        {
            Increment(_textStyleCounts, styleName);
            TotalTexts++;
        }

        /// <summary>Counts one text entity of the style with a height override; also adds to TotalTextHeightOverrides.</summary>
        public void IncrementTextHeightOverride(string styleName)
        {
            Increment(_textHeightOverrides, styleName);
            TotalTextHeightOverrides++;
        }

        /// <summary>Counts one annotative entity on the layer.</summary>
        public void IncrementAnnotative(string layerName)
        {
            Increment(_annotativeByLayer, layerName);
        }

        /// <summary>
        /// Widens the style's entity height range by one entity height. Heights of 0 or less
        /// carry no size and are ignored.
        /// </summary>
        public void TrackEntityHeight(string styleName, double height)
        {
            if (height <= 0) return;
            string key = styleName ?? "";
            if (_heightRanges.TryGetValue(key, out var range))
                _heightRanges[key] = (Math.Min(range.Min, height), Math.Max(range.Max, height));
            else
                _heightRanges[key] = (height, height);
        }

        /// <summary>Keeps the first sample captured for a style; later ones are ignored.</summary>
        public void CaptureTextStyleSample(string styleName, StyleEntitySample sample)
        {
            string key = styleName ?? "";
            if (sample != null && !_textSamples.ContainsKey(key))
                _textSamples[key] = sample;
        }

        public bool HasTextStyleSample(string styleName)
        {
            return _textSamples.ContainsKey(styleName ?? "");
        }

        /// <summary>The sample captured for the style, or null.</summary>
        public StyleEntitySample GetTextStyleSample(string styleName)
        {
            return _textSamples.TryGetValue(styleName ?? "", out var sample) ? sample : null;
        }

        public int GetDimStyleCount(string styleName)
        {
            return Get(_dimStyleCounts, styleName);
        }

        public int GetTextStyleCount(string styleName)
        {
            return Get(_textStyleCounts, styleName);
        }

        public int GetTextHeightOverrideCount(string styleName)
        {
            return Get(_textHeightOverrides, styleName);
        }

        /// <summary>Smallest tracked entity height of the style, or 0 when none was tracked.</summary>
        public double GetHeightMin(string styleName)
        {
            return _heightRanges.TryGetValue(styleName ?? "", out var range) ? range.Min : 0;
        }

        /// <summary>Largest tracked entity height of the style, or 0 when none was tracked.</summary>
        public double GetHeightMax(string styleName)
        {
            return _heightRanges.TryGetValue(styleName ?? "", out var range) ? range.Max : 0;
        }

        private static void Increment(Dictionary<string, int> counts, string name)
        {
            string key = name ?? "";
            counts.TryGetValue(key, out int n);
            counts[key] = n + 1;
        }

        private static int Get(Dictionary<string, int> counts, string name)
        {
            return counts.TryGetValue(name ?? "", out int n) ? n : 0;
        }
    }
}
