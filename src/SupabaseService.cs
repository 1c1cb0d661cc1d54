/*
 * Talks to a Supabase backend over one HttpClient shared by every instance. Password sign-in,
 * sign-up and token refresh post straight to the auth endpoints with the apikey header. Most other
 * calls build their request inside a lambda handed to SendAuthorizedAsync, which passes in the
 * token to use and returns the response body with a success flag. The access and refresh tokens
 * belong to each instance, but the plan, role, organization and subject caches are static and
 * SetToken resets them whenever the token changes. Corrections, style corrections and AI cache
 * rows are read in chunks and merged, and writes stamp rows with the token's subject and a cache
 * epoch. The compliance, remediation, execution and observation writers catch exceptions and only
 * log them, and several lookups fall back to defaults such as "CORE", "member" or an epoch of 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Supabase API service (Authentication · Organization Resolution).
    /// HTTP 통신은 HttpClient 인스턴스 static 유지로 구성.
    /// </summary>
    public partial class SupabaseService
    {
        /// <summary>
        /// The base URL comes from the RALSALIO_SUPABASE_URL environment variable when it is set,
        /// otherwise from the fallback. It is read once when the type loads, so changing the
        /// variable later has no effect in the running process. Every endpoint below appends its
        /// path to this value.
        /// </summary>
        private static readonly string SupabaseUrl = Environment.GetEnvironmentVariable("RALSALIO_SUPABASE_URL") ?? "https://your-project.supabase.example";
        /// <summary>
        /// Sent as the apikey header on the direct auth calls (sign-in, sign-up and refresh); every
        /// other request gets its headers through AddAuth instead.
        /// </summary>
        internal static readonly string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
        /// <summary>
        /// One client serves the whole process and every instance. A request running past 30
        /// seconds is cancelled and surfaces as an exception; the direct auth methods do not catch
        /// it, so it reaches their callers.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        private const int PageSize = 20;
        /// <summary>
        /// Upper bound on observation rows per create_my_mapping_observations call in
        /// SaveObservationsAsync.
        /// </summary>
        private const int MaxBatchSize = 100;
        private const int MaxChunkLength = 1500;
        private const int MaxPayloadLength = 10000;
        /// <summary>
        /// The default confidence floor for SaveAICacheAsync, and the confidence GetAICacheAsync
        /// substitutes when a row has none. SaveCorrectionsAsync passes it explicitly when it
        /// mirrors corrections into the AI cache.
        /// </summary>
        internal const int DefaultMinConfidence = 70;
        internal const double MatchThreshold = 0.8;

        /// <summary>
        /// Held only in this instance and never persisted here. IsLoggedIn just tests it for null,
        /// so an expired token still counts as logged in until a caller checks ValidateTokenAsync.
        /// </summary>
        private string accessToken;      // source of truth (in-memory only)
        private string refreshToken;
        /// <summary>
        /// The lock and the cached values below are static, so all SupabaseService instances share
        /// them, while the two tokens are per instance. cachedForToken records which token the
        /// cached values were resolved under.
        /// </summary>
        private static readonly object cacheLock = new object();
        private static string cachedSubjectId;
        private static string cachedOrganizationId;
        internal static string cachedPlanName;
        internal static string cachedUserRole;
        private static string cachedForToken;            // 캐시가 속한 토큰

        public string AccessToken => accessToken;
        public string RefreshToken => refreshToken;
        public bool IsLoggedIn => accessToken != null;

        /// <summary>
        /// Assigns the token and, under cacheLock, drops every cached value only when the new token
        /// differs from the one the cache was built for; setting the same token again keeps the
        /// cache. Because the caches are static, one instance setting a different token clears them
        /// for all instances. Passing null also clears them if a token had been cached.
        /// </summary>
        public void SetToken(string token)
        {
            lock (cacheLock)
            {
                accessToken = token;
                if (cachedForToken != token)
                {
                    cachedSubjectId = null;
                    cachedOrganizationId = null;
                    cachedPlanName = null;
                    cachedUserRole = null;
                    cachedForToken = token;
                }
            }
        }

        /// <summary>로그인/회원가입 후 이메일/비밀번호 인증 (Supabase Auth REST API)</summary>
        public Task<bool> LoginAsync(string email, string password) => SignInAsync(email, password);

        /// <summary>
        /// Posts the credentials as JSON to the password grant endpoint; a non-success status
        /// returns false and leaves the current tokens untouched. On success the access token goes
        /// through SetToken, so cached values from an earlier user are discarded, and the refresh
        /// token is stored for TryRefreshAsync.
        /// </summary>
        public async Task<bool> SignInAsync(string email, string password)
        {
            var payload = new { email = email, password = password };
            var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/token?grant_type=password")
            {
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("apikey", PublishableKey);
            var response = await SharedHttpClient.SendAsync(request);

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return false;

            // JObject.Parse throws on a body that is not JSON, while fields missing from a JSON
            // body cast to null rather than throwing.
            var json = JObject.Parse(responseBody);
            SetToken((string)json["access_token"]);
            refreshToken = (string)json["refresh_token"];
            return true;
        }

        /// <summary>
        /// Only reports whether the signup request succeeded. It stores no token, so a caller has
        /// to sign in afterwards before IsLoggedIn becomes true.
        /// </summary>
        public async Task<bool> SignUpAsync(string email, string password)
        {
            var payload = new { email = email, password = password };
            var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/signup")
            {
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("apikey", PublishableKey);
            var response = await SharedHttpClient.SendAsync(request);

            return response.IsSuccessStatusCode;
        }

        // ================================================================
        // Token validation & refresh
        // ================================================================

        /// <summary>Current user id from the access-token `sub` claim (no network).</summary>
        private string ParseSubjectFromToken() => SubjectOf(accessToken);

        /// <summary>
        /// Proactive check: decode the CURRENT access token's `exp` claim and
        /// refresh if it expires within 5 minutes. Does NOT throw — returns a
        /// logged-in flag only so callers can surface a re-login message.
        /// </summary>
        public async Task<bool> ValidateTokenAsync()
        {
            // With no token there is nothing to decode or refresh.
            if (accessToken == null) return false;
            try
            {
                // A JWT is header.payload.signature; only the middle segment is needed to read
                // exp, and the signature is not checked here.
                var parts = accessToken.Split('.');
                if (parts.Length < 2) return false;
                var payload = parts[1];
                // Turns base64url into standard base64 and pads it to a multiple of four, as
                // Convert.FromBase64String requires. A 10-character payload gets (4 - 10 % 4) % 4
                // = 2 '=' signs, and a 12-character one gets (4 - 0) % 4 = 0.
                payload = payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var bytes = Convert.FromBase64String(payload);
                var json = JObject.Parse(Encoding.UTF8.GetString(bytes));
                var exp = (long?)json["exp"];
                // A token without an exp claim is treated as still valid.
                if (exp == null) return true;

                var expiry = DateTimeOffset.FromUnixTimeSeconds(exp.Value).UtcDateTime;
                // exp is in Unix seconds. If less than five minutes remain, or the token has
                // already expired and the difference is negative, the result is whatever
                // TryRefreshAsync returns. With 3 minutes left it refreshes; with 20 minutes left
                // it returns true without any network call.
                if (expiry - DateTime.UtcNow < TimeSpan.FromMinutes(5))
                    return await TryRefreshAsync();
                return true;
            }
            catch
            {
                // Any decode or parse failure lands here, and so does an exception thrown by
                // TryRefreshAsync; the result then just reports whether a token is held.
                return accessToken != null;
            }
        }

        /// <summary>Refresh a fresh access+refresh pair via the stored refresh token.</summary>
        public async Task<bool> TryRefreshAsync()
        {
            // Without a stored refresh token there is nothing to exchange, so no request is sent.
            if (string.IsNullOrEmpty(refreshToken)) return false;

            var payload = new { refresh_token = refreshToken };
            var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/token?grant_type=refresh_token")
            {
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("apikey", PublishableKey);
            var response = await SharedHttpClient.SendAsync(request);

            // A failed refresh keeps both stored tokens as they were, and the caller decides
            // whether to ask for a new login.
            if (!response.IsSuccessStatusCode)
                return false;

            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            // On success both tokens are replaced. The response's refresh token overwrites the
            // stored one, and the next refresh sends that new value.
            SetToken((string)json["access_token"]);
            refreshToken = (string)json["refresh_token"];
            return true;
        }

        // ================================================================
        // AutoMapper APIs
        // ================================================================

        public async Task<StyleCorrectionReadResult> GetStyleCorrectionsAsync(string templateGroupId)
        {
            // Null and empty are both rejected with ArgumentNullException before any request is
            // sent.
            if (string.IsNullOrEmpty(templateGroupId)) throw new ArgumentNullException(nameof(templateGroupId));
            // The access token's subject claim is what goes out as p_org_id, here and in the other
            // writers that call ParseSubjectFromToken.
            var orgId = ParseSubjectFromToken();
            // SendAuthorizedAsync is given a factory that builds the request from the token it
            // supplies, and it returns the response body with a success flag. Every authorized
            // call in this class follows this pattern.
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/rpc/get_my_style_corrections");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_org_id = orgId }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });

            // A failed call yields an empty result instead of throwing, so callers simply see no
            // corrections.
            if (!ok) return new StyleCorrectionReadResult();

            var dbResults = JsonConvert.DeserializeObject<List<StyleCorrectionDbResult>>(body);
            var result = new StyleCorrectionReadResult();
            foreach (var r in dbResults)
            {
                var item = new StyleCorrectionItem
                {
                    StyleType = r.style_type ?? "dimstyle",
                    OriginalName = r.original_name,
                    TargetName = r.target_name,
                    Confidence = r.confidence,
                    IsActive = r.is_active,
                };
                result.Items.Add(item);
                // Every row goes into Items, but only active rows feed the lookup maps, and a null
                // style_type counts as dimstyle. Rows sharing an original_name overwrite each
                // other, so the last one returned wins in each map. For example, active
                // ("textstyle", "A", "B") sets TextStyleCorrections["A"] = "B".
                if (r.is_active && (r.style_type ?? "dimstyle") == "textstyle")
                    result.TextStyleCorrections[r.original_name] = r.target_name;
                else if (r.is_active)
                    result.DimStyleCorrections[r.original_name] = r.target_name;
            }
            return result;
        }

        /// <summary>
        /// Returns confirmed corrections, rejected targets and AI cache mappings for a set of
        /// template ids. Within a chunk, confirmed rows take precedence over cache rows, and across
        /// chunks the earliest chunk's entry for a layer is kept. The layer names are not used to
        /// filter the requests.
        /// </summary>
        public async Task<CorrectionReadResult> GetCorrectionsAsync(List<string> layerNames, string templateId, string templateGroupId = null, List<string> templateIds = null)
        {
            List<string> ids;

            // A group id takes precedence over an explicit id list, which takes precedence over
            // the single templateId. In the list branch the ids "__group__" and "__all__" are
            // dropped and duplicates are removed.
            if (!string.IsNullOrEmpty(templateGroupId))
                ids = await GetCorrectionTemplateIdsAsync(templateGroupId);
            else if (templateIds != null)
                ids = templateIds.Where(id => id != "__group__" && id != "__all__").Distinct().ToList();
            else
            {
                // The single id is matched both as a template id and as a group id, each value
                // URL-escaped. The distinct non-null template_id values of the returned rows
                // become the id list, and a failed call leaves the list empty so the loop below
                // does nothing.
                var orClause = $"(template_id.eq.{Uri.EscapeDataString(templateId)},template_group_id.eq.{Uri.EscapeDataString(templateId)})";
                var (rBody, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_corrections");
                    req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_or_group_clause = orClause }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                ids = ok
                    ? (JsonConvert.DeserializeObject<IdRow[]>(rBody)?.Select(r => r.template_id).Where(x => x != null).Distinct().ToList() ?? new List<string>())
                    : new List<string>();
            }

            // 양식그룹 단위 bulk fetch (Postgrest .or()가 과도하게 길으면 404 발생)
            const int CHUNK = 50;
            // The group's AI cache is read at the epoch it is written at.
            int cacheEpoch = await GetGroupCacheEpochAsync(templateGroupId);
            // These collections accumulate across chunks. rejectedTargets compares
            // case-insensitively, so "WALL" and "wall" count once.
            var allCorrectionsByLayer = new Dictionary<string, LayerMapping>();
            var originTypeByLayer = new Dictionary<string, string>();
            var rejectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var versionByLayer = new Dictionary<string, int>();

            // Numbers each id and groups the ids by index / 50, so 120 ids give chunks of 50, 50
            // and 20; each request carries at most 50 ids.
            foreach (var chunk in ids.Select((id, i) => new { id, i })
                     .GroupBy(x => x.i / CHUNK)
                     .Select(g => g.Select(x => x.id).ToList()))
            {
                // Per-chunk collections, merged into the totals only after all three calls for the
                // chunk have run.
                var correctionsByLayer = new Dictionary<string, LayerMapping>();
                var originTypeByLayerLocal = new Dictionary<string, string>();
                var rejectedTargetsLocal = new List<string>();

                // Pass 1: correction_type=confirmed
                var (c1Body, c1ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_corrections");
                    req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_ids = chunk, p_correction_types = new[] { "confirmed" } }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });

                // A failed confirmed call is skipped, and the chunk still goes on to read rejected
                // and cache data.
                if (c1ok)
                {
                    var data = JsonConvert.DeserializeObject<List<CorrectionDbResult>>(c1Body);
                    foreach (var r in data)
                    {
                        // The first confirmed row for a layer wins within the chunk. Later rows
                        // with the same original_layer are ignored and cannot set the version
                        // either.
                        if (!correctionsByLayer.ContainsKey(r.original_layer))
                        {
                            correctionsByLayer[r.original_layer] = new LayerMapping
                            {
                                OriginalLayer = r.original_layer,
                                MappedLayer = r.mapped_layer,
                                Confidence = r.confidence,
                                IsFromDictionary = true,
                                Decision = "mapped",
                                DisciplineGroup = r.discipline
                            };
                            // Only confirmed rows record a version. A null or non-positive
                            // template_version_at_save is skipped, because a lifted comparison
                            // with null is false, and the first version recorded for a layer
                            // across all chunks is kept.
                            if (r.template_version_at_save > 0 && !versionByLayer.ContainsKey(r.original_layer))
                                versionByLayer[r.original_layer] = r.template_version_at_save.Value;
                        }
                    }
                }

                // Pass 2: correction_type=rejected
                var (c2Body, c2ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_corrections");
                    req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_ids = chunk, p_correction_types = new[] { "rejected" } }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });

                if (c2ok)
                {
                    var data = JsonConvert.DeserializeObject<List<CorrectionDbResult>>(c2Body);
                    // Only the rejected_target of each row is used here, and rows without one are
                    // ignored.
                    foreach (var r in data)
                        if (r.rejected_target != null)
                            rejectedTargetsLocal.Add(r.rejected_target);
                }

                // 양식그룹 ai_cache 보강 (row-existence — 비어도 hit)
                var (c3Body, c3ok) = await SendAuthorizedAsync(token =>
                {
                    // The cache is read at the epoch resolved once before the loop, so every chunk
                    // uses the same epoch.
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_ai_cache");
                    req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_ids = chunk, p_cache_epoch = cacheEpoch }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });

                if (c3ok)
                {
                    var cacheData = JsonConvert.DeserializeObject<List<CorrectionDbResult>>(c3Body);
                    foreach (var r in cacheData)
                    {
                        // Cache rows fill only layers that no confirmed row claimed, and they are
                        // marked IsFromDictionary = false so the two sources stay distinguishable.
                        // A null mapped_layer becomes an empty string.
                        if (!correctionsByLayer.ContainsKey(r.original_layer))
                        {
                            correctionsByLayer[r.original_layer] = new LayerMapping
                            {
                                OriginalLayer = r.original_layer,
                                MappedLayer = r.mapped_layer ?? "",
                                Confidence = r.confidence,
                                IsFromDictionary = false,
                                Decision = "mapped",
                                DisciplineGroup = r.discipline
                            };
                        }
                        // Unlike the mapping, rejected targets and origin types from cache rows
                        // are taken even when a confirmed correction already exists for the layer.
                        // Within a chunk, a later row's origin_type overwrites an earlier one.
                        if (r.rejected_target != null)
                            rejectedTargetsLocal.Add(r.rejected_target);
                        if (r.origin_type != null)
                            originTypeByLayerLocal[r.original_layer] = r.origin_type;
                    }
                }

                // The merge keeps the earliest chunk's entry for a layer, so a confirmed row in a
                // later chunk does not replace a cache row from an earlier chunk.
                foreach (var kvp in correctionsByLayer)
                    if (!allCorrectionsByLayer.ContainsKey(kvp.Key))
                        allCorrectionsByLayer[kvp.Key] = kvp.Value;
                foreach (var kvp in originTypeByLayerLocal)
                    if (!originTypeByLayer.ContainsKey(kvp.Key))
                        originTypeByLayer[kvp.Key] = kvp.Value;
                foreach (var t in rejectedTargetsLocal)
                    rejectedTargets.Add(t);
            }

            // Versions are attached through SetVersions after construction rather than passed to
            // the constructor.
            var corrections = new CorrectionReadResult(allCorrectionsByLayer, originTypeByLayer, rejectedTargets);
            corrections.SetVersions(versionByLayer);
            return corrections;
        }

        /// <summary>
        /// Writes confirmed corrections and mirrors them into the AI cache. The epoch is
        /// templateVersion when that is positive, otherwise the group's epoch, and it is returned
        /// whether or not the upsert succeeds.
        /// </summary>
        public async Task<(bool Success, int CacheEpoch)> SaveCorrectionsAsync(
            List<LayerMapping> mappings, string templateId,
            string templateGroupId = null, string source = "user_corrected",
            int templateVersion = 0)
        {
            var orgId = ParseSubjectFromToken();
            int epoch = templateVersion > 0 ? templateVersion : await GetGroupCacheEpochAsync(templateGroupId);
            // Rows target the group only for the user_corrected source with a group id. Any other
            // source, or no group, writes under templateId with a null template_group_id.
            var useGroupId = source == "user_corrected" && !string.IsNullOrEmpty(templateGroupId);
            var resolvedTarget = useGroupId ? templateGroupId : templateId;
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            // The AI cache write runs first and its result is not checked, so it happens even if
            // the upsert below fails. Only mappings with a confidence of at least 70 reach the
            // cache.
            await SaveAICacheAsync(mappings, templateId, templateGroupId, minConfidence: DefaultMinConfidence, cacheEpoch: epoch);

            // Rows without a mapped layer are dropped, and layer names that differ only in case
            // collapse to the first occurrence: "Wall" followed by "WALL" sends one row for
            // "Wall". A confidence of 0 or less is sent as 100, and template_version_at_save stays
            // null unless a positive version was given.
            var values = mappings
                .Where(m => !string.IsNullOrEmpty(m.MappedLayer))
                .GroupBy(m => m.OriginalLayer, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(m =>
                    new
                    {
                        original_layer = m.OriginalLayer,
                        mapped_layer   = m.MappedLayer,
                        mapped_name    = m.MappedLayer,
                        confidence     = m.Confidence > 0 ? m.Confidence : 100,
                        template_id    = resolvedTarget,
                        template_group_id = useGroupId ? templateGroupId : null,
                        mapping_type   = "confirmed",
                        correction_type= "confirmed",
                        is_active      = true,
                        org_id         = orgId,
                        updated_at     = now,
                        discipline     = m.DisciplineGroup,
                        template_version_at_save = templateVersion > 0 ? (int?)templateVersion : null,
                    })
                .ToList();

            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/upsert_my_corrections");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new { p_rows = values }),
                    Encoding.UTF8,
                    "application/json");
                AddAuth(req, token);
                return req;
            });

            if (!ok)
            {
                Debug.WriteLine($"[Correction] UPSERT FAIL: {body}");
                return (false, epoch);
            }

            return (true, epoch);
        }

        /// <summary>For deleting ONE user-specific correction from any admin view</summary>
        public async Task<bool> DeleteCorrectionAsync(string originalLayer, string templateId, string templateGroupId = null)
        {
            // With a group id, the target is whatever ResolveCorrectionTemplateId returns for it;
            // otherwise it is templateId. The token's subject is sent as p_org_id, and the result
            // is the success flag of the single RPC.
            var orgId = ParseSubjectFromToken();
            var resolvedTemplateId = !string.IsNullOrEmpty(templateGroupId)
                ? ResolveCorrectionTemplateId(templateGroupId)
                : templateId;
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/delete_my_correction");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new { p_template_id = resolvedTemplateId, p_org_id = orgId, p_original_layer = originalLayer }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[Correction] DELETE FAIL {originalLayer}");
            return ok;
        }

        /// <summary>
        /// Upserts style corrections after clearing autofill rows for the group. The global group
        /// id is treated as no group, so its rows are written with a null template_group_id and the
        /// epoch falls back to 1. The epoch is returned with either outcome.
        /// </summary>
        public async Task<(bool Success, int CacheEpoch)> SaveStyleCorrectionsAsync(List<(string OriginalName, string TargetName, bool IsActive, string StyleType)> items, string templateGroupId, string source = "user_corrected")
        {
            string orgId = ParseSubjectFromToken();

            if (templateGroupId == TemplateGroupIds.GlobalTemplateGroupId)
                templateGroupId = null;
            var useGroupId = source == "user_corrected" && !string.IsNullOrEmpty(templateGroupId);

            // Resolved before the clear and the upsert; with a null group it is 1 and no request
            // is sent.
            int epoch = await GetGroupCacheEpochAsync(templateGroupId);
            // Clear stale autofill 양식/글꼴 rows so a mismatched autofill can't
            // shadow the manual correction on next load.
            await ClearAutofillStyleCorrectionsAsync(templateGroupId);

            // Collapse duplicates (style type and case-insensitive original_name) — first occurrence wins.
            var values = items
                .Where(i => !string.IsNullOrEmpty(i.OriginalName) && !string.IsNullOrEmpty(i.TargetName))
                .GroupBy(i => (i.StyleType, i.OriginalName.ToUpperInvariant()))
                .Select(g => g.First())
                .Select(i =>
                    new
                    {
                        org_id            = orgId,
                        template_group_id = useGroupId ? templateGroupId : null,
                        style_type        = i.StyleType,
                        original_name     = i.OriginalName,
                        target_name       = i.TargetName,
                        confidence        = 100,
                        source            = source,
                        is_active         = i.IsActive,
                    })
                .ToList();

            // All rows go out in one RPC call. Empty names or targets were dropped, and
            // ("dimstyle", "Arch") followed by ("dimstyle", "ARCH") sends only the first, while
            // the same name under "textstyle" is kept as a separate row. Every row carries
            // confidence 100 and the given source.
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/upsert_my_style_corrections");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_rows = values }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });

            if (ok)
            {
                // On success every input item is logged, including items dropped as empty or
                // duplicate.
                foreach (var i in items)
                    System.Diagnostics.Debug.WriteLine($"[StyleCorrection] {i.StyleType}:{i.OriginalName}→{i.TargetName}:{i.IsActive}");
                System.Diagnostics.Debug.WriteLine($"[SaveStyleCorrectionsAsync] upsert_my_style_corrections OK");
                return (true, epoch);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[StyleCorrection] UPSERT FAIL HTTP:{(ok ? "200" : body)}");
                return (false, epoch);
            }
        }

        /// <summary>Delete one style correction (by original name and style type) of a template group.</summary>
        internal async Task<bool> DeleteStyleCorrectionAsync(string originalName, string styleType, string templateGroupId)
        {
            // The group id is passed through unchanged, with no mapping of the global id, and the
            // body of a failed call goes to the debug log.
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/delete_my_style_correction");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_style_type = styleType, p_original_name = originalName }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[StyleCorrection] DELETE FAIL {styleType}:{originalName}: {body}");
            return ok;
        }

        /// <summary>
        /// 도면 표준 준수 점수 저장. 실패해도 호출자를 막지 않는다 — 로그만.
        /// </summary>
        public async Task SaveComplianceScoreAsync(string templateGroupId, string templateName, string fileName, ComplianceReport report)
        {
            // A null report means there is nothing to save, so no request is sent.
            if (report == null) return;
            string orgId = ParseSubjectFromToken();

            // The whole report object is serialized into the row by Json.NET, and an empty group
            // id becomes null.
            var body = new
            {
                org_id            = orgId,
                template_group_id = !string.IsNullOrEmpty(templateGroupId) ? templateGroupId : null,
                template_name     = templateName,
                file_name         = fileName,
                report            = report,
            };

            // Exceptions from the send, timeouts included, are caught and only logged, so a failed
            // save never reaches the caller.
            try
            {
                var (b, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/create_my_compliance_score");
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(new { p_row = body }),
                        Encoding.UTF8,
                        "application/json");
                    AddAuth(req, token);
                    return req;
                });
                Debug.WriteLine(ok ? "[ComplianceScore] SAVED" : $"[ComplianceScore] FAIL: {b}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ComplianceScore] EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// 표준양식 레지드 작업 이력 저장 (`style_remediation_logs`).
        /// Apply Standard 결과(떨어짐/맞춤/재할당/정규화)를 append-only로 적재.
        /// </summary>
        public async Task SaveStyleRemediationAsync(
            string templateGroupId, string templateName, string fileName,
            int dimApplied, int textApplied, int reassigned, int normalized, int scalesSynced,
            string dimDetailsJson, string textDetailsJson, string reassignDetailsJson, string overrideDetailsJson)
        {
            string orgId = ParseSubjectFromToken();
            // As in SaveStyleCorrectionsAsync, the global group id is stored as a null group.
            if (templateGroupId == TemplateGroupIds.GlobalTemplateGroupId)
                templateGroupId = null;

            // The counts go in as numbers. Each details string is passed through
            // ParseJsonArrayOrNull first, so the row holds that result rather than the raw string.
            var body = new
            {
                org_id              = orgId,
                template_group_id   = !string.IsNullOrEmpty(templateGroupId) ? templateGroupId : null,
                template_name       = templateName,
                file_name           = fileName,
                dim_applied         = dimApplied,
                text_applied        = textApplied,
                reassigned          = reassigned,
                normalized          = normalized,
                scales_synced       = scalesSynced,
                dim_details         = ParseJsonArrayOrNull(dimDetailsJson),
                text_details        = ParseJsonArrayOrNull(textDetailsJson),
                reassign_details    = ParseJsonArrayOrNull(reassignDetailsJson),
                override_details    = ParseJsonArrayOrNull(overrideDetailsJson),
            };

            try
            {
                var (b, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/create_my_style_remediation_log");
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(new { p_row = body }),
                        Encoding.UTF8,
                        "application/json");
                    AddAuth(req, token);
                    return req;
                });
                Debug.WriteLine(ok ? "[StyleRemediationLog] SAVED" : $"[StyleRemediationLog] FAIL: {b}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[StyleRemediationLog] EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// Generic execution log writer.
        /// POSTs an `act_execution_logs` row capturing which template version ran and when.
        /// Source is a Routine or a Sequence step; pass whichever pair applies and leave
        /// the other null. Telemetry only — never throws, never blocks the execution result.
        /// </summary>
        public async Task SaveExecutionLogAsync(
            string sourceType, string sourceId, string sourceName, string triggerSource,
            string resolvedVersionId, int versionRef, string status, string errorMessage,
            DateTime startedAt, DateTime? completedAt, int? durationMs,
            int? totalSteps = null, int? completedSteps = null, int? failedStep = null)
        {
            // Reading the subject and building the row are both inside the try, so nothing in this
            // method throws to its caller.
            try
            {
                string orgId = ParseSubjectFromToken();
                // Timestamps use the round-trip "o" format; completed_at is null when no
                // completion time is given, and the duration and step counts pass through as
                // nullable values.
                var body = new
                {
                    org_id              = orgId,
                    source_type         = sourceType,
                    source_id           = sourceId,
                    source_name         = sourceName,
                    trigger_source      = triggerSource,
                    resolved_version_id = resolvedVersionId,
                    version_ref         = versionRef,
                    status              = status,
                    error_message       = errorMessage,
                    started_at          = startedAt.ToString("o"),
                    completed_at        = completedAt?.ToString("o"),
                    duration_ms         = durationMs,
                    total_steps         = totalSteps,
                    completed_steps     = completedSteps,
                    failed_step         = failedStep
                };
                var (b, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/create_my_act_execution_log");
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(new { p_row = body }),
                        Encoding.UTF8,
                        "application/json");
                    AddAuth(req, token);
                    return req;
                });
                // Telemetry only. Warn-log failure but never throw or block.
                if (!ok) Debug.WriteLine($"[ExecutionLog] act_execution_logs write skipped/failed: {b}");
            }
            catch (Exception ex)
            {
                // Telemetry only. Warn-log exception but never throw or block.
                Debug.WriteLine($"[ExecutionLog] act_execution_logs write skipped/failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 플러그인 로그 저장 — 각 DWG 열 때 기록.
        /// org_id·user_email은 서버 트리거가 자동 주입.
        /// mappings는 mapping_details로 직렬화해 포함.
        /// </summary>
        public async Task SaveLogAsync(int dwgLayerCount, int mappedCount, int errorCount, object mappings)
        {
            // Unlike the writers above, this method has no try/catch, so an exception thrown while
            // sending reaches the caller; a non-success status is only logged.
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/rpc/create_my_plugin_log");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        p_dwg_layer_count = dwgLayerCount,
                        p_mapped_count = mappedCount,
                        p_error_count = errorCount,
                        p_mapping_details = mappings,
                    }),
                    Encoding.UTF8,
                    "application/json");
                AddAuth(req, token);
                return req;
            });

            Debug.WriteLine(ok ? $"[Log] SAVED layers:{dwgLayerCount} mapped:{mappedCount} errors:{errorCount}" : $"[Log] FAIL: {body}");
        }

        /// <summary>
        /// Re_Auto_mapper 매칭 세션 관찰 row 일괄 저장 (national_standard_observations),
        /// then the file observation chain (file, layers, decisions, blocks, dimstyles, annotations).
        /// 실패해도 매핑 진행은 막지 않는다 — 로그만.
        /// </summary>
        public async Task SaveObservationsAsync(ObservationCollector collector, string originType = "unknown", string fileName = null)
        {
            // A null collector, or one whose Count is zero, returns before anything is sent,
            // including the file observation chain.
            if (collector == null || collector.Count == 0) return;
            string orgId = ParseSubjectFromToken();

            // All three observation kinds are flattened into one list of rows with the same
            // fields, so a single RPC accepts them. Fields a kind lacks are sent as typed nulls or
            // zero.
            var allObsRows = new System.Collections.Generic.List<object>();
            foreach (var o in collector.Observations)
                allObsRows.Add(new
                {
                    raw_name            = o.RawName,
                    origin_type         = originType,
                    predicted_standard  = o.PredictedStandard,
                    final_chosen        = o.FinalChosen,
                    candidates          = o.Candidates,
                    rules               = o.Rules,
                    keywords            = o.Keywords,
                    source              = o.Source,
                    confidence          = o.Confidence,
                    outcome             = o.Outcome,
                    ot_slot             = o.OtSlot,
                    template_group_id   = o.TemplateGroupId,
                    vocab_version       = o.VocabVersion,
                    org_id              = orgId,
                    user_email          = (string)null,
                });
            // Compliance rows default their outcome to "compliance_scan" when none is set, and
            // they send vocab_version 0.
            foreach (var o in collector.ComplianceObservations)
                allObsRows.Add(new
                {
                    raw_name            = o.RawName,
                    origin_type         = originType,
                    predicted_standard  = o.PredictedStandard,
                    final_chosen        = o.FinalChosen,
                    candidates          = o.Candidates,
                    rules               = (string)null,
                    keywords            = (string)null,
                    source              = o.Source,
                    confidence          = o.Confidence,
                    outcome             = o.Outcome ?? "compliance_scan",
                    ot_slot             = (string)null,
                    template_group_id   = o.TemplateGroupId,
                    vocab_version       = 0,
                    org_id              = orgId,
                    user_email          = (string)null,
                });
            // Rejected candidates put their candidate in candidates and set both source and
            // outcome to "rejected_suggestion". The typed nulls keep every field present in the
            // serialized row.
            foreach (var o in collector.RejectedCandidates)
                allObsRows.Add(new
                {
                    raw_name            = o.RawName,
                    origin_type         = originType,
                    predicted_standard  = (string)null,
                    final_chosen        = (string)null,
                    candidates          = o.Candidate,
                    rules               = (string)null,
                    keywords            = (string)null,
                    source              = "rejected_suggestion",
                    confidence          = (double?)null,
                    outcome             = "rejected_suggestion",
                    ot_slot             = (string)null,
                    template_group_id   = o.TemplateGroupId,
                    vocab_version       = 0,
                    org_id              = orgId,
                    user_email          = (string)null,
                });

            // Sends the rows in slices of MaxBatchSize, so 230 rows go out as 100, 100 and 30.
            // Each batch has its own try, so one failed or throwing batch does not stop the rest.
            for (int offset = 0; offset < allObsRows.Count; offset += MaxBatchSize)
            {
                var rows = allObsRows.Skip(offset).Take(MaxBatchSize).ToArray();
                try
                {
                    var (b, ok) = await SendAuthorizedAsync(token =>
                    {
                        var req = new HttpRequestMessage(HttpMethod.Post,
                            $"{SupabaseUrl}/rest/v1/rpc/create_my_mapping_observations");
                        req.Content = new StringContent(
                            JsonConvert.SerializeObject(new { p_rows = rows }),
                            Encoding.UTF8,
                            "application/json");
                        AddAuth(req, token);
                        return req;
                    });
                    Debug.WriteLine(ok ? $"[Telemetry] OK {rows.Length} rows" : $"[Telemetry] FAIL: {b}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[Telemetry] {rows.Length} rows dropped: {ex.Message}");
                }
            }

            // The file observation chain runs after all batches, whatever their outcome.
            await SaveFileObservationChainAsync(collector, fileName);
        }

        /// <summary>
        /// Sends the metadata fields for one plot style by id; a failure is logged with the id and
        /// returned as false.
        /// </summary>
        public async Task<bool> UpdatePlotStyleMetadataAsync(string id, string name, string description, string purpose, string notes, bool isDefault)
        {
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/update_my_plot_style_metadata");
                req.Content = new StringContent(JsonConvert.SerializeObject(new
                {
                    p_id = id,
                    p_name = name,
                    p_description = description,
                    p_purpose = purpose,
                    p_notes = notes,
                    p_is_default = isDefault,
                }), Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[PlotStyle] UPDATE METADATA FAIL {id}");
            return ok;
        }

        /// <summary>
        /// Points an existing plot style record at a new storage path, together with the file size
        /// and SHA-256 hash as given; a failure is logged with the id.
        /// </summary>
        public async Task<bool> UpdatePlotStyleFileAsync(string id, string newStoragePath, long fileSize, string sha256)
        {
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/update_my_plot_style_file");
                req.Content = new StringContent(JsonConvert.SerializeObject(new
                {
                    p_id = id,
                    p_storage_path = newStoragePath,
                    p_file_size = fileSize,
                    p_sha256 = sha256,
                }), Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[PlotStyle] UPDATE FILE FAIL {id}");
            return ok;
        }

        /// <summary>
        /// Posts the raw bytes to the plot-styles storage bucket at storagePath as
        /// application/octet-stream. The path is appended without escaping, so its slashes become
        /// path segments. Only the success flag is returned.
        /// </summary>
        public async Task<bool> UploadPlotStyleFileAsync(string storagePath, byte[] fileBytes)
        {
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/storage/v1/object/plot-styles/{storagePath}");
                req.Content = new ByteArrayContent(fileBytes, 0, fileBytes.Length)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") }
                };
                AddAuth(req, token);
                return req;
            });
            return ok;
        }

        public async Task<byte[]> DownloadPlotStyleBytesAsync(string storagePath)
        {
            // Builds the request directly with the current accessToken and sends it once through
            // the shared client rather than through SendAuthorizedAsync. Any non-success status
            // gives null instead of an exception.
            var req = new HttpRequestMessage(HttpMethod.Get, $"{SupabaseUrl}/storage/v1/object/plot-styles/{storagePath}");
            AddAuth(req, accessToken);
            var response = await SharedHttpClient.SendAsync(req);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>Static — compute SHA-256 of a byte array.</summary>
        public static string ComputeSha256(byte[] data)
        {
            // The 32-byte hash is turned into hex with the separators removed and lowercased, so
            // the result is always 64 lowercase hex characters.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the whole file into memory before hashing it.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
            => ComputeSha256(System.IO.File.ReadAllBytes(filePath));

        /// <summary>Validate a plot style file against the 512 KB limit and extension.</summary>
        public static bool ValidatePlotStyleFile(string filePath, out string errorKey)
        {
            // The checks run in order: extension, then existence and emptiness, then size, and
            // errorKey names the first check that failed. The extension is lowercased, so ".CTB"
            // passes. A 600,000-byte file fails with PlotStyles_FileTooLarge, while exactly
            // 512,000 bytes passes.
            errorKey = null;
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            if (ext != ".ctb" && ext != ".stb") { errorKey = "PlotStyles_InvalidFile"; return false; }
            var info = new System.IO.FileInfo(filePath);
            if (!info.Exists || info.Length == 0) { errorKey = "PlotStyles_FileEmpty"; return false; }
            if (info.Length > 512_000L) { errorKey = "PlotStyles_FileTooLarge"; return false; }
            return true;
        }

        /// <summary>Generate a versioned storage path for plot style uploads.</summary>
        public static string BuildVersionedPlotStylePath(string orgId, string plotStyleId, string fileName)
        {
            // A fixed-width UTC timestamp to the millisecond (17 digits). Two uploads of the same
            // file name under one plot style therefore land at different paths unless they share a
            // millisecond, and the versions sort by time when sorted by name.
            var ts = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            return $"{orgId}/{plotStyleId}/versions/{ts}_{fileName}";
        }

        public async Task<string> GetPlanAsync()
        {
            // The cache is checked under the lock, but the request runs outside it, so two
            // concurrent first calls can both go to the network; whichever finishes last sets the
            // cached value.
            lock (cacheLock)
            {
                if (cachedPlanName != null) return cachedPlanName;
            }
            try
            {
                var (body, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_org_plan");
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                if (ok)
                {
                    // A JSON string reply arrives wrapped in quotes, so the quotes are trimmed
                    // instead of deserializing the body.
                    string plan = body.Trim('"');
                    lock (cacheLock) { cachedPlanName = plan; }
                    return plan;
                }
            }
            catch { }
            // Failures and exceptions both cache "CORE", so later calls return it without retrying
            // until SetToken clears the cache for a different token.
            lock (cacheLock) { cachedPlanName = "CORE"; }
            return "CORE";
        }

        /// <summary>
        /// No request is sent: the value is the access token's subject claim, cached until the
        /// token changes.
        /// </summary>
        public async Task<string> GetOrganizationIdAsync()
        {
            lock (cacheLock)
            {
                if (cachedOrganizationId != null) return cachedOrganizationId;
            }
            string orgId = ParseSubjectFromToken();
            lock (cacheLock) { cachedOrganizationId = orgId; }
            return orgId;
        }

        public async Task<string> GetDefaultOriginTypeAsync()
        {
            try
            {
                // The success flag is ignored. If the body does not deserialize into a string map,
                // or lacks default_origin_type and the indexer throws, the catch returns
                // "unknown"; a null value also becomes "unknown".
                var (body, _) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_default_origin_type");
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                var res = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(body);
                return res["default_origin_type"] ?? "unknown";
            }
            catch { return "unknown"; }
        }

        public async Task<UsageLimitResult> CheckUsageLimitAsync()
        {
            // authorize-run decides (fails closed) and reserves the run; the plan usage RPC adds its counts.
            var authorized = await AuthorizeAsync();
            try
            {
                // The success flag is ignored. Missing fields default to allowed, 0 usage, a limit
                // of 50 and plan TRIAL, and a body that fails to parse returns those same values
                // through the catch. Every result carries the authorization outcome from
                // AuthorizeAsync.
                var (body, _) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get,
                        $"{SupabaseUrl}/rest/v1/rpc/check_my_plan_usage_limit");
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                var j = JObject.Parse(body);
                return new UsageLimitResult(authorized)
                {
                    Allowed = (bool?)j["allowed"] ?? true,
                    CurrentUsage = (long?)j["current_usage"] ?? 0L,
                    MaxLimit = (long?)j["max_limit"] ?? 50L,
                    Plan = (string)j["plan"] ?? "TRIAL"
                };
            }
            catch { return new UsageLimitResult(authorized) { Allowed = true, CurrentUsage = 0, MaxLimit = 50, Plan = "TRIAL" }; }
        }

        public async Task<string> GetUserRoleAsync()
        {
            try
            {
                var (body, _) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_profile_role");
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                var rows = JsonConvert.DeserializeObject<List<System.Collections.Generic.Dictionary<string, string>>>(body);
                // Takes the role from the first row. No rows, no role key, a null role or any
                // exception all give "member".
                return (rows != null && rows.Count > 0 ? rows[0] : null)?.GetValueOrDefault("role", "member") ?? "member";
            }
            catch { return "member"; }
        }

        /// <summary>
        /// Reads the same profile RPC as GetUserRoleAsync, but requires both role "admin" and
        /// is_approved true on the first row. A missing is_approved, no rows or any error gives
        /// false.
        /// </summary>
        public async Task<bool> IsAdminAsync()
        {
            try
            {
                var (body, _) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_profile_role");
                    req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                var rows = JsonConvert.DeserializeObject<List<JObject>>(body);
                var row = rows?.FirstOrDefault();
                if (row == null) return false;
                return row["role"]?.ToString() == "admin"
                    && row["is_approved"]?.ToObject<bool>() == true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fills gaps after loading. An empty name takes file_name, and an empty file_type comes
        /// from the extension, case-insensitively: "X.SCR" gives "scr" and anything else gives
        /// "lisp". Init runs on each row afterwards, and a failed call returns an empty list.
        /// </summary>
        public async Task<List<RoutineInfo>> GetAutoLoadRoutinesAsync()
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseUrl}/rest/v1/rpc/list_my_autoload_routines");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) return new List<RoutineInfo>();
            var rows = JsonConvert.DeserializeObject<List<RoutineInfo>>(body) ?? new List<RoutineInfo>();
            foreach (var r in rows)
            {
                if (string.IsNullOrEmpty(r.name)) r.name = r.file_name;
                if (string.IsNullOrEmpty(r.file_type)) r.file_type = r.file_name.ToLowerInvariant().EndsWith(".scr") ? "scr" : "lisp";
                r.Init();
            }
            return rows;
        }

        /// <summary>Download routine .lsp or .scr to a local temp folder and return path</summary>
        public async Task<string> DownloadRoutineAsync(RoutineInfo routine)
        {
            // Works in two steps: it asks for a signed URL valid for 60 seconds for the storage
            // path, then fetches the file from that URL without authorization headers. The file is
            // written to a temp folder under the routine's file name. It returns null when signing
            // fails, no URL comes back, or the name is empty or resolves outside the folder.
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/storage/v1/object/sign/routines/{routine.storage_path}");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { expiresIn = 60 }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) return null;
            var json = JObject.Parse(body);
            // The URL field is read under both capitalizations.
            var rel = json["signedURL"]?.ToString() ?? json["signedUrl"]?.ToString();
            if (string.IsNullOrEmpty(rel)) return null;
            // A relative URL is joined to the storage base with exactly one slash, so
            // "object/sign/x" and "/object/sign/x" both become
            // {SupabaseUrl}/storage/v1/object/sign/x. A URL starting with "http" is used as it is.
            var signedUrl = rel.StartsWith("http") ? rel
                : $"{SupabaseUrl}/storage/v1" + (rel.StartsWith("/") ? "" : "/") + rel;
            // 파일명은 storage path가 아닌 routine.file_name(원본 사용자 파일명) 기준.
            var fileName = System.IO.Path.GetFileName(routine.file_name ?? "routine.lsp");
            // GetFileName keeps only the last segment, so "dir/tool.lsp" becomes "tool.lsp". A
            // null file_name falls back to "routine.lsp", and a name ending in a separator leaves
            // an empty string, which returns null.
            if (string.IsNullOrEmpty(fileName)) return null;

            // GetByteArrayAsync throws on a non-success status, so a failed fetch surfaces as an
            // exception rather than null.
            var bytes = await SharedHttpClient.GetByteArrayAsync(signedUrl);
            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralsalio_routines");
            System.IO.Directory.CreateDirectory(tempDir);
            var baseDir = System.IO.Path.GetFullPath(tempDir);
            var localPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, fileName));
            // After resolving, the file's directory must equal the temp folder itself, compared
            // case-insensitively with trailing separators trimmed. A name such as ".." resolves to
            // the parent folder, so the method returns null instead of writing.
            if (!string.Equals(System.IO.Path.GetDirectoryName(localPath), baseDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return null;
            // WriteAllBytes replaces any file of the same name left by an earlier download.
            System.IO.File.WriteAllBytes(localPath, bytes);
            return localPath;
        }

        public async Task<List<SequenceInfo>> GetSequencesAsync()
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseUrl}/rest/v1/rpc/list_my_sequences");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) return new List<SequenceInfo>();
            var rows = JsonConvert.DeserializeObject<List<SequenceInfo>>(body) ?? new List<SequenceInfo>();
            // Init runs on every row before the list is returned; a failed call or a null body
            // gives an empty list.
            foreach (var r in rows) r.Init();
            return rows;
        }

        /// <summary>
        /// The epoch is never below 1: no group, a failed call and a server value below 1 all
        /// return 1, so a reply of 0 becomes 1. A body that is not an integer makes
        /// DeserializeObject throw.
        /// </summary>
        public async Task<int> GetGroupCacheEpochAsync(string templateGroupId)
        {
            if (string.IsNullOrEmpty(templateGroupId)) return 1;
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/rpc/resolve_my_group_cache_epoch");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) return 1;
            int epoch = JsonConvert.DeserializeObject<int>(body);
            if (epoch >= 1) return epoch;
            return 1;
        }

        public async Task<List<TemplateInfo>> GetTemplatesAsync()
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseUrl}/rest/v1/rpc/list_my_templates");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) return new List<TemplateInfo>();
            // A failed call or a null body gives an empty list rather than null.
            return JsonConvert.DeserializeObject<List<TemplateInfo>>(body) ?? new List<TemplateInfo>();
        }

        public async Task<bool> SaveTemplateAsync(string name, List<LayerStandard> layers, List<string> blocks = null, string folder = null, List<DimStyleStandard> dimStyles = null, List<TextStyleStandard> textStyles = null)
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/rpc/save_my_template");
                // The payload is a JObject so optional keys can be left out rather than sent as
                // null. Null layers go out as an empty array, blocks only sets a flag and its
                // contents are not sent, and empty dim or text style lists are omitted just like
                // null ones.
                var payload = new JObject
                {
                    ["p_name"] = name,
                    ["p_layer_data"] = JArray.FromObject(layers ?? new List<LayerStandard>())
                };
                if (blocks != null) payload["p_has_block_registry"] = true;
                if (folder != null) payload["p_folder_path"] = folder;
                if (dimStyles != null && dimStyles.Count > 0)
                    payload["p_dim_style_data"] = JArray.FromObject(dimStyles);
                if (textStyles != null && textStyles.Count > 0)
                    payload["p_text_style_data"] = JArray.FromObject(textStyles);
                req.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[Template] SAVE FAIL {name}: {body}");
            return ok;
        }

        public async Task<bool> DeleteTemplateAsync(string templateId)
        {
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/delete_my_template");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_id = templateId }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[Template] DELETE FAIL {templateId}");
            return ok;
        }

        public async Task<bool> DeleteAICacheEntryAsync(string originalLayer, string templateId, string templateGroupId = null)
        {
            var orgId = ParseSubjectFromToken();
            // The target resolves as in DeleteCorrectionAsync, here against the AI cache RPC; a
            // failure is returned as false without logging.
            var resolvedTemplateId = !string.IsNullOrEmpty(templateGroupId)
                ? ResolveCorrectionTemplateId(templateGroupId)
                : templateId;
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/delete_my_ai_cache_entry");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new { p_template_id = resolvedTemplateId, p_org_id = orgId, p_original_layer = originalLayer }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            return ok;
        }

        /// <summary>
        /// Wipes every cache layer for one template group in one RPC call:
        /// user corrections, AI / rules / custom cache and the rejected-targets ledger,
        /// scoped to (org_id, template_group_id). Returns false on any error (logged via Debug).
        /// </summary>
        public async Task<bool> ClearGroupCacheAsync(string templateGroupId)
        {
            // An empty group id returns false before any request is sent.
            if (string.IsNullOrEmpty(templateGroupId)) return false;
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/clear_my_group_cache");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            if (!ok) Debug.WriteLine($"[GroupCache] FAIL {body}");
            return ok;
        }

        public async Task<int> CleanupStaleCacheRowsAsync(string templateGroupId, int currentEpoch)
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/cleanup_my_stale_ai_cache");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_epoch = currentEpoch }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            // The total is the group cleanup's count (0 if that call failed) plus whatever the
            // organization-wide cleanup reports for the cached organization id at the same epoch.
            int removed = ok ? JsonConvert.DeserializeObject<int>(body) : 0;
            // The organization-wide cleanup keeps the rows of the current epoch (an epoch of 1 has nothing older).
            return removed + await CleanupStaleOrgCacheRowsAsync(await GetOrganizationIdAsync(), currentEpoch);
        }

        /// <summary>
        /// записывает "offered X, rejected X" pair.
        /// </summary>
        public async Task<bool> SaveRejectedMappingAsync(
            string rawLayer, string rejectedTarget,
            string templateId, string templateGroupId = null)
        {
            var orgId = ParseSubjectFromToken();
            // The target resolves as in DeleteCorrectionAsync. The rejection is upserted as a
            // reconciliation row under the context "layer_mapping", with the raw layer as both the
            // raw and the observed value, confidence 0, status "suggested" and an empty block
            // name.
            var resolvedTemplateId = !string.IsNullOrEmpty(templateGroupId)
                ? ResolveCorrectionTemplateId(templateGroupId) : templateId;
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/upsert_my_route_header_reconciliation");
                req.Content = new StringContent(JsonConvert.SerializeObject(new
                {
                    p_template_id    = resolvedTemplateId,
                    p_org_id         = orgId,
                    p_raw_layer      = rawLayer,
                    p_context_key    = "layer_mapping",
                    p_observed_value = rawLayer,
                    p_rejected_target= rejectedTarget,
                    p_is_rejected    = true,
                    p_confidence     = 0,
                    p_status         = "suggested",
                    p_block_name     = "",
                }), Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            return ok;
        }

        /// <summary>Remove correction rows of a template group older than the given version.</summary>
        public async Task<int> CleanupStaleCorrectionsAsync(string templateGroupId, int currentVersion)
        {
            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/cleanup_my_stale_corrections");
                req.Content = new StringContent(JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_version = currentVersion }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });
            // A failed version cleanup counts as 0, but the aged cleanup still runs, and the two
            // counts are added together.
            int removed = ok ? JsonConvert.DeserializeObject<int>(body) : 0;
            // Group corrections are stored with the group id as template_id, so the age-based cleanup runs on it too.
            return removed + await CleanupAgedCorrectionsAsync(templateGroupId);
        }

        /// <summary>
        /// батчевый опрос отвергнутых target-ов из Supabase.
        /// Keys are "normalized layer|rejected target".
        /// </summary>
        public async Task<HashSet<string>> GetRejectedTargetsAsync(
            List<string> layerNames, string templateId, string templateGroupId = null)
        {
            // Keys compare case-insensitively, and null or empty input returns the empty set
            // without a request. Names go out in chunks of 50 and a failed chunk is skipped, so
            // the set can be partial. Each key joins the normalized raw layer, a pipe and the
            // rejected target: raw "Wall" rejected as "A-WALL" gives Normalize("Wall") +
            // "|A-WALL".
            var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (layerNames == null || layerNames.Count == 0) return rejected;
            var orgId = ParseSubjectFromToken();
            const int CHUNK = 50;
            foreach (var chunk in layerNames.Select((n, i) => new { n, i })
                .GroupBy(x => x.i / CHUNK).Select(g => g.Select(x => x.n).ToList()))
            {
                var (body, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/list_my_route_header_rejected_targets");
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_org_id = orgId, p_context_key = "layer_mapping", p_raw_layers = chunk }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                if (!ok) continue;
                var rows = JsonConvert.DeserializeObject<List<JObject>>(body);
                foreach (var r in rows ?? new List<JObject>())
                {
                    var rt = (string)r["rejected_target"];
                    if (!string.IsNullOrEmpty(rt)) rejected.Add(LayerNameNormalizer.Normalize((string)r["raw_layer"] ?? "") + "|" + rt);
                }
            }
            // Keys from the two-argument GetRejectedTargetsAsync call are merged in, and
            // duplicates collapse because the set is case-insensitive.
            rejected.UnionWith(await GetRejectedTargetsAsync(layerNames, templateGroupId));
            return rejected;
        }

        /// <summary>
        /// Reads cached mappings for the layer names in chunks of 50, under the group id and at the
        /// given epoch; failed chunks are skipped. A missing mapped_layer becomes "" and a missing
        /// confidence becomes 70.
        /// </summary>
        public async Task<AICacheReadResult> GetAICacheAsync(List<string> layerNames, string templateId, string templateGroupId = null, List<string> templateIds = null, int cacheEpoch = 1)
        {
            var result = new AICacheReadResult();
            if (layerNames == null || layerNames.Count == 0) return result;

            const int CHUNK = 50;
            var all = new List<AICacheReadRow>();
            foreach (var chunk in layerNames.Select((n, i) => new { n, i })
                .GroupBy(x => x.i / CHUNK).Select(g => g.Select(x => x.n).ToList()))
            {
                var (body, ok) = await SendAuthorizedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/get_my_ai_cache");
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(new { p_template_group_id = templateGroupId, p_layer_names = chunk, p_cache_epoch = cacheEpoch }),
                        Encoding.UTF8, "application/json");
                    AddAuth(req, token);
                    return req;
                });
                if (!ok) continue;
                var rows = JsonConvert.DeserializeObject<List<JObject>>(body);
                foreach (var r in rows ?? new List<JObject>())
                {
                    all.Add(new AICacheReadRow
                    {
                        OriginalLayer = (string)r["original_layer"],
                        MappedLayer = (string)r["mapped_layer"] ?? "",
                        Confidence = (int?)r["confidence"] ?? DefaultMinConfidence
                    });
                }
            }

            // Rows with a null original_layer are dropped. When a layer appears in several rows,
            // the last row read sets both its mapping and its confidence.
            foreach (var r in all)
                if (r.OriginalLayer != null)
                    result.CacheByLayer[r.OriginalLayer] = r.MappedLayer;
            foreach (var r in all.Where(r => r.OriginalLayer != null))
                result.ConfidenceByLayer[r.OriginalLayer] = r.Confidence;
            return result;
        }

        /// <summary>
        /// Sends in one batched RPC only the mappings that have a non-empty mapped layer and a
        /// confidence at or above minConfidence, together with the group id and epoch. With
        /// minConfidence 70, confidences of 65, 70 and 90 send two rows.
        /// </summary>
        public async Task<(bool Success, int RowCount)> SaveAICacheAsync(List<LayerMapping> mappings, string templateId, string templateGroupId = null, int minConfidence = DefaultMinConfidence, int cacheEpoch = 1)
        {
            var orgId = ParseSubjectFromToken();
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // Names are cut to 200 characters and mapped layers to 500, so a 250-character layer
            // name is stored as its first 200 characters.
            var values = mappings.Where(m => !string.IsNullOrEmpty(m.MappedLayer) && m.Confidence >= minConfidence)
                .Select(m => new
                {
                    original_layer = m.OriginalLayer.Substring(0, Math.Min(m.OriginalLayer.Length, 200)),
                    mapped_layer   = m.MappedLayer.Substring(0, Math.Min(m.MappedLayer.Length, 500)),
                    confidence     = m.Confidence,
                })
                .ToList();

            var (body, ok) = await SendAuthorizedAsync(token =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/write_my_ai_cache_batched");
                req.Content = new StringContent(
                    JsonConvert.SerializeObject(new { p_mappings = values, p_min_confidence = minConfidence, p_org_id = orgId, p_template_id = templateId, p_template_group_id = templateGroupId, p_cache_epoch = cacheEpoch, p_now = now }),
                    Encoding.UTF8, "application/json");
                AddAuth(req, token);
                return req;
            });

            if (!ok) return (false, 0);

            // The count repeats the filter used for the payload, so it equals the number of rows
            // sent; a failed call reports 0 instead.
            var rowCount = mappings.Count(m => !string.IsNullOrEmpty(m.MappedLayer) && m.Confidence >= minConfidence);
            return (true, rowCount);
        }
    }
}
