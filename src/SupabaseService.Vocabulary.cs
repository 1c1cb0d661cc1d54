/*
 * Reads and writes layer vocabulary in Supabase tables through PostgREST-style REST URLs, and
 * checks whether the signed-in user's role allows adding templates. Each public method first
 * requires EnsureConfigured and a logged-in AuthService, and takes the organization and user ids
 * from AuthService. SaveOrgVocabularyAsync upserts user-confirmed mappings into org_vocabulary,
 * and UpdateVocabularyConfidenceAsync calls a confirmation RPC once per distinct layer.
 * GetOrgVocabularyAsync resolves names first from org_vocabulary and then from global_vocabulary.
 * Saving and lookup both read the organization's latest template version, so rows are written and
 * read against the same version number, and most failures inside the vocabulary methods are caught
 * and ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Servico HTTP centralizado para comunicacao com o Supabase.
    /// Gerencia autenticacao JWT, refresh automatico de token e operacoes CRUD.
    /// </summary>
    public partial class SupabaseService
    {
        /// <summary>
        /// Verifica se o usuario atual tem permissao para adicionar templates (admin, editor ou owner)
        /// Recarrega o role do banco de dados para garantir que mudancas de permissao sejam aplicadas
        /// </summary>
        public async Task<bool> CanAddTemplateAsync()
        {
            // Without configuration or a session no role can be loaded, so the answer is false
            // rather than an exception.
            if (!EnsureConfigured() || !AuthService.IsLoggedIn())
            {
                return false;
            }

            // Sempre recarrega do banco antes de verificar permissoes
            bool roleLoaded = await AuthService.LoadUserRoleAsync(BuildHeaders);
            
            // A failed reload returns false, so a role left in CurrentUserRole from an earlier
            // load is never used to grant access.
            if (!roleLoaded)
            {
                return false;
            }

            var role = AuthService.CurrentUserRole;
            // The comparison is exact and case-sensitive: "editor" passes, while "Editor" or
            // "viewer" returns false.
            return role == "admin" || role == "editor" || role == "owner";
        }

        /// <summary>
        /// Property names are kept in snake_case so Newtonsoft.Json maps them to the JSON keys of
        /// the REST rows by name, without attributes.
        /// </summary>
        private class SessionTokens
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
        }

        private class OrgPlanInfo
        {
            public string plan { get; set; }
        }

        private class OrganizationRef
        {
            public string organization_id { get; set; }
        }

        /// <summary>
        /// Nullable members let a missing or null field in the response stay null instead of
        /// becoming false or 0.
        /// </summary>
        private class AuthorizeResponse
        {
            public bool? allowed { get; set; }
            public string plan { get; set; }
            public int? used { get; set; }
            public int? limit { get; set; }
            public string reason { get; set; }
            public string reservation_id { get; set; }
        }

        private class RejectedMapping
        {
            public string normalized_layer { get; set; }
            public string rejected_target { get; set; }
        }

        private class LayerMappingRecord
        {
            public string original_layer { get; set; }
            public string normalized_layer { get; set; }
            public string mapped_layer { get; set; }
            public int confidence { get; set; }
        }

        /// <summary>
        /// template_version_at_save and the discipline fields are nullable, matching rows saved
        /// without a version or a discipline.
        /// </summary>
        private class SavedLayerMapping
        {
            public string original_layer { get; set; }
            public string mapped_layer { get; set; }
            public string discipline { get; set; }
            public int? template_version_at_save { get; set; }
            public string discipline_source { get; set; }
            public double? discipline_confidence { get; set; }
        }

        private class OriginSettings
        {
            public string default_origin_type { get; set; }
        }

        private class CacheState
        {
            public int cache_epoch { get; set; }
        }

        private class ConfirmedVocabularyItem
        {
            public string id { get; set; }
            public int confirmed_count { get; set; }
        }

        /// <summary>
        /// Holds the concept columns that the global_vocabulary query selects.
        /// </summary>
        private class ConceptMapping
        {
            public string normalized_term { get; set; }
            public string canonical_concept { get; set; }
            public string inferred_discipline { get; set; }
            public float concept_confidence { get; set; }
        }

        /// <summary>
        /// Persiste correcoes do usuario no vocabulario da organizacao.
        /// </summary>
        public async Task SaveOrgVocabularyAsync(
            List<string> sourceLayers,
            string originType = "unknown")
        {
            // Nothing is saved without configuration or a session; the method simply returns.
            if (!EnsureConfigured() || !AuthService.IsLoggedIn()) return;

            var hdrs = BuildHeaders();
            // A null org id becomes empty and is rejected on the next line, so no row is written
            // without an organization.
            string orgId = AuthService.CurrentOrgId ?? "";
            if (string.IsNullOrWhiteSpace(orgId)) return;

            try
            {
                // Buscar layers ja confirmadas na org para nao substituir por AI opinion
                string existingOrgUrl = $"{SupabaseUrl}/rest/v1/org_vocabulary" +
                    $"?organization_id=eq.{orgId}&status=eq.confirmed&select=original_layer";
                // Names already confirmed for the organization are normalized into a
                // case-insensitive set; empty normalized names are dropped so they never block
                // anything.
                var existingOrgLayers = new HashSet<string>(
                    (await GetFromSupabase(existingOrgUrl))
                        .ToObject<List<JObject>>()
                        .Select(c => LayerNameNormalizer.Normalize(
                            c["original_layer"]?.ToString() ?? ""))
                        .Where(n => !string.IsNullOrEmpty(n)),
                    StringComparer.OrdinalIgnoreCase);

                // The first entry starting with "$" becomes the mapping target. When it exists,
                // only entries equal to it become observations; when none exists, mapped_layer is
                // empty for every entry and the filter below drops them all.
                var taxonomyRule = sourceLayers
                    .FirstOrDefault(l => !string.IsNullOrEmpty(l) && l.StartsWith("$"));

                var observations = sourceLayers
                    .Where(l => !string.IsNullOrEmpty(l) && (taxonomyRule == null || l == taxonomyRule))
                    .Select(l => new
                    {
                        original_layer = l,
                        normalized_layer = LayerNameNormalizer.Normalize(l),
                        mapped_layer = taxonomyRule ?? ""
                    })
                    // Filtrar layers com mapeamento vazio ou que ja foram confirmadas pelo usuario
                    .Where(o => !string.IsNullOrEmpty(o.normalized_layer) &&
                                !string.IsNullOrEmpty(o.mapped_layer) &&
                                !existingOrgLayers.Contains(o.normalized_layer))
                    .ToList();

                // Returning here skips the template-version query and every POST when nothing new
                // is left.
                if (observations.Count == 0) return;

                // Buscar template_version atual da org para persistir correspondencia
                int templateVersion = 0;
                string versionUrl = $"{SupabaseUrl}/rest/v1/templates?organization_id=eq.{orgId}&order=version.desc&limit=1&select=version";
                var versionArr = await GetFromSupabase(versionUrl);
                // With no template row or an unparsable version, templateVersion stays 0 and rows
                // are saved with a null template_version_at_save, which the lookup treats as
                // unversioned.
                if (versionArr.Any()) int.TryParse(versionArr[0]["version"]?.ToString(), out templateVersion);

                // Rows go out in chunks of MaxBatchSize; for example, with a size of 100, 250
                // observations would be sent as 100, 100 and 50.
                for (int i = 0; i < observations.Count; i += MaxBatchSize)
                {
                    var batch = observations.Skip(i).Take(MaxBatchSize).ToList();
                    // Each row is stored as a user correction with full confidence; hit_count
                    // starts at 1 and both timestamps use UTC.
                    var rows = batch.Select(o => new
                    {
                        organization_id = orgId,
                        original_layer = o.original_layer,
                        normalized_layer = LayerNameNormalizer.Normalize(o.original_layer),
                        mapped_layer = o.mapped_layer,
                        source = "user_corrected",
                        status = "user_confirmed",
                        confidence = 1.0,
                        hit_count = 1,
                        last_used_at = DateTime.UtcNow,
                        updated_at = DateTime.UtcNow,
                        template_version_at_save = templateVersion > 0 ? (int?)templateVersion : null,
                        discipline = (!string.IsNullOrEmpty(o.mapped_layer) && o.mapped_layer != "Other")
                            ? o.mapped_layer : null,
                        discipline_source = "user_confirmed",
                        discipline_confidence = 1.0
                    }).ToList();
                    // on_conflict names organization_id and normalized_layer as the conflict
                    // target, matching the normalized key built above. A failed batch is ignored
                    // and the loop goes on with the next one.
                    try { await PostToSupabase($"{SupabaseUrl}/rest/v1/org_vocabulary?on_conflict=organization_id,normalized_layer", rows, hdrs); } catch { }
                }
            }
            catch
            {
                // Falhas silenciosas — nao quebra UX
            }
        }

        /// <summary>
        /// Confirma as layers usadas no DWG atual para o usuario atual.
        /// </summary>
        public async Task UpdateVocabularyConfidenceAsync(List<string> confirmedLayers)
        {
            // Null or empty input and a missing session both end the call before any request.
            if (!EnsureConfigured() || !AuthService.IsLoggedIn()) return;
            if (confirmedLayers == null || confirmedLayers.Count == 0) return;

            var hdrs = BuildHeaders();
            string orgId = AuthService.CurrentOrgId;
            string userId = AuthService.CurrentUserId;
            // Both ids are sent to the RPC, so the call is skipped when either is missing.
            if (string.IsNullOrEmpty(orgId) || string.IsNullOrEmpty(userId)) return;

            // Pre-normalizar e dedup case-insensitive — um unico POST por layer unica
            var uniqueNormalized = confirmedLayers
                .Select(l => LayerNameNormalizer.Normalize(l))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Requests run one at a time, each awaited before the next, and each has its own try
            // so one failed layer does not stop the rest.
            foreach (var normalized in uniqueNormalized)
            {
                try
                {
                    var rpcBody = new
                    {
                        p_org_id = orgId,
                        p_user_id = userId,
                        p_normalized_layer = normalized,
                    };

                    // Only the Authorization value from BuildHeaders and the publishable key go in
                    // the headers, and the body is the three RPC parameters serialized as UTF-8
                    // JSON.
                    var request = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/rpc/confirm_user_layer_from_session")
                    {
                        Headers =
                        {
                            { "Authorization", hdrs["Authorization"] },
                            { "apikey", PublishableKey }
                        },
                        Content = new StringContent(
                            JsonConvert.SerializeObject(rpcBody),
                            Encoding.UTF8,
                            "application/json")
                    };
                    // The response status is not read, so a rejected confirmation passes as
                    // silently as a thrown exception.
                    await SharedHttpClient.SendAsync(request);
                }
                catch
                {
                    // Falhas silenciosas — nao quebra o comando de apply
                }
            }
        }

        /// <summary>
        /// Busca vocabulario customizado da organizacao para as layers dadas.
        /// Retorna dicionario: nomeOriginalDaLayer (uppercase) → (mapped_layer, disciplina, confianca)
        /// </summary>
        public async Task<Dictionary<string, (string MappedLayer, string Discipline, float Confidence)>> GetOrgVocabularyAsync(List<string> layerNames)
        {
            // The dictionary ignores case, so "a-wall" and "A-WALL" reach the same entry; it is
            // returned empty on every early exit.
            var result = new Dictionary<string, (string, string, float)>(StringComparer.OrdinalIgnoreCase);
            if (!EnsureConfigured() || !AuthService.IsLoggedIn()) return result;
            if (layerNames == null || layerNames.Count == 0) return result;

            var hdrs = BuildHeaders();
            string orgId = AuthService.CurrentOrgId;
            if (string.IsNullOrEmpty(orgId)) return result;

            // Normalizar layers para consultar tambem pelas formas normalizadas
            var allNames = layerNames
                .SelectMany(n => new[] { n, LayerNameNormalizer.Normalize(n) })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Select(n => System.Uri.EscapeDataString("\"" + n + "\""))
                .ToList();

            // When every name is empty after normalization, no query is sent.
            if (allNames.Count == 0) return result;

            try
            {
                // (a) Query org_vocabulary — workspace-specific overrides
                string nameFilter = string.Join(",", allNames);
                // Each value is wrapped in double quotes and URL-escaped, so "A-WALL" becomes
                // %22A-WALL%22 inside in.(...). Matching is on original_layer, but the list holds
                // raw and normalized forms, so a row stored under either spelling is found.
                string orgUrl = $"{SupabaseUrl}/rest/v1/org_vocabulary" +
                                $"?organization_id=eq.{orgId}" +
                                $"&original_layer=in.({nameFilter})" +
                                $"&select=original_layer,mapped_layer,template_version_at_save,discipline,discipline_source,discipline_confidence";
                var orgResults = await GetFromSupabase(orgUrl);

                // The template-version query runs only when there is at least one organization row
                // to compare against.
                if (orgResults.Count > 0)
                {
                    int currentTemplateVersion = 0;
                    string versionUrl = $"{SupabaseUrl}/rest/v1/templates?organization_id=eq.{orgId}&order=version.desc&limit=1&select=version";
                    var versionArr = await GetFromSupabase(versionUrl);
                    // Version 0 stands for no template or an unparsable version; a versioned row
                    // can then match only if it was saved with 0.
                    if (versionArr.Any()) int.TryParse(versionArr[0]["version"]?.ToString(), out currentTemplateVersion);

                    // Rows with an empty mapped_layer are dropped before grouping, so they can
                    // never shadow a usable entry.
                    var validCandidates = orgResults
                        .Where(c => !string.IsNullOrEmpty(c["mapped_layer"]?.ToString()))
                        .ToList();

                    // Separar candidatos com e sem versionamento
                    bool mismatchDetected = false;
                    // Each layer's candidates are weighed on their own, so that every layer keeps its override.
                    foreach (var layerCandidates in validCandidates.GroupBy(c => c["original_layer"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase))
                    {
                        // A row counts as versioned only when the field is present and not JSON
                        // null.
                        var versionedCandidates = layerCandidates
                            .Where(c => c["template_version_at_save"] != null && c["template_version_at_save"].Type != JTokenType.Null)
                            .ToList();
                        // When any candidate of the layer carries a saved template version, only one saved
                        // against the current version is used. If none matches, no organization entry is
                        // taken and the name falls through to the shared query.
                        if (versionedCandidates.Any())
                        {
                            // Tem candidatos versionados — so usar se versao bate
                            var matched = versionedCandidates.FirstOrDefault(c =>
                                int.TryParse(c["template_version_at_save"]?.ToString(), out int v) && v == currentTemplateVersion);
                            // Example with current version 3: candidates saved at 2 and 3 give the
                            // row at 3; a lone row at 2 sets mismatchDetected and adds nothing.
                            // Unversioned rows in a group that also has versioned rows are
                            // ignored.
                            if (matched != null)
                            {
                                string orgLayer = matched["original_layer"]?.ToString() ?? "";
                                string upper = orgLayer.ToUpperInvariant();
                                // Keys are the upper-cased original_layer, and the first entry
                                // stored for a key is never overwritten.
                                if (!result.ContainsKey(upper))
                                {
                                    // A missing discipline becomes "Other" and a missing or
                                    // unparsable discipline_confidence becomes 1.0, the same
                                    // defaults as the legacy branch below.
                                    string disc = matched["discipline"]?.ToString() ?? "Other";
                                    float discConf = float.TryParse(matched["discipline_confidence"]?.ToString(), out float dc) ? dc : 1.0f;
                                    result[upper] = (matched["mapped_layer"].ToString(), disc, discConf);
                                }
                            }
                            else
                            {
                                mismatchDetected = true; // candidatos existem mas em versao diferente
                            }
                        }
                        else
                        {
                            // Nenhum candidato versionado — usar qualquer um (map legado)
                            var fallback = layerCandidates.FirstOrDefault();
                            // Unversioned groups take the first row in response order, since this
                            // query requests no sort.
                            if (fallback != null)
                            {
                                string orgLayer = fallback["original_layer"]?.ToString() ?? "";
                                string upper = orgLayer.ToUpperInvariant();
                                if (!result.ContainsKey(upper))
                                {
                                    string disc = fallback["discipline"]?.ToString() ?? "Other";
                                    float discConf = float.TryParse(fallback["discipline_confidence"]?.ToString(), out float dc) ? dc : 1.0f;
                                    result[upper] = (fallback["mapped_layer"].ToString(), disc, discConf);
                                }
                            }
                        }
                    }

                    // Log warning se dados foram ignorados por version mismatch
                    if (mismatchDetected)
                    {
                        // Only a debug trace is written; the skipped layers are still looked up in
                        // global_vocabulary below.
                        System.Diagnostics.Debug.WriteLine(
                            $"[Supabase] org_vocabulary: candidatos em versao diferente da atual ({currentTemplateVersion}) — corrigir/republicar");
                    }
                }

                // (b) Query global_vocabulary para layers nao encontradas
                var missingNames = layerNames
                    .Where(n => !result.ContainsKey(n.ToUpperInvariant()))
                    .SelectMany(n => new[] { n, LayerNameNormalizer.Normalize(n) })
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .Select(n => System.Uri.EscapeDataString("\"" + n + "\""))
                    .ToList();

                // A name counts as missing when its upper-cased raw form has no key; its raw and
                // normalized forms are then queried as in the organization step.
                if (missingNames.Count > 0)
                {
                    string globFilter = string.Join(",", missingNames);
                    // The or filter admits shared rows with no organization and rows of the
                    // current one. With organization_id ascending and nulls first, shared rows
                    // come before organization rows, and confidence, occurrence count and recency
                    // order the rest.
                    string globUrl = $"{SupabaseUrl}/rest/v1/global_vocabulary" +
                                     $"?normalized_layer=in.({globFilter})" +
                                     $"&or=(organization_id.is.null,organization_id.eq.{AuthService.CurrentOrgId})" +
                                     $"&order=organization_id.nullsfirst,confidence.desc,occurrence_count.desc,last_seen.desc" +
                                     $"&select=normalized_layer,mapped_layer,canonical_concept,inferred_discipline,concept_confidence";
                    var globResults = await GetFromSupabase(globUrl);

                    // Entries are keyed by the upper-cased normalized_layer, and the first row per
                    // key wins, so the sort order above decides which row is used.
                    foreach (var item in globResults)
                    {
                        string glob = item["normalized_layer"]?.ToString() ?? "";
                        string upper = glob.ToUpperInvariant();
                        if (!result.ContainsKey(upper) && !string.IsNullOrEmpty(glob))
                        {
                            // Fast path: usar canonical_concept + inferred_discipline do global_vocabulary
                            string globCanonical = item["canonical_concept"]?.ToString();
                            string globDiscipline = item["inferred_discipline"]?.ToString();
                            // A missing or null concept_confidence reads as 0.
                            float globConf = (float?)item["concept_confidence"] ?? 0f;

                            // The fast path needs a concept longer than two characters and a term
                            // that LooksLikeConcept accepts. Its mapped layer is left empty and
                            // only discipline and confidence are returned.
                            if (!string.IsNullOrEmpty(globCanonical) && globCanonical.Length > 2 && LooksLikeConcept(
                                LayerNameNormalizer.Normalize(glob), Regex.Split(glob, @"[\-_\.\s]+").Where(t => t.Length > 1).ToList()))
                            {
                                // An empty discipline falls back to "Other", so the discipline in
                                // the result is never empty.
                                string disc = !string.IsNullOrEmpty(globDiscipline) && globDiscipline != "Other" ? globDiscipline : "Other";
                                result[upper] = (string.Empty, disc, globConf);
                            }
                            else
                            {
                                // Concept NULL no global_vocabulary — tentar inferir via Anthropic
                                string termoOriginal = LayerNameNormalizer.Normalize(glob);
                                // Example: "A-WALL_EXT" splits on hyphens, underscores, dots and
                                // spaces into A, WALL and EXT, and the one-letter A is dropped,
                                // leaving WALL and EXT.
                                var tokensOriginal = Regex.Split(glob, @"[\-_\.\s]+")
                                    .Where(t => t.Length > 1).ToList();

                                // Anthropic inference is attempted only when LooksLikeConcept
                                // accepts the term; otherwise inferred stays null and the local
                                // token fallback is used.
                                var inferred = LooksLikeConcept(termoOriginal, tokensOriginal)
                                    ? await InferConceptViaAnthropicAsync(termoOriginal, tokensOriginal)
                                    : null;

                                string discB;
                                float confB;

                                if (inferred.HasValue)
                                {
                                    discB = !string.IsNullOrEmpty(inferred.Value.discipline) && inferred.Value.discipline != "Other"
                                        ? inferred.Value.discipline : "Other";
                                    confB = inferred.Value.confidence;
                                }
                                else
                                {
                                    // Fallback: deteccao local pelo nome (garante disciplina quando Anthropic nao infere)
                                    discB = TokenDictionaryService.Instance
                                        .InferDisciplineFromTokens(tokensOriginal) ?? "Other";
                                    // The token guess always reports confidence 0.3, whether or
                                    // not a discipline was found.
                                    confB = 0.3f;
                                }

                                // Upsert async (fire-and-forget) — enriquece global_vocabulary com concept + discipline
                                var hdrsUpsert = BuildHeaders();
                                // The task is not awaited, so the lookup returns without waiting
                                // for the write, and an error raised there never reaches this
                                // method. Without an inferred concept, the normalized term and 0.3
                                // are written.
                                _ = Task.Run(() => UpsertGlobalVocabularyAsync(
                                    SupabaseUrl, hdrsUpsert,
                                    glob,
                                    inferred?.canonical ?? termoOriginal,
                                    discB,
                                    inferred?.confidence ?? 0.3f,
                                    AuthService.CurrentUserId));

                                // This branch also leaves the mapped layer empty and returns only
                                // discipline and confidence.
                                result[upper] = (string.Empty, discB, confB);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Falha silenciosa — nao bloqueia o comando
            }
            // After a caught failure, the entries gathered before it are still returned.
            return result;
        }
    }
}
