using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Describes what a layer holds (entity kinds, block names), so the AI can tell apart layers
    /// whose names say nothing about their content.
    /// </summary>
    public static class LayerEntityHintCollector
    {
        private const int MaxEntitiesScanned = 50_000;
        private const int MaxKindsListed = 5;
        private const int MaxBlocksListed = 5;

        // Drafting concepts every discipline uses; on their own they do not say what a layer holds.
        private static readonly HashSet<string> CrossDisciplineConcepts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ANNOTATION", "HATCH", "DETAIL" };

        /// <summary>
        /// For each ambiguous name among <paramref name="layerNames"/> (see IsAmbiguousName) that
        /// has entities, a hint such as "12 entities: 8 Line, 3 Circle, 1 BlockReference; blocks:
        /// DOOR-90". It lists the five commonest entity kinds and the five commonest named blocks
        /// inserted on the layer, commonest first. Entities of every block table record are read,
        /// up to 50,000. Keys are the given layer names, matched without regard to case; layers
        /// without a hint are absent.
        /// </summary>
        public static Dictionary<string, string> CollectHints(Database db, List<string> layerNames)
        {
            var hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (db == null || layerNames == null) return hints;

            var wanted = new HashSet<string>(layerNames.Where(IsAmbiguousName), StringComparer.OrdinalIgnoreCase);
            if (wanted.Count == 0) return hints;

            var kinds = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var blocks = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                int scanned = 0;
                foreach (ObjectId btrId in bt)
                {
                    if (scanned >= MaxEntitiesScanned) break;
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    foreach (ObjectId entId in btr)
                    {
                        if (scanned >= MaxEntitiesScanned) break;
                        scanned++;
                        var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                        if (ent == null || ent.Layer == null || !wanted.Contains(ent.Layer)) continue;

                        totals.TryGetValue(ent.Layer, out int total);
                        totals[ent.Layer] = total + 1;
                        Count(kinds, ent.Layer, ent.GetType().Name);
                        if (ent is BlockReference br && !string.IsNullOrEmpty(br.Name) && !br.Name.StartsWith("*"))
                            Count(blocks, ent.Layer, br.Name);
                    }
                }
                tr.Commit();
            }

            foreach (var layer in layerNames)
            {
                if (layer == null || hints.ContainsKey(layer) || !totals.TryGetValue(layer, out int total)) continue;
                string hint = $"{total} entities: " + string.Join(", ",
                    Commonest(kinds[layer], MaxKindsListed).Select(kv => $"{kv.Value} {kv.Key}"));
                if (blocks.TryGetValue(layer, out var layerBlocks))
                    hint += "; blocks: " + string.Join(", ", Commonest(layerBlocks, MaxBlocksListed).Select(kv => kv.Key));
                hints[layer] = hint;
            }
            return hints;
        }

        /// <summary>
        /// True when a layer name tells nothing about what it holds: it is null or blank, or it
        /// gives no discipline signal (no DisciplineDetector prefix or keyword, General included)
        /// and no SemanticSynonyms concept other than the drafting ones every discipline uses
        /// (ANNOTATION, HATCH, DETAIL). So "0", "Layer1", "NEW" and "TEXT" are ambiguous, while
        /// "WALL", "A-TEXT", "E-1" and "GRID" are not.
        /// </summary>
        public static bool IsAmbiguousName(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) return true;
            var profile = DisciplineDetector.Detect(new List<string> { layerName });
            if (profile.Scores.Values.Any(score => score > 0)) return false;
            return SemanticSynonyms.ExtractConcepts(layerName).All(CrossDisciplineConcepts.Contains);
        }

        private static void Count(Dictionary<string, Dictionary<string, int>> counts, string layer, string key)
        {
            if (!counts.TryGetValue(layer, out var perLayer))
                counts[layer] = perLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            perLayer.TryGetValue(key, out int n);
            perLayer[key] = n + 1;
        }

        private static IEnumerable<KeyValuePair<string, int>> Commonest(Dictionary<string, int> counts, int max)
        {
            return counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Take(max);
        }
    }
}
