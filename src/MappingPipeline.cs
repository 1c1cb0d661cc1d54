using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ralsalio.Plugin;

/// <summary>
/// Shared pipeline for the mapping: behaviour previously duplicated between PaletteWindow and
/// MappingWindow. Classification, cache saving, org vocab — all in one place.
/// The UI calls these methods; it no longer contains the business logic.
/// </summary>
public static class MappingPipeline
{
    /// <summary>
    /// Output of BuildMappings: each source layer ends up either in Mappings or in UnknownLayers,
    /// never in both.
    /// </summary>
    public class PipelineResult
    {
        public List<LayerMapping> Mappings { get; set; } = new();
        public List<string> UnknownLayers { get; set; } = new();
        public Dictionary<string, string> OrgContext { get; set; }
    }

    // ══════════════════════════════════════════════════════════════════
    // CLASSIFICATION + ORG CONTEXT
    // ══════════════════════════════════════════════════════════════════

    public static PipelineResult BuildMappings(
        List<string> sourceLayers,
        List<LayerStandard> standardLayers,
        MappingPreloader.PreloadResult preload)
    {
        var result = new PipelineResult();

        // Index standard layers by name for O(1) lookup.
        var standardByName = new Dictionary<string, LayerStandard>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var std in standardLayers)
        {
            // Later entries with the same name, compared case-insensitively, overwrite earlier
            // ones, so duplicates in the standard resolve to the last one.
            standardByName[std.Name] = std;
        }

        // The valid target set — only names that exist in the standard.
        var validTargets = new HashSet<string>(
            standardLayers.Select(l => l.Name),
            StringComparer.OrdinalIgnoreCase);

        var corrections = preload.Corrections;
        var aiCache = preload.AiCache;
        var rejections = preload.RejectedTargets;

        // Segment: corrections first, then AI cache, then unknown.
        var fromCorrections = sourceLayers.Where(l => corrections.ContainsKey(l)).ToList();
        // The three filters partition sourceLayers. A layer found in both corrections and cache
        // counts only as a correction, so a user's saved choice always beats the team cache.
        var fromCache = sourceLayers.Where(l => !corrections.ContainsKey(l) && aiCache.ContainsKey(l)).ToList();
        result.UnknownLayers = sourceLayers.Where(l => !corrections.ContainsKey(l) && !aiCache.ContainsKey(l)).ToList();

        // ── 1. DICTIONARY CORRECTIONS — highest confidence (user-approved). ──
        foreach (var layer in fromCorrections)
        {
            var suggestion = corrections[layer];

            // Integrity check: the suggestion must exist in the active standard.
            if (!validTargets.Contains(suggestion))
            {
                // A correction whose target has left the active standard falls back to unknown
                // instead of mapping to a layer that doesn't exist.
                result.UnknownLayers.Add(layer);
                continue;
            }

            if (!standardByName.TryGetValue(suggestion, out var targetLayer) || targetLayer == null)
            {
                result.UnknownLayers.Add(layer);
                continue;
            }

            result.Mappings.Add(new LayerMapping
            {
                OriginalLayer = layer,
                MappedLayer = suggestion,
                OriginalAISuggestion = suggestion,
                Confidence = 100,
                ConfidenceLevel = "High",
                IsFromDictionary = true,
                Source = "memory",
                TargetStandard = targetLayer,
                DisciplineGroup = targetLayer?.Discipline ?? DisciplineDetector.InferDiscipline(suggestion) ?? "Other",
            });
        }

        // ── 2. GROUP AI CACHE — medium confidence, returned by the AI in past sessions. ──
        foreach (var layer in fromCache)
        {
            // Cache entries carry their own confidence. Example: 85 gives "Medium" and 92 gives
            // "High"; the threshold is inclusive, so exactly 90 is "High" and exactly 70 is
            // "Medium".
            var (suggestion, confidence) = aiCache[layer];

            if (!validTargets.Contains(suggestion))
            {
                result.UnknownLayers.Add(layer);
                continue;
            }

            // Rejection: compare normalized names.
            string rejKey = LayerNameNormalizer.Normalize(layer) + "|" + suggestion;
            if (rejections.Contains(rejKey))
            {
                result.UnknownLayers.Add(layer);
                continue;
            }

            if (!standardByName.TryGetValue(suggestion, out var cached) || cached == null)
            {
                result.UnknownLayers.Add(layer);
                continue;
            }

            result.Mappings.Add(new LayerMapping
            {
                OriginalLayer = layer,
                MappedLayer = suggestion,
                OriginalAISuggestion = suggestion,
                Confidence = confidence,
                ConfidenceLevel = confidence >= 90 ? "High" : confidence >= 70 ? "Medium" : "Low",
                IsFromDictionary = false,
                Source = "cache",
                TargetStandard = cached,
                DisciplineGroup = cached?.Discipline ?? DisciplineDetector.InferDiscipline(suggestion) ?? "Other",
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the org context for the unknown layers — hits from the org vocabulary
    /// for their normalized names.
    /// Returns null when there is no context to send.
    /// </summary>
    public static Dictionary<string, string> BuildOrgContext(
        List<string> unknownLayers,
        Dictionary<string, (string MappedTo, string Discipline, float Confidence)> orgVocabulary)
    {
        // Null rather than an empty dictionary means "send no context", so callers only have to
        // check for null.
        if (orgVocabulary == null || orgVocabulary.Count == 0)
            return null;

        var hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unknown in unknownLayers)
        {
            string normalized = LayerNameNormalizer.Normalize(unknown);
            if (orgVocabulary.TryGetValue(normalized, out var entry) && entry.MappedTo != null)
            {
                // Keyed by the original layer name, but the lookup uses the normalized form.
                // Example: an entry with confidence 0.8 renders as "org confidence 0.8".
                hits[unknown] = $"likely {entry.MappedTo} ({entry.Discipline}, org confidence {entry.Confidence:F1})";
            }
        }
        return hits.Count > 0 ? hits : null;
    }

    // ══════════════════════════════════════════════════════════════════
    // APPLY + ASYNC CACHE SAVING
    // ══════════════════════════════════════════════════════════════════

    /// <summary>
    /// Apply the approved mappings + cleanup (unmapped erase + purge) in a single transaction.
    /// Returns the apply results for the cache saving.
    /// </summary>
    public static (List<MappingApplyResult> ApplyResults, string Summary) ApplyAndCleanup(
        Database db,
        Document doc,
        List<LayerMapping> selectedMappings,
        bool forceByLayer,
        bool shouldDeleteUnmapped,
        List<LayerMapping> unmappedMappings)
    {
        var applyResults = new List<MappingApplyResult>();
        string summary = "";

        // The document lock is needed to write to the drawing from outside a command context.
        // Applying and purging share one transaction, so on an exception before Commit both are
        // rolled back together.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // With nothing selected, applyResults stays empty and summary stays "", so the save
            // step later has nothing to persist.
            if (selectedMappings?.Count > 0)
            {
                (applyResults, summary) = LayerApplier.ApplyMappingsWithResults(
                    db, selectedMappings, forceByLayer, tr);
            }

            if (shouldDeleteUnmapped && unmappedMappings?.Count > 0)
            {
                var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                var idsToPurge = new ObjectIdCollection();

                foreach (var mapping in unmappedMappings)
                {
                    // Layer "0" and Defpoints are excluded because AutoCAD doesn't allow them to
                    // be erased. Xref-dependent layers are skipped for the same reason.
                    if (mapping.OriginalLayer == "0" ||
                        string.Equals(mapping.OriginalLayer, "Defpoints", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!layerTable.Has(mapping.OriginalLayer)) continue;

                    var layerRec = tr.GetObject(layerTable[mapping.OriginalLayer], OpenMode.ForRead)
                        as LayerTableRecord;
                    if (layerRec != null && !layerRec.IsDependent)
                        idsToPurge.Add(layerRec.ObjectId);
                }

                if (idsToPurge.Count > 0)
                {
                    // Purge removes from the collection any ID that is still referenced, so only
                    // unreferenced layers are erased afterwards. Layers still holding entities
                    // stay in the drawing.
                    db.Purge(idsToPurge);
                    foreach (ObjectId id in idsToPurge)
                    {
                        tr.GetObject(id, OpenMode.ForWrite)?.Erase();
                    }
                }
            }

            tr.Commit();
        }

        return (applyResults, summary);
    }

    /// <summary>
    /// Save the approved mappings, org vocabulary, AI cache, pending mutations and
    /// observations in the cloud without blocking the UI. The MappingWindow's choices
    /// (SaveApprovedToMemory, PendingAiCacheMappings, GroupCacheEpoch) come as values, so the save
    /// runs once the window is gone.
    /// </summary>
    public static void SaveResultsAsync(
        Action<Func<Task>> runBackground,
        bool saveApprovedToMemory,
        List<LayerMapping> pendingAiCacheMappings,
        int groupCacheEpoch,
        ObservationCollector observer,
        List<MappingApplyResult> applyResults,
        PendingMutations pendingMutations,
        string templateId,
        string templateGroupId,
        string standardFamily,
        string token,
        string originType = "unknown",
        // Stored in mapping_corrections.template_version.
        int templateVersion = 0)
    {
        // Only successful applies are saved. A mapping that failed in the drawing never enters
        // memory or vocabulary.
        var successfulApplies = applyResults?
            .Where(r => r.Success)
            .Select(r => r.Mapping)
            .ToList() ?? new List<LayerMapping>();

        // Save only the applied mappings:
        // — when approved mappings go to memory: every mapping not already from the dictionary;
        // — otherwise: only the mappings the user changed from the AI suggestion.
        var pendingCorrections = (saveApprovedToMemory
            ? successfulApplies.Where(m => !m.IsFromDictionary)
            : successfulApplies.Where(m => m.MappedLayer != m.OriginalAISuggestion))
            .ToList();

        if (pendingCorrections.Count > 0 && !string.IsNullOrEmpty(templateId))
        {
            // Captures the list for the background closure, which runs after this method returns.
            var corrections = pendingCorrections;
            string source = saveApprovedToMemory ? "user_confirmed" : "user_corrected";
            runBackground(async () =>
            {
                // Each background job builds its own service and sets the token, so the jobs don't
                // share client state.
                var supabase = new SupabaseService();
                supabase.SetToken(token);
                var (ok, _) = await supabase.SaveCorrectionsAsync(corrections, templateId, templateGroupId, source, templateVersion);

                // ONE automatic retry after 2s: network blips otherwise silently
                // lose corrections — the only path by which the team's learning grows.
                if (!ok)
                {
                    await Task.Delay(2000);
                    (ok, _) = await supabase.SaveCorrectionsAsync(corrections, templateId, templateGroupId, source, templateVersion);

                    if (!ok)
                    {
                        // Both attempts failed — the user sees it, they won't lose track silently.
                        try
                        {
                            // This runs on a background task, so any failure here is swallowed;
                            // the warning must never crash the save path.
                            var doc = Application.DocumentManager.MdiActiveDocument;
                            if (doc != null)
                            {
                                doc.Editor.WriteMessage(
                                    $"\n⚠ RalsalioCAD: {corrections.Count} correction(s) could not be saved to Cloud Memory. " +
                                    "They will be re-learned next time you apply the same mappings.");
                            }
                        }
                        catch { }
                    }
                }
            });

            // The saved mappings are also observations of the org's vocabulary;
            // BuildOrgContext needs it on an UNMAPPED template.
            var orgNames = pendingCorrections.Select(m => m.OriginalLayer).ToList();
            // Vocabulary confidence is updated only after the vocabulary save has finished,
            // because both calls are awaited in sequence within one job.
            runBackground(async () =>
            {
                var supabase = new SupabaseService();
                supabase.SetToken(token);
                await supabase.SaveOrgVocabularyAsync(orgNames, originType);
                await supabase.UpdateVocabularyConfidenceAsync(orgNames);
            });
        }

        // GROUP AI CACHE: persist the analysis-group cache in Supabase.
        var pendingCacheToSave = pendingAiCacheMappings;
        if (pendingCacheToSave?.Count > 0 && !string.IsNullOrEmpty(templateGroupId))
        {
            runBackground(async () =>
            {
                try
                {
                    var supabase = new SupabaseService();
                    supabase.SetToken(token);
                    await supabase.SaveAICacheAsync(
                        pendingCacheToSave,
                        templateId,
                        templateGroupId,
                        minConfidence: SupabaseService.DefaultMinConfidence,
                        cacheEpoch: groupCacheEpoch);
                }
                catch { }
            });
        }

        // FLUSH the pending correction mutations before the remote observations.
        if (pendingMutations != null && pendingMutations.Count > 0)
        {
            runBackground(async () =>
            {
                var supabase = new SupabaseService();
                supabase.SetToken(token);
                await pendingMutations.FlushAsync(supabase);
            });
        }

        // REMOTE OBSERVATION WRITE — BACKGROUND, failures are ignored.
        runBackground(async () =>
        {
            try
            {
                var supabase = new SupabaseService();
                supabase.SetToken(token);
                await supabase.SaveObservationsAsync(observer, originType);
            }
            catch { }
        });
    }
}
