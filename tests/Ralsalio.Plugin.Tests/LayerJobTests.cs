/*
 * Tests the layer-standardization job end to end against the signed-in backend. Each test saves a
 * template, writes a JSON drawing file and opens it, and builds the job with PrepareLayerJob. The
 * first test replays the window's lookup chain through RunMappingWindow, applies the user's
 * choices with MappingPipeline.ApplyAndCleanup and saves the results. It then reopens the same
 * file to check that memory and rejections carry into the next run. Other tests cover xref
 * standardization, the trial limit, vocabulary and rejection reads, and stale cache cleanup. Tests
 * that change the plan read it first and restore it in finally, so later tests start from the same
 * plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Ralsalio.Plugin.Resources;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>
    /// RALSALIO as the command joins it: its preparation, what the mapping window runs (the same
    /// calls in the same order), the apply, the saves and the xrefs, against the stand-ins.
    /// </summary>
    public class LayerJobTests
    {
        /// <summary>
        /// The four layers of every template NewTemplateAsync builds. RunMappingWindow's identity
        /// step and its target lookups match against exactly these names.
        /// </summary>
        private static readonly string[] StandardNames = { "A-WALL", "A-DOOR", "M-DUCT", "E-LITE" };

        [Fact]
        public async Task FirstRunMapsAndAppliesThenSecondRunComesFromMemoryWithoutTheRejectedTarget()
        {
            var svc = await TestBackend.SignInAsync();
            var plan = TestBackend.Server.GetUsage();
            // An office plan with room for 1000 runs, so the usage check lets the job proceed.
            TestBackend.Server.SetPlan("office", 1000);
            try
            {
                var template = await NewTemplateAsync(svc, 1);
                // Of the seven layers, only A-DOOR is already a standard name. Lines are drawn on
                // A-WALL-EXT, A-WALL-INT and M_DUCT so entity counts can follow them through the
                // apply.
                string drawing = WriteDrawing(NewFolder(), "host.json",
                    new[] { "Defpoints", "A-WALL-EXT", "A-WALL-INT", "M_DUCT", "A-DOOR", "E_LITE_OLD", "TEMP" },
                    new[] { "A-WALL-EXT", "A-WALL-INT", "M_DUCT" });

                // First run: memory and cache are empty, the AI maps what is left.
                var doc = Application.DocumentManager.Open(drawing);
                // The callback records each progress stage PrepareLayerJob reports; four stages,
                // numbered 0 to 3 in order, are expected.
                var steps = new List<int>();
                var job = RalsalioCommands.PrepareLayerJob(svc, template, doc.Database, steps.Add);
                Assert.Equal(new[] { 0, 1, 2, 3 }, steps);
                Assert.True(job.Usage.CanProceed);
                Assert.All(template.Content, s => Assert.False(string.IsNullOrEmpty(s.Description)));
                var (rows, aiAnswers) = RunMappingWindow(job, doc.Database);
                // A-DOOR equals a standard name, so the identity step claims it and it never
                // reaches the AI.
                Assert.Equal("identity", rows.Single(r => r.OriginalLayer == "A-DOOR").Source);

                // The user moves E_LITE_OLD off its suggestion (what OnTargetLayerChanged queues) and
                // leaves it unchecked; a checked row's layer has left the drawing meanwhile.
                var pending = new PendingMutations();
                // This row's target is changed away from the AI's E-LITE suggestion, and the row
                // is not applied.
                var turnedAway = rows.Single(r => r.OriginalLayer == "E_LITE_OLD");
                Assert.Equal("E-LITE", turnedAway.OriginalAISuggestion);
                pending.AddCacheDeletion(turnedAway.OriginalLayer, template.Id, template.TemplateGroupId);
                // A rejection is stored only for rows whose target was a suggestion (AI or cache).
                // It pairs the layer with OriginalAISuggestion, so the next run's rejected set
                // holds the pair E_LITE_OLD with E-LITE.
                if (turnedAway.Source == "ai" || turnedAway.Source == "cache" || turnedAway.Source == "cache_alias")
                    pending.AddRejection(turnedAway.OriginalLayer, turnedAway.OriginalAISuggestion, template.Id, template.TemplateGroupId);
                // Every mapped row except the turned-away one is applied. A-GONE is not in the
                // drawing and is added to drive the NOT FOUND branch of the log.
                var selected = rows.Where(r => r.Source != "unmapped" && r != turnedAway).ToList();
                selected.Add(new LayerMapping { OriginalLayer = "A-GONE", MappedLayer = "A-WALL", TargetStandard = template.Content[0] });
                var choices = new RalsalioCommands.LayerChoices
                {
                    SelectedMappings = selected,
                    UnmappedMappings = rows.Where(r => r.Source == "unmapped").ToList(),
                    ShouldDeleteUnmapped = true,
                    SaveApprovedToMemory = true,
                    PendingAiCacheMappings = aiAnswers,
                    Pending = pending
                };

                // Two layers target A-WALL: the first is renamed (OK) and the second is merged
                // into it (MERGED). The turned-away row stays out of both lists, so E_LITE_OLD
                // remains; TEMP is gone after the cleanup.
                var (results, log) = MappingPipeline.ApplyAndCleanup(doc.Database, doc, choices.SelectedMappings,
                    choices.ForceByLayer, choices.ShouldDeleteUnmapped, choices.UnmappedMappings);
                Assert.Contains("OK: A-WALL-EXT → A-WALL", log);
                Assert.Contains("MERGED: A-WALL-INT → A-WALL", log);
                Assert.Contains("OK: M_DUCT → M-DUCT", log);
                Assert.Contains("NOT FOUND: A-GONE", log);
                Assert.Equal(new[] { "0", "A-DOOR", "A-WALL", "Defpoints", "E_LITE_OLD", "M-DUCT" },
                    LayerReader.GetAllLayers(doc.Database).OrderBy(n => n, StringComparer.Ordinal));
                // Both lines, one from A-WALL-EXT and one from A-WALL-INT, now sit on A-WALL.
                Assert.Equal(2, LayerReader.CountEntitiesPerLayer(doc.Database)["A-WALL"]);
                // What this saves is what the second run reads back: approved corrections, the
                // kept AI answers and the pending cache deletion and rejection.
                await RalsalioCommands.SaveLayerResults(job, choices, results);

                // Second run on the same drawing file: the approved layers come from memory, and the
                // turned-away suggestion is not offered again.
                var doc2 = Application.DocumentManager.Open(drawing);
                // The file on disk still holds the original layer names, so the same names are
                // looked up again.
                var job2 = RalsalioCommands.PrepareLayerJob(svc, template, doc2.Database, _ => { });
                var (rows2, _) = RunMappingWindow(job2, doc2.Database);
                foreach (var layer in new[] { "A-WALL-EXT", "A-WALL-INT", "M_DUCT" })
                    Assert.Contains(rows2, r => r.OriginalLayer == layer && r.Source == "memory" && r.Confidence == 100);
                // The stored rejection removes that pair whichever step, cache or AI, offers it
                // again.
                Assert.DoesNotContain(rows2, r => r.OriginalLayer == "E_LITE_OLD" && r.MappedLayer == "E-LITE");
            }
            finally
            {
                TestBackend.Server.SetPlan(plan.Plan, plan.Limit);
            }
        }

        [Fact]
        public async Task XrefStandardizeMapsTheXrefFileWithTheGroupCacheOfItsLayersAndSavesIt()
        {
            var svc = await TestBackend.SignInAsync();
            var plan = TestBackend.Server.GetUsage();
            TestBackend.Server.SetPlan("office", 1000);
            try
            {
                // Version 2 of a template: its group cache lives at epoch 2.
                var template = await NewTemplateAsync(svc, 2);
                string folder = NewFolder();
                // The xref file holds two layers with a line on PLAN-WALLS. The host has no layers
                // of its own and refers to plan.json from the same folder.
                string xrefFile = WriteDrawing(folder, "plan.json", new[] { "M_DUCT", "PLAN-WALLS" }, new[] { "PLAN-WALLS" });
                string host = WriteDrawing(folder, "host.json", new string[0], new string[0], "plan.json");
                var doc = Application.DocumentManager.Open(host);
                var job = RalsalioCommands.PrepareLayerJob(svc, template, doc.Database, _ => { });
                Assert.Equal(2, job.GroupCacheEpoch);
                // The single xref is found and can be written, which StandardizeXrefs needs in
                // order to save it.
                Assert.Equal(XrefAccessStatus.Writable, Assert.Single(job.XrefResult.Xrefs).AccessStatus);
                // An earlier run cached PLAN-WALLS, which the AI alone does not place.
                await svc.SaveAICacheAsync(new List<LayerMapping> { new LayerMapping { OriginalLayer = "PLAN-WALLS", MappedLayer = "A-WALL", Confidence = 90 } },
                    template.Id, template.TemplateGroupId, 70, job.GroupCacheEpoch);
                // A version 1 run's row is stale at epoch 2.
                await svc.SaveAICacheAsync(new List<LayerMapping> { new LayerMapping { OriginalLayer = "PLAN-WALLS", MappedLayer = "A-DOOR", Confidence = 90 } },
                    template.Id, template.TemplateGroupId, 70, 1);

                // One result comes back per xref, and there is one xref here.
                var result = Assert.Single(RalsalioCommands.StandardizeXrefs(doc, job));
                Assert.True(result.Success, result.ErrorMessage);
                // Two layers are mapped: M_DUCT to M-DUCT and PLAN-WALLS to A-WALL, from the epoch
                // 2 cache row.
                Assert.Equal(2, result.LayersMapped);
                using var saved = new Database(false, true);
                // The xref file is read back from disk to prove the changes were saved there, not
                // only in memory.
                saved.ReadDwgFile(xrefFile, FileOpenMode.OpenForReadAndAllShare, false, null);
                Assert.Equal(new[] { "0", "A-WALL", "M-DUCT" }, LayerReader.GetAllLayers(saved).OrderBy(n => n, StringComparer.Ordinal));
                // A backup copy with the .ralsalio.bak suffix is left beside the xref.
                Assert.True(File.Exists(xrefFile + ".ralsalio.bak"));
            }
            finally
            {
                TestBackend.Server.SetPlan(plan.Plan, plan.Limit);
            }
        }

        [Fact]
        public async Task PastTheTrialLimitTheRunIsRefusedAndTheAiCallAnswersLimitReached()
        {
            var svc = await TestBackend.SignInAsync();
            var template = await NewTemplateAsync(svc, 1);
            var plan = TestBackend.Server.GetUsage();
            // Setting the limit to the runs already used leaves none. The trial ends seven days
            // ahead, so the refusal comes from the limit, not from expiry.
            TestBackend.Server.SetPlan("trial", plan.Used, DateTime.UtcNow.AddDays(7));
            try
            {
                var doc = Application.DocumentManager.Open(WriteDrawing(NewFolder(), "host.json", new[] { "M_DUCT" }, new string[0]));
                var job = RalsalioCommands.PrepareLayerJob(svc, template, doc.Database, _ => { });
                Assert.False(job.Usage.CanProceed);
                Assert.Contains("limit", job.Usage.DenyReason);
                // The AI call refuses on its own as well and throws with the localized limit
                // message.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => new ClaudeApiService().GetMappingsAsync(job.SourceLayers, template.Content));
                Assert.Equal(Localizer.Get("Error_LimitReached"), error.Message);
            }
            finally
            {
                TestBackend.Server.SetPlan(plan.Plan, plan.Limit);
            }
        }

        [Fact]
        public async Task MemoryReadsKeepEveryLayersOwnEntry()
        {
            var svc = await TestBackend.SignInAsync();
            var template = await NewTemplateAsync(svc, 1);
            // An 8-character uppercase token keeps this test's layer names apart from rows written
            // by other runs.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

            // Two layers with an organization override each; a shared row whose concept confidence is still null.
            await svc.SaveOrgVocabularyAsync(new List<string> { "$ARQ" + id });
            await svc.SaveOrgVocabularyAsync(new List<string> { "$EST" + id });
            using (var http = new System.Net.Http.HttpClient())
            {
                // The shared row is posted straight to the global_vocabulary table so that
                // concept_confidence can be null.
                var post = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, TestBackend.Server.BaseUrl + "/rest/v1/global_vocabulary")
                {
                    Content = new System.Net.Http.StringContent(new JsonObject
                    {
                        ["normalized_layer"] = "g-wall-" + id.ToLowerInvariant(), ["canonical_concept"] = "WALL",
                        ["inferred_discipline"] = "Architecture", ["concept_confidence"] = null,
                    }.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
                };
                post.Headers.Add("Authorization", "Bearer " + svc.AccessToken);
                (await http.SendAsync(post)).EnsureSuccessStatusCode();
            }
            // One read asks for all three names. The row stored lowercase as g-wall-… is requested
            // in uppercase.
            var vocab = await svc.GetOrgVocabularyAsync(new List<string> { "$ARQ" + id, "$EST" + id, "G-WALL-" + id });
            Assert.Equal("$ARQ" + id, vocab["$ARQ" + id].MappedLayer);
            Assert.Equal("$EST" + id, vocab["$EST" + id].MappedLayer);
            // A null concept confidence still returns the row with its discipline.
            Assert.Equal("Architecture", vocab["G-WALL-" + id].Discipline);

            // A rejection is found for a layer whose name holds a comma.
            Assert.True(await svc.SaveRejectedMappingAsync("A-WALL,OLD", "A-WALL", template.Id, template.TemplateGroupId));
            // Rejections come back as normalized layer, a bar, then the target. The comma stays
            // inside the layer part, so a comma-split read would miss it.
            Assert.Contains("a-wall,old|A-WALL", await svc.GetRejectedTargetsAsync(new List<string> { "A-WALL,OLD" }, template.TemplateGroupId));
        }

        [Fact]
        public async Task StaleCacheCleanupRemovesTheOrganizationsEpochsPastTheRetainedOnes()
        {
            var svc = await TestBackend.SignInAsync();
            string other = Guid.NewGuid().ToString();
            // One cache row per epoch from 1 to 3, each under the same new id used as template and
            // group.
            for (int epoch = 1; epoch <= 3; epoch++)
                await svc.SaveAICacheAsync(new List<LayerMapping> { new LayerMapping { OriginalLayer = "L" + epoch, MappedLayer = "A-WALL", Confidence = 90 } }, other, other, 70, epoch);
            // Another group's cleanup at epoch 2 keeps that group's two newest epochs and drops its first.
            Assert.Equal(1, await svc.CleanupStaleCacheRowsAsync(Guid.NewGuid().ToString(), 2));
        }

        /// <summary>
        /// What MappingWindow.RunPipelineCallback runs, in its order: stored corrections, AI cache,
        /// rejections, identity names, organization vocabulary, AI. Returns the grid's rows and the
        /// AI answers the window keeps for the cache (PendingAiCacheMappings).
        /// </summary>
        private static (List<LayerMapping> Rows, List<LayerMapping> AiAnswers) RunMappingWindow(RalsalioCommands.LayerJob job, Database db)
        {
            var t = job.Template;
            // A separate service instance is signed in with the job's token.
            var service = new SupabaseService();
            service.SetToken(job.Token);
            // Targets are matched without regard to case. std[target] throws for a name outside
            // the template, which is why each step checks std.ContainsKey before building a row.
            var std = t.Content.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            var rows = new List<LayerMapping>();
            // OriginalAISuggestion starts equal to the target, so a later change of target can be
            // recorded as a rejection of that suggestion.
            LayerMapping Row(string layer, string target, int confidence, bool fromDictionary, string source) => new LayerMapping
            {
                OriginalLayer = layer, MappedLayer = target, OriginalAISuggestion = target, Confidence = confidence,
                IsFromDictionary = fromDictionary, Source = source, TargetStandard = std[target]
            };

            // A correction found by exact name gives confidence 100 and source memory. One found
            // by alias gives 95 and memory_alias, and IsFromDictionary is set only for the exact
            // case.
            var corrections = service.GetCorrectionsAsync(job.SourceLayers, t.Id, t.TemplateGroupId, null).Result;
            foreach (var layer in job.SourceLayers)
                if (corrections.TryGet(layer, out string corrected, out bool exact) && std.ContainsKey(corrected))
                    rows.Add(Row(layer, corrected, exact ? 100 : 95, exact, exact ? "memory" : "memory_alias"));
            // Any layer with a correction key, exact or alias, leaves the candidate list,
            // including one whose target was not in the template.
            var matched = new HashSet<string>(corrections.Exact.Keys.Concat(corrections.Aliases.Keys), StringComparer.OrdinalIgnoreCase);
            var candidates = job.SourceLayers.Where(l => !matched.Contains(l)).ToList();
            // The cache is read at the job's epoch only, so rows written at other epochs are not
            // returned.
            var cache = service.GetAICacheAsync(candidates, t.Id, t.TemplateGroupId, null, job.GroupCacheEpoch).Result;
            // Rejections are fetched for all source layers. They filter cache and AI suggestions
            // only; corrections are never checked against them.
            var rejected = service.GetRejectedTargetsAsync(job.SourceLayers, t.Id, t.TemplateGroupId).Result;
            foreach (var layer in candidates)
                if (cache.TryGet(layer, out string cached, out int confidence, out bool exact) && std.ContainsKey(cached)
                    && !rejected.Contains(LayerNameNormalizer.Normalize(layer) + "|" + cached))
                    rows.Add(Row(layer, cached, confidence, false, exact ? "cache" : "cache_alias"));
            // Candidates with no row yet go on to the identity check. Those equal to a standard
            // name map to themselves at 100 and leave the list.
            var remaining = candidates.Where(l => rows.All(r => r.OriginalLayer != l)).ToList();
            rows.AddRange(remaining.Where(std.ContainsKey).Select(l => Row(l, l, 100, true, "identity")));
            remaining = remaining.Where(l => !std.ContainsKey(l)).ToList();

            var vocab = service.GetOrgVocabularyAsync(remaining).Result;
            // The vocabulary is passed twice: as context text, and as a dictionary only when it is
            // non-empty (null otherwise).
            var answers = new ClaudeApiService().GetMappingsAsync(remaining, t.Content, LayerEntityHintCollector.CollectHints(db, remaining),
                MappingPipeline.BuildOrgContext(remaining, vocab), null, vocab.Count > 0 ? vocab : null).Result;
            // Answers other than unmapped and needs_additional_discipline are the ones the window
            // keeps for the AI cache.
            var forCache = answers.Where(m => m.Decision != "unmapped" && m.Decision != "needs_additional_discipline").ToList();
            // Answers left out of the cache become unmapped rows with an empty target. A kept
            // answer whose layer and target pair was rejected is dropped from the rows but still
            // returned for the cache.
            foreach (var m in answers)
            {
                if (!forCache.Contains(m))
                {
                    m.Source = "unmapped";
                    m.MappedLayer = "";
                    rows.Add(m);
                }
                else if (!rejected.Contains(LayerNameNormalizer.Normalize(m.OriginalLayer) + "|" + m.MappedLayer))
                    rows.Add(m);
            }
            return (rows, forCache);
        }

        private static async Task<TemplateInfo> NewTemplateAsync(SupabaseService svc, int versions)
        {
            // A unique name gives each test its own template and group.
            string name = "Layer job " + Guid.NewGuid().ToString("N");
            var standards = StandardNames.Select(n => new LayerStandard { Name = n, ColorIndex = 3, Linetype = "Continuous", Lineweight = 0.25, IsPlottable = true }).ToList();
            // Each save under the same name adds a version, so after N saves the wanted template
            // is the one with Version N.
            for (int v = 0; v < versions; v++)
                Assert.True(await svc.SaveTemplateAsync(name, standards));
            return (await svc.GetTemplatesAsync()).Single(t => t.Name == name && t.Version == versions);
        }

        private static string NewFolder()
        {
            // A new folder under the test configuration home per call, so drawing files from
            // different tests never collide.
            string folder = Path.Combine(TestSettings.ConfigHome, "drawings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A drawing file (stand-in form) with these layers, a line on each of lineLayers, and an xref.</summary>
        private static string WriteDrawing(string folder, string name, string[] layers, string[] lineLayers, string xref = null)
        {
            // Model space holds one Line entity per name in lineLayers. An xref adds a block
            // flagged IsFromExternalReference whose PathName is the given relative file name.
            var blocks = new JsonArray(new JsonObject
            {
                ["Name"] = "*Model_Space",
                ["Entities"] = new JsonArray(lineLayers.Select(l => (JsonNode)new JsonObject { ["Type"] = "Line", ["Layer"] = l }).ToArray())
            });
            if (xref != null)
                blocks.Add(new JsonObject { ["Name"] = "PLAN", ["IsFromExternalReference"] = true, ["PathName"] = xref });
            string path = Path.Combine(folder, name);
            // The drawing is written as JSON with Layers and Blocks arrays, the form
            // Application.DocumentManager.Open reads in these tests.
            File.WriteAllText(path, new JsonObject
            {
                ["Layers"] = new JsonArray(layers.Select(l => (JsonNode)new JsonObject { ["Name"] = l }).ToArray()),
                ["Blocks"] = blocks
            }.ToJsonString());
            return path;
        }
    }
}
