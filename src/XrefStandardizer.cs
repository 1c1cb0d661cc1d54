using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

public static class XrefStandardizer
{
    /// <summary>
    /// Standardize all accessible xrefs in the host drawing.
    /// </summary>
    public static List<XrefStandardizeResult> StandardizeAll(
        Database hostDb,
        Document hostDoc,
        XrefDetectionResult xrefResult,
        List<LayerStandard> standardLayers,
        string templateId,
        string templateGroupId,
        string token,
        List<string> templateIds,
        int groupCacheEpoch,
        int templateVersion,
        Action<int, int, string> progressCallback) // (index, total, currentFile)
    {
        var results = new List<XrefStandardizeResult>();

        // Only writable, resolved, top-level xrefs are changed; nested ones are skipped.
        var xrefs = xrefResult.Xrefs
            .Where(x => x.AccessStatus == XrefAccessStatus.Writable && !x.IsNested && x.IsResolved)
            .ToList();

        if (xrefs.Count == 0) return results;

        // --- Pre-load corrections and AI cache ONCE (not per xref), for the layers of all of them ---
        var xrefLayers = xrefs.SelectMany(x => x.LayerNames).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var preloaded = PreloadMappingData(token, templateId, templateGroupId, groupCacheEpoch, xrefLayers);

        for (int xi = 0; xi < xrefs.Count; xi++)
        {
            var xref = xrefs[xi];
            var result = new XrefStandardizeResult
            {
                XrefName = xref.XrefName,
                FilePath = xref.SourcePath,
                SourceInfo = xref,
            };

            try
            {
                progressCallback?.Invoke(xi, xrefs.Count, Path.GetFileName(xref.SourcePath));

                // ---- Phase 1: Read xref ----
                using (var xDb = new Database(false, true))
                {
                    // A new side database is created for each xref and disposed before the next
                    // one, so no handle stays open across iterations.
                    xDb.ReadDwgFile(xref.SourcePath, FileOpenMode.OpenForReadAndAllShare, false, null);
                    // Lets go of the file, so that Phase 4 can save over it.
                    xDb.CloseInput(true);
                    List<string> layerNames = LayerReader.GetAllLayers(xDb);

                    result.TotalLayers = layerNames.Count;

                    // Returns without saving, so the file is left untouched.
                    if (layerNames.Count == 0)
                    {
                        result.Success = true;
                        result.ErrorMessage = "No standardizable layers";
                        results.Add(result);
                        continue;
                    }

                    // ---- Phase 2: Generate mappings using pre-loaded data ----
                    var pipelineResult = MappingPipeline.BuildMappings(layerNames, standardLayers, preloaded);
                    var mappings = pipelineResult.Mappings;

                    if (pipelineResult.UnknownLayers.Count > 0)
                    {
                        // A null result, from a timeout or an error, just leaves the unknown
                        // layers unmapped.
                        var apiMappings = CallMappingApiSync(pipelineResult.UnknownLayers, standardLayers);
                        if (apiMappings != null)
                            mappings.AddRange(apiMappings);
                    }

                    if (mappings.Count == 0)
                    {
                        result.Success = true;
                        result.ErrorMessage = "No mappings generated";
                        results.Add(result);
                        continue;
                    }

                    // ---- Phase 3: Apply mappings (write transaction) ----
                    using (var tr = xDb.TransactionManager.StartTransaction())
                    {
                        var (applyResults, _) = LayerApplier.ApplyMappingsWithResults(xDb, mappings, false, tr);
                        tr.Commit();
                        result.LayersMapped = applyResults.Count(r => r.Success);
                    }

                    // ---- Phase 4: Backup and save (outside transaction) ----
                    try
                    {
                        // The backup is written only once; later runs keep the first pre-change
                        // copy instead of overwriting it.
                        string backupPath = xref.SourcePath + ".ralsalio.bak";
                        if (File.Exists(xref.SourcePath) && !File.Exists(backupPath))
                            File.Copy(xref.SourcePath, backupPath);
                    }
                    catch { /* best effort */ }

                    // The file is saved in its original format version so older readers can still
                    // open it; the save happens after the transaction commits.
                    xDb.SaveAs(xref.SourcePath, xDb.OriginalFileVersion);
                    result.Success = true;
                }
            }
            catch (IOException ex)
            {
                result.Success = false;
                result.ErrorMessage = $"File access: {ex.Message}";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            results.Add(result);
        }

        // ---- Reload all updated xrefs in the host drawing ----
        ReloadUpdatedXrefs(hostDb, hostDoc, results);

        return results;
    }

    /// <summary>
    /// Pre-load corrections and AI cache entries once before the xref loop.
    /// Uses Task.WaitAll to do HTTP calls in parallel instead of sequentially per xref.
    /// </summary>
    private static MappingPreloader.PreloadResult PreloadMappingData(
        string token, string templateId, string templateGroupId,
        int groupCacheEpoch, List<string> layerNames)
    {
        var preloaded = new MappingPreloader.PreloadResult();

        // Fetch corrections and AI cache in parallel
        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(templateId))
        {
            try
            {
                var supabase = new SupabaseService();
                supabase.SetToken(token);

                var correctionsTask = Task.Run(() => supabase.GetCorrectionsAsync(layerNames, templateId, templateGroupId, null));
                var aiCacheTask = Task.Run(() => supabase.GetAICacheAsync(layerNames, templateId, templateGroupId, null, groupCacheEpoch));
                var rejectedTask = Task.Run(() => supabase.GetRejectedTargetsAsync(layerNames, templateId, templateGroupId));

                // The three requests run at the same time, off the command thread that WaitAll
                // blocks (their continuations must not wait for it); if any one faults, WaitAll
                // throws and all preloaded data is discarded.
                Task.WaitAll(correctionsTask, aiCacheTask, rejectedTask);

                var corrResult = correctionsTask.Result;
                if (corrResult != null)
                {
                    foreach (var kvp in corrResult.Exact)
                        preloaded.Corrections[kvp.Key] = kvp.Value;
                    // Exact entries win; aliases only fill keys that are still missing.
                    foreach (var kvp in corrResult.Aliases)
                        if (!preloaded.Corrections.ContainsKey(kvp.Key))
                            preloaded.Corrections[kvp.Key] = kvp.Value;
                }

                var aiCacheResult = aiCacheTask.Result;
                if (aiCacheResult != null)
                {
                    foreach (var kvp in aiCacheResult.Exact)
                        preloaded.AiCache[kvp.Key] = kvp.Value;
                    foreach (var kvp in aiCacheResult.Aliases)
                        if (!preloaded.AiCache.ContainsKey(kvp.Key))
                            preloaded.AiCache[kvp.Key] = kvp.Value;
                }

                preloaded.RejectedTargets = rejectedTask.Result
                    ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { /* best effort */ }
        }

        return preloaded;
    }

    /// <summary>
    /// Call the mapping API on a background thread and wait up to three minutes for it.
    /// </summary>
    private static List<LayerMapping>? CallMappingApiSync(
        List<string> unknownLayers, List<LayerStandard> standardLayers)
    {
        List<LayerMapping>? result = null;
        string? errorMessage = null;

        // Run the API call on a background thread (no AutoCAD Core access needed)
        var thread = new Thread(() =>
        {
            try
            {
                var claudeService = new ClaudeApiService();
                result = claudeService.GetMappingsAsync(unknownLayers, standardLayers).Result;
            }
            catch (Exception ex)
            {
                errorMessage = (ex.InnerException ?? ex).Message;
            }
        });
        // STA where the platform has apartments (Windows); elsewhere the thread runs as it is.
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // After a timeout the background thread may keep running; its late result is discarded.
        if (!thread.Join(TimeSpan.FromMinutes(3)))
        {
            try { thread.Interrupt(); } catch { }
            return null; // timed out
        }

        if (errorMessage != null)
            return null; // failed

        return result;
    }

    /// <summary>
    /// Reload successfully standardized xrefs in the host drawing.
    /// </summary>
    private static void ReloadUpdatedXrefs(
        Database hostDb,
        Document hostDoc,
        List<XrefStandardizeResult> results)
    {
        // Only files that were saved with at least one applied mapping are reloaded.
        var updated = results
            .Where(r => r.Success && r.LayersMapped > 0 && r.SourceInfo != null)
            .Select(r => r.SourceInfo)
            .ToList();

        if (updated.Count == 0) return;

        var ids = new ObjectIdCollection();
        foreach (var info in updated)
            foreach (var id in info.HostReferenceIds)
                ids.Add(id);

        if (ids.Count == 0) return;

        try
        {
            // Reloading modifies the host drawing, which requires the document lock.
            using (hostDoc.LockDocument())
            {
                hostDb.ReloadXrefs(ids);
            }
        }
        catch (Exception) { /* best effort */ }
    }
}
