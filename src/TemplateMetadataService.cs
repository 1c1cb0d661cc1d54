/*
 * Loads per-layer descriptions and disciplines for a layer-standard template from a Supabase REST
 * table, and when none are stored, asks an AI model through a proxy to generate them and writes
 * them back. EnsureMetadataAsync drives the flow: it calls FetchAsync, then MergeInto if any rows
 * exist; otherwise it calls GenerateViaAi, MergeInto, and an unawaited SaveToSupabase. The
 * requests this class builds share one static HttpClient with a 60-second timeout. Metadata
 * dictionaries are keyed case-insensitively by layer name, so lookups match regardless of casing.
 * Each network step catches its exceptions and reports failure as an empty or null result instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Ai;
using Newtonsoft.Json;

namespace Ralsalio.Plugin;

public static class TemplateMetadataService
{
    private static readonly HttpClient _http = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) };

    // Row representing a layer's metadata as stored in Supabase
    private class LayerMetadataRow
    {
        /// <summary>
        /// Property names match the columns in FetchAsync's select clause, so Newtonsoft maps them
        /// without attributes.
        /// </summary>
        public string layer_name { get; set; }
        public string description { get; set; }
        public string discipline { get; set; }
    }

    // Claude response item
    private class AiLayerMetadata
    {
        /// <summary>
        /// Property names match the keys of the JSON array the prompt asks the model to return.
        /// </summary>
        public string name { get; set; }
        public string description { get; set; }
        public string discipline { get; set; }
    }

    /// <summary>
    /// Fetch per-layer metadata for a template from Supabase.
    /// Returns Dictionary keyed by layer_name (case-insensitive).
    /// </summary>
    public static async Task<Dictionary<string, (string description, string discipline)>> FetchAsync(
        string templateId, string token)
    {
        // Case-insensitive, so a stored "a-wall" still matches a layer named "A-WALL" in
        // MergeInto.
        var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        // An empty result here makes EnsureMetadataAsync treat the template as having nothing
        // stored and move on to AI generation.
        if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(token)) return result;

        try
        {
            // The REST base URL is the proxy URL with the edge-function path removed; if that
            // segment is absent, the URL is used unchanged.
            var baseUrl = AiClient.ProxyUrl.Replace("/functions/v1/claude-proxy", "");
            // The eq. prefix is a PostgREST equality filter, and the id is escaped so reserved
            // characters cannot alter the query string.
            var url = $"{baseUrl}/rest/v1/template_layer_metadata" +
                      $"?template_id=eq.{Uri.EscapeDataString(templateId)}" +
                      $"&select=layer_name,description,discipline";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("apikey", AiClient.AnonKey);
            req.Headers.Add("Authorization", $"Bearer {token}");

            using var response = await _http.SendAsync(req);
            // A non-success status is reported the same way as "no rows": an empty dictionary.
            if (!response.IsSuccessStatusCode) return result;

            var json = await response.Content.ReadAsStringAsync();
            var rows = JsonConvert.DeserializeObject<List<LayerMetadataRow>>(json);
            if (rows == null) return result;

            foreach (var row in rows)
            {
                // Rows without a name are skipped, and a later row whose name differs only in case
                // overwrites an earlier one. Null fields become "", which MergeInto ignores.
                if (!string.IsNullOrEmpty(row.layer_name))
                    result[row.layer_name] = (row.description ?? "", row.discipline ?? "");
            }
        }
        catch { /* silent — fall back to AI */ }

        return result;
    }

    /// <summary>
    /// Merge metadata into LayerStandard objects that have no description yet.
    /// </summary>
    public static void MergeInto(
        List<LayerStandard> standards,
        Dictionary<string, (string description, string discipline)> metadata)
    {
        // A null or empty map is a no-op, but standards must be non-null because it is iterated
        // directly.
        if (metadata == null || metadata.Count == 0) return;

        foreach (var layer in standards)
        {
            if (!metadata.TryGetValue(layer.Name, out var meta)) continue;
            // Only blanks are filled. For a layer with Description "Walls" and an empty
            // Discipline, given ("Wall lines", "Architecture"), Description stays "Walls" and
            // Discipline becomes "Architecture".
            if (string.IsNullOrEmpty(layer.Description) && !string.IsNullOrEmpty(meta.description))
                layer.Description = meta.description;
            if (string.IsNullOrEmpty(layer.Discipline) && !string.IsNullOrEmpty(meta.discipline))
                layer.Discipline = meta.discipline;
        }
    }

    /// <summary>
    /// Check Supabase metadata first. If none found, ask Claude to generate it,
    /// persist to Supabase, and return true so the dialog knows to re-render.
    /// </summary>
    public static async Task<bool> EnsureMetadataAsync(
        string templateId,
        List<LayerStandard> standards,
        string token)
    {
        // A false return means the caller need not re-render.
        if (string.IsNullOrEmpty(templateId) || standards == null || standards.Count == 0)
            return false;

        // 1. Try Supabase first
        var dbMeta = await FetchAsync(templateId, token);
        // Any stored row counts as complete, so layers absent from the stored set are not sent to
        // the AI. It returns false even though the merge may have changed values.
        if (dbMeta.Count > 0)
        {
            MergeInto(standards, dbMeta);
            return false; // no re-render needed
        }

        // 2. Check if standard already has descriptions
        bool needsAi = standards.Any(l => string.IsNullOrEmpty(l.Description));
        // The AI is skipped when every layer has a description, even if some disciplines are
        // blank.
        if (!needsAi) return false;

        // 3. Ask Claude
        var aiMeta = await GenerateViaAi(standards);
        // On failure or an empty reply, the standards are left untouched.
        if (aiMeta == null || aiMeta.Count == 0) return false;

        MergeInto(standards, aiMeta);

        // 4. Persist to Supabase for future loads
        _ = SaveToSupabase(templateId, aiMeta, token); // fire and forget

        // The save task is discarded rather than awaited, so this method returns once the merge is
        // done. Any save failure is swallowed inside SaveToSupabase.
        return true; // needs re-render
    }

    /// <summary>
    /// Returns null on any exception or an unparseable reply. Otherwise it returns a
    /// case-insensitive map, which may be empty and may contain names not in standards.
    /// </summary>
    private static async Task<Dictionary<string, (string description, string discipline)>?> GenerateViaAi(
        List<LayerStandard> standards)
    {
        try
        {
            // All names go in one JSON array so the model sees the whole set at once.
            var layerList = JsonConvert.SerializeObject(
                standards.ConvertAll(l => l.Name));

            const string systemPrompt =
                "You analyze CAD layer standard templates and generate metadata. Return only valid JSON.";

            var userPrompt =
                $"Here is a complete CAD layer standard template. " +
                $"Analyze the FULL LIST TOGETHER to detect naming patterns, prefix meanings, and relationships between layers " +
                $"before generating metadata for each one.\n\n" +
                $"Template layers:\n{layerList}\n\n" +
                $"For each layer return a JSON array:\n" +
                $"[{{\"name\":\"LAYER_NAME\",\"description\":\"concise 2-5 word description\",\"discipline\":\"discipline\"}}]\n\n" +
                $"Rules:\n" +
                $"- Analyze ALL layers together first — detect naming patterns and prefix meanings from the full set before generating any metadata\n" +
                $"- Look at sibling layers sharing the same prefix to deduce what each prefix segment means. " +
                $"Layers with identical prefixes but different suffixes usually belong to the same category or phase.\n" +
                $"- Do not assume standard prefix meanings. A prefix like \"E-\" does not always mean Electrical — " +
                $"it could mean Existing, Elevation, or a firm-specific code. Let the full layer family context guide you.\n" +
                $"- description: concise, 2-5 words, in English\n" +
                $"- discipline: one of Architecture, Structural, Mechanical, Plumbing, Electrical, Fire, Civil, Landscape, Equipment, General\n" +
                $"- Return ONLY the JSON array, no other text";

            // The body follows the Messages API shape and takes the model name from the
            // PromptStore config.
            var contentObj = new
            {
                model = PromptStore.GetConfig().Model,
                max_tokens = 8192,
                system = systemPrompt,
                messages = new[] { new { role = "user", content = userPrompt } }
            };

            var json = JsonConvert.SerializeObject(contentObj);
            // A factory is passed so each retry builds a new HttpRequestMessage, since a sent
            // request cannot be sent again. The token comes from ConfigManager, not from
            // EnsureMetadataAsync's argument.
            var (resJson, _) = await AiClient.SendWithRetryAsync(_http, () =>
                new HttpRequestMessage(HttpMethod.Post, AiClient.ProxyUrl)
                {
                    Headers =
                    {
                        { "apikey", AiClient.AnonKey },
                        { "Authorization", $"Bearer {ConfigManager.GetToken()}" }
                    },
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                });

            var text = AiClient.ExtractJsonArray(AiClient.ExtractTextContent(resJson));
            var metas = JsonConvert.DeserializeObject<List<AiLayerMetadata>>(text);
            if (metas == null) return null;

            var dict = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in metas)
            {
                // Unnamed items are dropped, a null discipline defaults to
                // DisciplineDetector.General, and the last duplicate wins.
                if (!string.IsNullOrEmpty(m.name))
                    dict[m.name] = (m.description ?? "", m.discipline ?? DisciplineDetector.General);
            }
            return dict;
        }
        catch { return null; }
    }

    /// <summary>
    /// Every generated entry is written, including names the model returned that match no layer.
    /// All errors are swallowed.
    /// </summary>
    private static async Task SaveToSupabase(
        string templateId,
        Dictionary<string, (string description, string discipline)> metadata,
        string token)
    {
        try
        {
            // Get the org_id of the requesting user
            string? orgId = null;
            // If the organization lookup fails, orgId stays null and the rows are still posted
            // with a null organization_id.
            try
            {
                var supa = new SupabaseService();
                supa.SetToken(token);
                orgId = await supa.GetOrganizationIdAsync();
            }
            catch { }

            var rows = metadata.Select(kv => new
            {
                template_id     = templateId,
                organization_id = orgId,
                layer_name      = kv.Key,
                description     = kv.Value.description,
                discipline      = kv.Value.discipline
            }).ToList();

            var json = JsonConvert.SerializeObject(rows);
            // Upsert via REST: use POST with ON CONFLICT via Prefer header
            var baseUrl = AiClient.ProxyUrl.Replace("/functions/v1/claude-proxy", "");
            var url = $"{baseUrl}/rest/v1/template_layer_metadata?on_conflict=template_id,organization_id,layer_name";

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", AiClient.AnonKey);
            req.Headers.Add("Authorization", $"Bearer {token}");
            // With on_conflict naming the three-column key, this header makes PostgREST update
            // existing rows instead of rejecting duplicates.
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // The response status is not inspected.
            using var response = await _http.SendAsync(req);
        }
        catch { }
    }
}
