using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;

using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Preflight checks for Apply batch: validate K2 (duplicate creates),
    /// K5 (missing TextStyle dependency), K6 (Protected purge), K7 (large entity count), K8 (target exists after Create).
    /// Non-blocking warnings vs. blocking errors.
    /// </summary>
    public static class StyleApplyPreflight
    {
        // K7 thresholds
        private const int K7WarningThreshold = 50_000;
        /// <summary>
        /// Combined EntityCount across ReassignToTarget and ReassignThenPurge mappings. From 50,000
        /// to 199,999 gives a warning, and 200,000 or more gives an error instead, never both.
        /// </summary>
        private const int K7HardAbortThreshold = 200_000;

        /// <summary>Result of preflight checks.</summary>
        public sealed class PreflightResult
        {
            /// <summary>Blocking errors — batch cannot proceed.</summary>
            public List<PreflightIssue> Errors { get; } = new List<PreflightIssue>();

            /// <summary>Non-blocking warnings — batch can proceed but user should be aware.</summary>
            public List<PreflightIssue> Warnings { get; } = new List<PreflightIssue>();

            /// <summary>
            /// Callers should gate Apply on this alone. Warnings never block.
            /// </summary>
            public bool HasErrors => Errors.Count > 0;
            public bool HasWarnings => Warnings.Count > 0;
        }

        /// <summary>Single issue from preflight check.</summary>
        public sealed class PreflightIssue
        {
            /// <summary>
            /// Stable identifier such as "K2_DUPLICATE_CREATE". Message is display text and may
            /// change.
            /// </summary>
            public string Code { get; set; }
            public string Message { get; set; }

            /// <summary>Optional: mapping key (OriginalName or MappedName) that caused this issue.</summary>
            public string AffectedMappingKey { get; set; }
        }

        /// <summary>
        /// Run all preflight checks against the selected mappings.
        /// Call AFTER BuildManifestFromMappings and BEFORE StyleApplyExecutor.Apply.
        /// templateDim/templateText are needed for K8 (verify Create targets exist in template).
        /// </summary>
        public static PreflightResult Check(
            List<StyleMapping> selected,
            List<DimStyleStandard> templateDim,
            List<TextStyleStandard> templateText,
            Database db)
        {
            // An empty result, not null, so callers can test HasErrors without a null check.
            var result = new PreflightResult();
            // Nothing selected means nothing to check. The db and template arguments are not
            // touched in that case.
            if (selected == null || selected.Count == 0) return result;

            // K2: duplicate CreateOnly targets
            CheckK2_DuplicateCreates(selected, result);

            // K2(b): created-in-batch + Reassign target coexistence warnings
            CheckK2b_CreateReassignRace(selected, result);

            // K2(c): normalized name duplicate with drawing's existing styles
            CheckK2c_NormalizedNameDupInDrawing(selected, db, result);

            // K5: TextStyle dependency for selected DimStyle mappings
            CheckK5_MissingTextStyleDependency(selected, db, result);

            // K6: Protected style in ReassignThenPurge
            CheckK6_ProtectedPurge(selected, result);

            // K7: large entity count
            CheckK7_LargeEntityCount(selected, result);

            // K8: Create target not found in template after planning (catches race conditions)
            CheckK8_OrphanTarget(selected, templateDim, templateText, result);

            // Every check runs even after an earlier one reports an error, so the user sees all
            // problems in one pass.
            return result;
        }

        // ---------- K2: duplicate creates ----------

        private static void CheckK2_DuplicateCreates(List<StyleMapping> selected, PreflightResult result)
        {
            // Grouping is case-insensitive on both style type and name, so "Std" and "STD" as
            // dimstyle creates clash. A null StyleType groups as an empty type. Mappings without a
            // MappedName are ignored.
            var dupes = selected
                .Where(m => m.Action == StyleRemediationAction.CreateOnly
                         && !string.IsNullOrEmpty(m.MappedName))
                .GroupBy(m => Tuple.Create(
                    (m.StyleType ?? "").ToUpperInvariant(),
                    m.MappedName.ToUpperInvariant()))
                .Where(g => g.Count() > 1);

            foreach (var dup in dupes)
            {
                // Only one issue per clashing group, keyed by the first mapping's name. With three
                // duplicates there is still a single error.
                var first = dup.First();
                result.Errors.Add(new PreflightIssue
                {
                    Code = "K2_DUPLICATE_CREATE",
                    Message = $"Duplicate CreateOnly target '{first.MappedName}' in {first.StyleType}",
                    AffectedMappingKey = first.MappedName
                });
            }
        }

        // ---------- K2(b): Create + Reassign target coexistence ----------

        private static void CheckK2b_CreateReassignRace(List<StyleMapping> selected, PreflightResult result)
        {
            // The name set ignores style type. A textstyle create named "A" also flags a dimstyle
            // reassign to "A".
            var createableNames = new HashSet<string>(
                selected.Where(m => m.Action == StyleRemediationAction.CreateOnly
                                 && !string.IsNullOrEmpty(m.MappedName))
                        .Select(m => m.MappedName),
                StringComparer.OrdinalIgnoreCase);

            foreach (var m in selected)
            {
                if (m.Action != StyleRemediationAction.ReassignToTarget
                    && m.Action != StyleRemediationAction.ReassignThenPurge)
                    continue;
                if (string.IsNullOrEmpty(m.MappedName)) continue;
                // Reassigning to a name that is only created in this batch is allowed, because
                // creates run first. It is reported as a warning, not an error.
                if (!createableNames.Contains(m.MappedName)) continue;

                result.Warnings.Add(new PreflightIssue
                {
                    Code = "K2b_CREATE_REASSIGN_RACE",
                    Message = $"Reassign target '{m.MappedName}' will be created in same batch (order: Create first, then Reassign)",
                    AffectedMappingKey = m.OriginalName ?? m.MappedName
                });
            }
        }

        // ---------- K2(c): normalized name duplicate with drawing DB ----------

        private static void CheckK2c_NormalizedNameDupInDrawing(List<StyleMapping> selected, Database db, PreflightResult result)
        {
            // A null db skips the drawing comparison entirely. No error is raised for it.
            if (db == null) return;
            foreach (var m in selected)
            {
                if (m.Action != StyleRemediationAction.CreateOnly) continue;
                if (string.IsNullOrEmpty(m.MappedName)) continue;
                if (NormalizedExistsInDrawing(m.MappedName, db, m.StyleType))
                {
                    result.Errors.Add(new PreflightIssue
                    {
                        Code = "K2c_NORMALIZED_DB_DUP",
                        Message = $"CreateOnly name '{m.MappedName}' has a normalized duplicate already in drawing (case difference)",
                        AffectedMappingKey = m.MappedName
                    });
                }
            }
        }

        /// <summary>
        /// True only when the drawing holds a name that the normalizer treats as equivalent but
        /// that is not an exact case-insensitive match. An exact match returns false, so creating
        /// over an existing identical name is not reported here.
        /// </summary>
        private static bool NormalizedExistsInDrawing(string name, Database db, string styleType)
        {
            if (string.IsNullOrEmpty(name) || db == null) return false;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Any StyleType other than "textstyle" (case-insensitive), including null, is
                    // checked against the dim style table.
                    if (string.Equals(styleType, "textstyle", StringComparison.OrdinalIgnoreCase))
                    {
                        var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        foreach (ObjectId id in tst)
                        {
                            var rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                            // Names starting with "*" are skipped on both tables, so they can
                            // never trigger this error.
                            if (rec.Name.StartsWith("*")) continue;
                            if (StyleNameNormalizer.IsEquivalent(rec.Name, name) &&
                                !string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase))
                            {
                                tr.Commit();
                                return true;
                            }
                        }
                    }
                    else
                    {
                        var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                        foreach (ObjectId id in dst)
                        {
                            var rec = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                            if (rec.Name.StartsWith("*")) continue;
                            if (StyleNameNormalizer.IsEquivalent(rec.Name, name) &&
                                !string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase))
                            {
                                tr.Commit();
                                return true;
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception) { /* ignore */ }
            return false;
        }

        // ---------- K8: Create target not found in template ----------

        /// <summary>
        /// Verify each non-Skip mapping's MappedName exists in the template standard list.
        /// Catches race conditions where template file was modified between review and apply.
        /// </summary>
        private static void CheckK8_OrphanTarget(List<StyleMapping> selected,
            List<DimStyleStandard> templateDim,
            List<TextStyleStandard> templateText,
            PreflightResult result)
        {
            // A null template list becomes an empty set, so every non-Skip mapping with a
            // MappedName is then reported as orphaned.
            var dimNames = new HashSet<string>(
                (templateDim ?? new List<DimStyleStandard>()).Select(d => d.Name),
                StringComparer.OrdinalIgnoreCase);
            var textNames = new HashSet<string>(
                (templateText ?? new List<TextStyleStandard>()).Select(t => t.Name),
                StringComparer.OrdinalIgnoreCase);

            foreach (var m in selected)
            {
                if (m.Action == StyleRemediationAction.Skip) continue;
                if (string.IsNullOrEmpty(m.MappedName)) continue;

                // The comparison is exact and case-sensitive, unlike K2c. Only "dimstyle" checks
                // dim names, and any other StyleType, including "DimStyle", is looked up among
                // text styles. UpdateInPlace and reassign targets are checked here as well as
                // creates.
                bool found = m.StyleType == "dimstyle"
                    ? dimNames.Contains(m.MappedName)
                    : textNames.Contains(m.MappedName);

                if (!found)
                {
                    result.Errors.Add(new PreflightIssue
                    {
                        Code = "K8_ORPHAN_TARGET",
                        Message = $"Target '{m.MappedName}' not found in template {m.StyleType} list (possible race condition)",
                        AffectedMappingKey = m.OriginalName ?? m.MappedName
                    });
                }
            }
        }

        // ---------- K5: TextStyle dependency ----------

        private static void CheckK5_MissingTextStyleDependency(List<StyleMapping> selected, Database db, PreflightResult result)
        {
            // Without a drawing there is no baseline of existing text styles, so the dependency
            // check is skipped rather than reporting every reference as missing.
            if (db == null) return;

            // Selected dim style mappings (any action but Skip) that carry a target definition.
            var selectedDimMappings = selected
                .Where(m => m.StyleType == "dimstyle"
                         && m.Action != StyleRemediationAction.Skip
                         && m.TargetDimDef != null)
                .ToList();

            // When no dimstyle mapping carries a TargetDimDef, the text style table is never
            // opened.
            if (selectedDimMappings.Count == 0) return;

            // Gather all textstyle names that will exist after apply:
            // - existing textstyles in db
            // - textstyle mappings that are not Skip
            var textAfter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Collect existing textstyle records.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in tst)
                    {
                        var rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (!rec.Name.StartsWith("*")) textAfter.Add(rec.Name);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception)
            {
                // If we can't read, continue with the batch's textstyle names only.
            }

            // Add textstyle mappings that will actually be satisfied.
            foreach (var m in selected)
            {
                if (m.StyleType != "textstyle") continue;
                if (m.Action == StyleRemediationAction.Skip) continue;
                if (string.IsNullOrEmpty(m.MappedName)) continue;
                textAfter.Add(m.MappedName);
            }

            // Check each selected dimstyle Create for TextStyleName reference.
            foreach (var m in selectedDimMappings)
            {
                string refTextName = m.TargetDimDef.TextStyleName;
                // An empty TextStyleName means the dim style names no text style, so there is
                // nothing to resolve.
                if (string.IsNullOrEmpty(refTextName)) continue;

                if (!textAfter.Contains(refTextName))
                {
                    // Not in current textstyle set and not in batch — report unless a normalized equivalent exists.
                    bool hasEquivalentName = textAfter.Any(n =>
                        StyleNameNormalizer.IsEquivalent(n, refTextName));
                    if (!hasEquivalentName)
                    {
                        result.Errors.Add(new PreflightIssue
                        {
                            Code = "K5_MISSING_DEPENDENCY",
                            Message = $"DimStyle '{m.MappedName ?? m.OriginalName}' references TextStyle '{refTextName}' which doesn't exist and won't be created",
                            AffectedMappingKey = m.OriginalName ?? m.MappedName
                        });
                    }
                }
            }
        }

        // ---------- K6: Protected in Purge ----------

        private static void CheckK6_ProtectedPurge(List<StyleMapping> selected, PreflightResult result)
        {
            foreach (var m in selected)
            {
                if (m.Action != StyleRemediationAction.ReassignThenPurge) continue;
                // This is a warning, not an error. The purge step keeps the style, and the
                // reassignment still runs.
                if (m.IsProtected)
                {
                    result.Warnings.Add(new PreflightIssue
                    {
                        Code = "K6_PROTECTED_PURGE",
                        Message = $"Protected style '{m.OriginalName}' cannot be purged. It will be kept after reassignment.",
                        AffectedMappingKey = m.OriginalName
                    });
                }
            }
        }

        // ---------- K7: Large entity count ----------

        private static void CheckK7_LargeEntityCount(List<StyleMapping> selected, PreflightResult result)
        {
            int totalReassign = 0;
            foreach (var m in selected)
            {
                // UpdateInPlace and CreateOnly counts are excluded. Only reassigns move entities.
                if (m.Action == StyleRemediationAction.ReassignToTarget
                    || m.Action == StyleRemediationAction.ReassignThenPurge)
                    totalReassign += m.EntityCount;
            }

            if (totalReassign >= K7HardAbortThreshold)
            {
                result.Errors.Add(new PreflightIssue
                {
                    Code = "K7_HARD_ABORT_RISK",
                    Message = $"Total reassign entity count ({totalReassign}) exceeds safety limit ({K7HardAbortThreshold}). Operation will abort. Reduce selection.",
                    AffectedMappingKey = null
                });
            }
            else if (totalReassign >= K7WarningThreshold)
            {
                result.Warnings.Add(new PreflightIssue
                {
                    Code = "K7_LARGE_ENTITY",
                    Message = $"Large reassign ({totalReassign} entities). Operation may take several seconds.",
                    AffectedMappingKey = null
                });
            }
        }
    }
}
