/*
 * Sends requests to the AI proxy with retries and turns its replies into text or localized errors.
 * SendWithRetryAsync builds a fresh request for each attempt. It refreshes the session once on a
 * first 401 and waits between retries on 429 and 5xx. Any other failure goes to ThrowIfError,
 * which throws on every path. ExtractTextContent pulls the first text block from a successful
 * body, and ExtractJsonArray or ExtractJsonObject then cut out the JSON part.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Ralsalio.Plugin;

namespace Ai
{
    /// <summary>
    /// Helpers for calling the AI proxy and reading its responses.
    /// </summary>
    internal static class AiClient
    {
        /// <summary>
        /// Counts retries after the first attempt, so up to three requests are sent; RetryDelays is
        /// indexed by attempt and needs at least MaxRetries entries.
        /// </summary>
        private const int MaxRetries = 2;

        /// <summary>
        /// Expression-bodied, so every read returns SupabaseService.PublishableKey as it is at that
        /// moment.
        /// </summary>
        internal static string AnonKey => SupabaseService.PublishableKey;
        /// <summary>
        /// Read once when the type is initialized; when the RALSALIO_AI_PROXY_URL environment
        /// variable is set, it overrides the default endpoint.
        /// </summary>
        internal static readonly string ProxyUrl = Environment.GetEnvironmentVariable("RALSALIO_AI_PROXY_URL") ?? "https://ai-proxy.example/functions/v1/claude-proxy";

        /// <summary>
        /// On success, returns the body with a null response; failures surface as exceptions. The
        /// factory is called per attempt because an HttpRequestMessage cannot be sent twice.
        /// </summary>
        internal static async Task<(string content, HttpResponseMessage resp)> SendWithRetryAsync (HttpClient client, Func<HttpRequestMessage> requestFactory)
        {
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                using var request = requestFactory();
                using var resp = await client.SendAsync(request);
                // The body is read before the status check so that the error path has the server's
                // JSON to classify.
                string content = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                    return (content, null);

                int statusCode = (int)resp.StatusCode;

                // 401: attempt token refresh once
                if (statusCode == 401 && attempt == 0)
                {
                    var svc = new SupabaseService();
                    svc.SetToken(ConfigManager.GetToken());
                    var refresh = svc.TryRefreshAsync();
                    // Blocks for up to ten seconds. If the refresh has not finished or reports
                    // false, the 401 falls through to ThrowIfError as an expired session, as any
                    // 401 does on later attempts.
                    refresh.Wait(TimeSpan.FromSeconds(10));
                    if (refresh.IsCompleted && refresh.Result)
                        continue;
                }

                // Retry with delay for rate limiting and server errors
                if (statusCode == 429 || statusCode >= 500)
                {
                    if (attempt < MaxRetries)
                    {
                        // Attempt 0 waits 2000 ms and attempt 1 waits 5000 ms; on attempt 2 the
                        // check fails and the error is thrown.
                        await Task.Delay(RetryDelays[attempt]);
                        continue;
                    }
                }

                // Non-retriable error or retries exhausted
                ThrowIfError(statusCode, content);
            }
            throw new System.Exception("Request failed after retries.");
        }

        private static readonly int[] RetryDelays = { 2000, 5000 };

        internal static string ExtractTextContent (string content)
        {
            if (string.IsNullOrEmpty(content))
                throw new System.Exception("AI returned empty response.");

            JObject response;
            try
            {
                response = JObject.Parse(content);
            }
            catch (JsonException)
            {
                throw new System.Exception("AI returned invalid JSON response.");
            }

            // Reads content[0].text, the first content block; a missing or empty text raises the
            // empty-response error.
            string? text = (string?)response?["content"]?[0]?["text"];
            if (string.IsNullOrEmpty(text))
                throw new System.Exception("AI returned empty response.");

            text = text.Trim();
            if (text.StartsWith("```"))
                text = text.Replace("```json", "").Replace("```", "").Trim();
            return text;
        }

        /// <summary>
        /// Extracts a JSON array from text by finding the first '[' and last ']'.
        /// </summary>
        internal static string ExtractJsonArray (string text)
        {
            int start = text.IndexOf('[');
            int end = text.LastIndexOf(']');
            // With no '[' or no later ']', the text is returned unchanged for the caller's parser
            // to reject. For example, "Result: [1,2] ok" gives "[1,2]".
            if (start < 0 || end <= start)
                return text;
            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Extracts a JSON object from text by finding the first '{' and last '}'.
        /// </summary>
        internal static string ExtractJsonObject (string text)
        {
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            if (start < 0 || end <= start)
                return text;
            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Checks an HTTP response for known error patterns and throws descriptive exceptions.
        /// Parses the Anthropic error JSON structure to determine the error type and message.
        /// </summary>
        internal static void EnsureSuccess (HttpResponseMessage response, string content)
        {
            if (response.IsSuccessStatusCode)
                return;

            ThrowIfError((int)response.StatusCode, content);
        }

        private static void ThrowIfError (int statusCode, string content)
        {
            string errorType = null;
            string errorMessage = null;

            try
            {
                var parsed = JObject.Parse(content);
                var errorObj = parsed?["error"];

                if (errorObj is JObject err)
                {
                    errorType = (string)err["type"];
                    errorMessage = (string)err["message"];
                }
                else
                {
                    // Flat shape: the type comes from code or type, and the message comes from the
                    // error value when it is not an object, or else from message.
                    errorType = (string)(parsed?["code"] ?? parsed?["type"] ?? "");
                    errorMessage = (string)(errorObj ?? parsed?["message"] ?? "");
                }
            }
            catch (JsonException)
            {
                // Content wasn't valid JSON — fall through to status code checks
            }

            // Checked first, so 529 and any overloaded_error map to the busy message before the
            // 403 and 5xx branches.
            if (statusCode == 429 || errorType == "overloaded_error" || statusCode == 529)
                throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_AIBusy"));

            if (statusCode == 403)
            {
                string type403 = errorType ?? "";
                string msg403 = errorMessage ?? "";

                if (type403 == "trial_expired" || msg403.Contains("trial_expired") || msg403.Contains("Trial expired"))
                    throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_TrialExpired"));

                if (type403 == "limit_exceeded" || type403 == "limit_reached"
                    || msg403.Contains("limit_exceeded") || msg403.Contains("limit_reached"))
                    throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_LimitReached"));

                // Any other 403 appends the server's message, which is empty when none was parsed.
                throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_AccessDenied") + ": " + msg403);
            }

            if (statusCode == 401)
                throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_SessionExpired"));

            if (statusCode >= 500)
                throw new System.Exception(Ralsalio.Plugin.Resources.Localizer.Get("Error_ServerError"));

            // Remaining statuses, such as 400 or 404, report the raw code.
            throw new System.Exception($"{Ralsalio.Plugin.Resources.Localizer.Get("Error_Unexpected")} (HTTP {statusCode})");
        }
    }

}
