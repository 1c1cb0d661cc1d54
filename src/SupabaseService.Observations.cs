using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalio.Plugin
{
    public partial class SupabaseService
    {
        // =====================================================================
        // OBSERVATION COLLECTION
        //
        // Transmits the complete observation chain to Supabase: the file
        // observation first, then layers, mapping decisions, blocks,
        // dimstyles and annotations linked to it.
        //
        // Silent exception handling — never interrupts user workflow.
        // Runs as the last part of SaveObservationsAsync.
        // =====================================================================
        private async Task SaveFileObservationChainAsync(ObservationCollector df, string fileName)
        {
            // With no session token or no collector, nothing is sent. Callers get no indication
            // either way.
            if (accessToken == null || df == null) return;
            // The outer catch also covers a failure while looking up the organisation id or
            // parsing the token, so the whole upload is abandoned without any signal to the
            // caller.
            try
            {
                var organizationId = await GetOrganizationIdAsync();
                // The user id is read from the access token. Both ids are stamped onto every row
                // in every table.
                var userId = ParseSubjectFromToken();
                // --- file_observations ---
                var bf = new
                {
                    organization_id = organizationId,
                    user_id = userId,
                    session_id = df.SessionId,
                    selected_template_ids = df.File.SelectedTemplateIds,
                    selected_template_group_id = df.File.SelectedTemplateGroupId,
                    selected_standard_family = df.File.SelectedStandardFamily,
                    detected_primary_discipline = df.File.DetectedPrimaryDiscipline,
                    detected_secondary_disciplines = df.File.DetectedSecondaryDisciplines,
                    discipline_scores = df.File.DisciplineScores,
                    total_layer_count = df.File.TotalLayerCount,
                    xref_layer_count = df.File.XrefLayerCount,
                    memory_hit_count = df.File.MemoryHitCount,
                    cache_hit_count = df.File.CacheHitCount,
                    ai_sent_count = df.File.AiSentCount,
                    org_vocab_hit_count = df.File.OrgVocabHitCount,
                    mapped_count = df.File.MappedCount,
                    unmapped_count = df.File.UnmappedCount,
                    user_correction_count = df.File.UserCorrectionCount,
                    force_by_layer = df.File.ForceByLayer,
                    delete_unmapped = df.File.DeleteUnmapped,
                    was_cancelled = df.File.WasCancelled,
                    file_name = fileName,
                    ai_prompt_version = df.File.AiPromptVersion,
                    ai_model = df.File.AiModel
                };
                // The property names of the anonymous object become the JSON keys, so they have to
                // match the file_observations column names exactly.
                string bfj = JsonConvert.SerializeObject(bf);
                // Every child section below is skipped while this stays null or empty, so a failed
                // file insert means nothing else is uploaded for this drawing.
                string bfId = null;
                try
                {
                    using var bfr = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/file_observations");
                    bfr.Headers.Add("apikey", PublishableKey);
                    bfr.Headers.Add("Authorization", "Bearer " + accessToken);
                    // Asks PostgREST to return the created row, which is the only way the
                    // generated id comes back.
                    bfr.Headers.Add("Prefer", "return=representation");
                    bfr.Content = new StringContent(bfj, Encoding.UTF8, "application/json");
                    using var bf2 = await SharedHttpClient.SendAsync(bfr);
                    if (bf2.IsSuccessStatusCode)
                    {
                        var bfb = await bf2.Content.ReadAsStringAsync();
                        var bfa = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(bfb);
                        // PostgREST returns the inserted rows as a JSON array because of
                        // return=representation; only the first row's "id" is read, and it becomes
                        // the foreign key for every child table below. A non-success status, an
                        // empty array or a missing id leaves bfId null.
                        if (bfa?.Count > 0 && bfa[0].ContainsKey("id"))
                            bfId = bfa[0]["id"]?.ToString();
                    }
                }
                catch { }
                // --- layer_observations (batch of 100) ---
                if (df.Layers.Count > 0 && !string.IsNullOrEmpty(bfId))
                {
                    // Each child table has its own try, so a failure in one table does not stop
                    // the sections after it.
                    try
                    {
                        // The file id, organisation and user are repeated on each layer row to
                        // link it to the parent observation.
                        var ly = df.Layers.Select(l => new
                        {
                            drawing_observation_id = bfId,
                            organization_id = organizationId,
                            user_id = userId,
                            layer_name_raw = l.LayerNameRaw,
                            normalized_layer_name = l.NormalizedLayerName,
                            is_xref = l.IsXref,
                            resolution_tier = l.ResolutionTier,
                            confidence_score = l.ConfidenceScore,
                            proposed_template_id = l.ProposedTemplateId,
                            ai_confidence_retained = l.AiConfidenceRetained,
                            is_cass_shaped = l.IsCassShaped,
                            user_overridden = l.UserOverridden,
                            override_template_id = l.OverrideTemplateId,
                            sample_entity_types = l.SampleEntityTypes
                        }).ToArray();
                        // Sends rows in chunks of at most 100. For example, 250 layers go as three
                        // POSTs of 100, 100 and 50. An empty list never reaches this point because
                        // of the Count guard.
                        for (int bfc = 0; bfc < ly.Length; bfc += 100)
                        {
                            var bfe = JsonConvert.SerializeObject(ly.Skip(bfc).Take(100).ToArray());
                            using var bft = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/layer_observations");
                            bft.Headers.Add("apikey", PublishableKey);
                            bft.Headers.Add("Authorization", "Bearer " + accessToken);
                            // return=minimal means no response body is returned, because nothing
                            // is read from child inserts.
                            bft.Headers.Add("Prefer", "return=minimal");
                            bft.Content = new StringContent(bfe, Encoding.UTF8, "application/json");
                            // The response status is never checked, so a rejected chunk does not
                            // stop the later chunks. Only an exception ends the loop, and the
                            // remaining layer chunks are then abandoned.
                            using var bfo = await SharedHttpClient.SendAsync(bft);
                        }
                    }
                    catch { }
                }
                // --- mapping_decision_observations (batch of 100) ---
                if (df.Decisions.Count > 0 && !string.IsNullOrEmpty(bfId))
                {
                    try
                    {
                        var dd = df.Decisions.Select(d => new
                        {
                            drawing_observation_id = bfId,
                            organization_id = organizationId,
                            user_id = userId,
                            layer_name = d.LayerName,
                            decision_type = d.DecisionType,
                            original_proposed_template_id = d.OriginalProposedTemplateId,
                            final_template_id = d.FinalTemplateId,
                            original_confidence = d.OriginalConfidence,
                            resolution_tier = d.ResolutionTier,
                            is_cass_shaped = d.IsCassShaped,
                            is_xref = d.IsXref,
                            correction_reason = d.CorrectionReason
                        }).ToArray();
                        // Same batching as the layers: 100 rows per POST, and the status is
                        // ignored.
                        for (int dc = 0; dc < dd.Length; dc += 100)
                        {
                            var dg = JsonConvert.SerializeObject(dd.Skip(dc).Take(100).ToArray());
                            using var dr = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/mapping_decision_observations");
                            dr.Headers.Add("apikey", PublishableKey);
                            dr.Headers.Add("Authorization", "Bearer " + accessToken);
                            dr.Headers.Add("Prefer", "return=minimal");
                            dr.Content = new StringContent(dg, Encoding.UTF8, "application/json");
                            using var dm = await SharedHttpClient.SendAsync(dr);
                        }
                    }
                    catch { }
                }
                // --- block_observations (batch of 100) ---
                if (df.Blocks.Count > 0 && !string.IsNullOrEmpty(bfId))
                {
                    try
                    {
                        var bl = df.Blocks.Select(b => new
                        {
                            drawing_observation_id = bfId,
                            organization_id = organizationId,
                            user_id = userId,
                            block_name = b.BlockName,
                            occurrence_count = b.OccurrenceCount,
                            is_anonymous = b.IsAnonymous,
                            is_dynamic = b.IsDynamic,
                            contained_attributes = b.ContainedAttributes
                        }).ToArray();
                        // Same batching as the layers: 100 rows per POST.
                        for (int bb = 0; bb < bl.Length; bb += 100)
                        {
                            var be = JsonConvert.SerializeObject(bl.Skip(bb).Take(100).ToArray());
                            using var bh = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/block_observations");
                            bh.Headers.Add("apikey", PublishableKey);
                            bh.Headers.Add("Authorization", "Bearer " + accessToken);
                            bh.Headers.Add("Prefer", "return=minimal");
                            bh.Content = new StringContent(be, Encoding.UTF8, "application/json");
                            using var bn = await SharedHttpClient.SendAsync(bh);
                        }
                    }
                    catch { }
                }
                // --- dimstyle_observations ---
                if (df.Dimstyles.Count > 0 && !string.IsNullOrEmpty(bfId))
                {
                    try
                    {
                        // Dimension styles are sent in a single request with no batching, however
                        // many there are.
                        var dv = JsonConvert.SerializeObject(df.Dimstyles.Select(d => new
                        {
                            drawing_observation_id = bfId,
                            organization_id = organizationId,
                            user_id = userId,
                            style_name = d.StyleName,
                            dimension_count = d.DimensionCount,
                            layer_distribution = d.LayerDistribution
                        }).ToArray());
                        using var dy = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/dimstyle_observations");
                        dy.Headers.Add("apikey", PublishableKey);
                        dy.Headers.Add("Authorization", "Bearer " + accessToken);
                        dy.Headers.Add("Prefer", "return=minimal");
                        dy.Content = new StringContent(dv, Encoding.UTF8, "application/json");
                        using var dz = await SharedHttpClient.SendAsync(dy);
                    }
                    catch { }
                }
                // --- annotation_observations (batch of 100) ---
                if (df.Annotations.Count > 0 && !string.IsNullOrEmpty(bfId))
                {
                    try
                    {
                        var ann = df.Annotations.Select(a => new
                        {
                            drawing_observation_id = bfId,
                            organization_id = organizationId,
                            user_id = userId,
                            layer_name_raw = a.LayerNameRaw,
                            normalized_layer_name = a.NormalizedLayerName,
                            entity_type_counts = a.EntityTypeCounts,
                            total_count = a.TotalCount,
                            dimension_count = a.DimensionCount,
                            leader_count = a.LeaderCount
                        }).ToArray();
                        // Same batching as the layers: 100 rows per POST.
                        for (int ac = 0; ac < ann.Length; ac += 100)
                        {
                            var aj = JsonConvert.SerializeObject(ann.Skip(ac).Take(100).ToArray());
                            using var ar = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/annotation_observations");
                            ar.Headers.Add("apikey", PublishableKey);
                            ar.Headers.Add("Authorization", "Bearer " + accessToken);
                            ar.Headers.Add("Prefer", "return=minimal");
                            ar.Content = new StringContent(aj, Encoding.UTF8, "application/json");
                            using var av = await SharedHttpClient.SendAsync(ar);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        // =====================================================================
        // ORG VOCABULARY
        //
        // Upserts the given terms into the org_vocabulary table (idempotent).
        // Failures of the upload itself are swallowed.
        // =====================================================================
        public async Task UploadOrgVocabularyAsync(List<string> v, string sourceName)
        {
            if (accessToken == null || v == null || v.Count == 0) return;
            // This call runs outside the try, so an exception from the organisation lookup
            // propagates to the caller, unlike a failure during the upload itself.
            var organizationId = await GetOrganizationIdAsync();
            // Deduplicate by normalized term within this batch.
            var rows = v
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Select(x => new
                {
                    organization_id = organizationId,
                    normalized_term = x,
                    source_name     = sourceName
                })
                .ToArray();
            // Input made only of blank or whitespace entries leaves no rows, and no request is
            // sent.
            if (rows.Length == 0) return;
            try
            {
                string json2 = JsonConvert.SerializeObject(rows);
                using var req = new HttpRequestMessage(
                    HttpMethod.Post,
                    SupabaseUrl + "/rest/v1/org_vocabulary?on_conflict=organization_id,normalized_term");
                req.Headers.Add("apikey", PublishableKey);
                req.Headers.Add("Authorization", "Bearer " + accessToken);
                // resolution=merge-duplicates with on_conflict matches the unique
                // constraint — PostgREST updates the existing row rather than
                // inserting a duplicate.
                req.Headers.Add("Prefer", "return=minimal,resolution=merge-duplicates");
                req.Content = new StringContent(json2, Encoding.UTF8, "application/json");
                // The response is disposed without being read, so server-side rejections go
                // unnoticed.
                using var resp = await SharedHttpClient.SendAsync(req);
                // Deliberately not checking status — fire and forget.
            }
            catch { }
        }
    }
}
