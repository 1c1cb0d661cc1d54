/*
 * Reviews and scores the drawing's text and dimension styles against a template chosen with
 * PickTemplate. The review command joins text and dim mappings into one list, prints them, runs a
 * preflight, and then creates styles, reassigns entities and purges old styles inside a single
 * transaction that is committed only if the reassignment completes. Afterwards it saves the
 * learned corrections and a remediation log. The compliance command loads the team's layer and
 * style corrections, scores the drawing with them, prints the report and saves it. StyleGroupId
 * gives both commands the same key, so corrections saved by the review are the ones the score
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Ralsalio.Plugin.Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>The style review (RALSALIOSTYLES) and the compliance score (RALSALIOCOMPLIANCE).</summary>
    public partial class RalsalioCommands
    {
        /// <summary>
        /// Compares the drawing's text and dimension styles with a template's, lists each row of
        /// the review (style, target, action and what differs) and, when the user agrees, applies
        /// every row whose action is not Skip: creates and updates the template's styles, moves
        /// the entities onto them and purges the old styles, all in one transaction. The rows
        /// that teach memory are then saved as the team's style corrections, and the run is logged.
        /// </summary>
        [CommandMethod("RALSALIOSTYLES")]
        public void RalsalioStyles()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            var svc = StartSession();
            if (svc == null) return;
            var template = PickTemplate(ed, svc);
            if (template == null) return;
            // Null template lists become empty ones, so the builders, the preflight and the
            // applier always get a list.
            var templateText = template.TextStyles ?? new List<TextStyleStandard>();
            var templateDim = template.DimStyles ?? new List<DimStyleStandard>();
            // The same group id is used to read the corrections here and to save them after the
            // apply.
            string groupId = StyleGroupId(template);

            // Per-style entity counts feed the mappings' entity counts, which the review prints.
            var counts = StyleEntityScanner.ScanEntityStyleUsage(db);
            var memory = Wait(() => svc.GetStyleCorrectionsAsync(groupId));
            // Text mappings come first and dim mappings are appended, so the review prints text
            // rows before dim rows.
            var mappings = StyleReviewBuilder.BuildTextStyleMappings(
                TextStyleReader.ReadAllTextStyles(db), templateText, memory, counts);
            mappings.AddRange(StyleReviewBuilder.BuildDimStyleMappings(
                DimStyleReader.ReadAllDimStyles(db), templateDim, memory, counts));

            ed.WriteMessage($"\n[Ralsalio] Style review against \"{template.Name}\":");
            WriteStyleReview(ed, mappings);

            // The command line has no check boxes: the rows to apply are those with an action.
            var selected = mappings.Where(m => m.Action != StyleRemediationAction.Skip).ToList();
            if (selected.Count == 0)
            {
                ed.WriteMessage("\n[Ralsalio] Nothing to apply.");
                return;
            }
            // AskYes defaults to No, so Enter or Esc applies nothing.
            if (!AskYes(ed, $"\nApply {selected.Count} change(s)?"))
            {
                ed.WriteMessage("\n[Ralsalio] Nothing applied.");
                return;
            }
            // Later steps read IsSelected: the reassignment map, the purge and the applied rows
            // for the log. It is set on every row, to match the non-Skip rule.
            foreach (var m in mappings)
                m.IsSelected = m.Action != StyleRemediationAction.Skip;

            // Errors stop the apply outright. Warnings only ask for a second yes.
            var preflight = StyleApplyPreflight.Check(selected, templateDim, templateText, db);
            foreach (var issue in preflight.Errors)
                ed.WriteMessage($"\n[Ralsalio] Error: {issue.Message}");
            if (preflight.HasErrors)
            {
                ed.WriteMessage("\n[Ralsalio] Nothing applied.");
                return;
            }
            foreach (var issue in preflight.Warnings)
                ed.WriteMessage($"\n[Ralsalio] Warning: {issue.Message}");
            if (preflight.HasWarnings && !AskYes(ed, "\nApply anyway?"))
            {
                ed.WriteMessage("\n[Ralsalio] Nothing applied.");
                return;
            }

            StyleApplier.CreateResult created;
            // Built from the mappings before the transaction. It is also serialized into the log
            // at the end.
            List<StyleReassignmentEntry> map = StyleApplier.BuildReassignmentMap(mappings);
            StyleReassignResult reassigned;
            StyleApplier.PurgeResult purged;
            // Creating, reassigning and purging share one lock and one transaction, so they either
            // all commit or none do.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var options = new StyleApplyOptions { CurrentDrawingUnit = db.Insunits };
                // Template styles are created before the reassignment so the target styles exist
                // when entities are moved onto them.
                created = StyleApplier.CreateTemplateStyles(db, tr, mappings, templateText, templateDim, options);
                reassigned = StyleEntityReassigner.ReassignEntities(db, tr, map);
                // The purge and the commit are skipped on an incomplete reassignment.
                if (!reassigned.IsComplete)
                {
                    // Disposing the transaction uncommitted rolls the created styles back too.
                    ed.WriteMessage($"\n[Ralsalio] Nothing applied: {reassigned.AbortReason}");
                    return;
                }
                // The purge comes after the reassignment, so the old styles no longer carry the
                // moved entities.
                purged = StyleApplier.PurgeOldStyles(db, tr, mappings);
                // Nothing done in the drawing is kept unless this line is reached.
                tr.Commit();
            }

            ed.WriteMessage($"\n[Ralsalio] Styles created: {created.Created}, updated: {created.Updated}; " +
                $"entities moved: {reassigned.Total} ({reassigned.DimensionsReassigned} dimensions, {reassigned.TextsReassigned} texts, " +
                $"{reassigned.OverridesReset} heights reset); old styles purged: {purged.Purged}.");
            foreach (var error in created.Errors)
                ed.WriteMessage($"\n[Ralsalio] Error: {error}");
            foreach (var name in purged.SkippedNames)
                ed.WriteMessage($"\n[Ralsalio] Kept: {name}");
            foreach (var name in purged.FailedNames)
                ed.WriteMessage($"\n[Ralsalio] Not purged: {name}");

            // Only rows flagged ContributesToMemory are saved. A save failure is reported but does
            // not undo the apply.
            var taught = mappings.Where(m => m.ContributesToMemory)
                .Select(m => (m.OriginalName, m.MappedName, true, m.StyleType))
                .ToList();
            if (taught.Count > 0 && !Wait(() => svc.SaveStyleCorrectionsAsync(taught, groupId)).Success)
                ed.WriteMessage("\n[Ralsalio] The style corrections could not be saved.");

            // These are the non-Skip rows. They are split by StyleType into "dimstyle" and
            // "textstyle" counts and details for the log.
            var applied = mappings.Where(m => m.IsSelected).ToList();
            var dimRows = applied.Where(m => m.StyleType == "dimstyle").ToList();
            var textRows = applied.Where(m => m.StyleType == "textstyle").ToList();
            Wait(async () =>
            {
                await svc.SaveStyleRemediationAsync(groupId, template.Name, Path.GetFileName(doc.Name),
                    dimRows.Count, textRows.Count, reassigned.Total, reassigned.OverridesReset, 0,
                    RowDetails(dimRows), RowDetails(textRows),
                    JsonConvert.SerializeObject(map.Select(e => new
                    {
                        old_style = e.OldStyleName,
                        new_style = e.NewStyleName,
                        style_type = e.IsDimStyle ? "dimstyle" : "textstyle",
                    })),
                    null);
                // The lambda returns true only so that Wait has a value to return.
                return true;
            });
        }

        /// <summary>
        /// Scores the drawing against a template (layers, dimension and text styles, text height
        /// overrides, layer naming), with the team's layer and style corrections, writes the
        /// report on the command line and saves it.
        /// </summary>
        [CommandMethod("RALSALIOCOMPLIANCE")]
        public void RalsalioCompliance()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            var svc = StartSession();
            if (svc == null) return;
            var template = PickTemplate(ed, svc);
            if (template == null) return;

            // Layer corrections are looked up from the drawing's layer names, the template id and
            // the raw group id. Style corrections use StyleGroupId, which falls back to the global
            // group.
            var layerCorrections = Wait(() => svc.GetCorrectionsAsync(
                LayerReader.GetAllLayers(db), template.Id, template.TemplateGroupId));
            var styleCorrections = Wait(() => svc.GetStyleCorrectionsAsync(StyleGroupId(template)));
            var report = ComplianceScorer.Score(db, template.Content, template.DimStyles, template.TextStyles,
                layerCorrections, styleCorrections);

            WriteComplianceReport(ed, template, report);
            Wait(async () =>
            {
                // The score is saved under the template's raw group id, which may be empty.
                await svc.SaveComplianceScoreAsync(template.TemplateGroupId, template.Name, Path.GetFileName(doc.Name), report);
                return true;
            });
        }

        /// <summary>The template group a template's style corrections belong to; the global one when it has none.</summary>
        private static string StyleGroupId(TemplateInfo template)
            => string.IsNullOrEmpty(template.TemplateGroupId) ? TemplateGroupIds.GlobalTemplateGroupId : template.TemplateGroupId;

        /// <summary>A Yes/No question on the command line; anything but Yes (Enter, Esc) is No.</summary>
        private static bool AskYes(Editor ed, string message)
        {
            var options = new PromptKeywordOptions(message);
            options.Keywords.Add("Yes");
            options.Keywords.Add("No");
            // No is the default, so Enter answers No.
            options.Keywords.Default = "No";
            var result = ed.GetKeywords(options);
            return result.Status == PromptStatus.OK && result.StringResult == "Yes";
        }

        /// <summary>One line a row (style, target, action), each difference indented below it.</summary>
        private static void WriteStyleReview(Editor ed, List<StyleMapping> mappings)
        {
            // Rows are printed under their GroupKey. GroupBy keeps the order in which each key
            // first appears.
            foreach (var group in mappings.GroupBy(m => m.GroupKey))
            {
                ed.WriteMessage($"\n  {group.Key}:");
                foreach (var m in group)
                {
                    // A row with no target prints "no match". A suggested row prints its score,
                    // for example "suggested, score 80". Other rows print their Source.
                    string notes = m.MappedName == null ? "no match"
                        : m.Source == "suggested" ? $"suggested, score {m.Score}" : m.Source;
                    if (m.EntityCount > 0) notes += $", {m.EntityCount} entities";
                    // A row without an original name is printed as "(new)". A row without a target
                    // is printed as "-".
                    ed.WriteMessage($"\n    {m.OriginalName ?? "(new)"} -> {m.MappedName ?? "-"}: {ActionText(m.Action)} ({notes})");
                    // A row without an analysis prints no difference lines.
                    foreach (var d in m.Analysis?.Diffs ?? new List<PropertyDiff>())
                        ed.WriteMessage($"\n        {d.PropertyName}: {d.CurrentValue} -> {d.StandardValue}");
                }
            }
        }

        /// <summary>The action's label, as the review grid shows it.</summary>
        private static string ActionText(StyleRemediationAction action)
        {
            switch (action)
            {
                case StyleRemediationAction.CreateOnly: return Localizer.Get("StyleReview_ActionCreate");
                case StyleRemediationAction.UpdateInPlace: return Localizer.Get("StyleReview_ActionUpdate");
                case StyleRemediationAction.ReassignToTarget: return Localizer.Get("StyleReview_ActionReassign");
                case StyleRemediationAction.ReassignThenPurge: return Localizer.Get("StyleReview_ActionReassignPurge");
                // Skip, and any action not listed above, get the Skip label.
                default: return Localizer.Get("StyleReview_ActionSkip");
            }
        }

        /// <summary>The applied rows of one style type for the remediation log, as a JSON array.</summary>
        private static string RowDetails(List<StyleMapping> rows)
            => JsonConvert.SerializeObject(rows.Select(m => new
            {
                original_name = m.OriginalName,
                target_name = m.MappedName,
                action = m.Action.ToString(),
                entity_count = m.EntityCount,
            }));

        /// <summary>The overall score, then each category with its items and the standard names the drawing lacks.</summary>
        private static void WriteComplianceReport(Editor ed, TemplateInfo template, ComplianceReport report)
        {
            ed.WriteMessage($"\n[Ralsalio] Compliance with \"{template.Name}\": {report.OverallScore}/100");
            // The five categories are printed in this fixed order. A null category is left out.
            foreach (var category in new[] { report.Layers, report.DimStyles, report.TextStyles, report.Overrides, report.Naming })
            {
                if (category == null) continue;
                // NotApplicable is checked before an empty Total, so a category that is both
                // prints "not applicable".
                string score = category.NotApplicable ? "not applicable"
                    : category.Total == 0 ? "nothing to check"
                    : $"{category.Score}/100 ({category.Compliant} of {category.Total} compliant)";
                ed.WriteMessage($"\n  {category.Category}: {score}");
                foreach (var item in category.Items)
                    ed.WriteMessage($"\n    {item.Name}: {item.Status}" + (string.IsNullOrEmpty(item.Detail) ? "" : $" ({item.Detail})"));
                if (category.Missing.Count > 0)
                    ed.WriteMessage($"\n    missing: {string.Join(", ", category.Missing)}");
            }
            ed.WriteMessage($"\n  Drawing units: {report.DrawingUnitName}");
            if (report.DrawingUnitWarning != null)
                ed.WriteMessage($"\n[Ralsalio] Warning: {report.DrawingUnitWarning}");
            // A report with an error is still printed above, so the items checked before the stop
            // are shown.
            if (report.Error != null)
                ed.WriteMessage($"\n[Ralsalio] The check stopped early: {report.Error}");
        }
    }
}
