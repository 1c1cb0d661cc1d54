namespace Ralsalio.Plugin
{
    /// <summary>
    /// One checked layer, style or override in a compliance category.
    /// </summary>
    public class ComplianceItem
    {
        public string Name { get; set; }

        /// <summary>
        /// For example "compliant", "property_mismatch", "property_minor", "major_mismatch",
        /// "minor_mismatch", "auto_fixable", "naming_mismatch", "non_standard", "override",
        /// "naming_issue".
        /// </summary>
        public string Status { get; set; }

        /// <summary>What differs, or null when there is nothing to add.</summary>
        public string Detail { get; set; }
    }
}
