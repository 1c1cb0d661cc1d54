/*
 * Reads organization data from the Supabase REST API: plot styles, rejected layer-to-target
 * mappings and published routines. Each method first checks for a session through
 * GetOrganizationIdAsync or accessToken, then passes a request object's BuildRequest to
 * SendAuthorizedAsync and turns the JSON array it gets back into plugin types. A missing argument,
 * a missing organization, a failed send or a parse error never throws: the method returns null or
 * an empty collection instead. Callers therefore can't tell "offline" apart from "nothing found".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralsalio.Plugin
{
    public partial class SupabaseService
    {
        // ====================================================================
        // PLOT STYLES — archivos de estilos de ploteo de la org.
        // ====================================================================

        /// <summary>Devuelve el estilo de ploteo de la org con ese nombre de archivo, o null.</summary>
        public async Task<PlotStyleInfo> GetPlotStyleByFileNameAsync(string fileName)
        {
            // The name is stored in the request first and then read back from it for the check. An
            // empty name returns null before any network call.
            var request = new PlotStyleRequest { FileName = fileName };
            if (string.IsNullOrEmpty(request.FileName)) return null;

            // No request goes out without an organization scope. A null or empty id returns null.
            request.OrganizationId = await GetOrganizationIdAsync();
            if (string.IsNullOrEmpty(request.OrganizationId)) return null;

            // BuildRequest is passed as a method group, so the HTTP message is built inside
            // SendAuthorizedAsync. A send that fails and a body that is empty both give null.
            var (raw, ok) = await SendAuthorizedAsync(request.BuildRequest);
            if (!ok || string.IsNullOrEmpty(raw)) return null;

            try
            {
                // Only the first row is used. If several rows come back, the first one in server
                // order wins. Name falls back to file_name when name is missing or empty. A
                // missing file_size_bytes becomes 0, and a missing content_sha256 becomes "".
                var arr = JArray.Parse(raw);
                if (arr.Count == 0) return null;

                var row = arr[0];
                return new PlotStyleInfo
                {
                    Id             = row["id"]?.ToString(),
                    Name           = string.IsNullOrEmpty(row["name"]?.ToString()) ? row["file_name"]?.ToString() : row["name"]?.ToString(),
                    Description    = row["description"]?.ToString(),
                    Type           = row["type"]?.ToString(),
                    Purpose        = row["purpose"]?.ToString(),
                    FileName       = row["file_name"]?.ToString(),
                    FileSizeBytes  = (long?)row["file_size_bytes"] ?? 0L,
                    ContentSha256  = row["content_sha256"]?.ToString() ?? "",
                    StoragePath    = row["storage_path"]?.ToString(),
                    IsDefault      = (bool?)row["is_default"] ?? false,
                    Notes          = row["notes"]?.ToString(),
                    UploadedByName = row["uploaded_by_name"]?.ToString(),
                    CreatedAt      = row["created_at"]?.ToString(),
                    UpdatedAt      = row["updated_at"]?.ToString(),
                };
            }
            catch { return null; }
        }

        /// <summary>Devuelve todos los estilos de ploteo de la org. Lista vacía si offline.</summary>
        public async Task<List<PlotStyleInfo>> GetPlotStylesAsync()
        {
            // No filename is needed here. The organization id is the only scope for the list
            // query.
            var request = new PlotStyleListRequest();
            request.OrganizationId = await GetOrganizationIdAsync();
            if (string.IsNullOrEmpty(request.OrganizationId)) return new List<PlotStyleInfo>();

            // A failed send or an empty body gives an empty list rather than null, so callers can
            // iterate the result without a null check.
            var (raw, ok) = await SendAuthorizedAsync(request.BuildRequest);
            if (!ok || string.IsNullOrEmpty(raw)) return new List<PlotStyleInfo>();

            try
            {
                var arr = JArray.Parse(raw);
                var list = new List<PlotStyleInfo>();
                foreach (var row in arr)
                {
                    // This mapping is the same as the one in GetPlotStyleByFileNameAsync,
                    // including the name fallback and the defaults. Change both together so that
                    // single and list reads stay consistent.
                    list.Add(new PlotStyleInfo
                    {
                        Id             = row["id"]?.ToString(),
                        Name           = string.IsNullOrEmpty(row["name"]?.ToString()) ? row["file_name"]?.ToString() : row["name"]?.ToString(),
                        Description    = row["description"]?.ToString(),
                        Type           = row["type"]?.ToString(),
                        Purpose        = row["purpose"]?.ToString(),
                        FileName       = row["file_name"]?.ToString(),
                        FileSizeBytes  = (long?)row["file_size_bytes"] ?? 0L,
                        ContentSha256  = row["content_sha256"]?.ToString() ?? "",
                        StoragePath    = row["storage_path"]?.ToString(),
                        IsDefault      = (bool?)row["is_default"] ?? false,
                        Notes          = row["notes"]?.ToString(),
                        UploadedByName = row["uploaded_by_name"]?.ToString(),
                        CreatedAt      = row["created_at"]?.ToString(),
                        UpdatedAt      = row["updated_at"]?.ToString(),
                    });
                }
                // A single row that can't be converted, such as a non-numeric file_size_bytes,
                // throws. The catch then returns an empty list, not a partial one.
                return list;
            }
            catch { return new List<PlotStyleInfo>(); }
        }

        // ====================================================================
        // REJECTED MAPPINGS — pares layer|target que el usuario rechazó.
        // ====================================================================

        /// <summary>
        /// Devuelve las claves "layer|target" rechazadas para esos layers en el grupo de templates.
        /// Conjunto vacío si no hay sesión, layers o grupo, o si falla la consulta.
        /// </summary>
        public async Task<HashSet<string>> GetRejectedTargetsAsync(List<string> layers, string templateGroupId)
        {
            // The comparer ignores case, so a lookup of "Walls|A-WALL" matches a stored
            // "walls|A-WALL".
            var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This checks the token directly instead of resolving an organization id. Rows are
            // filtered only by template group and layer.
            if (accessToken == null || layers == null || layers.Count == 0) return rejected;
            if (string.IsNullOrEmpty(templateGroupId)) return rejected;

            // The group id is percent-escaped, so characters such as & or = can't split the query
            // string.
            var groupFilter = "&template_group_id=eq." + Uri.EscapeDataString(templateGroupId);
            // Layers are trimmed, lowercased and de-duplicated before quoting. For example,
            // ["Walls ", "walls", "Doors"] becomes "walls" and "doors". Each is then wrapped in
            // double quotes and escaped to %22walls%22 and %22doors%22.
            var normalizedLayers = layers
                .Select(l => l.Trim().ToLowerInvariant())
                .Distinct()
                .Select(l => Uri.EscapeDataString("\"" + l + "\""));
            // A layer holding a comma or parenthesis would break the in.(...) list, so each value
            // is double-quoted (the server undoes the percent-escaping before it reads the list).
            var layerFilter = "&normalized_layer=in.(" + string.Join(",", normalizedLayers) + ")";

            try
            {
                var request = new RejectedMappingRequest();
                // The URL is built here and assigned straight to the request. It selects only the
                // two columns that the key needs.
                request.Url = SupabaseUrl + "/rest/v1/rejected_mappings?select=normalized_layer,rejected_target" + groupFilter + layerFilter;

                var (raw, ok) = await SendAuthorizedAsync(request.BuildRequest);
                // A failed send returns the still-empty set. An empty body from a successful send
                // is not rejected here.
                if (!ok) return rejected;

                // A null deserialization result is replaced by an empty list. Each key joins the
                // row's layer and target with a pipe, so "walls" and "A-WALL" become
                // "walls|A-WALL".
                var rows = JsonConvert.DeserializeObject<List<RejectedMapping>>(raw) ?? new List<RejectedMapping>();
                foreach (var row in rows)
                    rejected.Add(row.normalized_layer + "|" + row.rejected_target);
            }
            catch { }

            // Errors are swallowed by the empty catch, so the set may be empty even when
            // rejections exist on the server.
            return rejected;
        }

        // ====================================================================
        // ROUTINES — catálogo de rutinas publicadas por admin.
        // ====================================================================

        /// <summary>
        /// Devuelve las rutinas activas y con versión aprobada.
        /// </summary>
        public async Task<List<RoutineInfo>> GetRoutinesAsync()
        {
            // Without an organization id, an empty list is returned and no request is sent.
            var orgId = await GetOrganizationIdAsync();
            if (string.IsNullOrEmpty(orgId)) return new List<RoutineInfo>();

            var query = new RoutinePackageQuery { OrganizationId = orgId };
            var (raw, ok) = await SendAuthorizedAsync(query.BuildRequest);
            if (!ok || string.IsNullOrEmpty(raw)) return new List<RoutineInfo>();

            try
            {
                var arr = JArray.Parse(raw);
                var list = new List<RoutineInfo>();
                foreach (var row in arr)
                {
                    // A missing category defaults to "other", a missing status to "active", and
                    // missing tags to an empty array.
                    var r = new RoutineInfo
                    {
                        Id               = row["id"]?.ToString(),
                        Name             = row["name"]?.ToString(),
                        Description      = row["description"]?.ToString(),
                        Category         = row["category"]?.ToString() ?? "other",
                        Status           = row["status"]?.ToString() ?? "active",
                        AutoLoad         = (bool?)row["auto_load"] ?? false,
                        Tags             = row["tags"]?.ToObject<string[]>() ?? Array.Empty<string>(),
                        CurrentVersionId = row["current_version_id"]?.ToString(),
                    };
                    // The version fields are filled only when routine_versions is a single JSON
                    // object. If it is missing, null or an array, StoragePath stays null and the
                    // filter below drops the routine.
                    var ver = row["routine_versions"];
                    if (ver != null && ver.Type == JTokenType.Object)
                    {
                        // A missing version number becomes 0, and a missing risk_level becomes
                        // "low".
                        r.Version         = (int?)ver["version"] ?? 0;
                        r.StoragePath     = ver["storage_path"]?.ToString();
                        r.FileName        = ver["file_name"]?.ToString();
                        r.CommandName     = ver["command_name"]?.ToString();
                        r.RiskLevel       = ver["risk_level"]?.ToString() ?? "low";
                        r.UploadedByName  = ver["uploaded_by_name"]?.ToString();
                        r.VersionStatus   = ver["status"]?.ToString();
                    }
                    // Sólo incluye si tiene versión y el bundle está aprobado
                    if (!string.IsNullOrEmpty(r.CurrentVersionId) && !string.IsNullOrEmpty(r.StoragePath) && r.VersionStatus == "approved")
                        list.Add(r);
                }
                // The "approved" check is case-sensitive. The result keeps server order, and any
                // conversion error anywhere in the array gives an empty list.
                return list;
            }
            catch { return new List<RoutineInfo>(); }
        }
    }
}
