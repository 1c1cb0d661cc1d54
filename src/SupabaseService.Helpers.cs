using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Ai;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Request helpers, the session state that <see cref="AuthService"/> reads, and the
    /// vocabulary helpers of SupabaseService.Vocabulary.cs.
    /// </summary>
    public partial class SupabaseService
    {
        // ================================================================
        // Request helpers
        // ================================================================

        /// <summary>Adds the publishable key and the user's bearer token to a request.</summary>
        private static void AddAuth(HttpRequestMessage req, string token)
        {
            req.Headers.Add("apikey", PublishableKey);
            req.Headers.Add("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Parses a JSON array held as text, so that it is sent as an array and not as a string.
        /// Empty text or text that is not a JSON array gives null.
        /// </summary>
        private static JArray ParseJsonArrayOrNull(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JArray.Parse(json); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Ids under which the corrections of a template group are stored: the group id itself
        /// (user corrections are saved with it as template_id) and the id of every template of
        /// the group.
        /// </summary>
        private async Task<List<string>> GetCorrectionTemplateIdsAsync(string templateGroupId)
        {
            var ids = new List<string> { templateGroupId };
            ids.AddRange((await GetTemplatesAsync())
                .Where(t => t.TemplateGroupId == templateGroupId && !string.IsNullOrEmpty(t.Id))
                .Select(t => t.Id));
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// The template id that a group's corrections are stored under: SaveCorrectionsAsync saves
        /// user corrections of a group with the group id as template_id.
        /// </summary>
        private string ResolveCorrectionTemplateId(string templateGroupId) => templateGroupId;

        /// <summary>
        /// Deletes the style corrections of a template group that no user made (autofill rows),
        /// so that they can't shadow a manual correction. A null group means the rows without a
        /// group. Failures are only logged.
        /// </summary>
        private async Task ClearAutofillStyleCorrectionsAsync(string templateGroupId)
        {
            string orgId = ParseSubjectFromToken();
            if (string.IsNullOrEmpty(orgId)) return;
            string groupFilter = string.IsNullOrEmpty(templateGroupId)
                ? "template_group_id=is.null"
                : "template_group_id=eq." + Uri.EscapeDataString(templateGroupId);
            string url = $"{SupabaseUrl}/rest/v1/style_corrections?organization_id=eq.{Uri.EscapeDataString(orgId)}"
                + $"&{groupFilter}&source=not.in.(user_corrected,user_confirmed)";
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Delete, url);
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[StyleCorrection] CLEAR AUTOFILL FAIL {templateGroupId}: {body}");
        }

        // ================================================================
        // Session state shared with AuthService (one signed-in user per process)
        // ================================================================

        /// <summary>The token of the current session: the one last given to SetToken.</summary>
        internal static string SessionToken
        {
            get { lock (cacheLock) { return cachedForToken; } }
        }

        /// <summary>The user id (`sub` claim) of the session token, cached until the token changes.</summary>
        internal static string SessionSubjectId
        {
            get
            {
                lock (cacheLock)
                {
                    if (cachedSubjectId == null)
                        cachedSubjectId = SubjectOf(cachedForToken);
                    return cachedSubjectId;
                }
            }
        }

        /// <summary>The organization of the session; as in GetOrganizationIdAsync, it is the user id.</summary>
        internal static string SessionOrganizationId
        {
            get
            {
                lock (cacheLock)
                {
                    if (cachedOrganizationId != null) return cachedOrganizationId;
                }
                return SessionSubjectId;
            }
        }

        /// <summary>The role last loaded for the session, or null.</summary>
        internal static string SessionUserRole
        {
            get { lock (cacheLock) { return cachedUserRole; } }
        }

        /// <summary>
        /// Reloads the session user's role with the given headers. Returns false when the role
        /// could not be read; the cached role is then left as it was.
        /// </summary>
        internal static async Task<bool> LoadSessionRoleAsync(Dictionary<string, string> headers)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{SupabaseUrl}/rest/v1/rpc/get_my_profile_role");
                foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var response = await SharedHttpClient.SendAsync(req);
                if (!response.IsSuccessStatusCode) return false;
                var rows = JsonConvert.DeserializeObject<List<JObject>>(await response.Content.ReadAsStringAsync());
                string role = rows?.FirstOrDefault()?["role"]?.ToString();
                if (string.IsNullOrEmpty(role)) return false;
                lock (cacheLock) { cachedUserRole = role; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>The `sub` claim of a JWT, or null.</summary>
        private static string SubjectOf(string token)
        {
            if (token == null) return null;
            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2) return null;
                var payload = parts[1];
                payload = payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return (string)json["sub"];
            }
            catch { return null; }
        }

        // ================================================================
        // Vocabulary helpers (SupabaseService.Vocabulary.cs)
        // ================================================================

        /// <summary>True when the backend address and the publishable key are set.</summary>
        private bool EnsureConfigured()
            => !string.IsNullOrWhiteSpace(SupabaseUrl) && !string.IsNullOrWhiteSpace(PublishableKey);

        /// <summary>The headers of an authenticated request; Authorization holds "Bearer &lt;token&gt;".</summary>
        private Dictionary<string, string> BuildHeaders()
        {
            return new Dictionary<string, string>
            {
                ["apikey"] = PublishableKey,
                ["Authorization"] = "Bearer " + accessToken,
            };
        }

        /// <summary>GETs a PostgREST URL; a failed request gives an empty array.</summary>
        private async Task<JArray> GetFromSupabase(string url)
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuth(req, token);
                return req;
            });
            return ok && !string.IsNullOrEmpty(body) ? JArray.Parse(body) : new JArray();
        }

        /// <summary>
        /// POSTs rows to a PostgREST table as an upsert (the URL names the on_conflict columns).
        /// Throws when the server refuses them.
        /// </summary>
        private async Task PostToSupabase(string url, object rows, Dictionary<string, string> headers)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            req.Content = new StringContent(JsonConvert.SerializeObject(rows), Encoding.UTF8, "application/json");
            using var response = await SharedHttpClient.SendAsync(req);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// True when a layer name reads like a concept: it has at least one word of three or more
        /// letters (A-WALL-EXT does, L1-23 does not).
        /// </summary>
        private static bool LooksLikeConcept(string normalizedTerm, List<string> tokens)
        {
            if (string.IsNullOrWhiteSpace(normalizedTerm) || tokens == null) return false;
            return tokens.Any(t => t.Length >= 3 && t.All(char.IsLetter));
        }

        /// <summary>
        /// Asks the AI proxy for the concept and the discipline of a layer name. Returns null when
        /// the proxy can't be reached or its answer has no concept.
        /// </summary>
        private async Task<(string canonical, string discipline, float confidence)?> InferConceptViaAnthropicAsync(string term, List<string> tokens)
        {
            try
            {
                await PromptStore.EnsureReadyAsync();
                string prompt =
                    $"CAD layer name: \"{term}\". Tokens: {JsonConvert.SerializeObject(tokens)}.\n" +
                    "Return only a JSON object {\"canonical\":\"...\",\"discipline\":\"...\",\"confidence\":0.0}:\n" +
                    "- canonical: the building element or concept the layer holds, one or two English words in upper case\n" +
                    $"- discipline: one of {string.Join(", ", DisciplineDetector.AllDisciplines)}, Other\n" +
                    "- confidence: 0 to 1";
                string json = JsonConvert.SerializeObject(new
                {
                    model = PromptStore.GetConfig().Model,
                    max_tokens = 256,
                    system = "You classify CAD layer names. Return only valid JSON.",
                    messages = new[] { new { role = "user", content = prompt } }
                });
                var (content, _) = await AiClient.SendWithRetryAsync(SharedHttpClient, () =>
                    new HttpRequestMessage(HttpMethod.Post, AiClient.ProxyUrl)
                    {
                        Headers =
                        {
                            { "apikey", PublishableKey },
                            { "Authorization", "Bearer " + accessToken }
                        },
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    });
                var answer = JObject.Parse(AiClient.ExtractJsonObject(AiClient.ExtractTextContent(content)));
                string canonical = answer["canonical"]?.ToString();
                if (string.IsNullOrEmpty(canonical)) return null;
                return (canonical, answer["discipline"]?.ToString() ?? "Other", (float?)answer["confidence"] ?? 0.5f);
            }
            catch { return null; }
        }

        /// <summary>
        /// Upserts the concept and discipline inferred for a normalized layer name into the shared
        /// global_vocabulary (no organization).
        /// </summary>
        private static async Task UpsertGlobalVocabularyAsync(
            string supabaseUrl, Dictionary<string, string> headers,
            string normalizedLayer, string canonicalConcept, string discipline, float confidence, string userId)
        {
            var row = new
            {
                normalized_layer = normalizedLayer,
                canonical_concept = canonicalConcept,
                inferred_discipline = discipline,
                concept_confidence = confidence,
                inferred_by = userId,
                last_seen = DateTime.UtcNow,
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, supabaseUrl + "/rest/v1/global_vocabulary?on_conflict=normalized_layer");
            foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            req.Content = new StringContent(JsonConvert.SerializeObject(new[] { row }), Encoding.UTF8, "application/json");
            using var response = await SharedHttpClient.SendAsync(req);
        }

        // ================================================================
        // Request builders of SupabaseService.TableReads.cs (as the ones of SupabaseService.Authorization.cs)
        // ================================================================

        private const string PlotStyleColumns =
            "id,name,description,type,purpose,file_name,file_size_bytes,content_sha256,storage_path,is_default,notes,uploaded_by_name,created_at,updated_at";

        private sealed class PlotStyleRequest
        {
            public string FileName;

            public string OrganizationId;

            internal HttpRequestMessage BuildRequest(string token)
            {
                // org_id is the column CreatePlotStyleAsync writes.
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/plot_styles" + $"?org_id=eq.{Uri.EscapeDataString(this.OrganizationId)}" + $"&file_name=eq.{Uri.EscapeDataString(this.FileName)}" + $"&select={PlotStyleColumns}";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        private sealed class PlotStyleListRequest
        {
            public string OrganizationId;

            internal HttpRequestMessage BuildRequest(string token)
            {
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/plot_styles" + $"?org_id=eq.{Uri.EscapeDataString(this.OrganizationId)}" + $"&select={PlotStyleColumns}" + $"&order=name.asc";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        private sealed class RejectedMappingRequest
        {
            public string Url;

            internal HttpRequestMessage BuildRequest(string token)
            {
                return new HttpRequestMessage(HttpMethod.Get, this.Url)
                {
                    Headers =
                    {
                        { "apikey", SupabaseService.PublishableKey },
                        { "Authorization", "Bearer " + token }
                    }
                };
            }
        }
    }
}
