/*
 * Maps source layer names onto a list of standard layers by sending prompts to a model proxy and
 * turning its JSON reply into LayerMapping results. GetMappingsAsync waits for PromptStore, builds
 * display names and an uppercase-keyed lookup, splits the sources into chunks and calls
 * GetChunkMappingsAsync once per chunk, in order. That method builds optional prompt blocks (all
 * source names, entity hints, organization hints, ISO 13567 grammar and guidance) and posts
 * through AiClient.SendWithRetryAsync. It then resolves each suggestion against the lookup. The
 * HttpClient and CurrentReservationId are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Ai;
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    public class ClaudeApiService : IMappingService
    {
        /// <summary>
        /// Sent in the apikey header of every request.
        /// </summary>
        internal static string AnonKey => AiClient.AnonKey;
        /// <summary>
        /// Read again each time a request is built; a null token becomes an empty string, giving a
        /// bare "Bearer " header.
        /// </summary>
        private string Token => ConfigManager.GetToken() ?? "";

        // Reservation id forwarded with each mapping request when set
        internal static string CurrentReservationId { get; set; } = null;
        private static readonly string ApiUrl = AiClient.ProxyUrl;
        /// <summary>
        /// One client is shared by all instances and calls; the 120 second timeout applies to each
        /// attempt.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        /// <summary>
        /// Maps source layers to standard template layers.
        /// Chunks into batches of ChunkSize (from PromptStore config).
        /// </summary>
        public async Task<List<LayerMapping>> GetMappingsAsync(
            List<string> sourceLayers,
            List<LayerStandard> standardLayers,
            Dictionary<string, string> entityHints = null,
            Dictionary<string, string> orgContext = null,
            Action<int, int> onChunkProgress = null,
            Dictionary<string, (string MappedLayer, string Discipline, float Confidence)> orgVocab = null)
        // orgVocab parameter retained for interface compatibility but ignored.
        {
            // Awaited before anything else because the steps below read PromptStore's config and
            // prompt builder.
            await PromptStore.EnsureReadyAsync();

            // An empty or null standard list throws here, before any request is sent.
            if (standardLayers == null || standardLayers.Count == 0)
                throw new Exception("Standard layer list is empty. Please check your CSV file.");

            // The model sees "Name — Description", or just Name when the description is empty; it
            // may echo that form back, which is why the chunk parser splits on " — ".
            var standardNames = standardLayers.ConvertAll(c =>
                !string.IsNullOrEmpty(c.Description) ? c.Name + " — " + c.Description : c.Name);

            // Keys are uppercased, so names differing only in case collide and the last one in the
            // list wins.
            var layerLookup = new Dictionary<string, LayerStandard>();
            foreach (var layer in standardLayers)
                layerLookup[layer.Name.ToUpper()] = layer;

            // A ChunkSize of zero would make the next line divide by zero.
            int chunkSize = PromptStore.GetConfig().ChunkSize;
            var allMappings = new List<LayerMapping>();
            // Ceiling division: 250 layers with a chunk size of 100 gives (250+99)/100 = 3. An
            // empty source list gives 0, so the loop is skipped, the callback never fires and an
            // empty list is returned.
            int totalChunks = (sourceLayers.Count + chunkSize - 1) / chunkSize;
            int chunkNum = 0;

            for (int i = 0; i < sourceLayers.Count; i += chunkSize)
            {
                chunkNum++;
                // Fire progress callback so UI can show which chunk is being processed
                // This is useful for long-running mapping jobs so users know it's not frozen.
                onChunkProgress?.Invoke(chunkNum, totalChunks);

                // The last chunk may be short: at i=200 with 250 layers it takes Math.Min(100, 50)
                // = 50 names.
                var chunk = sourceLayers.GetRange(i, Math.Min(chunkSize, sourceLayers.Count - i));
                // Chunks run one after another, and results keep chunk order. The full source list
                // goes along as naming context only when there is more than one chunk.
                var result = await GetChunkMappingsAsync(chunk, standardNames, layerLookup, standardLayers, entityHints, orgContext, orgVocab, totalChunks > 1 ? sourceLayers : null);
                allMappings.AddRange(result);
            }

            return allMappings;
        }

        internal static string ExtractTextContent(string responseBody)
        {
            return AiClient.ExtractTextContent(responseBody);
        }

        internal static string ExtractJsonArray(string text)
        {
            return AiClient.ExtractJsonArray(text);
        }
        internal static void EnsureSuccessResponse(HttpResponseMessage response, string context)
        {
            AiClient.EnsureSuccess(response, context);
        }
        private async Task<List<LayerMapping>> GetChunkMappingsAsync(List<string> sourceChunk, List<string> standardNames, Dictionary<string, LayerStandard> standardsByName, List<LayerStandard> standardLayers, Dictionary<string, string> entityHints = null, Dictionary<string, string> orgContext = null, Dictionary<string, (string MappedLayer, string Discipline, float Confidence)> orgVocab = null, List<string> allSourceLayers = null)
        {
            if (standardNames == null || standardNames.Count == 0)
                throw new Exception("No standard layers found in the selected template. Please check your template.");

            string sourceJson = JsonConvert.SerializeObject(sourceChunk);
            string standardJson = JsonConvert.SerializeObject(standardNames);
            // The first standard display name is passed to the prompt builder as the example
            // layer.
            string exampleLayer = standardNames[0];
            string contextBlock = "";
            // Only added when the full list is larger than this chunk, so a chunk that already
            // holds every layer gets no context block.
            if (allSourceLayers != null && allSourceLayers.Count > sourceChunk.Count)
            {
                string allSourceJson = JsonConvert.SerializeObject(allSourceLayers);
                contextBlock = $"\n\nAll source layers in this file (for naming pattern context — map ONLY the layers listed above, not these):\n{allSourceJson}";
            }
            string hintBlock = "";
            if (entityHints != null && entityHints.Count > 0)
            {
                var hintLines = new List<string>();
                foreach (var src in sourceChunk)
                {
                    // Hints are matched by exact source name, and double quotes inside a hint
                    // become single quotes before the line is built.
                    if (entityHints.TryGetValue(src, out string hint))
                        hintLines.Add($"  \"{src}\": {hint.Replace("\"", "'")}");
                }
                if (hintLines.Count > 0)
                    hintBlock = "\n\nEntity hints (use these to improve mapping when layer name is ambiguous):\n" + string.Join("\n", hintLines);
            }

            // ── Org vocabulary hint block ─────────────────────────────────────────────
            string vocabBlock = "";
            // Unlike entity hints, these values go in unchanged. An empty dictionary yields no
            // lines and so no block.
            if (orgContext != null)
            {
                var vocabLines = new List<string>();
                foreach (var src in sourceChunk)
                {
                    if (orgContext.TryGetValue(src, out string hint))
                        vocabLines.Add($"  \"{src}\": {hint}");
                }
                if (vocabLines.Count > 0)
                    vocabBlock = "\n\nWeak hints from prior observed organization vocabulary (not authoritative - use only as soft ranking signal, never as definitive match):\n" + string.Join("\n", vocabLines);
            }

            // ── Grammar metadata block (ISO 13567 only, skipped for custom standards) ──
            string standardFamily = standardLayers.Select(l => l.StandardFamily).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // The first non-empty StandardFamily among the standards sets the family; only
            // "ISO_13567" turns on the grammar block and the naming guidance below.
            string grammarBlock = "";
            if (standardFamily == "ISO_13567")
            {
                // Only standards with an ElementCode are listed; if none have one, the grammar
                // block stays empty.
                var withElement = standardLayers.Where(l => !string.IsNullOrEmpty(l.ElementCode)).ToList();
                if (withElement.Count > 0)
                {
                    var lines = withElement.Select(l =>
                    {
                        var grammarParts = new List<string> { $"Element={l.ElementCode ?? "?"}" };
                        if (!string.IsNullOrEmpty(l.AgentResponsible)) grammarParts.Add($"Agent={l.AgentResponsible}");
                        if (!string.IsNullOrEmpty(l.PresentationCode)) grammarParts.Add($"Presentation={l.PresentationCode}");
                        if (!string.IsNullOrEmpty(l.Status)) grammarParts.Add($"Status={l.Status}");
                        // Discipline is always written, shown as "?" when it is null.
                        grammarParts.Add($"Discipline={l.Discipline ?? "?"}");
                        return $"  {l.Name}: {string.Join(", ", grammarParts)}";
                    });
                    grammarBlock = "\n\nGrammar metadata (use to understand layer semantics):\n" + string.Join("\n", lines);
                }
            }

            string isoGuidance = "";
            if (standardFamily == "ISO_13567")
            {
                isoGuidance = @"

ISO 13567 naming guidance:
- Layer format: [Agent]-[Element]-[Presentation] or [Agent]-[Element]-[Presentation]-[Status]
- Agent codes: AR=Architectural, ST=Structural, ME=Mechanical, PL=Plumbing, EL=Electrical, FP=Fire Protection, CV=Civil, LS=Landscape, GN=General, EQ=Equipment
- Presentation codes: M1=model main geometry, M2=model secondary, M3=model hidden/overhead, P1=page text/notes, P2=page dimensions/tags, P3=title/sheet graphics
- Status codes: N=new, E=existing, D=demolition, T=temporary
- Match source layers by SEMANTIC MEANING, not by name similarity. A source layer about walls should map to a target with Element=WALL regardless of language.";
            }

            // Blocks left empty add no text for their section; the prompt builder receives them in
            // this fixed order.
            string userMessage = PromptStore.BuildUserPrompt(sourceJson, standardJson, exampleLayer, isoGuidance, hintBlock, vocabBlock, grammarBlock, contextBlock);
            var cfg = PromptStore.GetConfig();

            // Serializes to a JSON object with model, max_tokens, system and a single user
            // message, using values from the current config.
            var body = new
            {
                model = cfg.Model,
                max_tokens = cfg.MaxTokens,
                system = cfg.SystemPrompt,
                messages = new[] { new { role = "user", content = userMessage } }
            };

            // Serialized once so every retry sends the same bytes.
            string bodyJson = JsonConvert.SerializeObject(body);

            // The factory builds a new HttpRequestMessage for every attempt, because HttpClient
            // will not send the same request message twice. The second tuple item is discarded.
            var (rawResponseBody, _) = await AiClient.SendWithRetryAsync(Http, () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl);
                // apikey rides in the dedicated header; Authorization carries the user token.
                request.Headers.Add("apikey", AnonKey);
                request.Headers.Add("Authorization", $"Bearer {Token}");
                // Read when each attempt is built, so a change to this static value affects later
                // retries too.
                if (!string.IsNullOrEmpty(CurrentReservationId))
                {
                    // Forward the reservation as a routing header so the request
                    // is attributed to the right reservation.
                    request.Headers.Add("x-reservation-id", CurrentReservationId);
                }
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                return request;
            });
            string textContent = ExtractTextContent(rawResponseBody);

            // A reply whose extracted array deserializes to null yields an empty result for this
            // chunk.
            var mappings = JsonConvert.DeserializeObject<List<LayerDecision>>(ExtractJsonArray(textContent));
            if (mappings == null) return new List<LayerMapping>();

            var results = new List<LayerMapping>();
            foreach (var map in mappings)
            {
                // A null decision is treated as "mapped".
                string decision = map.decision ?? "mapped";

                // These decisions produce an empty mapping with confidence 0, whatever layer the
                // model suggested.
                if (decision == "unmapped" || decision == "needs_additional_discipline")
                {
                    results.Add(new LayerMapping
                    {
                        OriginalLayer = map.originalLayer,
                        MappedLayer = "",
                        OriginalAISuggestion = "",
                        Confidence = 0,
                        Decision = decision,
                        TargetStandard = null
                    });
                }
                else if (!string.IsNullOrEmpty(map.mappedLayer))
                {
                    // Reached for every other decision value that has a non-empty mappedLayer.
                    // Entries with an empty mappedLayer produce no result, so a chunk can return
                    // fewer mappings than it had sources. Suggestions below MinMappedConfidence
                    // keep their text and confidence but are marked unmapped.
                    if (map.confidence < cfg.MinMappedConfidence)
                    {
                        results.Add(new LayerMapping
                        {
                            OriginalLayer = map.originalLayer,
                            MappedLayer = "",
                            OriginalAISuggestion = map.mappedLayer,
                            Confidence = map.confidence,
                            Decision = "unmapped",
                            TargetStandard = null
                        });
                        continue;
                    }

                    // Strips the description echoed from the display name: "A-WALL — Walls"
                    // becomes "A-WALL" before the uppercase lookup.
                    string matchKey = map.mappedLayer ?? "";
                    if (matchKey.Contains(" — "))
                        matchKey = matchKey.Split(new[] { " — " }, 2, StringSplitOptions.None)[0].Trim();

                    // If the suggestion starts with " — ", the key is empty and no result is
                    // added.
                    if (!string.IsNullOrEmpty(matchKey))
                    {
                        standardsByName.TryGetValue(matchKey.ToUpper(), out var standard);
                        // MappedLayer takes the casing of the standard's own Name, not the model's
                        // text.
                        if (standard != null)
                        {
                            results.Add(new LayerMapping
                            {
                                OriginalLayer = map.originalLayer,
                                MappedLayer = standard.Name,
                                OriginalAISuggestion = standard.Name,
                                Confidence = map.confidence,
                                Decision = "mapped",
                                TargetStandard = standard
                            });
                        }
                        else
                        {
                            // A suggestion that names no known standard is kept as
                            // OriginalAISuggestion, with confidence forced to 0 and the layer
                            // marked unmapped.
                            results.Add(new LayerMapping
                            {
                                OriginalLayer = map.originalLayer,
                                MappedLayer = "",
                                OriginalAISuggestion = map.mappedLayer,
                                Confidence = 0,
                                Decision = "unmapped",
                                TargetStandard = null
                            });
                        }
                    }
                }
            }
            return results;
        }

        // Deserialization target for the mapper response.
        // mappedLayer format: "CODE — DISPLAY NAME" e.g. "S-FDE-TR-SL-N — FLOOR TERRAZZO TILE SLAB_HIDDEN"
        private class LayerDecision
        {
            public string originalLayer { get; set; }
            public string mappedLayer { get; set; }
            /// <summary>
            /// Compared as an integer against MinMappedConfidence.
            /// </summary>
            public int confidence { get; set; }
            /// <summary>
            /// Stays "mapped" when the reply omits the key; an explicit null is handled by the
            /// fallback in the parsing loop.
            /// </summary>
            public string decision { get; set; } = "mapped";
        }
    }
}
