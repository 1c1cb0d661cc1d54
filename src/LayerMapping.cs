namespace Ralsalio.Plugin
{
    /// <summary>
    /// One drawing layer and the standard layer it is mapped to; a row of the mapping grid.
    /// </summary>
    public class LayerMapping
    {
        public string OriginalLayer { get; set; }
        public string MappedLayer { get; set; }
        public string OriginalAISuggestion { get; set; }
        public int Confidence { get; set; }
        public string ConfidenceLevel { get; set; }
        /// <summary>
        /// Where the mapping came from: memory, memory_alias, cache, cache_alias, identity or
        /// unmapped, set where the row is made; an AI answer (ClaudeApiService sets none) is "ai".
        /// </summary>
        public string Source { get; set; } = "ai";
        public string Decision { get; set; }
        public bool IsFromDictionary { get; set; }
        public bool IsSelected { get; set; }
        public string DisciplineGroup { get; set; }
        public int EntityCount { get; set; }
        public string SourceFile { get; set; }
        public string SourceDisplayName { get; set; }
        public LayerStandard TargetStandard { get; set; }
    }
}
