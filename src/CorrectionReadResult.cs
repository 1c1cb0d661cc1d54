using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The stored layer corrections of a template (group), as GetCorrectionsAsync reads them.
    /// Exact is keyed by the drawing layer name, Aliases by its normalized form
    /// (LayerNameNormalizer.Normalize); both give the target layer name, and both ignore case.
    /// An empty target is a stored "no mapping".
    /// </summary>
    public class CorrectionReadResult
    {
        private readonly Dictionary<string, string> aliasSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> versions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public CorrectionReadResult()
        {
        }

        /// <summary>
        /// Builds the lookups from the corrections by layer. A suggestion that did not come from
        /// the user's dictionary (the AI cache) is dropped when its target was rejected.
        /// </summary>
        public CorrectionReadResult(
            Dictionary<string, LayerMapping> correctionsByLayer,
            Dictionary<string, string> originTypeByLayer,
            HashSet<string> rejectedTargets)
        {
            foreach (var kvp in correctionsByLayer)
            {
                var mapping = kvp.Value;
                string target = mapping.MappedLayer ?? "";
                if (!mapping.IsFromDictionary && rejectedTargets != null && rejectedTargets.Contains(target))
                    continue;

                if (!Exact.ContainsKey(kvp.Key))
                    Exact[kvp.Key] = target;
                if (!string.IsNullOrEmpty(mapping.DisciplineGroup) && !Disciplines.ContainsKey(kvp.Key))
                    Disciplines[kvp.Key] = mapping.DisciplineGroup;

                string alias = LayerNameNormalizer.Normalize(kvp.Key);
                if (!string.IsNullOrEmpty(alias) && !Aliases.ContainsKey(alias))
                {
                    Aliases[alias] = target;
                    aliasSource[alias] = kvp.Key;
                }
            }
            if (originTypeByLayer != null)
                foreach (var kvp in originTypeByLayer)
                    OriginTypes[kvp.Key] = kvp.Value;
        }

        /// <summary>Drawing layer name → target layer name.</summary>
        public Dictionary<string, string> Exact { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Normalized layer name → target layer name.</summary>
        public Dictionary<string, string> Aliases { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Drawing layer name → discipline saved with its correction.</summary>
        public Dictionary<string, string> Disciplines { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Drawing layer name → origin type of its cached suggestion.</summary>
        public Dictionary<string, string> OriginTypes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks a layer up by its exact name first, then by its normalized name.
        /// </summary>
        public bool TryGet(string layer, out string target, out bool fromExact)
        {
            fromExact = false;
            target = null;
            if (string.IsNullOrEmpty(layer)) return false;
            if (Exact.TryGetValue(layer, out target))
            {
                fromExact = true;
                return true;
            }
            return Aliases.TryGetValue(LayerNameNormalizer.Normalize(layer), out target);
        }

        /// <summary>
        /// The template version the layer's correction was saved against (exact name first,
        /// then the layer whose alias matches); 0 when unknown.
        /// </summary>
        public int GetVersion(string layer)
        {
            if (string.IsNullOrEmpty(layer)) return 0;
            if (versions.TryGetValue(layer, out int version)) return version;
            if (Exact.ContainsKey(layer)) return 0;
            return aliasSource.TryGetValue(LayerNameNormalizer.Normalize(layer), out string source)
                && versions.TryGetValue(source, out version) ? version : 0;
        }

        /// <summary>Sets the saved template version of each layer's correction.</summary>
        internal void SetVersions(Dictionary<string, int> versionByLayer)
        {
            versions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in versionByLayer)
                versions.TryAdd(kvp.Key, kvp.Value);
        }
    }

    /// <summary>A row of get_my_corrections / get_my_ai_cache as GetCorrectionsAsync reads it.</summary>
    public class CorrectionDbResult
    {
        public string original_layer { get; set; }
        public string mapped_layer { get; set; }
        public int confidence { get; set; }
        public string rejected_target { get; set; }
        public string origin_type { get; set; }
        public string discipline { get; set; }
        public int? template_version_at_save { get; set; }
    }

    /// <summary>A row that names a template id.</summary>
    public class IdRow
    {
        public string template_id { get; set; }
    }
}
