// Stands for the hosted backend (sign-in, REST tables, RPC functions, file storage, the authorize-run and
// claude-proxy functions) and the AI proxy, which can't be had here. This file: the RPC functions under
// /rest/v1/rpc/, computed from the same tables that the REST calls read and write.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ralsalio.Backend.Stub
{
    internal sealed partial class BackendStore
    {
        /// <summary>Runs one RPC function; null means it returns nothing (204).</summary>
        public JsonNode Rpc(string name, JsonObject a, Caller c)
        {
            switch (name)
            {
                // ---- layer corrections (table corrections)
                case "get_my_corrections":
                    if (a["p_template_or_group_clause"] != null)
                    {
                        var test = OrFilter(Uri.UnescapeDataString(S(a, "p_template_or_group_clause")));
                        return ArrayOf(Mine("corrections", c).Where(test).Select(r => Text(r["template_id"])).Where(id => id != null).Distinct()
                            .Select(id => new JsonObject { ["template_id"] = id }));
                    }
                    var types = List(a["p_correction_types"]) ?? new List<string> { "confirmed" };
                    return Copy(Mine("corrections", c).Where(r => In(r["template_id"], a["p_template_ids"])
                        && types.Contains(Text(r["correction_type"])) && Text(r["is_active"]) != "false"));
                case "upsert_my_corrections":
                    // Rows are written one by one into the in-memory table with no transaction, so
                    // if an element of p_rows is not a JSON object, the cast throws and the rows
                    // already upserted stay written, unlike a Postgres function call, whose
                    // failure rolls back all of its writes.
                    foreach (JsonObject row in a["p_rows"].AsArray())
                    {
                        var r = Clone(row);
                        r["org_id"] = c.OrgId;
                        r["updated_at"] ??= Iso(DateTime.UtcNow);
                        r["template_version_at_save"] = GroupVersion(GroupOf(Text(r["template_group_id"]) ?? Text(r["template_id"])));
                        Upsert("corrections", r, x => Text(x["org_id"]) == c.OrgId && Text(x["template_id"]) == Text(r["template_id"]) && SameName(x["original_layer"], r["original_layer"]));
                    }
                    return a["p_rows"].AsArray().Count;
                case "delete_my_correction":
                    return Remove("corrections", c, r => InTemplate(r, S(a, "p_template_id")) && SameName(r["original_layer"], a["p_original_layer"]));
                case "cleanup_my_stale_corrections":
                    return Remove("corrections", c, r => InGroup(r, S(a, "p_template_group_id")) && (Num(r["template_version_at_save"]) ?? 0) < (Num(a["p_version"]) ?? 0));
                case "cleanup_stale_corrections":
                    var cutoff = DateTime.UtcNow.AddDays(-(Num(a["p_age_days"]) ?? 30));
                    return Remove("corrections", c, r => InTemplate(r, S(a, "p_template_id")) && Time(r["updated_at"] ?? r["created_at"]) < cutoff);

                // ---- AI layer cache (table ai_layer_cache)
                case "get_my_ai_cache":
                {
                    long epoch = (long)(Num(a["p_cache_epoch"]) ?? 1);
                    var rows = Mine("ai_layer_cache", c).Where(r => (Num(r["cache_epoch"]) ?? 1) == epoch);
                    if (a["p_template_ids"] != null) return Copy(rows.Where(r => In(r["template_id"], a["p_template_ids"])));
                    var names = new HashSet<string>(List(a["p_layer_names"]) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                    return Copy(rows.Where(r => Text(r["template_group_id"]) == S(a, "p_template_group_id") && names.Contains(Text(r["original_layer"]) ?? "")));
                }
                case "write_my_ai_cache_batched":
                {
                    int written = 0;
                    foreach (JsonObject m in a["p_mappings"].AsArray())
                    {
                        if ((Num(m["confidence"]) ?? 0) < (Num(a["p_min_confidence"]) ?? 0)) continue;
                        var r = new JsonObject
                        {
                            ["org_id"] = c.OrgId, ["template_id"] = Clone(a["p_template_id"]), ["template_group_id"] = Clone(a["p_template_group_id"]),
                            ["original_layer"] = Clone(m["original_layer"]), ["normalized_layer"] = Norm(Text(m["original_layer"])),
                            ["mapped_layer"] = Clone(m["mapped_layer"]), ["confidence"] = Clone(m["confidence"]),
                            ["cache_epoch"] = Clone(a["p_cache_epoch"]) ?? 1, ["updated_at"] = Clone(a["p_now"]) ?? Iso(DateTime.UtcNow),
                        };
                        Upsert("ai_layer_cache", r, x => Text(x["org_id"]) == c.OrgId && Text(x["template_id"]) == Text(r["template_id"])
                            && Text(x["template_group_id"]) == Text(r["template_group_id"]) && Text(x["normalized_layer"]) == Text(r["normalized_layer"])
                            && Same(x["cache_epoch"], r["cache_epoch"]));
                        written++;
                    }
                    return written;
                }
                case "delete_my_ai_cache_entry":
                    return Remove("ai_layer_cache", c, r => InTemplate(r, S(a, "p_template_id")) && SameName(r["original_layer"], a["p_original_layer"]));
                case "cleanup_my_stale_ai_cache":
                    return Remove("ai_layer_cache", c, r => InGroup(r, S(a, "p_template_group_id")) && (Num(r["cache_epoch"]) ?? 1) < (Num(a["p_epoch"]) ?? 1));
                case "cleanup_stale_cache_rows":
                {
                    // p_retain_count: how many epochs each group of the organization p_org_id keeps.
                    int keep = (int)(Num(a["p_retain_count"]) ?? 1);
                    var stale = Mine("ai_layer_cache", c).Where(r => Text(r["org_id"]) == S(a, "p_org_id"))
                        .GroupBy(r => Text(r["template_group_id"]) ?? Text(r["template_id"]))
                        .SelectMany(g =>
                        {
                            var kept = g.Select(r => Num(r["cache_epoch"]) ?? 1).Distinct().OrderByDescending(e => e).Take(keep).ToHashSet();
                            return g.Where(r => !kept.Contains(Num(r["cache_epoch"]) ?? 1));
                        }).ToList();
                    return Remove("ai_layer_cache", c, stale.Contains);
                }
                case "resolve_my_group_cache_epoch":
                    return GroupVersion(S(a, "p_template_group_id"));
                case "clear_my_group_cache":
                {
                    string g = S(a, "p_template_group_id");
                    return Remove("corrections", c, r => InGroup(r, g)) + Remove("ai_layer_cache", c, r => InGroup(r, g))
                        + Remove("rejected_mappings", c, r => InGroup(r, g));
                }

                // ---- rejected suggestions (table rejected_mappings)
                case "upsert_my_route_header_reconciliation":
                {
                    var r = new JsonObject
                    {
                        ["org_id"] = c.OrgId, ["template_id"] = Clone(a["p_template_id"]), ["template_group_id"] = GroupOf(S(a, "p_template_id")),
                        ["raw_layer"] = Clone(a["p_raw_layer"]), ["normalized_layer"] = Norm(S(a, "p_raw_layer")), ["context_key"] = Clone(a["p_context_key"]),
                        ["observed_value"] = Clone(a["p_observed_value"]), ["rejected_target"] = Clone(a["p_rejected_target"]),
                        ["is_rejected"] = Clone(a["p_is_rejected"]) ?? true, ["confidence"] = Clone(a["p_confidence"]), ["status"] = Clone(a["p_status"]),
                        ["block_name"] = Clone(a["p_block_name"]), ["updated_at"] = Iso(DateTime.UtcNow),
                    };
                    Upsert("rejected_mappings", r, x => Text(x["org_id"]) == c.OrgId && Text(x["template_group_id"]) == Text(r["template_group_id"])
                        && Text(x["normalized_layer"]) == Text(r["normalized_layer"]) && Text(x["rejected_target"]) == Text(r["rejected_target"])
                        && Text(x["context_key"]) == Text(r["context_key"]));
                    return null;
                }
                case "list_my_route_header_rejected_targets":
                {
                    string g = S(a, "p_template_group_id"), context = S(a, "p_context_key");
                    var layers = (List(a["p_raw_layers"]) ?? new List<string>()).Select(Norm).ToHashSet();
                    return ArrayOf(Mine("rejected_mappings", c)
                        .Where(r => (g == null || InGroup(r, g)) && (context == null || Text(r["context_key"]) == context)
                                    && Text(r["is_rejected"]) != "false" && layers.Contains(Text(r["normalized_layer"]) ?? ""))
                        .Select(r => new JsonObject { ["raw_layer"] = Clone(r["raw_layer"]), ["normalized_layer"] = Clone(r["normalized_layer"]), ["rejected_target"] = Clone(r["rejected_target"]) }));
                }

                // ---- style corrections (table style_corrections)
                case "get_my_style_corrections":
                {
                    string g = S(a, "p_template_group_id");
                    return Copy(Mine("style_corrections", c).Where(r => Text(r["template_group_id"]) is not string rg || rg == g));
                }
                case "upsert_my_style_corrections":
                    foreach (JsonObject row in a["p_rows"].AsArray())
                    {
                        var r = Clone(row);
                        r.Remove("org_id");
                        r["organization_id"] = c.OrgId;
                        r["updated_at"] = Iso(DateTime.UtcNow);
                        Upsert("style_corrections", r, x => Text(x["organization_id"]) == c.OrgId && Text(x["template_group_id"]) == Text(r["template_group_id"])
                            && Text(x["style_type"]) == Text(r["style_type"]) && SameName(x["original_name"], r["original_name"]));
                    }
                    return a["p_rows"].AsArray().Count;
                case "delete_my_style_correction":
                    return Remove("style_corrections", c, r => Text(r["template_group_id"]) == S(a, "p_template_group_id")
                        && Text(r["style_type"]) == S(a, "p_style_type") && SameName(r["original_name"], a["p_original_name"]));

                // ---- templates (table templates)
                case "list_my_templates":
                    return Copy(Table("templates").Where(t => (Text(t["organization_id"]) == c.OrgId || Text(t["is_public"]) == "true") && Text(t["status"]) == "active")
                        .OrderBy(t => Text(t["name"]), StringComparer.OrdinalIgnoreCase).ThenBy(t => Num(t["version"]) ?? 1));
                case "save_my_template":
                {
                    string templateName = S(a, "p_name");
                    var previous = Mine("templates", c).Where(t => string.Equals(Text(t["name"]), templateName, StringComparison.OrdinalIgnoreCase) && Text(t["status"]) == "active")
                        .OrderByDescending(t => Num(t["version"]) ?? 1).FirstOrDefault();
                    string group = Text(previous?["template_group_id"]) ?? Guid.NewGuid().ToString();
                    foreach (var sibling in Table("templates").Where(t => Text(t["template_group_id"]) == group)) sibling["is_master"] = false;
                    var row = WithDefaults(new JsonObject
                    {
                        ["organization_id"] = c.OrgId, ["name"] = templateName, ["content"] = Clone(a["p_layer_data"]) ?? new JsonArray(),
                        ["dimstyles"] = Clone(a["p_dim_style_data"]) ?? new JsonArray(), ["textstyles"] = Clone(a["p_text_style_data"]) ?? new JsonArray(),
                        ["blocks"] = new JsonArray(), ["has_block_registry"] = Text(a["p_has_block_registry"]) == "true",
                        ["folder"] = Clone(a["p_folder_path"]) ?? Clone(previous?["folder"]), ["template_group_id"] = group,
                        ["version"] = (int)(Num(previous?["version"]) ?? 0) + 1, ["is_master"] = true, ["is_public"] = false,
                        ["status"] = "active", ["published_at"] = Iso(DateTime.UtcNow),
                    });
                    Table("templates").Add(row);
                    return Clone(row["id"]);
                }
                case "delete_my_template":
                {
                    var gone = Mine("templates", c).FirstOrDefault(t => Text(t["id"]) == S(a, "p_id"));
                    if (gone == null) throw new BackendError(400, "P0001", "template not found");
                    Table("templates").Remove(gone);
                    // The newest remaining version of the group becomes its master.
                    var next = Table("templates").Where(t => Same(t["template_group_id"], gone["template_group_id"])).OrderByDescending(t => Num(t["version"]) ?? 1).FirstOrDefault();
                    if (next != null && Text(gone["is_master"]) == "true") next["is_master"] = true;
                    return null;
                }

                // ---- routines and sequences (tables routine_packages, routine_versions, sequences, sequence_steps)
                case "list_my_routines":
                    return Routines(c, autoLoadOnly: false);
                case "list_my_autoload_routines":
                    return Routines(c, autoLoadOnly: true);
                case "list_my_sequences":
                {
                    // Keyed as the plug-in's SequenceInfo and SequenceStepInfo properties, which it deserializes the rows into.
                    var routines = Routines(c, autoLoadOnly: false).Select(n => n.AsObject()).ToDictionary(r => Text(r["id"]));
                    return ArrayOf(Mine("sequences", c).Where(s => Text(s["status"]) == "active").OrderBy(s => Text(s["name"]), StringComparer.Ordinal).Select(s =>
                    {
                        var o = Clone(s);
                        o["stopOnError"] = Clone(s["stop_on_error"]);
                        o["steps"] = ArrayOf(Table("sequence_steps").Where(st => Same(st["sequence_id"], s["id"])).OrderBy(st => Num(st["step_order"]) ?? 0).Select(st =>
                        {
                            routines.TryGetValue(Text(st["routine_package_id"]) ?? "", out var r);
                            return new JsonObject
                            {
                                ["stepOrder"] = Clone(st["step_order"]), ["routinePackageId"] = Clone(st["routine_package_id"]),
                                ["routineName"] = Clone(r?["name"]), ["commandName"] = Clone(r?["command_name"]),
                                ["storagePath"] = Clone(r?["storage_path"]), ["fileName"] = Clone(r?["file_name"]), ["riskLevel"] = Clone(r?["risk_level"]),
                            };
                        }));
                        return o;
                    }));
                }

                // ---- plot styles (table plot_styles)
                case "list_my_plot_styles":
                    return PlotStyles(c, null);
                case "check_my_plot_style_by_file_name":
                    return PlotStyles(c, S(a, "p_file_name"));
                case "create_my_plot_style":
                {
                    var row = Mine("plot_styles", c).FirstOrDefault(p => p["deleted_at"] == null && SameName(p["file_name"], a["p_file_name"]));
                    if (row == null)
                    {
                        row = WithDefaults(new JsonObject { ["org_id"] = c.OrgId, ["version_no"] = 0, ["is_default"] = false, ["uploaded_by_name"] = c.Email });
                        Table("plot_styles").Add(row);
                    }
                    foreach (var (column, arg) in new[] { ("name", "p_name"), ("description", "p_description"), ("purpose", "p_purpose"), ("notes", "p_notes"),
                                 ("file_name", "p_file_name"), ("storage_path", "p_storage_path"), ("file_size_bytes", "p_file_size"), ("content_sha256", "p_sha256"), ("plan_locked", "p_plan_locked") })
                        row[column] = Clone(a[arg]);
                    row["type"] = System.IO.Path.GetExtension(S(a, "p_file_name") ?? "").TrimStart('.').ToLowerInvariant();
                    row["version_no"] = (int)(Num(row["version_no"]) ?? 0) + 1;
                    row["updated_at"] = Iso(DateTime.UtcNow);
                    return new JsonObject { ["id"] = Clone(row["id"]), ["version_no"] = Clone(row["version_no"]) };
                }
                case "update_my_plot_style_metadata":
                {
                    var row = PlotStyle(c, S(a, "p_id"));
                    foreach (var (column, arg) in new[] { ("name", "p_name"), ("description", "p_description"), ("purpose", "p_purpose"), ("notes", "p_notes"), ("is_default", "p_is_default") })
                        row[column] = Clone(a[arg]);
                    if (Text(a["p_is_default"]) == "true")
                        foreach (var other in Mine("plot_styles", c).Where(p => p != row)) other["is_default"] = false;
                    row["updated_at"] = Iso(DateTime.UtcNow);
                    return null;
                }
                case "update_my_plot_style_file":
                {
                    var row = PlotStyle(c, S(a, "p_id"));
                    row["storage_path"] = Clone(a["p_storage_path"]);
                    row["file_size_bytes"] = Clone(a["p_file_size"]);
                    row["content_sha256"] = Clone(a["p_sha256"]);
                    row["version_no"] = (int)(Num(row["version_no"]) ?? 0) + 1;
                    row["updated_at"] = Iso(DateTime.UtcNow);
                    return null;
                }
                case "soft_delete_my_plot_style":
                    PlotStyle(c, S(a, "p_id"))["deleted_at"] = Iso(DateTime.UtcNow);
                    return null;

                // ---- organization, plan and profile (tables organizations, profiles)
                case "get_my_org_plan":
                    return Usage(c.OrgId).Plan;
                case "check_my_plan_usage_limit":
                {
                    var u = Usage(c.OrgId);
                    return new JsonObject { ["allowed"] = u.Reason == null, ["current_usage"] = u.Used, ["max_limit"] = u.Limit, ["plan"] = u.Plan };
                }
                case "get_my_default_origin_type":
                    return new JsonObject { ["default_origin_type"] = Text(Organization(c.OrgId)["default_origin_type"]) ?? "unknown" };
                case "get_my_profile_role":
                    return ArrayOf(Table("profiles").Where(p => Text(p["id"]) == c.UserId)
                        .Select(p => new JsonObject { ["role"] = Clone(p["role"]), ["is_approved"] = Clone(p["is_approved"]) }));

                // ---- vocabulary (table org_vocabulary)
                case "confirm_user_layer_from_session":
                {
                    var rows = Mine("org_vocabulary", c).Where(r => SameName(r["normalized_layer"], a["p_normalized_layer"])).ToList();
                    foreach (var r in rows)
                    {
                        r["status"] = "confirmed";
                        r["hit_count"] = (int)(Num(r["hit_count"]) ?? 0) + 1;
                        r["last_used_at"] = Iso(DateTime.UtcNow);
                        r["confirmed_by"] = c.UserId;
                    }
                    return rows.Count;
                }

                // ---- logs and telemetry: rows appended to their tables
                case "create_my_compliance_score":
                    return Append("compliance_scores", Clone(a["p_row"].AsObject()), c);
                case "create_my_style_remediation_log":
                    return Append("style_remediation_logs", Clone(a["p_row"].AsObject()), c);
                case "create_my_act_execution_log":
                    return Append("act_execution_logs", Clone(a["p_row"].AsObject()), c);
                case "create_my_plugin_log":
                    return Append("plugin_logs", new JsonObject
                    {
                        ["dwg_layer_count"] = Clone(a["p_dwg_layer_count"]), ["mapped_count"] = Clone(a["p_mapped_count"]),
                        ["error_count"] = Clone(a["p_error_count"]), ["mapping_details"] = Clone(a["p_mapping_details"]),
                    }, c);
                case "create_my_mapping_observations":
                    foreach (JsonObject row in a["p_rows"].AsArray()) Append("national_standard_observations", Clone(row), c);
                    return null;
            }
            throw new BackendError(404, "PGRST202", $"Could not find the function public.{name} in the schema cache");
        }

        private JsonArray Routines(Caller c, bool autoLoadOnly)
        {
            var result = new JsonArray();
            foreach (var p in Mine("routine_packages", c).Where(p => Text(p["status"]) == "active" && (!autoLoadOnly || Text(p["auto_load"]) == "true"))
                         .OrderBy(p => Text(p["name"]), StringComparer.Ordinal))
            {
                var v = Table("routine_versions").FirstOrDefault(x => Same(x["id"], p["current_version_id"]));
                if (v == null || Text(v["status"]) != "approved") continue;
                string file = Text(v["file_name"]) ?? "";
                result.Add(new JsonObject
                {
                    ["id"] = Clone(p["id"]), ["name"] = Clone(p["name"]), ["description"] = Clone(p["description"]), ["category"] = Clone(p["category"]),
                    ["tags"] = Clone(p["tags"]), ["status"] = Clone(p["status"]), ["auto_load"] = Clone(p["auto_load"]),
                    ["current_version_id"] = Clone(p["current_version_id"]), ["version"] = Clone(v["version"]), ["storage_path"] = Clone(v["storage_path"]),
                    ["file_name"] = file, ["file_type"] = file.EndsWith(".scr", StringComparison.OrdinalIgnoreCase) ? "scr" : "lisp",
                    ["command_name"] = Clone(v["command_name"]), ["risk_level"] = Clone(v["risk_level"]),
                    ["uploaded_by_name"] = Clone(v["uploaded_by_name"]), ["version_status"] = Clone(v["status"]),
                });
            }
            return result;
        }

        /// <summary>The organization's plot styles that are not deleted, with the short names sha256 and file_size too.</summary>
        private JsonArray PlotStyles(Caller c, string fileName) =>
            ArrayOf(Mine("plot_styles", c).Where(p => p["deleted_at"] == null && (fileName == null || string.Equals(Text(p["file_name"]), fileName, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => Text(p["name"]), StringComparer.OrdinalIgnoreCase)
                .Select(p =>
                {
                    var o = Clone(p);
                    o["sha256"] = Clone(p["content_sha256"]);
                    o["file_size"] = Clone(p["file_size_bytes"]);
                    return o;
                }));

        private JsonObject PlotStyle(Caller c, string id) =>
            Mine("plot_styles", c).FirstOrDefault(p => Text(p["id"]) == id && p["deleted_at"] == null)
            ?? throw new BackendError(400, "P0001", "plot style not found");

        // ---- helpers

        private IEnumerable<JsonObject> Mine(string table, Caller c) => Table(table).Where(r => Visible(r, c));

        private int Remove(string table, Caller c, Func<JsonObject, bool> match)
        {
            var gone = Mine(table, c).Where(match).ToList();
            Table(table).RemoveAll(gone.Contains);
            return gone.Count;
        }

        private void Upsert(string table, JsonObject row, Func<JsonObject, bool> sameKey)
        {
            var existing = Table(table).FirstOrDefault(sameKey);
            if (existing == null) Table(table).Add(WithDefaults(row));
            else foreach (var kv in row.ToList()) existing[kv.Key] = kv.Value?.DeepClone();
        }

        /// <summary>Appends a log row; the server stamps the organization, user and time.</summary>
        private JsonNode Append(string table, JsonObject row, Caller c)
        {
            row.Remove("org_id");
            row["organization_id"] = c.OrgId;
            row["user_id"] = c.UserId;
            row["user_email"] = c.Email;
            Table(table).Add(WithDefaults(row));
            return Clone(row["id"]);
        }

        /// <summary>The template group of a template id; a group id stands for itself.</summary>
        private string GroupOf(string templateOrGroupId) =>
            Table("templates").FirstOrDefault(t => Text(t["id"]) == templateOrGroupId) is JsonObject t ? Text(t["template_group_id"]) ?? templateOrGroupId : templateOrGroupId;

        /// <summary>A group's cache epoch: the highest template version in it, at least 1.</summary>
        private int GroupVersion(string groupId) =>
            (int)Math.Max(1, Table("templates").Where(t => Text(t["template_group_id"]) == groupId || Text(t["id"]) == groupId).Select(t => Num(t["version"]) ?? 1).DefaultIfEmpty(1).Max());

        private static bool InGroup(JsonObject r, string g) => g != null && (Text(r["template_group_id"]) == g || Text(r["template_id"]) == g);

        private static bool InTemplate(JsonObject r, string id) => id != null && (Text(r["template_id"]) == id || Text(r["template_group_id"]) == id);

        private static bool In(JsonNode value, JsonNode list) => (List(list) ?? new List<string>()).Contains(Text(value));

        private static bool SameName(JsonNode a, JsonNode b) => string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase) && a != null;

        /// <summary>The normalized form of a layer name that the plug-in filters rejections by: trimmed, lower case.</summary>
        private static string Norm(string layer) => layer?.Trim().ToLowerInvariant();

        private static string S(JsonObject a, string key) => Text(a[key]);

        private static List<string> List(JsonNode node) => node is JsonArray arr ? arr.Select(Text).ToList() : null;

        private static DateTime Time(JsonNode node) =>
            DateTime.TryParse(Text(node), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

        private static T Clone<T>(T node) where T : JsonNode => (T)node?.DeepClone();

        private static JsonArray Copy(IEnumerable<JsonObject> rows) => ArrayOf(rows.Select(Clone));

        private static JsonArray ArrayOf(IEnumerable<JsonNode> nodes) => new JsonArray(nodes.ToArray());
    }
}
