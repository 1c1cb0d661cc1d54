using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The group AI cache as GetAICacheAsync reads it. The service fills CacheByLayer (drawing
    /// layer → target) and ConfidenceByLayer; readers use Exact (keyed by the layer name),
    /// Aliases (keyed by its normalized form) or TryGet. Keys ignore case.
    /// </summary>
    public class AICacheReadResult
    {
        private Dictionary<string, (string Target, int Confidence)> aliases;
        private int aliasesBuiltFrom = -1;

        /// <summary>Drawing layer name → cached target layer name.</summary>
        public Dictionary<string, string> CacheByLayer { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Drawing layer name → confidence the suggestion was cached with.</summary>
        public Dictionary<string, int> ConfidenceByLayer { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Drawing layer name → (target, confidence).</summary>
        public Dictionary<string, (string Target, int Confidence)> Exact
        {
            get
            {
                var exact = new Dictionary<string, (string Target, int Confidence)>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in CacheByLayer)
                    exact[kvp.Key] = (kvp.Value, ConfidenceOf(kvp.Key));
                return exact;
            }
        }

        /// <summary>Normalized layer name → (target, confidence); the first layer of a normalized name wins.</summary>
        public Dictionary<string, (string Target, int Confidence)> Aliases
        {
            get
            {
                // Rebuilt only when entries were added since the last build.
                if (aliases == null || aliasesBuiltFrom != CacheByLayer.Count)
                {
                    aliases = new Dictionary<string, (string Target, int Confidence)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in CacheByLayer)
                    {
                        string alias = LayerNameNormalizer.Normalize(kvp.Key);
                        if (!string.IsNullOrEmpty(alias) && !aliases.ContainsKey(alias))
                            aliases[alias] = (kvp.Value, ConfidenceOf(kvp.Key));
                    }
                    aliasesBuiltFrom = CacheByLayer.Count;
                }
                return aliases;
            }
        }

        /// <summary>Looks a layer up by its exact name first, then by its normalized name.</summary>
        public bool TryGet(string layer, out string target, out int confidence, out bool fromExact)
        {
            target = null;
            confidence = 0;
            fromExact = false;
            if (string.IsNullOrEmpty(layer)) return false;
            if (CacheByLayer.TryGetValue(layer, out target))
            {
                confidence = ConfidenceOf(layer);
                fromExact = true;
                return true;
            }
            if (!Aliases.TryGetValue(LayerNameNormalizer.Normalize(layer), out var hit)) return false;
            target = hit.Target;
            confidence = hit.Confidence;
            return true;
        }

        private int ConfidenceOf(string layer)
            => ConfidenceByLayer.TryGetValue(layer, out int confidence) ? confidence : SupabaseService.DefaultMinConfidence;
    }

    /// <summary>A row of get_my_ai_cache.</summary>
    public class AICacheReadRow
    {
        public string OriginalLayer { get; set; }
        public string MappedLayer { get; set; }
        public int Confidence { get; set; }
    }
}
