using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The disciplines the user chose for grouping layer standards (DisciplineDetector.GroupByPriority).
    /// </summary>
    public class DisciplineSelection
    {
        /// <summary>Standards of this discipline (and of General) go to the priority group.</summary>
        public string PrimaryDiscipline { get; set; }

        /// <summary>Standards of these disciplines go to the included group; all others are excluded.</summary>
        public List<string> IncludedDisciplines { get; set; } = new List<string>();
    }
}
