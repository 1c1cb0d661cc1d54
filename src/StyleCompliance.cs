using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{

    // ------------------------------------------------------------
    // Style Compliance Report - Diff Builders
    // ------------------------------------------------------------


    /// <summary>
    /// Builds PropertyDiff analyses comparing two style records.
    /// </summary>
    public static class StyleDiffBuilder
    {
        /// <summary>
        /// Compares two text styles and produces a categorized diff analysis.
        /// </summary>
        /// <param name="current">The style as it exists in the drawing</param>
        /// <param name="standard">The target standard style (e.g., from profile)</param>
        /// <returns>Diff analysis with all property-level differences</returns>
        public static DiffAnalysis CompareTextStyles(TextStyleStandard current, TextStyleStandard standard)
        {
            var diffs = new List<PropertyDiff>();

            if (!StyleFontResolver.IsEquivalent(current.FontName, standard.FontName))
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "FontName",
                    CurrentValue = current.FontName ?? "",
                    StandardValue = standard.FontName ?? "",
                    Category = DiffCategory.HardStandard
                });

            if (!string.Equals(current.BigFontName ?? "", standard.BigFontName ?? "", StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "BigFontName",
                    CurrentValue = current.BigFontName ?? "",
                    StandardValue = standard.BigFontName ?? "",
                    Category = DiffCategory.HardStandard
                });

            // Height: only flag if standard specifies a fixed height (> 0)
            if (standard.Height > 0 && Math.Abs(current.Height - standard.Height) > 0.01)
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Height",
                    CurrentValue = current.Height.ToString("G4"),
                    StandardValue = standard.Height.ToString("G4"),
                    Category = DiffCategory.Preserve
                });

            if (Math.Abs(current.WidthFactor - standard.WidthFactor) > 0.01)
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "WidthFactor",
                    CurrentValue = current.WidthFactor.ToString("G3"),
                    StandardValue = standard.WidthFactor.ToString("G3"),
                    Category = DiffCategory.Preserve
                });

            if (Math.Abs(current.ObliqueAngle - standard.ObliqueAngle) > 0.01)
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "ObliqueAngle",
                    CurrentValue = current.ObliqueAngle.ToString("G3"),
                    StandardValue = standard.ObliqueAngle.ToString("G3"),
                    Category = DiffCategory.Preserve
                });

            return BuildAnalysis(diffs);
        }

        /// <summary>
        /// Compares two dimension styles and produces a categorized diff analysis.
        /// </summary>
        /// <param name="current">The style as it exists in the drawing</param>
        /// <param name="standard">The target standard style (e.g., from preset)</param>
        /// <returns>Diff analysis with all property-level differences</returns>
        public static DiffAnalysis CompareDimStyles(DimStyleStandard current, DimStyleStandard standard)
        {
            var diffs = new List<PropertyDiff>();

            // Hard standards
            AddIfDifferent(diffs, "UnitFormat", current.UnitFormat, standard.UnitFormat, DiffCategory.HardStandard);
            AddIfDifferent(diffs, "Precision", current.Precision, standard.Precision, DiffCategory.HardStandard);
            AddIfDifferent(diffs, "TolerancePrecision", current.TolerancePrecision, standard.TolerancePrecision, DiffCategory.HardStandard);
            AddIfDifferent(diffs, "LinearScaleFactor", current.LinearScaleFactor, standard.LinearScaleFactor, DiffCategory.HardStandard);

            // Standards to preserve (annotation scale friendly)
            AddIfDifferent(diffs, "TextHeight", current.TextHeight, standard.TextHeight, DiffCategory.Preserve);
            AddIfDifferent(diffs, "ArrowSize", current.ArrowSize, standard.ArrowSize, DiffCategory.Preserve);
            AddIfDifferent(diffs, "DimScale", current.DimScale, standard.DimScale, DiffCategory.Preserve);
            AddIfDifferent(diffs, "ExtensionLineOffset", current.ExtensionLineOffset, standard.ExtensionLineOffset, DiffCategory.Preserve);
            AddIfDifferent(diffs, "ExtensionLineExtension", current.ExtensionLineExtension, standard.ExtensionLineExtension, DiffCategory.Preserve);
            AddIfDifferent(diffs, "DimensionLineGap", current.DimensionLineGap, standard.DimensionLineGap, DiffCategory.Preserve);

            // String values
            if (!string.Equals(current.TextStyleName ?? "", standard.TextStyleName ?? "", StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "TextStyleName",
                    CurrentValue = current.TextStyleName ?? "",
                    StandardValue = standard.TextStyleName ?? "",
                    Category = DiffCategory.Review
                });

            if (!string.Equals(current.ArrowBlock1 ?? "", standard.ArrowBlock1 ?? "", StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "ArrowBlock1",
                    CurrentValue = current.ArrowBlock1 ?? "",
                    StandardValue = standard.ArrowBlock1 ?? "",
                    Category = DiffCategory.Review
                });

            // Color differences (informational)
            AddIfDifferent(diffs, "DimensionLineColor", current.DimensionLineColor, standard.DimensionLineColor, DiffCategory.Informational);
            AddIfDifferent(diffs, "TextColor", current.TextColor, standard.TextColor, DiffCategory.Informational);

            return BuildAnalysis(diffs);
        }

        private static DiffAnalysis BuildAnalysis(List<PropertyDiff> diffs)
        {
            return new DiffAnalysis
            {
                Diffs = diffs,
                HasHardDiff = diffs.Any(d => d.Category == DiffCategory.HardStandard),
                HasReviewDiff = diffs.Any(d => d.Category == DiffCategory.Review),
                HasOnlyPreserveOrInfo = diffs.All(d => d.Category == DiffCategory.Preserve || d.Category == DiffCategory.Informational)
            };
        }

        private static void AddIfDifferent(List<PropertyDiff> diffs, string name, int current, int standard, DiffCategory category)
        {
            if (current != standard)
                diffs.Add(new PropertyDiff
                {
                    PropertyName = name,
                    CurrentValue = current.ToString(),
                    StandardValue = standard.ToString(),
                    Category = category
                });
        }

        private static void AddIfDifferent(List<PropertyDiff> diffs, string name, double current, double standard, DiffCategory category, double tolerance = 0.001)
        {
            if (Math.Abs(current - standard) > tolerance)
                diffs.Add(new PropertyDiff
                {
                    PropertyName = name,
                    CurrentValue = current.ToString("G4"),
                    StandardValue = standard.ToString("G4"),
                    Category = category
                });
        }
    }


    /// <summary>
    /// Reassigns entity references from old styles to new styles within a single DWG transaction.
    /// Used during preset transition to prevent entities from referencing deleted styles.
    /// </summary>
    public class StyleEntityReassigner
    {
        /// <summary>
        /// Hard safety cap on the number of entities traversed during layout iteration.
        /// Prevents CPU spinning and I/O saturation on extremely large drawings (200K+).
        /// </summary>
        private const int MaxEntityTraversal = 200_000;

        /// <summary>
        /// Reassigns entity references from old styles to new styles within a single DWG transaction.
        /// </summary>
        public static StyleReassignResult ReassignEntities(
            Database db, Transaction tr,
            List<StyleReassignmentEntry> map)
        {
            var result = new StyleReassignResult { IsComplete = true };

            if (map == null || map.Count == 0)
                return result;

            // Build lookup tables from the reassignment map
            var dimStyleTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            var textStyleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

            var dimMap = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var textMap = new Dictionary<ObjectId, ObjectId>();

            foreach (var entry in map)
            {
                try
                {
                    if (entry.IsDimStyle)
                    {
                        if (dimStyleTable.Has(entry.OldStyleName) && dimStyleTable.Has(entry.NewStyleName))
                            dimMap[entry.OldStyleName] = dimStyleTable[entry.NewStyleName];
                    }
                    else
                    {
                        if (textStyleTable.Has(entry.OldStyleName) && textStyleTable.Has(entry.NewStyleName))
                            textMap[textStyleTable[entry.OldStyleName]] = textStyleTable[entry.NewStyleName];
                    }
                }
                catch (Exception)
                {
                }
            }

            if (dimMap.Count == 0 && textMap.Count == 0)
                return result;

            // Pre-fetch new text style heights for non-annotative reassigned texts.
            // Avoids per-entity style lookups during the entity loop (performance).
            // Must be built before the main traversal because it reads AcDbTextStyleTableRecord.
            var newTextStyleHeights = new Dictionary<ObjectId, double>();
            foreach (var newTextStyleId in textMap.Values)
            {
                if (!newTextStyleHeights.ContainsKey(newTextStyleId))
                {
                    try
                    {
                        var tsr = (TextStyleTableRecord)tr.GetObject(newTextStyleId, OpenMode.ForRead);
                        newTextStyleHeights[newTextStyleId] = tsr.TextSize;
                    }
                    catch
                    {
                        newTextStyleHeights[newTextStyleId] = 0;
                    }
                }
            }

            // Open all layouts for write and process entities.
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            int entityCount = 0;

            foreach (ObjectId blockId in blockTable)
            {
                if (entityCount >= MaxEntityTraversal)
                {
                    result.IsComplete = false;
                    result.AbortReason = $"Entity traversal safety limit reached ({MaxEntityTraversal}). " +
                        $"Style remediation aborted to prevent partial state.";
                    return result;
                }

                BlockTableRecord btr;
                try { btr = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead); }
                catch { continue; }

                foreach (ObjectId id in btr)
                {
                    if (entityCount >= MaxEntityTraversal)
                    {
                        result.IsComplete = false;
                        result.AbortReason = $"Entity traversal safety limit reached ({MaxEntityTraversal}). " +
                            $"Style remediation aborted to prevent partial state.";
                        return result;
                    }

                    entityCount++;

                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        if (ent is Dimension dim)
                        {
                            string currentStyleName = dim.DimensionStyleName;
                            if (currentStyleName != null && dimMap.TryGetValue(currentStyleName, out var newDimStyleId))
                            {
                                try
                                {
                                    dim.UpgradeOpen();
                                    dim.DimensionStyle = newDimStyleId;
                                    result.DimensionsReassigned++;
                                }
                                catch (Exception)
                                {
                                    result.Errors++;
                                }
                            }
                        }
                        else if (ent is DBText text)
                        {
                            if (textMap.TryGetValue(text.TextStyleId, out var newTextStyleId))
                            {
                                try
                                {
                                    text.UpgradeOpen();
                                    text.TextStyleId = newTextStyleId;

                                    if (newTextStyleHeights.TryGetValue(newTextStyleId, out double styleH) && styleH > 0 && text.Annotative != AnnotativeStates.True)
                                    {
                                        if (Math.Abs(text.Height - styleH) > 0.001)
                                        {
                                            text.Height = styleH;
                                            result.OverridesReset++;
                                        }
                                    }
                                    result.TextsReassigned++;
                                }
                                catch (Exception)
                                {
                                    result.Errors++;
                                }
                            }
                        }
                        else if (ent is MText mtext)
                        {
                            if (textMap.TryGetValue(mtext.TextStyleId, out var newTextStyleId))
                            {
                                try
                                {
                                    mtext.UpgradeOpen();
                                    mtext.TextStyleId = newTextStyleId;

                                    if (newTextStyleHeights.TryGetValue(newTextStyleId, out double styleH) && styleH > 0 && mtext.Annotative != AnnotativeStates.True)
                                    {
                                        if (Math.Abs(mtext.TextHeight - styleH) > 0.001)
                                        {
                                            mtext.TextHeight = styleH;
                                            result.OverridesReset++;
                                        }
                                    }
                                    result.TextsReassigned++;
                                }
                                catch (Exception)
                                {
                                    result.Errors++;
                                }
                            }
                        }
                        else if (ent is AttributeDefinition attDef)
                        {
                            if (textMap.TryGetValue(attDef.TextStyleId, out var newTextStyleId))
                            {
                                try
                                {
                                    attDef.UpgradeOpen();
                                    attDef.TextStyleId = newTextStyleId;

                                    if (newTextStyleHeights.TryGetValue(newTextStyleId, out double styleH) && styleH > 0 && attDef.Annotative != AnnotativeStates.True)
                                    {
                                        if (Math.Abs(attDef.Height - styleH) > 0.001)
                                        {
                                            attDef.Height = styleH;
                                            result.OverridesReset++;
                                        }
                                    }
                                    result.TextsReassigned++;
                                }
                                catch (Exception)
                                {
                                    result.Errors++;
                                }
                            }
                        }
                        else if (ent is BlockReference blockRef)
                        {
                            // Attribute references belong to the block reference, not to a block record.
                            foreach (ObjectId attId in blockRef.AttributeCollection)
                            {
                                if (!(tr.GetObject(attId, OpenMode.ForRead) is AttributeReference attRef)) continue;
                                if (textMap.TryGetValue(attRef.TextStyleId, out var newTextStyleId))
                                {
                                    try
                                    {
                                        attRef.UpgradeOpen();
                                        attRef.TextStyleId = newTextStyleId;

                                        if (newTextStyleHeights.TryGetValue(newTextStyleId, out double styleH) && styleH > 0 && attRef.Annotative != AnnotativeStates.True)
                                        {
                                            if (Math.Abs(attRef.Height - styleH) > 0.001)
                                            {
                                                attRef.Height = styleH;
                                                result.OverridesReset++;
                                            }
                                        }
                                        result.TextsReassigned++;
                                    }
                                    catch (Exception)
                                    {
                                        result.Errors++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        result.Errors++;
                    }
                }
            }

            result.EntitiesTraversed = entityCount;
            return result;
        }

        /// <summary>
        /// Executes entity reassignment in a new DWG transaction.
        /// </summary>
        public static StyleReassignResult ReassignEntities(
            Database db,
            List<StyleReassignmentEntry> map)
        {
            var result = new StyleReassignResult { IsComplete = true };
            if (map == null || map.Count == 0)
                return result;

            try
            {
                using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    result = ReassignEntities(db, tr, map);
                    // Only commit if traversal completed — partial commits leave inconsistent state
                    if (result.IsComplete)
                    {
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                result.TransactionFailed = true;
                result.IsComplete = false;
                result.AbortReason = ex.Message;
            }

            return result;
        }
    }

    /// <summary>
    /// Represents a single style reassignment: from old style name to new standard style name.
    /// </summary>
    public class StyleReassignmentEntry
    {
        /// <summary>
        /// The name of the style currently referenced by entities.
        /// </summary>
        public string OldStyleName { get; set; }

        /// <summary>
        /// The name of the new standard style to assign.
        /// </summary>
        public string NewStyleName { get; set; }

        /// <summary>
        /// True if this is a dimension style reassignment; false for text style.
        /// </summary>
        public bool IsDimStyle { get; set; }
    }

    /// <summary>
    /// Result of entity reassignment with per-entity-type counts and error tracking.
    /// </summary>
    public class StyleReassignResult
    {
        /// <summary>
        /// Number of dimension entities successfully reassigned to new styles.
        /// </summary>
        public int DimensionsReassigned { get; set; }

        /// <summary>
        /// Number of text/mtext entities successfully reassigned to new styles.
        /// </summary>
        public int TextsReassigned { get; set; }

        /// <summary>
        /// Number of text entities whose absolute height was reset after style reassignment.
        /// DBText stores height as an absolute value, so changing TextStyleId alone leaves the
        /// old height intact -- this counts entities that needed the explicit reset.
        /// </summary>
        public int OverridesReset { get; set; }

        /// <summary>
        /// Number of entities that failed reassignment or threw exceptions.
        /// </summary>
        public int Errors { get; set; }

        /// <summary>
        /// Total number of entities successfully updated.
        /// </summary>
        public int Total => DimensionsReassigned + TextsReassigned;

        /// <summary>
        /// Total number of Entity objects traversed during layout iteration.
        /// </summary>
        public int EntitiesTraversed { get; set; }

        /// <summary>
        /// True if the reassignment completed without exceeding the safety cap.
        /// False if traversal was aborted early to prevent runtime instability.
        /// </summary>
        public bool IsComplete { get; set; } = true;

        /// <summary>
        /// True if the transaction itself failed (e.g., commit error, AutoCAD internal error).
        /// Distinguishes between entity-level errors (which allow partial reassignment) and
        /// transaction-level failures (which require full UI reset).
        /// </summary>
        public bool TransactionFailed { get; set; }

        /// <summary>
        /// Human-readable reason for early abort (shown to user if IsComplete=false).
        /// </summary>
        public string AbortReason { get; set; }
    }

    /// <summary>
    /// Scans all entities in a drawing and counts how many reference each dimension and text style.
    /// Used by the style compliance report to warn the user about collateral impact before
    /// performing destructive remediation (e.g., text height normalization).
    /// </summary>
    public class StyleEntityScanner
    {
        private const int MaxEntitiesScanned = 50_000;

        /// <summary>
        /// Scans the drawing database for entity references to styles and annotative scaling.
        /// Iterates all layouts (Model + Paper Space blocks) and all entities in each,
        /// counting how many reference each dimension/text style plus noncompliance tracking.
        /// </summary>
        public static StyleEntityCounts ScanEntityStyleUsage(Database db)
        {
            var counts = new StyleEntityCounts();

            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    int entityCount = 0;

                    foreach (ObjectId blockId in blockTable)
                    {
                        if (entityCount >= MaxEntitiesScanned) break;

                        BlockTableRecord btr;
                        try
                        {
                            btr = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Only scan layout block records (Model + Paper Space) to avoid
                        // referenced-content footprint on xref/block-heavy drawings.
                        if (!btr.IsLayout) continue;

                        foreach (ObjectId id in btr)
                        {
                            if (entityCount >= MaxEntitiesScanned) break;
                            entityCount++;

                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent == null) continue;

                                if (ent is Dimension dim)
                                {
                                    string styleName = ResolveDimensionStyleName(dim, tr);
                                    counts.IncrementDimStyle(styleName);

                                    if (IsEntityAnnotative(ent))
                                        counts.IncrementAnnotative(ent.Layer);
                                }
                                else if (ent is DBText text)
                                {
                                    string styleName = ResolveTextStyleName(text.TextStyleId, tr);
                                    counts.IncrementTextStyle(styleName);

                                    // Compare entity height vs matched style height
                                    double styleHeight = GetTextStyleHeight(text.TextStyleId, tr);
                                    if (text.Height > 0 && styleHeight > 0 &&
                                        Math.Abs(text.Height - styleHeight) > 0.001)
                                    {
                                        counts.IncrementTextHeightOverride(styleName);
                                    }

                                    // Track entity height per style
                                    counts.TrackEntityHeight(styleName, text.Height);

                                    // Capture text sample for inspection (single clean sample per style)
                                    if (!counts.HasTextStyleSample(styleName))
                                    {
                                        double actualWidthFactor = GetTextStyleWidthFactor(text.TextStyleId, tr);
                                        double actualOblique = GetTextStyleObliqueAngle(text.TextStyleId, tr);
                                        counts.CaptureTextStyleSample(styleName,
                                            CreateTextSample(
                                                text.TextString, text.Height, text.WidthFactor, text.Oblique,
                                                styleHeight, actualWidthFactor, actualOblique));
                                    }

                                    if (IsEntityAnnotative(ent))
                                        counts.IncrementAnnotative(ent.Layer);
                                }
                                else if (ent is MText mtext)
                                {
                                    string styleName = ResolveTextStyleName(mtext.TextStyleId, tr);
                                    counts.IncrementTextStyle(styleName);

                                    // Compare entity height vs matched style height
                                    double styleHeight = GetTextStyleHeight(mtext.TextStyleId, tr);
                                    if (mtext.TextHeight > 0 && styleHeight > 0 &&
                                        Math.Abs(mtext.TextHeight - styleHeight) > 0.001)
                                    {
                                        counts.IncrementTextHeightOverride(styleName);
                                    }

                                    // Track entity height per style
                                    counts.TrackEntityHeight(styleName, mtext.TextHeight);

                                    // Capture text sample for inspection
                                    if (!counts.HasTextStyleSample(styleName))
                                    {
                                        double actualWidthFactor = GetTextStyleWidthFactor(mtext.TextStyleId, tr);
                                        double actualOblique = GetTextStyleObliqueAngle(mtext.TextStyleId, tr);
                                        counts.CaptureTextStyleSample(styleName,
                                            CreateTextSample(
                                                StripMTextFormatting(mtext.Contents),
                                                mtext.TextHeight,
                                                actualWidthFactor,
                                                actualOblique,
                                                styleHeight,
                                                actualWidthFactor,
                                                actualOblique));
                                    }

                                    if (IsEntityAnnotative(ent))
                                        counts.IncrementAnnotative(ent.Layer);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    tr.Commit();
                }
            }
            catch (Exception)
            {
            }

            return counts;
        }

        private static string ResolveDimensionStyleName(Dimension dim, Transaction tr)
        {
            try
            {
                if (dim.DimensionStyle != ObjectId.Null)
                {
                    var dimStyleRec = tr.GetObject(dim.DimensionStyle, OpenMode.ForRead) as DimStyleTableRecord;
                    return dimStyleRec?.Name ?? "Standard";
                }
                return dim.DimensionStyleName ?? "Standard";
            }
            catch (Exception)
            {
                return "Standard";
            }
        }

        private static string ResolveTextStyleName(ObjectId textStyleId, Transaction tr)
        {
            try
            {
                if (textStyleId != ObjectId.Null)
                {
                    var textRec = tr.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    return textRec?.Name ?? "Standard";
                }
                return "Standard";
            }
            catch (Exception)
            {
                return "Standard";
            }
        }

        private static double GetTextStyleHeight(ObjectId textStyleId, Transaction tr)
        {
            try
            {
                if (textStyleId != ObjectId.Null)
                {
                    var textRec = tr.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    return textRec?.TextSize ?? 0;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Checks whether an entity is annotative.
        /// </summary>
        private static bool IsEntityAnnotative(Entity ent)
        {
            try
            {
                return ent.Annotative == AnnotativeStates.True;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a text sample snippet, truncating to 40 chars total.
        /// Computes override diffs between actual entity values and style-table values.
        /// </summary>
        private static StyleEntitySample CreateTextSample(
            string text, double actualHeight, double actualWidthFactor, double actualOblique,
            double styleHeight, double styleWidthFactor, double styleOblique)
        {
            string snippet = text ?? "";
            if (snippet.Length > StyleEntitySample.MaxDisplayLength)
                snippet = snippet.Substring(0, StyleEntitySample.MaxDisplayLength) + "...";

            bool hasHeightOverride = actualHeight > 0 && styleHeight > 0 &&
                Math.Abs(actualHeight - styleHeight) > 0.001;
            bool hasWidthOverride = Math.Abs(actualWidthFactor - styleWidthFactor) > 0.001;
            bool hasObliqueOverride = Math.Abs(actualOblique - styleOblique) > 0.001;

            var parts = new List<string>();
            if (hasHeightOverride) parts.Add($"Height: {actualHeight:G4} (style: {styleHeight:G4})");
            if (hasWidthOverride) parts.Add($"Width: {actualWidthFactor:G3} (style: {styleWidthFactor:G3})");
            if (hasObliqueOverride) parts.Add($"Oblique: {actualOblique:G3} (style: {styleOblique:G3})");

            return new StyleEntitySample
            {
                TextContent = snippet,
                ActualHeight = actualHeight,
                ActualWidthFactor = actualWidthFactor,
                ActualObliqueAngle = actualOblique,
                StyleHeight = styleHeight,
                StyleWidthFactor = styleWidthFactor,
                StyleObliqueAngle = styleOblique,
                HasHeightOverride = hasHeightOverride,
                HasWidthFactorOverride = hasWidthOverride,
                HasObliqueAngleOverride = hasObliqueOverride,
                OverrideSummary = parts.Count > 0 ? string.Join(", ", parts) : null
            };
        }

        /// <summary>
        /// Gets the width factor from a text style's table record.
        /// </summary>
        private static double GetTextStyleWidthFactor(ObjectId textStyleId, Transaction tr)
        {
            try
            {
                if (textStyleId != ObjectId.Null)
                {
                    var textRec = tr.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    return textRec?.XScale ?? 1.0;
                }
            }
            catch
            {
            }
            return 1.0;
        }

        /// <summary>
        /// Gets the oblique angle from a text style's table record.
        /// </summary>
        private static double GetTextStyleObliqueAngle(ObjectId textStyleId, Transaction tr)
        {
            try
            {
                if (textStyleId != ObjectId.Null)
                {
                    var textRec = tr.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    return textRec?.ObliquingAngle ?? 0.0;
                }
            }
            catch
            {
            }
            return 0.0;
        }

        /// <summary>
        /// Strips MText formatting codes (\pxqc;, \C1;, {\H2.5;...}) to show plain text
        /// for the inspection sample. Preserves the actual text content for readability.
        /// </summary>
        private static string StripMTextFormatting(string mtext)
        {
            if (string.IsNullOrEmpty(mtext)) return "";

            // Strip formatting control words: \word; or \word:val; sequences.
            // Replaces \P (paragraph break) with a space and keeps visible text.
            var sb = new System.Text.StringBuilder(mtext.Length);
            int i = 0;
            while (i < mtext.Length)
            {
                char c = mtext[i];
                if (c == '\\' && i + 1 < mtext.Length)
                {
                    char next = mtext[i + 1];
                    if (next == 'P' || next == 'p')
                    {
                        sb.Append(' ');
                        i += 2;
                    }
                    else if ("LlOoKk".IndexOf(next) >= 0)
                    {
                        // Underline, overline and strike-through toggles carry no semicolon.
                        i += 2;
                    }
                    else if (char.IsLetter(next))
                    {
                        // Formatting command: \word;
                        int semi = mtext.IndexOf(';', i + 2);
                        if (semi >= 0)
                        {
                            i = semi + 1;
                            continue;
                        }
                        i++;
                    }
                    else
                    {
                        i++;
                    }
                }
                else if (c == '{' || c == '}')
                {
                    // Unescaped font/height group braces - skip
                    i++;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString().Trim();
        }
    }
}
