using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The stored text/dim style corrections of a template group, as GetStyleCorrectionsAsync
    /// reads them. Items holds every row; TextStyleCorrections and DimStyleCorrections the active
    /// ones (original style name → target style name, case ignored).
    /// </summary>
    public class StyleCorrectionReadResult
    {
        public List<StyleCorrectionItem> Items { get; } = new List<StyleCorrectionItem>();

        public Dictionary<string, string> TextStyleCorrections { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> DimStyleCorrections { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Active dim style corrections: original name → (target name, made by a user). A user's
        /// correction is saved with confidence 100; autofill rows have less.
        /// </summary>
        public Dictionary<string, (string name, bool byUser)> DimStyles => Build(DimStyleCorrections, isTextStyle: false);

        /// <summary>Active text style corrections, as <see cref="DimStyles"/>.</summary>
        public Dictionary<string, (string name, bool byUser)> TextStyles => Build(TextStyleCorrections, isTextStyle: true);

        /// <summary>
        /// Finds the active correction of a style; <paramref name="styleType"/> is "textstyle" or
        /// "dimstyle". <paramref name="byUser"/> tells whether a user made it.
        /// </summary>
        public bool TryGet(string name, string styleType, out string target, out bool byUser)
        {
            byUser = false;
            target = null;
            if (string.IsNullOrEmpty(name)) return false;
            bool isTextStyle = styleType == "textstyle";
            if (!(isTextStyle ? TextStyleCorrections : DimStyleCorrections).TryGetValue(name, out target)) return false;
            byUser = IsByUser(name, isTextStyle);
            return true;
        }

        private Dictionary<string, (string name, bool byUser)> Build(Dictionary<string, string> corrections, bool isTextStyle)
        {
            var result = new Dictionary<string, (string name, bool byUser)>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in corrections)
                result[kvp.Key] = (kvp.Value, IsByUser(kvp.Key, isTextStyle));
            return result;
        }

        // The last active row of that name wins, as it does in the correction dictionaries.
        private bool IsByUser(string name, bool isTextStyle)
        {
            var item = Items.LastOrDefault(i => i.IsActive
                && (i.StyleType == "textstyle") == isTextStyle
                && string.Equals(i.OriginalName, name, StringComparison.OrdinalIgnoreCase));
            return item != null && item.Confidence >= 100;
        }
    }

    /// <summary>One stored style correction.</summary>
    public class StyleCorrectionItem
    {
        /// <summary>"textstyle" or "dimstyle".</summary>
        public string StyleType { get; set; }
        public string OriginalName { get; set; }
        public string TargetName { get; set; }
        public int Confidence { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>A row of get_my_style_corrections.</summary>
    public class StyleCorrectionDbResult
    {
        public string style_type { get; set; }
        public string original_name { get; set; }
        public string target_name { get; set; }
        public int confidence { get; set; }
        public bool is_active { get; set; }
    }
}
