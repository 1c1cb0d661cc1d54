/*
 * Builds the review rows that pair each style found in the drawing with a standard style,
 * separately for text styles and dimension styles. Each current style is matched in a fixed order:
 * an equivalent name among the standards, then a remembered correction whose target still exists,
 * then the highest-scoring standard, and finally an unmapped Skip row. Each row gets a
 * DiffAnalysis against its target, an initial action, allowed actions computed from the finished
 * row, and one shared read-only list of standard names as its allowed targets. After the current
 * styles, standards left unused become CreateOnly rows. Only text-style rows receive an entity
 * height range and a sample entity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Static factory for StyleMapping objects.
    /// Builds current-to-standard style mapping with full diff analysis,
    /// correction memory, and variable-height expansion.
    /// </summary>
    public static class StyleReviewBuilder
    {
        // ── Build: TextStyle mappings ─────────────────────────────────────

        /// <summary>
        /// Build the full list of text style mappings (one per current style,
        /// plus CreateOnly rows for unmatched standard styles).
        /// Each mapping includes a pre-computed DiffAnalysis.
        /// </summary>
        public static List<StyleMapping> BuildTextStyleMappings(
            List<TextStyleStandard>? currentStyles,
            List<TextStyleStandard>? standardStyles,
            StyleCorrectionReadResult? memory,
            StyleEntityCounts? entityCounts)
        {
            // Null inputs act as empty lists: with no current styles the result holds only
            // CreateOnly rows, and with no standards every current row ends as an unmapped Skip
            // row.
            var current = currentStyles ?? new List<TextStyleStandard>();
            var standards = standardStyles ?? new List<TextStyleStandard>();
            var mappings = new List<StyleMapping>();
            // Case-insensitive set of every standard a current row points at, including suggested
            // rows whose action is Skip, so a suggested target never also gets a CreateOnly row.
            var usedStandards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One read-only collection is built here and shared as AllowedTargets by every row,
            // CreateOnly rows included.
            var standardNames = new ReadOnlyCollection<string>(
                standards.Select(s => s.Name).ToList());

            // Rows keep the order of the current styles; CreateOnly rows are appended after them.
            foreach (var cur in current)
            {
                var m = BuildTextStyleMapping(
                    cur, standards, memory, entityCounts, standardNames);
                mappings.Add(m);
                // Unmapped rows have a null MappedName and so mark no standard as used.
                if (!string.IsNullOrEmpty(m.MappedName))
                    usedStandards.Add(m.MappedName!);
            }

            // Expand variable (Height=0) text styles using entity counts
            foreach (var m in mappings)
            {
                // This pass runs before CreateOnly rows are added, so at this point each row in
                // the list has a current name and the text-style kind, and CreateOnly rows keep
                // their default height range.
                if (m.StyleType == "textstyle" && m.OriginalName != null && entityCounts != null)
                {
                    m.HeightMin = entityCounts.GetHeightMin(m.OriginalName);
                    m.HeightMax = entityCounts.GetHeightMax(m.OriginalName);
                }
            }

            // Add standard styles that have no current match (CreateOnly rows)
            foreach (var std in standards)
            {
                if (usedStandards.Contains(std.Name)) continue;
                // Also excludes a standard that is name-equivalent to some current style but was
                // not the one it mapped to, e.g. when two standards are equivalent to the same
                // current name, only the first is mapped and the second gets no CreateOnly row.
                if (current.Any(c => StyleNameNormalizer.IsEquivalent(c.Name, std.Name))) continue;
                var row = new StyleMapping
                {
                    OriginalName = null,
                    StyleType = "textstyle",
                    Source = "exact",
                    Score = 0,
                    EntityCount = 0,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = false,
                    IsRowLocked = false,
                    CurrentTextDef = null,
                    TargetTextDef = std,
                    Analysis = DiffAnalysis.Empty,
                    AllowedTargets = standardNames,
                    IsSelected = false,
                };
                // MappedName is set before SetAction and ComputeAllowedActions, since the latter
                // receives the whole row.
                row.MappedName = std.Name;
                row.SetAction(StyleRemediationAction.CreateOnly);
                row.AllowedActions = StyleApplier.ComputeAllowedActions(row);
                mappings.Add(row);
            }

            return mappings;
        }

        private static StyleMapping BuildTextStyleMapping(
            TextStyleStandard cur,
            List<TextStyleStandard> standards,
            StyleCorrectionReadResult? memory,
            StyleEntityCounts? entityCounts,
            IReadOnlyList<string> allowedTargets)
        {
            // Zero when no entity counts were supplied; a zero count later forces a suggested
            // match to Skip.
            var entityCount = entityCounts?.GetTextStyleCount(cur.Name) ?? 0;
            var isProtected = StyleApplier.IsProtectedStyleName(cur.Name);

            // ── Exact name match (case-insensitive) ──────────────────────
            var exactMatch = standards.FirstOrDefault(
                s => StyleNameNormalizer.IsEquivalent(s.Name, cur.Name));
            // When several standards are equivalent to the current name, the first in list order
            // wins.
            if (exactMatch != null)
            {
                var diffAnalysis = StyleDiffBuilder.CompareTextStyles(cur, exactMatch);
                var m = new StyleMapping
                {
                    OriginalName = cur.Name,
                    StyleType = "textstyle",
                    Source = "exact",
                    Score = 100,
                    EntityCount = entityCount,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = isProtected,
                    CurrentTextDef = cur,
                    TargetTextDef = exactMatch,
                    Analysis = diffAnalysis,
                    AllowedTargets = allowedTargets,
                    IsSelected = false,
                    MappedName = exactMatch.Name,
                    IsRowLocked = diffAnalysis.Diffs.Count == 0,
                };
                // A row with no differences is locked and skipped, e.g. an equivalent-named style
                // identical to its standard; any difference gives UpdateInPlace.
                var act = diffAnalysis.Diffs.Count == 0
                    ? StyleRemediationAction.Skip
                    : StyleRemediationAction.UpdateInPlace;
                m.SetAction(act);
                m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                // Only hard diffs pre-select the row. A row with only softer diffs still gets
                // UpdateInPlace but starts unselected.
                m.IsSelected = diffAnalysis.HasHardDiff;
                // A new empty sample stands in when counts are missing or hold none for this
                // style, so SampleEntity is never null on this path.
                m.SampleEntity = entityCounts?.GetTextStyleSample(cur.Name) ?? new StyleEntitySample();
                return m;
            }

            // ── Memory hit (only if target still exists in standard) ─────
            if (memory != null)
            {
                // Memory is keyed by the current style name and the style kind.
                if (memory.TryGet(cur.Name, "textstyle",
                    out string? memTarget, out bool memProtected))
                {
                    // Unlike the exact step, the remembered target is matched by plain
                    // case-insensitive equality rather than StyleNameNormalizer equivalence.
                    var memMatch = standards.FirstOrDefault(
                        s => string.Equals(s.Name, memTarget, StringComparison.OrdinalIgnoreCase));
                    if (memMatch != null)
                    {
                        var diffAnalysis = StyleDiffBuilder.CompareTextStyles(cur, memMatch);
                        // Remembered rows start selected and unlocked with score 100, whatever the
                        // diff analysis shows.
                        var m = new StyleMapping
                        {
                            OriginalName = cur.Name,
                            StyleType = "textstyle",
                            Source = "memory",
                            Score = 100,
                            EntityCount = entityCount,
                            IsFromMemory = true,
                            IsXrefDependent = false,
                            IsProtected = isProtected,
                            CurrentTextDef = cur,
                            TargetTextDef = memMatch,
                            Analysis = diffAnalysis,
                            AllowedTargets = allowedTargets,
                            IsSelected = true,
                            IsRowLocked = false,
                            MappedName = memMatch.Name,
                        };
                        // The action comes from StyleApplier.ResolveAction rather than from the
                        // diffs, unlike the exact-match path.
                        var memAct = StyleApplier.ResolveAction(
                            cur.Name, memMatch.Name, "textstyle",
                            StyleStatus.SafeNormalize, false, entityCount);
                        m.SetAction(memAct);
                        m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                        m.SampleEntity = entityCounts?.GetTextStyleSample(cur.Name) ?? new StyleEntitySample();
                        return m;
                    }
                    // Stale memory -- fall through to suggested.
                }
            }

            // ── Suggested match (best score above 0) ─────────────────────
            TextStyleStandard? bestMatch = null;
            // Starting at zero with a strict comparison means only positive scores are picked, and
            // on a tie the earliest standard in the list wins.
            int bestScore = 0;
            foreach (var s in standards)
            {
                var score = StyleMatchScorer.ScoreTextStyle(cur, s);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMatch = s;
                }
            }

            // No standard scored above zero: the row has no target, an empty analysis and Skip.
            if (bestScore <= 0 || bestMatch == null)
            {
                var m = new StyleMapping
                {
                    OriginalName = cur.Name,
                    StyleType = "textstyle",
                    Source = "suggested",
                    Score = 0,
                    EntityCount = entityCount,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = isProtected,
                    CurrentTextDef = cur,
                    TargetTextDef = null,
                    Analysis = DiffAnalysis.Empty,
                    AllowedTargets = allowedTargets,
                    IsSelected = false,
                    IsRowLocked = false,
                    MappedName = null,
                };
                m.SetAction(StyleRemediationAction.Skip);
                m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                m.SampleEntity = entityCounts?.GetTextStyleSample(cur.Name) ?? new StyleEntitySample();
                return m;
            }

            // The diff is computed even when the action will be Skip, so the row can still show
            // how the suggested target differs.
            var suggestedDiff = StyleDiffBuilder.CompareTextStyles(cur, bestMatch);
            var aboveThreshold = StyleMatchScorer.IsAboveThreshold(bestScore);
            var suggestedMapping = new StyleMapping
            {
                OriginalName = cur.Name,
                StyleType = "textstyle",
                Source = "suggested",
                Score = bestScore,
                EntityCount = entityCount,
                IsFromMemory = false,
                IsXrefDependent = false,
                IsProtected = isProtected,
                CurrentTextDef = cur,
                TargetTextDef = bestMatch,
                Analysis = suggestedDiff,
                AllowedTargets = allowedTargets,
                IsSelected = false,
                IsRowLocked = false,
                MappedName = bestMatch.Name,
            };
            // Unused styles always skip, e.g. a score above threshold with zero entities still
            // gives Skip; with entities, only a score above threshold gets a resolved action,
            // anything lower gives Skip.
            var sugAct = entityCount == 0
                ? StyleRemediationAction.Skip
                : aboveThreshold
                    ? StyleApplier.ResolveAction(
                        cur.Name, bestMatch.Name, "textstyle",
                        StyleStatus.SafeNormalize, false, entityCount)
                    : StyleRemediationAction.Skip;
            suggestedMapping.SetAction(sugAct);
            suggestedMapping.AllowedActions = StyleApplier.ComputeAllowedActions(suggestedMapping);
            // Every text-style path that returns a row for a current style also attaches a sample,
            // defaulting to an empty one.
            suggestedMapping.SampleEntity = entityCounts?.GetTextStyleSample(cur.Name) ?? new StyleEntitySample();
            return suggestedMapping;
        }

        // ── Build: DimStyle mappings ──────────────────────────────────────

        /// <summary>
        /// Build the full list of dimension style mappings (one per current style,
        /// plus CreateOnly rows for unmatched standard styles).
        /// Each mapping includes a pre-computed DiffAnalysis.
        /// </summary>
        public static List<StyleMapping> BuildDimStyleMappings(
            List<DimStyleStandard>? currentStyles,
            List<DimStyleStandard>? standardStyles,
            StyleCorrectionReadResult? memory,
            StyleEntityCounts? entityCounts)
        {
            // Mirrors BuildTextStyleMappings, including null-as-empty inputs and the shared
            // allowed-target list, but there is no height-expansion pass for dimension styles.
            var current = currentStyles ?? new List<DimStyleStandard>();
            var standards = standardStyles ?? new List<DimStyleStandard>();
            var mappings = new List<StyleMapping>();
            var usedStandards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var standardNames = new ReadOnlyCollection<string>(
                standards.Select(s => s.Name).ToList());

            foreach (var cur in current)
            {
                var m = BuildDimStyleMapping(
                    cur, standards, memory, entityCounts, standardNames);
                mappings.Add(m);
                // Rows whose suggestion resolved to Skip still mark their standard as used,
                // keeping it out of the CreateOnly rows.
                if (!string.IsNullOrEmpty(m.MappedName))
                    usedStandards.Add(m.MappedName!);
            }

            // Add standard styles that have no current match (CreateOnly rows)
            foreach (var std in standards)
            {
                if (usedStandards.Contains(std.Name)) continue;
                // Keeps out standards that are equivalent to a current style even when that style
                // mapped to a different standard.
                if (current.Any(c => StyleNameNormalizer.IsEquivalent(c.Name, std.Name))) continue;
                var row = new StyleMapping
                {
                    OriginalName = null,
                    StyleType = "dimstyle",
                    Source = "exact",
                    Score = 0,
                    EntityCount = 0,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = false,
                    IsRowLocked = false,
                    CurrentDimDef = null,
                    TargetDimDef = std,
                    Analysis = DiffAnalysis.Empty,
                    AllowedTargets = standardNames,
                    IsSelected = false,
                };
                // CreateOnly rows report Source "exact" with score 0 and no current definition;
                // only TargetDimDef is set.
                row.MappedName = std.Name;
                row.SetAction(StyleRemediationAction.CreateOnly);
                row.AllowedActions = StyleApplier.ComputeAllowedActions(row);
                mappings.Add(row);
            }

            return mappings;
        }

        private static StyleMapping BuildDimStyleMapping(
            DimStyleStandard cur,
            List<DimStyleStandard> standards,
            StyleCorrectionReadResult? memory,
            StyleEntityCounts? entityCounts,
            IReadOnlyList<string> allowedTargets)
        {
            // Zero when counts are missing, which makes any suggested match Skip below.
            var entityCount = entityCounts?.GetDimStyleCount(cur.Name) ?? 0;
            var isProtected = StyleApplier.IsProtectedStyleName(cur.Name);

            // ── Exact name match (case-insensitive) ──────────────────────
            var exactMatch = standards.FirstOrDefault(
                s => StyleNameNormalizer.IsEquivalent(s.Name, cur.Name));
            // First equivalent standard in list order wins; no sample entity is attached on any
            // dimension-style path.
            if (exactMatch != null)
            {
                var diffAnalysis = StyleDiffBuilder.CompareDimStyles(cur, exactMatch);
                var m = new StyleMapping
                {
                    OriginalName = cur.Name,
                    StyleType = "dimstyle",
                    Source = "exact",
                    Score = 100,
                    EntityCount = entityCount,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = isProtected,
                    CurrentDimDef = cur,
                    TargetDimDef = exactMatch,
                    Analysis = diffAnalysis,
                    AllowedTargets = allowedTargets,
                    IsSelected = false,
                    MappedName = exactMatch.Name,
                    IsRowLocked = diffAnalysis.Diffs.Count == 0,
                };
                // No differences gives a locked Skip row; any difference gives UpdateInPlace, and
                // only a hard difference preselects the row.
                var act = diffAnalysis.Diffs.Count == 0
                    ? StyleRemediationAction.Skip
                    : StyleRemediationAction.UpdateInPlace;
                m.SetAction(act);
                m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                // Auto-select: style exists but has a hard difference from standard
                m.IsSelected = diffAnalysis.HasHardDiff;
                return m;
            }

            // ── Memory hit (only if target still exists in standard) ─────
            if (memory != null)
            {
                if (memory.TryGet(cur.Name, "dimstyle",
                    out string? memTarget, out bool memProtected))
                {
                    // Matched by plain case-insensitive equality, so a remembered name that is
                    // only normalizer-equivalent to a standard falls through to scoring.
                    var memMatch = standards.FirstOrDefault(
                        s => string.Equals(s.Name, memTarget, StringComparison.OrdinalIgnoreCase));
                    if (memMatch != null)
                    {
                        var diffAnalysis = StyleDiffBuilder.CompareDimStyles(cur, memMatch);
                        var m = new StyleMapping
                        {
                            OriginalName = cur.Name,
                            StyleType = "dimstyle",
                            Source = "memory",
                            Score = 100,
                            EntityCount = entityCount,
                            IsFromMemory = true,
                            IsXrefDependent = false,
                            IsProtected = isProtected,
                            CurrentDimDef = cur,
                            TargetDimDef = memMatch,
                            Analysis = diffAnalysis,
                            AllowedTargets = allowedTargets,
                            IsSelected = true,
                            IsRowLocked = false,
                            MappedName = memMatch.Name,
                        };
                        // As for text styles, the remembered row's action comes from
                        // ResolveAction, and the row starts selected whatever the diffs show.
                        var memAct = StyleApplier.ResolveAction(
                            cur.Name, memMatch.Name, "dimstyle",
                            StyleStatus.SafeNormalize, false, entityCount);
                        m.SetAction(memAct);
                        m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                        return m;
                    }
                    // Stale memory -- fall through to suggested.
                }
            }

            // ── Suggested match (best score above 0) ─────────────────────
            DimStyleStandard? bestMatch = null;
            // Strict comparison from zero: ties keep the earliest standard and non-positive scores
            // are never chosen.
            int bestScore = 0;
            foreach (var s in standards)
            {
                var score = StyleMatchScorer.ScoreDimStyle(cur, s);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMatch = s;
                }
            }

            // No positive score leaves the row unmapped with an empty analysis and Skip.
            if (bestScore <= 0 || bestMatch == null)
            {
                var m = new StyleMapping
                {
                    OriginalName = cur.Name,
                    StyleType = "dimstyle",
                    Source = "suggested",
                    Score = 0,
                    EntityCount = entityCount,
                    IsFromMemory = false,
                    IsXrefDependent = false,
                    IsProtected = isProtected,
                    CurrentDimDef = cur,
                    TargetDimDef = null,
                    Analysis = DiffAnalysis.Empty,
                    AllowedTargets = allowedTargets,
                    IsSelected = false,
                    IsRowLocked = false,
                    MappedName = null,
                };
                m.SetAction(StyleRemediationAction.Skip);
                m.AllowedActions = StyleApplier.ComputeAllowedActions(m);
                return m;
            }

            var suggestedDiff = StyleDiffBuilder.CompareDimStyles(cur, bestMatch);
            var aboveThreshold = StyleMatchScorer.IsAboveThreshold(bestScore);
            var suggestedMapping = new StyleMapping
            {
                OriginalName = cur.Name,
                StyleType = "dimstyle",
                Source = "suggested",
                Score = bestScore,
                EntityCount = entityCount,
                IsFromMemory = false,
                IsXrefDependent = false,
                IsProtected = isProtected,
                CurrentDimDef = cur,
                TargetDimDef = bestMatch,
                Analysis = suggestedDiff,
                AllowedTargets = allowedTargets,
                IsSelected = false,
                IsRowLocked = false,
                MappedName = bestMatch.Name,
            };
            // Zero entities or a score not above threshold give Skip; only a used style with a
            // strong enough match gets a resolved action.
            var sugAct = entityCount == 0
                ? StyleRemediationAction.Skip
                : aboveThreshold
                    ? StyleApplier.ResolveAction(
                        cur.Name, bestMatch.Name, "dimstyle",
                        StyleStatus.SafeNormalize, false, entityCount)
                    : StyleRemediationAction.Skip;
            suggestedMapping.SetAction(sugAct);
            suggestedMapping.AllowedActions = StyleApplier.ComputeAllowedActions(suggestedMapping);
            // The returned row keeps its MappedName even when the action is Skip, which the caller
            // relies on to mark the standard as used.
            return suggestedMapping;
        }
    }
}
