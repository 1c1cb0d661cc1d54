// PromptStore — fetches the AI prompt configuration from the ai_prompts table
// Falls back to hardcoded defaults if fetch fails
// This allows swapping prompts without rebuilding the plugin

namespace Ralsalio.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Ai;

    /// <summary>
    /// Supplies the prompt texts and tuning numbers for the layer-mapping model calls, taken from a
    /// recently fetched database row or, failing that, from built-in defaults. StartRefresh
    /// launches one background fetch of the newest active row with the caller's bearer token. A row
    /// that passes validation becomes the cached config, stamped with the time it was stored.
    /// GetConfig, and through it GetSystemPrompt and BuildUserPrompt, serve that row for 30
    /// minutes, and serve the defaults after that or after Invalidate. EnsureReadyAsync lets a
    /// caller wait briefly for a pending fetch, and all shared state is read and written under one
    /// lock.
    /// </summary>
    public static class PromptStore
    {
        /// <summary>
        /// The last accepted row, null until a fetch succeeds or after Invalidate; GetConfig uses
        /// it only while _cacheTime is within _ttl.
        /// </summary>
        private static PromptConfig _cachedConfig;
        private static DateTime _cacheTime = DateTime.MinValue;
        private static readonly TimeSpan _ttl = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Outcome of the latest finished fetch: null after an accepted row or an empty result,
        /// otherwise a short message; EnsureReadyAsync turns it into a status.
        /// </summary>
        public static string LastRefreshError { get; private set; }

        // Hardcoded fallbacks
        private const string FallbackSystemPrompt =
            "You are a CAD layer naming and standards mapping expert.\n\n" +
            "Your task is to map source CAD layers to target standard layers by semantic meaning, not by superficial string similarity.\n\n" +
            "Source layer names may contain:\n" +
            "- any natural language\n- mixed-language tokens\n- abbreviations\n- transliterations\n- spelling mistakes\n- firm-specific CAD jargon\n- compact notation such as VENT_RIP, SANIT_GEN, MEC_TUB, impianti-idr\n\n" +
            "You must infer the intended meaning of the source layer first, then map it to the closest valid target layer from the provided target list.\n\n" +
            "Reasoning priority:\n" +
            "1. Determine probable semantic meaning from the layer name itself\n" +
            "2. Determine probable discipline\n" +
            "3. Determine probable object/system type\n" +
            "4. Use entity hints (block names, object types) as strong supporting evidence — they reveal what is actually drawn on the layer\n" +
            "5. Use grammar metadata to understand target layer semantics\n" +
            "6. Use organization vocabulary only as a weak ranking signal, never as primary evidence\n" +
            "7. Choose the nearest target by semantic function\n" +
            "8. If meaning is uncertain, prefer \"unmapped\" over a risky mapping\n\n" +
            "Strict rules:\n" +
            "- Never invent a target not present in the provided target list\n" +
            "- Never map based only on token resemblance or nearest-looking name\n" +
            "- Generic names such as Layer1, Temp, New Layer, 001, ABC should remain unmapped unless strong entity hints clearly identify their function\n" +
            "- Weak organization vocabulary is not authoritative and must never override stronger semantic evidence\n" +
            "- If the source layer clearly belongs to a system or discipline not represented in the target list, return \"needs_additional_discipline\"\n" +
            "- If multiple targets are plausible, choose the one whose semantic function and discipline are the closest match\n" +
            "- If confidence is too low, return \"unmapped\"\n\n" +
            "Confidence guidance:\n" +
            "- 90-100 = clear semantic match, strong discipline alignment, low ambiguity\n" +
            "- 70-89 = good semantic match with minor ambiguity\n" +
            "- 50-69 = plausible but ambiguous\n" +
            "- below 50 = do not map; return unmapped\n\n" +
            "Return only valid JSON.";

        /// <summary>
        /// BuildUserPrompt fills the braced placeholders. The optional sections follow the last
        /// rule line directly with nothing in between, so any separator has to come from the
        /// section text itself.
        /// </summary>
        private const string FallbackUserTemplate =
            "Map these source CAD layers: {sourceJson}\n\n" +
            "Use ONLY names from this standard list: {standardJson}\n\n" +
            "Rules:\n" +
            "- Determine meaning first, then match semantically. Layer names may be in any language or notation.\n" +
            "- Abbreviation-heavy CAD notation is common (e.g. VENT_RIP, SANIT_GEN, MEC_TUB, impianti-idr). Decode these by context.\n" +
            "- Use only exact layer names from the provided target list. Do not normalize, shorten, expand, or invent target names.\n" +
            "- For each source layer, find the best semantic match from the standard list\n" +
            "- If no good match exists, return decision: \"unmapped\" with empty mappedLayer and confidence 0\n" +
            "- If the layer belongs to a discipline not covered by the standard list, return decision: \"needs_additional_discipline\"\n" +
            "- Use \"needs_additional_discipline\" only when the source meaning is understandable but the required system/discipline is missing from the target list. Use \"unmapped\" when the meaning itself is too unclear.\n" +
            "- Otherwise return decision: \"mapped\" with the best match\n" +
            "- confidence is 0-100. If confidence would be below 50, return unmapped instead.\n" +
            "- Avoid mapping based only on superficial lexical similarity. VENT could mean ventilation or ventana (window) — use context.\n" +
            "- Entity hints (block names, object types) are strong evidence. Text labels are helpful but weaker. Organization vocabulary is weakest.\n" +
            "- Use entity hints below (if provided) to determine layer purpose when name is unclear" +
            "{isoGuidance}{hintsSection}{orgSection}{grammarContext}" +
            "{fullContextSection}\n" +
            "- Do not include any extra fields, commentary, or explanation outside the JSON array.\n\n" +
            "Respond with ONLY a JSON array:\n" +
            "[{\"originalLayer\":\"EXAMPLE\",\"mappedLayer\":\"{example1}\",\"confidence\":88,\"decision\":\"mapped\"},{\"originalLayer\":\"UNKNOWN\",\"mappedLayer\":\"\",\"confidence\":0,\"decision\":\"unmapped\"}]";

        /// <summary>
        /// Guards the cache fields, _refreshTask and LastRefreshError, which are touched both by
        /// callers and by the background fetch.
        /// </summary>
        private static readonly object _cacheLock = new object();

        public static PromptConfig GetConfig()
        {
            lock (_cacheLock)
            {
                // The cached row is served only within 30 minutes of the fetch that stored it. A
                // fetch at minute 0 and a call at minute 31 give the defaults, and nothing here
                // starts a new fetch.
                if (_cachedConfig != null && DateTime.UtcNow - _cacheTime < _ttl)
                    return _cachedConfig;
                // Defaults are built anew on each call, whereas the cached object is handed out
                // shared to every caller.
                return GetFallbackConfig();
            }
        }

        /// <summary>
        /// Goes through GetConfig, so the same 30-minute rule decides between fetched and built-in
        /// text.
        /// </summary>
        public static string GetSystemPrompt()
        {
            return GetConfig().SystemPrompt;
        }

        /// <summary>
        /// Substitutes placeholders one after another in a fixed order, each Replace working on the
        /// previous result. A null argument removes its placeholder, because Replace treats a null
        /// replacement as empty.
        /// </summary>
        public static string BuildUserPrompt(string sourceJson, string standardJson, string example1, string isoGuidance, string hintsSection, string orgSection, string grammarContext, string fullContextSection = "")
        {
            // A placeholder missing from the template is ignored, and its argument is then lost.
            // Braces are not escaped (no doubling): Replace leaves every other brace as it is.
            return GetConfig().UserTemplate
                .Replace("{sourceJson}", sourceJson)
                .Replace("{standardJson}", standardJson)
                .Replace("{example1}", example1)
                .Replace("{isoGuidance}", isoGuidance)
                .Replace("{hintsSection}", hintsSection)
                .Replace("{orgSection}", orgSection)
                .Replace("{grammarContext}", grammarContext)
                .Replace("{fullContextSection}", fullContextSection);
        }

        public static void StartRefresh(string token)
        {
            lock (_cacheLock)
            {
                // At most one fetch runs at a time; a call made while one is pending is dropped
                // together with its token.
                if (_refreshTask != null && !_refreshTask.IsCompleted)
                    return; // refresh already in progress
                // Storing the task under the lock is what lets EnsureReadyAsync observe it.
                _refreshTask = RefreshConfigAsync(token);
            }
        }

        /// <summary>
        /// Result of EnsureReadyAsync: NotStarted when StartRefresh was never called, Timeout when
        /// the fetch is still running after 3 seconds, otherwise Success or Faulted according to
        /// LastRefreshError.
        /// </summary>
        public enum RefreshStatus { NotStarted, Success, Timeout, Faulted }

        /// <summary>
        /// Reports progress without throwing, since RefreshConfigAsync catches its own errors and
        /// records them in LastRefreshError.
        /// </summary>
        public static async Task<RefreshStatus> EnsureReadyAsync()
        {
            Task task;
            lock (_cacheLock)
            {
                task = _refreshTask;
                if (task == null) return RefreshStatus.NotStarted;
                // A finished fetch is judged by LastRefreshError alone: null reads as Success even
                // when the query returned no row and the defaults stay in use.
                if (task.IsCompleted)
                {
                    lock (_cacheLock) return LastRefreshError == null ? RefreshStatus.Success : RefreshStatus.Faulted;
                }
            }

            // The lock is released before this wait so the fetch can take it to store its result;
            // whichever ends first, the fetch or 3 seconds, resumes the method.
            await Task.WhenAny(task, Task.Delay(3000));
            // The fetch keeps running under its own 10-second HTTP limit and may still fill the
            // cache for later calls.
            if (!task.IsCompleted) return RefreshStatus.Timeout; // 3s timeout — go with what we have

            lock (_cacheLock) return LastRefreshError == null ? RefreshStatus.Success : RefreshStatus.Faulted;
        }

        /// <summary>
        /// GetConfig returns defaults until the next successful fetch; a fetch already in flight is
        /// not stopped and can still store its row afterwards.
        /// </summary>
        public static void Invalidate()
        {
            lock (_cacheLock)
            {
                _cachedConfig = null;
                _cacheTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The latest fetch started by StartRefresh, null until the first call; read and replaced
        /// only under _cacheLock.
        /// </summary>
        private static Task _refreshTask;

        private static async Task RefreshConfigAsync(string token)
        {
            try
            {
                // One client per fetch, disposed at the end; the 10-second limit covers the whole
                // request.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(10);
                    // Builds the REST base by cutting the function path out of the proxy URL. The
                    // query asks for active rows ordered by version descending, limited to one,
                    // which is the newest active row.
                    string url = AiClient.ProxyUrl.Replace("/functions/v1/claude-proxy", "") + "/rest/v1/ai_prompts?active=eq.true&order=version.desc&limit=1";
                    // The anon key header and the caller's bearer token go on every request made
                    // by this client.
                    http.DefaultRequestHeaders.Add("apikey", AiClient.AnonKey);
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    var resp = await http.GetAsync(url);
                    if (resp.IsSuccessStatusCode)
                    {
                        string json = await resp.Content.ReadAsStringAsync();
                        var rows = JsonConvert.DeserializeObject<List<PromptRow>>(json);
                        // An empty array leaves the cache untouched and clears the error, so
                        // either the defaults or an earlier row stay in effect.
                        if (rows != null && rows.Count > 0)
                        {
                            var row = rows[0];
                            // A rejected row does not displace an earlier cached row; only the
                            // error message changes.
                            if (!ValidateConfig(row))
                            {
                                lock (_cacheLock) LastRefreshError = $"Invalid config row v{row.version}, using fallback";
                                return;
                            }
                            lock (_cacheLock)
                            {
                                // Zero in an optional size column means the default, matching
                                // GetFallbackConfig: chunk_size 0 gives ChunkSize 50, while
                                // chunk_size 80 is kept as 80.
                                _cachedConfig = new PromptConfig
                                {
                                    SystemPrompt = row.system_prompt,
                                    UserTemplate = row.user_template,
                                    Model = row.model,
                                    MaxTokens = row.max_tokens,
                                    ChunkSize = row.chunk_size > 0 ? row.chunk_size : 50,
                                    NarrowingMax = row.narrowing_max > 0 ? row.narrowing_max : 25,
                                    NarrowingWideMax = row.narrowing_wide_max > 0 ? row.narrowing_wide_max : 60,
                                    MinMappedConfidence = row.min_mapped_confidence > 0 ? row.min_mapped_confidence : 50,
                                    Version = row.version
                                };
                                // This timestamp starts the 30-minute window checked in GetConfig.
                                _cacheTime = DateTime.UtcNow;
                                LastRefreshError = null;
                            }
                        }
                        else
                        {
                            lock (_cacheLock) LastRefreshError = null;
                        }
                    }
                    else
                    {
                        // A non-success status is recorded by its number, so 401 becomes "HTTP
                        // 401", and the cache stays as it was.
                        lock (_cacheLock) LastRefreshError = $"HTTP {(int)resp.StatusCode}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, the 10-second timeout and malformed JSON all end here with their
                // message, so the task itself completes without a fault.
                lock (_cacheLock) LastRefreshError = ex.Message;
            }
        }

        /// <summary>
        /// A row passes only if the prompts and model are present and the template carries the two
        /// required placeholders. The numbers must be in range: max_tokens 1024 to 32768,
        /// confidence 1 to 100, and each size either 0 or 5 to 200 (5 to 500 for
        /// narrowing_wide_max). chunk_size 3 rejects the row, while 0 passes and later becomes 50.
        /// </summary>
        private static bool ValidateConfig(PromptRow row)
        {
            if (string.IsNullOrWhiteSpace(row.system_prompt)) return false;
            if (string.IsNullOrWhiteSpace(row.user_template)) return false;
            if (string.IsNullOrWhiteSpace(row.model)) return false;
            if (!row.user_template.Contains("{sourceJson}")) return false;
            if (!row.user_template.Contains("{standardJson}")) return false;
            if (row.max_tokens < 1024 || row.max_tokens > 32768) return false;
            if (row.chunk_size > 0 && (row.chunk_size < 5 || row.chunk_size > 200)) return false;
            if (row.narrowing_max > 0 && (row.narrowing_max < 5 || row.narrowing_max > 200)) return false;
            if (row.narrowing_wide_max > 0 && (row.narrowing_wide_max < 5 || row.narrowing_wide_max > 500)) return false;
            if (row.min_mapped_confidence <= 0 || row.min_mapped_confidence > 100) return false;
            if (!string.IsNullOrEmpty(row.min_plugin_version))
            {
                System.Version requiredVersion;
                if (!System.Version.TryParse(row.min_plugin_version, out requiredVersion))
                    return false;
                System.Version currentVersion = typeof(PromptStore).Assembly.GetName().Version;
                if (currentVersion != null && currentVersion < requiredVersion)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The size and confidence numbers here are the same defaults RefreshConfigAsync
        /// substitutes for zero columns.
        /// </summary>
        private static PromptConfig GetFallbackConfig()
        {
            return new PromptConfig
            {
                SystemPrompt = FallbackSystemPrompt,
                UserTemplate = FallbackUserTemplate,
                Model = "claude-sonnet-4-6",
                MaxTokens = 8192,
                ChunkSize = 50,
                NarrowingMax = 25,
                NarrowingWideMax = 60,
                MinMappedConfidence = 50,
                Version = 0
            };
        }

        /// <summary>
        /// Settings handed to callers, from a fetched row or from the defaults; a cached instance
        /// is the same object for every caller of GetConfig.
        /// </summary>
        public class PromptConfig
        {
            public string SystemPrompt { get; set; }
            public string UserTemplate { get; set; }
            public string Model { get; set; }
            public int MaxTokens { get; set; }
            public int ChunkSize { get; set; }
            public int NarrowingMax { get; set; }
            public int NarrowingWideMax { get; set; }
            public int MinMappedConfidence { get; set; }
            public int Version { get; set; }
        }

        /// <summary>
        /// Shape of one ai_prompts row as returned by the query; property names follow the column
        /// names so Json.NET binds them. Only ValidateConfig reads min_plugin_version, and neither
        /// it nor active is copied into PromptConfig.
        /// </summary>
        private class PromptRow
        {
            public string system_prompt { get; set; }
            public string user_template { get; set; }
            public string model { get; set; }
            public int max_tokens { get; set; }
            public int chunk_size { get; set; }
            public int narrowing_max { get; set; }
            public int narrowing_wide_max { get; set; }
            public int min_mapped_confidence { get; set; }
            public string min_plugin_version { get; set; }
            public int version { get; set; }
            public bool active { get; set; }
        }
    }
}
