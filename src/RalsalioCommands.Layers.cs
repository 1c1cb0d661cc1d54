using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    public partial class RalsalioCommands
    {
        /// <summary>The preparation steps the loading window lists, in the order PrepareLayerJob runs them.</summary>
        private static readonly string[] LayerJobSteps =
        {
            "Template layers",
            "Cloud memory and plan",
            "Drawing layers",
            "Xrefs"
        };

        /// <summary>
        /// Standardizes the drawing's layers to a template: the user picks a template, the mapping
        /// window maps each layer (memory, AI cache, AI) and, on Apply, the layers are renamed or
        /// merged, the result is shown and what was learnt is saved; the xrefs follow when the
        /// window asked for it.
        /// </summary>
        [CommandMethod("RALSALIO")]
        public void RalsalioStandardize()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var svc = StartSession();
            if (svc == null) return;
            var template = PickTemplate(ed, svc);
            if (template == null) return;

            var job = RunWithLoadingWindow(template.Name, LayerJobSteps, step => PrepareLayerJob(svc, template, doc.Database, step));
            ed.WriteMessage($"\n[Ralsalio] {template.Name}: {template.Content.Count} standard layers; drawing: {job.SourceLayers.Count} layers, {job.XrefResult.Xrefs.Count} xref(s).");
            if (!job.Usage.CanProceed)
            {
                ed.WriteMessage("\n[Ralsalio] " + job.Usage.DenyReason);
                return;
            }
            // The AI requests of this run go with the run's reservation.
            ClaudeApiService.CurrentReservationId = job.Usage.ReservationId;

            var choices = ShowMappingWindow(doc.Database, job);
            if (choices == null)
            {
                ed.WriteMessage("\n[Ralsalio] Cancelled.");
                return;
            }
            var (results, log) = MappingPipeline.ApplyAndCleanup(doc.Database, doc, choices.SelectedMappings,
                choices.ForceByLayer, choices.ShouldDeleteUnmapped, choices.UnmappedMappings);
            ShowResultWindow(log);
            SaveLayerResults(job, choices, results);

            if (!choices.XrefStandardizeRequested) return;
            foreach (var result in StandardizeXrefs(doc, job))
            {
                ed.WriteMessage(result.Success
                    ? $"\n[Ralsalio] Xref {result.XrefName}: {result.LayersMapped} of {result.TotalLayers} layers standardized."
                    : $"\n[Ralsalio] Xref {result.XrefName}: {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// The steps before the mapping window, as the loading window lists them (step reports
        /// each as it starts): the template's layer descriptions and disciplines, the template
        /// group's cache epoch with the plan's authorization of this run, the drawing's layers,
        /// and its xrefs.
        /// </summary>
        internal static LayerJob PrepareLayerJob(SupabaseService svc, TemplateInfo template, Database db, Action<int> step)
        {
            var job = new LayerJob { Template = template, Token = svc.AccessToken };
            step(0);
            Wait(() => TemplateMetadataService.EnsureMetadataAsync(template.Id, template.Content, job.Token));
            step(1);
            job.GroupCacheEpoch = Wait(() => svc.GetGroupCacheEpochAsync(template.TemplateGroupId));
            job.OriginType = Wait(() => svc.GetDefaultOriginTypeAsync());
            job.Usage = Wait(() => svc.CheckUsageLimitAsync());
            step(2);
            job.SourceLayers = LayerReader.GetAllLayers(db);
            step(3);
            job.XrefResult = XrefDetector.Detect(db);
            return job;
        }

        /// <summary>
        /// Saves what the applied mappings taught (memory, organization vocabulary, AI cache, the
        /// window's queued rejections and deletions, the observations) in the background. The
        /// saves run one after another in SaveResultsAsync's order, so the AI cache is written
        /// before the queued cache deletions; the returned task ends with the last of them.
        /// </summary>
        internal static Task SaveLayerResults(LayerJob job, LayerChoices choices, List<MappingApplyResult> results)
        {
            var template = job.Template;
            Task queue = Task.CompletedTask;
            MappingPipeline.SaveResultsAsync(work => queue = queue.ContinueWith(_ => work()).Unwrap(),
                choices.SaveApprovedToMemory, choices.PendingAiCacheMappings, job.GroupCacheEpoch,
                CollectObservations(job, choices, results), results, choices.Pending,
                template.Id, template.TemplateGroupId, template.StandardFamily, job.Token, job.OriginType, template.Version);
            return queue;
        }

        /// <summary>Standardizes the drawing's writable xref files to the job's template and reloads them.</summary>
        internal static List<XrefStandardizeResult> StandardizeXrefs(Document doc, LayerJob job)
        {
            var template = job.Template;
            return XrefStandardizer.StandardizeAll(doc.Database, doc, job.XrefResult, template.Content, template.Id,
                template.TemplateGroupId, job.Token, null, job.GroupCacheEpoch, template.Version,
                (index, total, file) => doc.Editor.WriteMessage($"\n[Ralsalio] Xref {index + 1}/{total}: {file}"));
        }

        /// <summary>How each applied layer was matched, and the file's totals.</summary>
        private static ObservationCollector CollectObservations(LayerJob job, LayerChoices choices, List<MappingApplyResult> results)
        {
            var template = job.Template;
            var observer = new ObservationCollector();
            observer.File.SelectedTemplateIds = new List<string> { template.Id };
            observer.File.SelectedTemplateGroupId = template.TemplateGroupId;
            observer.File.SelectedStandardFamily = template.StandardFamily;
            observer.File.TotalLayerCount = job.SourceLayers.Count;
            observer.File.XrefLayerCount = job.XrefResult.TotalXrefLayerCount;
            observer.File.MappedCount = results.Count(r => r.Success);
            observer.File.ForceByLayer = choices.ForceByLayer;
            observer.File.DeleteUnmapped = choices.ShouldDeleteUnmapped;
            foreach (var result in results)
            {
                observer.Observations.Add(new ObsRow
                {
                    RawName = result.Mapping.OriginalLayer,
                    PredictedStandard = result.Mapping.OriginalAISuggestion,
                    FinalChosen = result.Mapping.MappedLayer,
                    Source = result.Mapping.Source,
                    Confidence = result.Mapping.Confidence,
                    Outcome = result.Operation,
                    TemplateGroupId = template.TemplateGroupId
                });
            }
            return observer;
        }

        /// <summary>Runs the work under a loading window that lists its steps; the work reports each step as it starts.</summary>
        private static T RunWithLoadingWindow<T>(string title, string[] steps, Func<Action<int>, T> work)
        {
            var loading = new LoadingWindow(title, steps);
            loading.Show();
            try
            {
                T result = work(loading.SetStep);
                loading.Complete();
                return result;
            }
            finally
            {
                loading.Close();
            }
        }

        /// <summary>Shows the mapping window; its choices on Apply, or null when it was closed without applying.</summary>
        private static LayerChoices ShowMappingWindow(Database db, LayerJob job)
        {
            var template = job.Template;
            var window = new MappingWindow(db, template.Content, job.SourceLayers, template.Id, template.TemplateGroupId,
                job.Token, null, job.GroupCacheEpoch, template.Version, job.XrefResult);
            window.SetStatusInfo(null, job.Usage.Plan, job.Usage.Used, job.Usage.Limit);
            if (Application.ShowModalWindow(window) != true) return null;
            return new LayerChoices
            {
                SelectedMappings = window.SelectedMappings,
                UnmappedMappings = window.UnmappedMappings,
                ForceByLayer = window.ForceByLayer,
                ShouldDeleteUnmapped = window.ShouldDeleteUnmapped,
                SaveApprovedToMemory = window.SaveApprovedToMemory,
                PendingAiCacheMappings = window.PendingAiCacheMappings,
                Pending = window.Pending,
                XrefStandardizeRequested = window.XrefStandardizeRequested
            };
        }

        private static void ShowResultWindow(string log)
        {
            Application.ShowModalWindow(new ResultWindow(log));
        }

        /// <summary>What the preparation steps found, handed on to the mapping window and the saves.</summary>
        internal sealed class LayerJob
        {
            public TemplateInfo Template { get; set; }
            public string Token { get; set; }
            public int GroupCacheEpoch { get; set; }
            public string OriginType { get; set; }
            public UsageLimitResult Usage { get; set; }
            public List<string> SourceLayers { get; set; }
            public XrefDetectionResult XrefResult { get; set; }
        }

        /// <summary>The mapping window's choices on Apply.</summary>
        internal sealed class LayerChoices
        {
            public List<LayerMapping> SelectedMappings { get; set; }
            public List<LayerMapping> UnmappedMappings { get; set; }
            public bool ForceByLayer { get; set; }
            public bool ShouldDeleteUnmapped { get; set; }
            public bool SaveApprovedToMemory { get; set; }
            public List<LayerMapping> PendingAiCacheMappings { get; set; }
            public PendingMutations Pending { get; set; }
            public bool XrefStandardizeRequested { get; set; }
        }
    }
}
