/*
 * Builds and sends authenticated requests to Supabase REST tables, an edge function and an RPC,
 * and turns their replies into plugin results. Each small nested class holds the values one
 * request needs, such as a URL, an organization id or a JSON body, and offers BuildRequest(token).
 * That method can be passed as a delegate to SendAuthorizedAsync, which rebuilds the request with
 * a refreshed token after a 401. Other helpers map sequence step rows to SequenceStepInfo and
 * build layer classification records. Every call reads the shared accessToken and sends through
 * SharedHttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    public partial class SupabaseService
    {
        /// <summary>
        /// Plain GET to a caller-set Url that carries both the publishable key and the bearer
        /// token. Url must be assigned before BuildRequest is called.
        /// </summary>
        private sealed class ApiKeyRequestFactory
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

        private sealed class RoutinePackageQuery
        {
            public string OrganizationId;

            internal HttpRequestMessage BuildRequest(string token)
            {
                // Uses PostgREST query syntax: eq. filters keep active packages of one
                // organization, and the select embeds routine_versions through the named foreign
                // key fk_routine_packages_current_version, so each package row carries its current
                // version as a nested object. OrganizationId is inserted as is, so it must be a
                // value that needs no URL encoding.
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/routine_packages" + $"?organization_id=eq.{this.OrganizationId}&status=eq.active" + $"&select=id,name,description,category,tags,status,auto_load,current_version_id," + $"routine_versions!fk_routine_packages_current_version(id,version,storage_path,file_name,command_name,risk_level,uploaded_by_name,status)" + $"&order=name.asc";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        private sealed class AutoLoadPackageQuery
        {
            public string OrganizationId;

            internal HttpRequestMessage BuildRequest(string token)
            {
                // Narrower than RoutinePackageQuery: it keeps only rows with auto_load true and
                // asks for fewer package and version columns.
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/routine_packages" + $"?organization_id=eq.{this.OrganizationId}&status=eq.active" + $"&auto_load=eq.true" + $"&select=id,name,current_version_id," + $"routine_versions!fk_routine_packages_current_version(id,version,storage_path,file_name,command_name)" + $"&order=name.asc";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        private sealed class AuthorizedGetRequestFactory
        {
            public string Url;

            internal HttpRequestMessage BuildRequest(string token)
            {
                return new HttpRequestMessage(HttpMethod.Get, this.Url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        private sealed class SequenceQuery
        {
            public string OrganizationId;

            internal HttpRequestMessage BuildRequest(string token)
            {
                // Lists the organization's active sequences sorted by name. Their steps are
                // fetched separately through SequenceFilter.
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/sequences" + $"?organization_id=eq.{this.OrganizationId}&status=eq.active" + $"&select=id,name,description,stop_on_error" + $"&order=name.asc";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }
        }

        /// <summary>
        /// Fetches the steps of several sequences in one request and maps each step row onto the
        /// routine it runs.
        /// </summary>
        private sealed class SequenceFilter
        {
            /// <summary>
            /// A preformatted comma-separated list placed inside in.( ), so "a,b" becomes
            /// sequence_id=in.(a,b).
            /// </summary>
            public string SequenceIds;

            /// <summary>
            /// Lookup used by MapStepInfo, keyed by routine package id.
            /// </summary>
            public Dictionary<string, RoutineInfo> RoutinesById;

            public Func<JToken, SequenceStepInfo> StepMapper;

            internal HttpRequestMessage BuildRequest(string token)
            {
                // Steps come back sorted by step_order ascending, so after filtering to one
                // sequence they are already in run order.
                string url = $"{SupabaseService.SupabaseUrl}/rest/v1/sequence_steps" + $"?sequence_id=in.({this.SequenceIds})" + $"&select=sequence_id,step_order,routine_package_id" + $"&order=step_order.asc";
                return new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { { "Authorization", "Bearer " + token }, { "apikey", SupabaseService.PublishableKey } }
                };
            }

            /// <summary>
            /// Builds a SequenceStepInfo by looking up the step's routine_package_id in
            /// RoutinesById. A missing id is looked up as "", because a Dictionary throws on a null
            /// key. When no routine is found, RoutineName falls back to the package id, CommandName
            /// and StoragePath stay null, and RiskLevel is "low". Example:
            /// {"routine_package_id":"p1","step_order":2} with no "p1" entry gives StepOrder 2,
            /// RoutineName "p1" and RiskLevel "low".
            /// </summary>
            internal SequenceStepInfo MapStepInfo(JToken step)
            {
                string routinePackageId = step["routine_package_id"]?.ToString();
                this.RoutinesById.TryGetValue(routinePackageId ?? "", out var routine);
                SequenceStepInfo sequenceStepInfo = new SequenceStepInfo();
                JToken stepOrderToken = step["step_order"];
                int stepOrder;
                if (stepOrderToken == null)
                {
                    stepOrder = 0;
                }
                else
                {
                    // The nullable cast turns a JSON null into 0, while an absent property is
                    // handled above. A string that cannot be read as a number throws here.
                    stepOrder = (int?)stepOrderToken ?? 0;
                }
                sequenceStepInfo.StepOrder = stepOrder;
                sequenceStepInfo.RoutinePackageId = routinePackageId;
                sequenceStepInfo.RoutineName = routine?.Name ?? routinePackageId;
                sequenceStepInfo.CommandName = routine?.CommandName;
                sequenceStepInfo.StoragePath = routine?.StoragePath;
                sequenceStepInfo.RiskLevel = routine?.RiskLevel ?? "low";
                return sequenceStepInfo;
            }
        }

        /// <summary>
        /// Predicate that picks the step rows belonging to one sequence. A row without sequence_id
        /// compares as null and matches only when SequenceId is also null.
        /// </summary>
        private sealed class SequenceIdMatcher
        {
            public string SequenceId;

            internal bool Matches(JToken row)
            {
                string sequenceId = row["sequence_id"]?.ToString();
                return sequenceId == this.SequenceId;
            }
        }

        private sealed class ExecutionLogPoster
        {
            public string Body;

            /// <summary>
            /// Body must already be serialized JSON. Prefer return=minimal asks PostgREST not to
            /// echo the inserted row, so a successful reply has an empty body.
            /// </summary>
            internal HttpRequestMessage BuildRequest(string token)
            {
                string requestUri = SupabaseService.SupabaseUrl + "/rest/v1/execution_logs";
                return new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Headers =
                    {
                        { "Authorization", "Bearer " + token },
                        { "apikey", SupabaseService.PublishableKey },
                        { "Prefer", "return=minimal" }
                    },
                    Content = new StringContent(this.Body, Encoding.UTF8, "application/json")
                };
            }
        }

        /// <summary>
        /// Same request shape as ApiKeyRequestFactory: GET to Url with the key and bearer headers.
        /// </summary>
        private sealed class ApiKeyGetRequestFactory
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

        private sealed class LayerConceptFactory
        {
            public List<string> Concepts;

            public string Source;

            public string Author;

            /// <summary>
            /// Returns the tuple for one layer's classification record. The name used for concept
            /// extraction and discipline detection is the original spelling from Concepts, not the
            /// normalized candidate.
            /// </summary>
            internal (string layerName, string originalLayerName, string layerNameRaw, string semanticCategory, string discipline, string classifiedAtUtc, string correctionsJson) BuildRecord(string normalizedName)
            {
                LayerNameMatcher matcher = new LayerNameMatcher();
                matcher.Candidate = normalizedName;
                // Takes the first entry in Concepts whose normalized form equals normalizedName,
                // ignoring case. When none matches, the normalized name itself serves as the
                // sample, so originalLayerName and layerName come out equal.
                string sampleName = this.Concepts.FirstOrDefault(matcher.Matches) ?? matcher.Candidate;
                List<string> list = SemanticSynonyms.ExtractConcepts(sampleName);
                // The first extracted concept becomes the category, or null when none is found.
                // A new record has no corrections yet.
                return (layerName: matcher.Candidate, originalLayerName: sampleName, layerNameRaw: matcher.Candidate, semanticCategory: (list.Count > 0) ? list[0] : null, discipline: DisciplineDetector.InferDiscipline(sampleName), classifiedAtUtc: DateTime.UtcNow.ToString("o"), correctionsJson: null);
            }
        }

        /// <summary>
        /// Matches a raw name against Candidate. Only the argument is normalized, so Candidate must
        /// already be in normalized form.
        /// </summary>
        private sealed class LayerNameMatcher
        {
            public string Candidate;

            internal bool Matches(string name)
            {
                return string.Equals(LayerNameNormalizer.Normalize(name), this.Candidate, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Same GET shape as the other key-and-bearer factories, sending to the caller-set Url.
        /// </summary>
        private sealed class GenericGetRequestFactory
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

        /// <summary>
        /// Sends a request built by the factory, and on a 401 refreshes the session once and
        /// rebuilds it with the new access token. The factory takes the token as an argument
        /// because a sent HttpRequestMessage cannot be sent again, so each attempt needs a fresh
        /// message. When the session can't be refreshed, or the rebuilt request is refused again,
        /// it throws <see cref="TokenExpiredException"/>.
        /// </summary>
        private async Task<(string Body, bool Success)> SendAuthorizedAsync(Func<string, HttpRequestMessage> requestFactory)
        {
            // At most two attempts: the first with the current token and, after a 401 and a
            // successful refresh, one more with the new token that requestFactory reads from
            // accessToken.
            for (int retryCount = 0; retryCount < 2; retryCount++)
            {
                using HttpRequestMessage request = requestFactory(this.accessToken);
                using HttpResponseMessage response = await SupabaseService.SharedHttpClient.SendAsync(request);
                // The body is read before the status is checked, so both success and failure
                // results carry it.
                string body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return (Body: body, Success: true);
                }

                // Only a 401 goes on to a refresh. Any other failure is handed back with the
                // response body so the caller can inspect it.
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    return (Body: body, Success: false);
                }

                // A second 401 after a refresh, or a refresh that fails, ends the session.
                if (retryCount != 0 || !(await TryRefreshAsync()))
                {
                    throw new TokenExpiredException();
                }
            }

            return (Body: null, Success: false);
        }

        /// <summary>
        /// Allows a new sequence only while the count of local templates stays below the plan's
        /// limit. An unknown plan (null) always refuses.
        /// </summary>
        private async Task<bool> CanCreateSequenceAsync()
        {
            string plan = await GetPlanAsync();
            if (plan == null)
            {
                return false;
            }

            // Only templates marked IsLocal count toward the limit.
            int localCount = (await GetTemplatesAsync()).Count((TemplateInfo m) => m.IsLocal);
            // The limits are: enterprise unlimited, office 25, team 10, starter 3, and any other
            // plan 1. Example: "team" with 10 local templates gives 10 < 10, which is false.
            int limit = ((plan == "enterprise") ? int.MaxValue : ((plan == "office") ? 25 : ((!(plan == "team")) ? ((plan == "starter") ? 3 : 1) : 10)));
            return localCount < limit;
        }

        /// <summary>
        /// Asks the authorize-run function whether a run may proceed and turns every outcome,
        /// including network failures and malformed replies, into a UsageLimitResult instead of
        /// throwing. A missing token is refused locally with limit 20 and no request sent.
        /// </summary>
        private async Task<UsageLimitResult> AuthorizeAsync()
        {
            if (this.accessToken == null)
            {
                return new UsageLimitResult
                {
                    CanProceed = false,
                    Used = 0,
                    Limit = 20,
                    DenyReason = "Not logged in."
                };
            }
            string responseBody = null;
            try
            {
                // Two attempts at most: a 401 on the first triggers a refresh, and a 401 on the
                // second ends in the service-unavailable result below.
                for (int retryCount = 0; retryCount < 2; retryCount++)
                {
                    using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/functions/v1/authorize-run");
                    request.Headers.Add("Authorization", "Bearer " + this.accessToken);
                    request.Headers.Add("apikey", PublishableKey);
                    // The request carries an empty JSON object as its body.
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await SharedHttpClient.SendAsync(request);
                    // responseBody lives outside the loop so that the successful body survives the
                    // break and is parsed after the try.
                    responseBody = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        break;
                    }

                    // A 403 carries a JSON body whose reason, used, limit and plan describe the
                    // denial. These texts differ from the messages built for a 200 reply with
                    // allowed false further down.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            JObject obj = JObject.Parse(responseBody);
                            string reason = obj["reason"]?.ToString() ?? "";
                            string message = ((!(reason == "trial_expired")) ? ((!(reason == "limit_exceeded")) ? ((!(reason == "organization_not_configured")) ? "Access denied by server." : "Organization not configured. Please contact support.") : "Monthly usage limit reached. Please upgrade your plan.") : "Your free trial has expired. Please upgrade to continue.");
                            // A used or limit value that cannot be cast to int throws, and the
                            // catch below turns that into the generic denial.
                            int used = (obj["used"] != null) ? ((int)obj["used"]) : 0;
                            int limit = (obj["limit"] != null) ? ((int)obj["limit"]) : 0;
                            return new UsageLimitResult
                            {
                                CanProceed = false,
                                Used = used,
                                Limit = limit,
                                DenyReason = message,
                                Plan = obj["plan"]?.ToString()
                            };
                        }
                        catch
                        {
                            return new UsageLimitResult
                            {
                                CanProceed = false,
                                Used = 0,
                                Limit = 0,
                                DenyReason = "Access denied by server."
                            };
                        }
                    }
                    // Any other failure status, or a second 401 after a refresh, is reported as
                    // unavailable rather than as a denial.
                    if (response.StatusCode != HttpStatusCode.Unauthorized || retryCount != 0)
                    {
                        return new UsageLimitResult
                        {
                            CanProceed = false,
                            Used = 0,
                            Limit = 0,
                            DenyReason = "Service unavailable. Please check your connection and try again."
                        };
                    }

                    // A failed refresh after the first 401 means the session cannot continue, so
                    // no retry is made.
                    if (!(await TryRefreshAsync()))
                    {
                        return new UsageLimitResult
                        {
                            CanProceed = false,
                            Used = 0,
                            Limit = 0,
                            DenyReason = "Session expired. Please restart RalsalioCAD."
                        };
                    }
                }
            }
            catch (Exception)
            {
                // Any exception thrown while sending, reading or refreshing is reported the same
                // way as an unexpected status.
                return new UsageLimitResult
                {
                    CanProceed = false,
                    Used = 0,
                    Limit = 0,
                    DenyReason = "Service unavailable. Please check your connection and try again."
                };
            }
            if (string.IsNullOrEmpty(responseBody))
            {
                return new UsageLimitResult
                {
                    CanProceed = false,
                    Used = 0,
                    Limit = 0,
                    DenyReason = "Empty response from server."
                };
            }
            AuthorizeResponse authorization;
            try
            {
                authorization = JsonConvert.DeserializeObject<AuthorizeResponse>(responseBody);
            }
            catch (JsonException)
            {
                return new UsageLimitResult
                {
                    CanProceed = false,
                    Used = 0,
                    Limit = 0,
                    DenyReason = "Unexpected server response. Please try again."
                };
            }
            // allowed is the one field the reply must carry. Without it the reply is treated as
            // malformed instead of as a denial.
            if (authorization == null || !authorization.allowed.HasValue)
            {
                return new UsageLimitResult
                {
                    CanProceed = false,
                    Used = 0,
                    Limit = 0,
                    DenyReason = "Unexpected server response. Please try again."
                };
            }
            bool allowed = authorization.allowed.Value;
            // Missing fields fall back to defaults: plan "trial", used 0 and limit 5.
            string plan = authorization.plan ?? "trial";
            int usedCount = authorization.used.GetValueOrDefault();
            int usageLimit = authorization.limit.GetValueOrDefault(5);
            string denyReason = authorization.reason ?? "";
            bool isTrialExpired = denyReason == "trial_expired";
            string reservationId = authorization.reservation_id;
            string denyMessage = null;
            // A deny message is built only when the server refuses, so an allowed result has
            // DenyReason null. Example: reason "limit_exceeded" with used 5 and limit 5 gives a
            // message starting "You've used 5/5 conversions."
            if (!allowed)
            {
                if (isTrialExpired)
                {
                    denyMessage = "Your 15-day free trial has expired.\n\nUpgrade your plan at morphocad.com";
                }
                else if (denyReason == "limit_exceeded")
                {
                    denyMessage = $"You've used {usedCount}/{usageLimit} conversions.\n\nUpgrade your plan at morphocad.com";
                }
                else if (denyReason == "organization_not_configured")
                {
                    denyMessage = "Your account is not linked to an organization. Please contact support.";
                }
                else
                {
                    denyMessage = "Access denied.";
                }
            }
            return new UsageLimitResult
            {
                CanProceed = allowed,
                Used = usedCount,
                Limit = usageLimit,
                IsTrialExpired = isTrialExpired,
                Plan = plan,
                ReservationId = reservationId,
                DenyReason = denyMessage
            };
        }

        /// <summary>
        /// Calls the cleanup_stale_cache_rows RPC for one organization and returns the integer it
        /// replies with. It makes no call and returns 0 without a token, without an organization
        /// id, or when retainCount is 1 or less.
        /// </summary>
        private async Task<int> CleanupStaleOrgCacheRowsAsync(string organizationId, int retainCount)
        {
            if (this.accessToken == null || string.IsNullOrEmpty(organizationId) || retainCount <= 1)
            {
                return 0;
            }
            try
            {
                // The property names become the RPC's named arguments, so they have to match the
                // database function's signature exactly.
                string payload = JsonConvert.SerializeObject(new
                {
                    p_org_id = organizationId,
                    p_retain_count = retainCount
                });
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/rpc/cleanup_stale_cache_rows");
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + this.accessToken);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await SharedHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    // The failure body is read and discarded, so failures and "nothing removed"
                    // both come back as 0.
                    await response.Content.ReadAsStringAsync();
                    return 0;
                }
                string body = await response.Content.ReadAsStringAsync();
                // Only a bare integer body counts. Anything else, such as JSON null, gives 0.
                if (int.TryParse(body, out var result))
                {
                    return result;
                }
                return 0;
            }
            catch (Exception)
            {
                // Exceptions are swallowed here as well, so the caller can't tell a failed cleanup
                // from one that removed nothing.
                return 0;
            }
        }
    }
}
