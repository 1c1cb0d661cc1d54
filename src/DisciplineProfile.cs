using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The disciplines detected in a drawing by DisciplineDetector.Detect.
    /// </summary>
    public class DisciplineProfile
    {
        /// <summary>The highest-scoring discipline other than General; null when none scored.</summary>
        public string Primary { get; set; }

        /// <summary>Other disciplines scoring at least 30% of the primary, best first.</summary>
        public List<string> Secondary { get; set; } = new List<string>();

        /// <summary>Score per discipline, every discipline present.</summary>
        public Dictionary<string, int> Scores { get; set; } = new Dictionary<string, int>();
    }
}
