using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// A drawing's compliance with a template, per category, as built by ComplianceScorer.
    /// Saved as JSON by SupabaseService.SaveComplianceScoreAsync.
    /// </summary>
    public class ComplianceReport
    {
        public CategoryScore Layers { get; set; } = new CategoryScore { Category = "Layers" };
        public CategoryScore DimStyles { get; set; } = new CategoryScore { Category = "DimStyles" };
        public CategoryScore TextStyles { get; set; } = new CategoryScore { Category = "TextStyles" };
        public CategoryScore Overrides { get; set; } = new CategoryScore { Category = "Overrides" };
        public CategoryScore Naming { get; set; } = new CategoryScore { Category = "Naming" };

        /// <summary>The drawing's INSUNITS value.</summary>
        public UnitsValue DrawingUnit { get; set; }

        public string DrawingUnitName { get; set; }

        /// <summary>Set only when the drawing units are Undefined.</summary>
        public string DrawingUnitWarning { get; set; }

        /// <summary>The message of the exception that stopped the evaluation, if any.</summary>
        public string Error { get; set; }

        /// <summary>The overall score (0-100) set by <see cref="CalculateOverall"/>.</summary>
        public int OverallScore { get; set; }

        /// <summary>
        /// Sets OverallScore to the unweighted mean of the scored categories' percentages
        /// (Compliant / Total), rounded to a whole number. Categories that are NotApplicable or
        /// have no checked item (Total 0), and null categories, are left out, so an empty
        /// category neither raises nor lowers the result. For example Layers 30/40 (75%),
        /// Naming 10/10 (100%) and DimStyles NotApplicable give 88. With no scored category the
        /// score is 100.
        /// </summary>
        public void CalculateOverall()
        {
            var scored = new[] { Layers, DimStyles, TextStyles, Overrides, Naming }
                .Where(c => c != null && !c.NotApplicable && c.Total > 0)
                .ToList();
            OverallScore = scored.Count == 0
                ? 100
                : (int)Math.Round(scored.Average(c => c.Compliant * 100.0 / c.Total), MidpointRounding.AwayFromZero);
        }
    }
}
