using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The diff category of each style property, the same that StyleDiffBuilder gives the
    /// property's differences, so a detail row and its diff are classed alike.
    /// </summary>
    public static class StylePolicy
    {
        private static readonly Dictionary<string, DiffCategory> TextStyleCategories =
            new Dictionary<string, DiffCategory>(StringComparer.OrdinalIgnoreCase)
            {
                ["FontName"] = DiffCategory.HardStandard,
                ["BigFontName"] = DiffCategory.HardStandard,
                ["Height"] = DiffCategory.Preserve,
                ["WidthFactor"] = DiffCategory.Preserve,
                ["ObliqueAngle"] = DiffCategory.Preserve,
            };

        private static readonly Dictionary<string, DiffCategory> DimStyleCategories =
            new Dictionary<string, DiffCategory>(StringComparer.OrdinalIgnoreCase)
            {
                ["UnitFormat"] = DiffCategory.HardStandard,
                ["Precision"] = DiffCategory.HardStandard,
                ["TolerancePrecision"] = DiffCategory.HardStandard,
                ["LinearScaleFactor"] = DiffCategory.HardStandard,
                ["TextHeight"] = DiffCategory.Preserve,
                ["ArrowSize"] = DiffCategory.Preserve,
                ["DimScale"] = DiffCategory.Preserve,
                ["ExtensionLineOffset"] = DiffCategory.Preserve,
                ["ExtensionLineExtension"] = DiffCategory.Preserve,
                ["DimensionLineGap"] = DiffCategory.Preserve,
                ["TextStyleName"] = DiffCategory.Review,
                ["ArrowBlock1"] = DiffCategory.Review,
                ["DimensionLineColor"] = DiffCategory.Informational,
                ["TextColor"] = DiffCategory.Informational,
            };

        /// <summary>
        /// The category of property <paramref name="prop"/> of a "textstyle" or "dimstyle"
        /// (both matched without regard to case). An unknown style type or property is
        /// Informational.
        /// </summary>
        public static DiffCategory GetCategory(string styleType, string prop)
        {
            Dictionary<string, DiffCategory> table =
                string.Equals(styleType, "textstyle", StringComparison.OrdinalIgnoreCase) ? TextStyleCategories
                : string.Equals(styleType, "dimstyle", StringComparison.OrdinalIgnoreCase) ? DimStyleCategories
                : null;
            if (table != null && prop != null && table.TryGetValue(prop, out var category))
                return category;
            return DiffCategory.Informational;
        }
    }
}
