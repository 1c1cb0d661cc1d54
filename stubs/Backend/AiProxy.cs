// Stands for the hosted backend and the AI proxy (claude-proxy), which can't be had here. This file: the
// proxy's answers, computed from the request itself (shared name tokens), never canned text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralsalio.Backend.Stub
{
    /// <summary>
    /// Reads an Anthropic Messages request as the plug-in builds it and answers the JSON array its prompt asks for.
    /// A layer-mapping prompt (ClaudeApiService via PromptStore.BuildUserPrompt) holds the source layers and then
    /// the standard list as JSON string arrays; a template-metadata prompt (TemplateMetadataService) holds one
    /// JSON string array of layer names and asks for name, description and discipline.
    /// </summary>
    internal static class AiProxy
    {
        private static readonly Dictionary<string, string> Disciplines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = "Architecture", ["AR"] = "Architecture", ["S"] = "Structural", ["ST"] = "Structural",
            ["M"] = "Mechanical", ["ME"] = "Mechanical", ["P"] = "Plumbing", ["PL"] = "Plumbing",
            ["E"] = "Electrical", ["EL"] = "Electrical", ["F"] = "Fire", ["FP"] = "Fire", ["C"] = "Civil", ["CV"] = "Civil",
            ["L"] = "Landscape", ["LS"] = "Landscape", ["Q"] = "Equipment", ["EQ"] = "Equipment", ["G"] = "General", ["GN"] = "General",
        };

        /// <summary>The answer's text (a JSON array), or null when the prompt is neither kind.</summary>
        public static string Answer(JsonObject request)
        {
            var message = request["messages"]?.AsArray().LastOrDefault(m => (string)m["role"] == "user")?["content"];
            string text = message is JsonArray blocks
                ? string.Concat(blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]))
                : (string)message;
            if (string.IsNullOrEmpty(text)) return null;
            var arrays = StringArrays(text);
            if (arrays.Count >= 2) return MapLayers(arrays[0], arrays[1]).ToJsonString();
            if (arrays.Count == 1 && text.Contains("\"discipline\"")) return Describe(arrays[0]).ToJsonString();
            return null;
        }

        /// <summary>
        /// Each source layer goes to the standard name sharing most tokens with it (ties: the higher share, then
        /// list order); confidence is the share, 2·shared / (tokens of both). Sharing no token of two or more
        /// characters (a lone discipline letter is no evidence) leaves it unmapped.
        /// </summary>
        private static JsonArray MapLayers(List<string> sources, List<string> standardEntries)
        {
            // Entries read "NAME — Description" when the standard has a description.
            var standards = standardEntries.Select(e => e.Split(new[] { " — " }, 2, StringSplitOptions.None)[0].Trim()).ToList();
            var result = new JsonArray();
            foreach (var source in sources)
            {
                var tokens = Tokens(source);
                var best = standards
                    .Select((name, index) =>
                    {
                        var other = Tokens(name);
                        var shared = tokens.Intersect(other).ToList();
                        return (name, index, shared.Count, words: shared.Count(t => t.Length > 1),
                                confidence: (int)Math.Round(200.0 * shared.Count / Math.Max(1, tokens.Count + other.Count)));
                    })
                    .OrderByDescending(s => s.Count).ThenByDescending(s => s.confidence).ThenBy(s => s.index)
                    .FirstOrDefault();
                bool mapped = best.name != null && best.words > 0;
                result.Add(new JsonObject
                {
                    ["originalLayer"] = source,
                    ["mappedLayer"] = mapped ? best.name : "",
                    ["confidence"] = mapped ? best.confidence : 0,
                    ["decision"] = mapped ? "mapped" : "unmapped",
                });
            }
            return result;
        }

        /// <summary>Discipline from the leading code (A-, S-, AR-, ...); description from the remaining words.</summary>
        private static JsonArray Describe(List<string> names)
        {
            var result = new JsonArray();
            foreach (var name in names)
            {
                var tokens = Tokens(name);
                bool coded = tokens.Count > 0 && Disciplines.ContainsKey(tokens[0]);
                var words = tokens.Skip(coded ? 1 : 0).Take(5).Select(t => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant())).ToList();
                result.Add(new JsonObject
                {
                    ["name"] = name,
                    ["description"] = words.Count > 0 ? string.Join(" ", words) : name,
                    ["discipline"] = coded ? Disciplines[tokens[0]] : "General",
                });
            }
            return result;
        }

        /// <summary>Upper-case tokens split at - _ . whitespace and at lower-to-upper case changes.</summary>
        private static List<string> Tokens(string name) =>
            Regex.Split(Regex.Replace(name ?? "", "([a-z])([A-Z])", "$1 $2"), @"[\-_.\s]+")
                .Where(t => t.Length > 0).Select(t => t.ToUpperInvariant()).Distinct().ToList();

        /// <summary>Every JSON array of strings written in the text, in order.</summary>
        private static List<List<string>> StringArrays(string text)
        {
            var found = new List<List<string>>();
            var bytes = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != (byte)'[') continue;
                try
                {
                    var reader = new Utf8JsonReader(bytes.AsSpan(i));
                    reader.Read();
                    reader.Skip();
                    int length = (int)reader.BytesConsumed;
                    var array = JsonNode.Parse(bytes.AsSpan(i, length)).AsArray();
                    if (array.Count > 0 && array.All(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String))
                    {
                        found.Add(array.Select(n => (string)n).ToList());
                        i += length - 1;
                    }
                }
                catch (JsonException) { }
            }
            return found;
        }
    }
}
