/*
 * Sends a drawing's collected observation data to Supabase's PostgREST REST endpoints and uploads
 * organization vocabulary terms. SaveFileObservationChainAsync first posts one file_observations
 * row and reads back its generated id. It then posts layer, decision, block, dimstyle and
 * annotation rows that each carry that id as drawing_observation_id, so if no id comes back, no
 * child rows are sent. Both methods use the partial class's accessToken, PublishableKey,
 * SupabaseUrl and SharedHttpClient, and both return early when accessToken is null.
 * UploadOrgVocabularyAsync normalizes and deduplicates terms, then upserts them in a single
 * request keyed on organization and term.
 */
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
        private async Task SaveFileObservationChainAsync(ObservationCollector collector, string fileName)
        {
            // With no token or no collector the method returns before any network call and throws
            // nothing.
            if (accessToken == null || collector == null) return;
            // This outer try also covers GetOrganizationIdAsync, ParseSubjectFromToken and the
            // reads of collector.File below, so a null File or a failed lookup ends the whole
            // chain quietly.
            try
            {
                // organizationId and userId are fetched once here and stamped on every row of
                // every table, so all rows of one chain agree on them.
                var organizationId = await GetOrganizationIdAsync();
                // Whatever ParseSubjectFromToken returns, including null, is written unchanged as
                // user_id on the parent and child rows.
                var userId = ParseSubjectFromToken();
                // --- file_observations ---
                var fileRow = new
                {
                    organization_id = organizationId,
                    user_id = userId,
                    session_id = collector.SessionId,
                    selected_template_ids = collector.File.SelectedTemplateIds,
                    selected_template_group_id = collector.File.SelectedTemplateGroupId,
                    selected_standard_family = collector.File.SelectedStandardFamily,
                    detected_primary_discipline = collector.File.DetectedPrimaryDiscipline,
                    detected_secondary_disciplines = collector.File.DetectedSecondaryDisciplines,
                    discipline_scores = collector.File.DisciplineScores,
                    total_layer_count = collector.File.TotalLayerCount,
                    xref_layer_count = collector.File.XrefLayerCount,
                    memory_hit_count = collector.File.MemoryHitCount,
                    cache_hit_count = collector.File.CacheHitCount,
                    ai_sent_count = collector.File.AiSentCount,
                    org_vocab_hit_count = collector.File.OrgVocabHitCount,
                    mapped_count = collector.File.MappedCount,
                    unmapped_count = collector.File.UnmappedCount,
                    user_correction_count = collector.File.UserCorrectionCount,
                    force_by_layer = collector.File.ForceByLayer,
                    delete_unmapped = collector.File.DeleteUnmapped,
                    was_cancelled = collector.File.WasCancelled,
                    file_name = fileName,
                    ai_prompt_version = collector.File.AiPromptVersion,
                    ai_model = collector.File.AiModel
                };
                // Serialization sits outside the inner try, so a failure here jumps to the outer
                // catch and nothing at all is posted.
                string fileRowJson = JsonConvert.SerializeObject(fileRow);
                // A null id is the signal that every child section below checks before sending
                // anything.
                string fileObservationId = null;
                // The parent insert has its own try, so a network or parse failure only leaves
                // fileObservationId null and the child guards then skip every table.
                try
                {
                    using var fileRequest = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/file_observations");
                    fileRequest.Headers.Add("apikey", PublishableKey);
                    fileRequest.Headers.Add("Authorization", "Bearer " + accessToken);
                    // return=representation makes PostgREST put the created row in the response
                    // body, which is the only way this method learns the new id.
                    fileRequest.Headers.Add("Prefer", "return=representation");
                    fileRequest.Content = new StringContent(fileRowJson, Encoding.UTF8, "application/json");
                    // The shared client is reused across all requests, and the using disposes only
                    // the response.
                    using var fileResponse = await SharedHttpClient.SendAsync(fileRequest);
                    if (fileResponse.IsSuccessStatusCode)
                    {
                        var fileResponseBody = await fileResponse.Content.ReadAsStringAsync();
                        // Parsing into dictionaries accepts any column set. ToString on the id
                        // gives its text whatever its JSON type, so a body of [{"id":42}] yields
                        // "42".
                        var insertedRows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(fileResponseBody);
                        // PostgREST returns the inserted rows as a JSON array because of
                        // return=representation; only the first row's "id" is read, and it becomes
                        // the foreign key for every child table below. A non-success status, an
                        // empty array or a missing id leaves fileObservationId null.
                        if (insertedRows?.Count > 0 && insertedRows[0].ContainsKey("id"))
                            fileObservationId = insertedRows[0]["id"]?.ToString();
                    }
                }
                catch { }
                // --- layer_observations (batch of 100) ---
                if (collector.Layers.Count > 0 && !string.IsNullOrEmpty(fileObservationId))
                {
                    // Each child table has its own try, so an exception in one table does not stop
                    // the tables after it.
                    try
                    {
                        // Property names of the anonymous objects become the JSON keys and must
                        // match the table's column names. ToArray materializes the rows once, so
                        // each chunk's Skip and Take walk an array instead of re-running the
                        // projection.
                        var layerRows = collector.Layers.Select(l => new
                        {
                            drawing_observation_id = fileObservationId,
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
                        // The loop sends the rows in chunks of MaxBatchSize. For example, with 250
                        // rows and a size of 100, offsets 0, 100 and 200 send chunks of 100, 100
                        // and 50 rows.
                        for (int offset = 0; offset < layerRows.Length; offset += MaxBatchSize)
                        {
                            // Each chunk is serialized as its own JSON array, which PostgREST
                            // inserts as a bulk insert in one POST.
                            var chunkJson = JsonConvert.SerializeObject(layerRows.Skip(offset).Take(MaxBatchSize).ToArray());
                            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/layer_observations");
                            request.Headers.Add("apikey", PublishableKey);
                            request.Headers.Add("Authorization", "Bearer " + accessToken);
                            // return=minimal asks for no body, because nothing from the child
                            // inserts is read.
                            request.Headers.Add("Prefer", "return=minimal");
                            request.Content = new StringContent(chunkJson, Encoding.UTF8, "application/json");
                            // The status is not read, so a rejected chunk does not stop later
                            // chunks. An exception from SendAsync does leave the loop, which skips
                            // the remaining chunks of this table only.
                            using var response = await SharedHttpClient.SendAsync(request);
                        }
                    }
                    catch { }
                }
                // --- mapping_decision_observations (batch of 100) ---
                if (collector.Decisions.Count > 0 && !string.IsNullOrEmpty(fileObservationId))
                {
                    try
                    {
                        // Decision rows carry both the originally proposed and the final template
                        // id plus the original confidence, so each row records the change
                        // alongside what it replaced.
                        var decisionRows = collector.Decisions.Select(d => new
                        {
                            drawing_observation_id = fileObservationId,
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
                        // This uses the same chunking as the layer rows, with the same offsets for
                        // the same row counts.
                        for (int offset = 0; offset < decisionRows.Length; offset += MaxBatchSize)
                        {
                            var chunkJson = JsonConvert.SerializeObject(decisionRows.Skip(offset).Take(MaxBatchSize).ToArray());
                            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/mapping_decision_observations");
                            request.Headers.Add("apikey", PublishableKey);
                            request.Headers.Add("Authorization", "Bearer " + accessToken);
                            request.Headers.Add("Prefer", "return=minimal");
                            request.Content = new StringContent(chunkJson, Encoding.UTF8, "application/json");
                            // As with the layer rows, only an exception ends the remaining
                            // decision chunks; status codes are ignored.
                            using var response = await SharedHttpClient.SendAsync(request);
                        }
                    }
                    catch { }
                }
                // --- block_observations (batch of 100) ---
                if (collector.Blocks.Count > 0 && !string.IsNullOrEmpty(fileObservationId))
                {
                    try
                    {
                        // Block rows copy the per-block fields from the collector unchanged, with
                        // the same three shared keys as the other tables.
                        var blockRows = collector.Blocks.Select(b => new
                        {
                            drawing_observation_id = fileObservationId,
                            organization_id = organizationId,
                            user_id = userId,
                            block_name = b.BlockName,
                            occurrence_count = b.OccurrenceCount,
                            is_anonymous = b.IsAnonymous,
                            is_dynamic = b.IsDynamic,
                            contained_attributes = b.ContainedAttributes
                        }).ToArray();
                        // This uses the same MaxBatchSize chunking as the layer and decision rows.
                        for (int offset = 0; offset < blockRows.Length; offset += MaxBatchSize)
                        {
                            var chunkJson = JsonConvert.SerializeObject(blockRows.Skip(offset).Take(MaxBatchSize).ToArray());
                            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/block_observations");
                            request.Headers.Add("apikey", PublishableKey);
                            request.Headers.Add("Authorization", "Bearer " + accessToken);
                            request.Headers.Add("Prefer", "return=minimal");
                            request.Content = new StringContent(chunkJson, Encoding.UTF8, "application/json");
                            // The response is disposed unread, so a failed block chunk leaves no
                            // trace here.
                            using var response = await SharedHttpClient.SendAsync(request);
                        }
                    }
                    catch { }
                }
                // --- dimstyle_observations ---
                if (collector.Dimstyles.Count > 0 && !string.IsNullOrEmpty(fileObservationId))
                {
                    try
                    {
                        // Dimstyle rows are not chunked: every row goes into one JSON array, and
                        // that array is sent in a single POST whatever the count.
                        var dimstyleRowsJson = JsonConvert.SerializeObject(collector.Dimstyles.Select(d => new
                        {
                            drawing_observation_id = fileObservationId,
                            organization_id = organizationId,
                            user_id = userId,
                            style_name = d.StyleName,
                            dimension_count = d.DimensionCount,
                            layer_distribution = d.LayerDistribution
                        }).ToArray());
                        using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/dimstyle_observations");
                        request.Headers.Add("apikey", PublishableKey);
                        request.Headers.Add("Authorization", "Bearer " + accessToken);
                        request.Headers.Add("Prefer", "return=minimal");
                        request.Content = new StringContent(dimstyleRowsJson, Encoding.UTF8, "application/json");
                        // A single request means one failure loses all dimstyle rows for this
                        // file, while the other tables are unaffected.
                        using var response = await SharedHttpClient.SendAsync(request);
                    }
                    catch { }
                }
                // --- annotation_observations (batch of 100) ---
                if (collector.Annotations.Count > 0 && !string.IsNullOrEmpty(fileObservationId))
                {
                    try
                    {
                        // Annotation rows hold per-layer counts. entity_type_counts is serialized
                        // as whatever JSON shape the collector's value produces.
                        var annotationRows = collector.Annotations.Select(a => new
                        {
                            drawing_observation_id = fileObservationId,
                            organization_id = organizationId,
                            user_id = userId,
                            layer_name_raw = a.LayerNameRaw,
                            normalized_layer_name = a.NormalizedLayerName,
                            entity_type_counts = a.EntityTypeCounts,
                            total_count = a.TotalCount,
                            dimension_count = a.DimensionCount,
                            leader_count = a.LeaderCount
                        }).ToArray();
                        // This uses the same chunking as the tables above.
                        for (int offset = 0; offset < annotationRows.Length; offset += MaxBatchSize)
                        {
                            var chunkJson = JsonConvert.SerializeObject(annotationRows.Skip(offset).Take(MaxBatchSize).ToArray());
                            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/annotation_observations");
                            request.Headers.Add("apikey", PublishableKey);
                            request.Headers.Add("Authorization", "Bearer " + accessToken);
                            request.Headers.Add("Prefer", "return=minimal");
                            request.Content = new StringContent(chunkJson, Encoding.UTF8, "application/json");
                            // This is the last request of the chain. After it, control falls
                            // through to the end of the method without any result being reported.
                            using var response = await SharedHttpClient.SendAsync(request);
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
        public async Task UploadOrgVocabularyAsync(List<string> terms, string sourceName)
        {
            // An empty or null term list returns before GetOrganizationIdAsync is called, so no
            // network call is made.
            if (accessToken == null || terms == null || terms.Count == 0) return;
            // This call sits outside the try below, so an exception from it reaches the caller
            // rather than being swallowed like the upload.
            var organizationId = await GetOrganizationIdAsync();
            // Deduplicate by normalized term within this batch.
            var rows = terms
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
            // Rows can be empty when every term is null or whitespace, and then nothing is sent.
            // For example, [" Road ", "road", "  "] trims and lowercases to "road", "road" and "",
            // and leaves a single row for "road".
            if (rows.Length == 0) return;
            // Only serialization and the send are guarded, so any failure from here on is dropped
            // without reaching the caller.
            try
            {
                string json = JsonConvert.SerializeObject(rows);
                // The on_conflict list names the columns PostgREST uses to detect an existing row,
                // so each organization keeps one row per normalized term.
                using var req = new HttpRequestMessage(
                    HttpMethod.Post,
                    SupabaseUrl + "/rest/v1/org_vocabulary?on_conflict=organization_id,normalized_term");
                req.Headers.Add("apikey", PublishableKey);
                // The user's bearer token, not just the publishable key, is what the database
                // checks when it evaluates this write.
                req.Headers.Add("Authorization", "Bearer " + accessToken);
                // resolution=merge-duplicates with on_conflict matches the unique
                // constraint — PostgREST updates the existing row rather than
                // inserting a duplicate.
                req.Headers.Add("Prefer", "return=minimal,resolution=merge-duplicates");
                // All terms go in one request, so the batch is upserted together instead of one
                // request per term.
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await SharedHttpClient.SendAsync(req);
                // Deliberately not checking status — fire and forget.
            }
            catch { }
        }
    }
}
