/*
 * WPF value converters for the style review grid turn diff categories, property lines, arrow block
 * names and remediation actions into brushes, text symbols, geometry resources or localized
 * labels. The brush and icon converters share one shape: a switch maps the enum value to a
 * resource key, then the key is looked up in the current application's resources. A wrong input
 * type, an unlisted enum value or an absent key yields null, so a theme that lacks a key leaves
 * the cell unstyled instead of throwing. Every converter is one-way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

using Autodesk.AutoCAD.EditorInput;

using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Color preview converter: DiffCategory → actionable color.
    /// System colors are resolved from Application.Current.Resources (theme-aware).
    /// </summary>
    public sealed class DiffCategoryToBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type pattern rejects null and boxed values of any other type. Returning null
            // lets the binding fall back to its default brush.
            if (!(value is DiffCategory c)) return null;

            // Only the four named categories have keys. Any other value, including an undefined
            // cast integer, returns null before the resource lookup.
            string key;
            switch (c)
            {
                case DiffCategory.HardStandard: key = "DiffHardStandardBrush"; break;
                case DiffCategory.Preserve:     key = "DiffPreserveBrush"; break;
                case DiffCategory.Review:       key = "DiffReviewBrush"; break;
                case DiffCategory.Informational: key = "DiffInfoBrush"; break;
                default: return null;
            }

            // Checked before Contains because Application.Current is null when no WPF Application
            // object exists in the process. Without this guard, the lookup would throw during
            // binding.
            if (System.Windows.Application.Current?.Resources == null) return null;
            if (!System.Windows.Application.Current.Resources.Contains(key)) return null;
            return System.Windows.Application.Current.Resources[key];
        }

        /// <summary>
        /// Brushes cannot be mapped back to categories, so this converter supports one-way bindings
        /// only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Applies diff-aware brush to DataGridCell background:
    /// only colors rows where PropertyLine.IsDifferent == true.
    /// Informational brush resolved from Application.Current.Resources (theme-aware).
    /// </summary>
    public sealed class DiffAwareBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each cell is bound to the whole PropertyLine rather than to its category, because
            // the IsDifferent flag decides whether any category color applies.
            if (!(value is PropertyLine pl)) return null;
            // Rows whose values match get the muted theme brush, so only differing rows carry a
            // category color. When the muted key is absent, null is returned.
            if (!pl.IsDifferent)
            {
                // Fallback: muted theme color for same rows
                if (System.Windows.Application.Current?.Resources?.Contains("TextMutedBrush") == true)
                    return System.Windows.Application.Current.Resources["TextMutedBrush"];
                return null;
            }

            string key;
            switch (pl.Category)
            {
                case DiffCategory.HardStandard: key = "DiffHardStandardBrush"; break;
                case DiffCategory.Preserve:     key = "DiffPreserveBrush"; break;
                case DiffCategory.Review:       key = "DiffReviewBrush"; break;
                case DiffCategory.Informational: key = "DiffInfoBrush"; break;
                default: return null;
            }

            // The null-conditional chain compared with true treats a null Application, null
            // Resources and a missing key all as false.
            if (System.Windows.Application.Current?.Resources?.Contains(key) == true)
                return System.Windows.Application.Current.Resources[key];
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Converts ArrowBlock string (e.g. "_closedFilled") to Unicode arrow symbol.
    /// The actual image is rendered by a Canvas overlay in MainWindow.
    /// </summary>
    public sealed class ArrowBlockToSymbolConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-string input becomes an empty string. Upper-casing makes the match
            // case-insensitive, and one leading underscore is stripped. For example,
            // "_closedFilled" becomes "CLOSEDFILLED", which maps to ▶.
            string block = (value as string ?? "").Trim().ToUpperInvariant();
            if (block.StartsWith("_")) block = block.Substring(1);

            switch (block)
            {
                // An empty block name shares the closed filled symbol. Any name not listed also
                // falls through to ▶ at the default case.
                case "CLOSEDFILLED": case "": return "▶";
                case "CLOSED": return "▷";
                case "DOT": case "DOTSMALL": return "●";
                case "DOTBLANK": return "○";
                // Several block names collapse to one glyph here. The symbol is only an
                // approximate preview, not a one-to-one mapping.
                case "OPEN30": case "OPEN90": case "OPEN": return "❯";
                case "ARCHTICK": case "OBLIQUE": return "/";
                case "NONE": return "|";
                case "BOXFILLED": case "DATUMFILLED": return "■";
                case "BOXBLANK": case "DATUMBLANK": return "□";
                case "ORIGIN": case "ORIGIN2": return "◎";
                case "INTEGRAL": return "∫";
                default: return "▶";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Converts StyleRemediationAction → vector path Geometry resource.
    /// Geometry resources are looked up in Application.Current.Resources.
    /// Falls back to null when resource is missing — DataGrid will render without image.
    /// </summary>
    public sealed class ActionToIconConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Same resource-key pattern as the brush converters. An unlisted action or missing
            // Geometry resource returns null, so the cell shows no image.
            if (!(value is StyleRemediationAction a)) return null;

            string key;
            switch (a)
            {
                case StyleRemediationAction.Skip:              key = "ActionSkipIcon"; break;
                case StyleRemediationAction.CreateOnly:        key = "ActionCreateIcon"; break;
                case StyleRemediationAction.UpdateInPlace:     key = "ActionUpdateIcon"; break;
                case StyleRemediationAction.ReassignToTarget:  key = "ActionReassignIcon"; break;
                case StyleRemediationAction.ReassignThenPurge: key = "ActionPurgeIcon"; break;
                default: return null;
            }

            // Each guard returns null rather than throwing, because binding errors surface while
            // the grid is rendering.
            if (System.Windows.Application.Current?.Resources == null) return null;
            if (!System.Windows.Application.Current.Resources.Contains(key)) return null;
            return System.Windows.Application.Current.Resources[key];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Converts StyleRemediationAction enum value to its display label string.
    /// Used when ShowIconWithText toggle is on (icon + text composite shows both).
    /// </summary>
    public sealed class ActionToLabelConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns an empty string rather than null for non-action input, so text bindings show
            // nothing instead of a fallback value.
            if (!(value is StyleRemediationAction a)) return "";
            switch (a)
            {
                // Each label is fetched by key through Localizer on every conversion, so the
                // converter keeps no cached strings.
                case StyleRemediationAction.Skip:              return Localizer.Get("StyleReview_ActionSkip");
                case StyleRemediationAction.CreateOnly:        return Localizer.Get("StyleReview_ActionCreate");
                case StyleRemediationAction.UpdateInPlace:     return Localizer.Get("StyleReview_ActionUpdate");
                case StyleRemediationAction.ReassignToTarget:  return Localizer.Get("StyleReview_ActionReassign");
                case StyleRemediationAction.ReassignThenPurge: return Localizer.Get("StyleReview_ActionReassignPurge");
                default: return "";
            }
        }

        /// <summary>
        /// Labels are not parsed back into actions, so this converter also supports one-way
        /// bindings only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
