using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The compliance result of one category (Layers, DimStyles, TextStyles, Overrides, Naming).
    /// </summary>
    public class CategoryScore
    {
        public string Category { get; set; }

        /// <summary>Number of checked items.</summary>
        public int Total { get; set; }

        /// <summary>Number of checked items that count as compliant.</summary>
        public int Compliant { get; set; }

        /// <summary>True when the template defines nothing to check in this category.</summary>
        public bool NotApplicable { get; set; }

        public List<ComplianceItem> Items { get; set; } = new List<ComplianceItem>();

        /// <summary>Standard names the drawing lacks; reported, not counted in Total.</summary>
        public List<string> Missing { get; set; } = new List<string>();

        /// <summary>
        /// Compliant as a percentage of Total, rounded to a whole number (for example 34 of 40
        /// gives 85). A category with nothing checked scores 100.
        /// </summary>
        public int Score => Total > 0
            ? (int)Math.Round(Compliant * 100.0 / Total, MidpointRounding.AwayFromZero)
            : 100;
    }
}
