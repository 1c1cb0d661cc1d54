/*
 * Removes correction, layer-cache and plot-style data from the Supabase backend, mostly through
 * PostgREST REST filters, plus one database RPC and one Storage object delete. The correction and
 * cache deletes read the accessToken field directly and return false before any request when it is
 * null. The plot-style and style-correction calls instead pass a request-building lambda to
 * SendAuthorizedAsync, which supplies the token and reports (body, ok). Failures surface as false,
 * null or 0 rather than exceptions, except where a call happens outside a try block.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    public partial class SupabaseService
    {
        // ========== CORRECTION CLEANUP ==========

        public async Task<bool> DeleteLayerCorrectionAsync(
            string templateId, string originalLayer,
            string templateGroupId = null)
        {
            // templateId is required even when a group id is given, although the group filter then
            // replaces it.
            if (accessToken == null || string.IsNullOrEmpty(originalLayer) || string.IsNullOrEmpty(templateId)) return false;
            string filter;
            // The group id takes precedence: with templateGroupId "g1" the filter is
            // "&template_group_id=eq.g1" and templateId plays no part in the query.
            if (!string.IsNullOrEmpty(templateGroupId))
                filter = $"&template_group_id=eq.{Uri.EscapeDataString(templateGroupId)}";
            else
                filter = $"&template_id=eq.{Uri.EscapeDataString(templateId)}";

            // PostgREST deletes every row matching all eq. filters, so several rows may go at
            // once, and a match of zero rows still returns a success status and true.
            string url = $"{SupabaseUrl}/rest/v1/corrections?original_layer=eq.{Uri.EscapeDataString(originalLayer)}{filter}";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                using var response = await SharedHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                    return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Delete layer cache entries from Supabase.</summary>
        public async Task<bool> DeleteLayerCacheFromSupabaseAsync(string templateId, string normalizedLayer, string templateGroupId = null)
        {
            if (accessToken == null || string.IsNullOrEmpty(normalizedLayer) || string.IsNullOrEmpty(templateId)) return false;
            // The filter compares against the Normalize output, not the argument as passed, so
            // rows must have been stored under that same normalized form to match.
            string normalized = LayerNameNormalizer.Normalize(normalizedLayer);
            string filter;
            if (!string.IsNullOrEmpty(templateGroupId))
                filter = $"&template_group_id=eq.{Uri.EscapeDataString(templateGroupId)}";
            else
                filter = $"&template_id=eq.{Uri.EscapeDataString(templateId)}";
            string url = $"{SupabaseUrl}/rest/v1/ai_layer_cache?normalized_layer=eq.{Uri.EscapeDataString(normalized)}{filter}";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                using var response = await SharedHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                    return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Delete cached layer mappings for a template group.</summary>
        public async Task<bool> DeleteCachedLayerMappingsAsync(string templateGroupId)
        {
            // Only the group filter is applied, so this clears every cached layer row of the
            // group, whatever its layer or template.
            if (accessToken == null || string.IsNullOrEmpty(templateGroupId)) return false;
            try
            {
                string url = $"{SupabaseUrl}/rest/v1/ai_layer_cache?template_group_id=eq.{Uri.EscapeDataString(templateGroupId)}";
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                using var response = await SharedHttpClient.SendAsync(request);
                // Any non-success status gives false; the response body is not read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Cleanup corrections of a template older than <paramref name="ageDays"/> days in Supabase.</summary>
        private async Task<int> CleanupAgedCorrectionsAsync(string templateId, int ageDays = 30)
        {
            // A non-positive age short-circuits to 0 without calling the server, which is the same
            // value as "nothing deleted".
            if (accessToken == null || string.IsNullOrEmpty(templateId) || ageDays <= 0) return 0;
            try
            {
                // The anonymous object's property names become the RPC's named arguments, so they
                // must match the database function's parameters exactly.
                string body = JsonConvert.SerializeObject(new { p_template_id = templateId, p_age_days = ageDays });
                string url = SupabaseUrl + "/rest/v1/rpc/cleanup_stale_corrections";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await SharedHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                    return 0;
                }
                string result = await response.Content.ReadAsStringAsync();
                // The body is parsed as a bare integer, e.g. "3" gives 3; any body that is not a
                // plain integer also yields 0, so 0 cannot tell failure from an empty cleanup.
                return int.TryParse(result, out int deleted) ? deleted : 0;
            }
            catch (Exception) { return 0; }
        }

        // ========== PLOT STYLES ==========

        /// <summary>Create a plot style record and return its id, or null on failure.</summary>
        public async Task<string> CreatePlotStyleAsync(PlotStyleInfo info)
        {
            string styleId = info.Id;
            // The organization id is fetched before the try block; it is sent as org_id as
            // returned, without a null check.
            string orgId = await GetOrganizationIdAsync();

            // Empty Purpose and Notes are sent as JSON null rather than "", so the stored columns
            // hold null for them.
            string body = JsonConvert.SerializeObject(new
            {
                id = styleId,
                org_id = orgId,
                name = info.Name,
                description = info.Description,
                type = info.Type,
                purpose = string.IsNullOrEmpty(info.Purpose) ? null : info.Purpose,
                file_name = info.FileName,
                file_size_bytes = info.FileSizeBytes,
                content_sha256 = info.ContentSha256,
                storage_path = info.StoragePath,
                is_default = info.IsDefault,
                notes = string.IsNullOrEmpty(info.Notes) ? null : info.Notes,
                uploaded_by_name = info.UploadedByName
            });

            var (result, ok) = await SendAuthorizedAsync(token =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + "/rest/v1/plot_styles");
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + token);
                // merge-duplicates turns the POST into an upsert when the id conflicts with an
                // existing row, and return=representation makes the response a JSON array of the
                // written rows.
                request.Headers.Add("Prefer", "resolution=merge-duplicates,return=representation");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return request;
            });
            if (!ok || string.IsNullOrEmpty(result)) return null;

            try
            {
                var arr = Newtonsoft.Json.Linq.JArray.Parse(result);
                // The id is read from the first returned row; an empty array or a row without "id"
                // gives null, as does a parse failure below.
                return arr.Count > 0 ? arr[0]["id"]?.ToString() : null;
            }
            catch { return null; }
        }

        /// <summary>Delete a plot style record and its stored file.</summary>
        public async Task<bool> DeletePlotStyleAsync(string styleId, string storagePath)
        {
            var (_, ok) = await SendAuthorizedAsync(token =>
            {
                var request = new HttpRequestMessage(HttpMethod.Delete, $"{SupabaseUrl}/rest/v1/plot_styles?id=eq.{Uri.EscapeDataString(styleId)}");
                request.Headers.Add("apikey", PublishableKey);
                request.Headers.Add("Authorization", "Bearer " + token);
                return request;
            });
            // The stored file is touched only after the record delete succeeds, so a failed record
            // delete leaves the file in place.
            if (!ok) return false;

            // The storage result is ignored: true means the record was deleted, even if removing
            // the file failed.
            await DeletePlotStyleStorageAsync(storagePath);
            return true;
        }

        /// <summary>Delete a plot style file from storage. An empty path counts as done.</summary>
        public async Task<bool> DeletePlotStyleStorageAsync(string storagePath)
        {
            if (string.IsNullOrEmpty(storagePath)) return true;
            try
            {
                // storagePath is appended unescaped, so any slashes in it address nested objects
                // inside the plot-styles bucket.
                string url = SupabaseUrl + "/storage/v1/object/plot-styles/" + storagePath;
                var (_, ok) = await SendAuthorizedAsync(token =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    request.Headers.Add("apikey", PublishableKey);
                    request.Headers.Add("Authorization", "Bearer " + token);
                    return request;
                });
                return ok;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes style-correction rows that match the current organization, template group, style
        /// type and original name together; any empty argument, a null token or a missing
        /// organization id gives false without a delete request.
        /// </summary>
        public async Task<bool> DeleteAiStyleCorrectionAsync(
            string templateGroupId, string styleType, string originalName)
        {
            if (accessToken == null || string.IsNullOrEmpty(originalName) || string.IsNullOrEmpty(styleType) || string.IsNullOrEmpty(templateGroupId)) return false;
            try
            {
                string orgId = await GetOrganizationIdAsync();
                // Without an organization id the filter cannot be scoped to one organization, so
                // the method stops here.
                if (string.IsNullOrEmpty(orgId)) return false;

                string filter = $"?organization_id=eq.{Uri.EscapeDataString(orgId)}&template_group_id=eq.{Uri.EscapeDataString(templateGroupId)}&style_type=eq.{Uri.EscapeDataString(styleType)}&original_name=eq.{Uri.EscapeDataString(originalName)}";
                string url = $"{SupabaseUrl}/rest/v1/style_corrections" + filter;
                var (_, ok) = await SendAuthorizedAsync(token =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Delete, url);
                    request.Headers.Add("apikey", PublishableKey);
                    request.Headers.Add("Authorization", "Bearer " + token);
                    return request;
                });
                return ok;
            }
            catch (Exception) { return false; }
        }
    }
}
