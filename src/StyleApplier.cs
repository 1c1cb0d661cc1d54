/*
 * Applies template style definitions to an AutoCAD drawing database inside a transaction owned by
 * the caller, and chooses what happens to styles that drift from the template. ResolveAction and
 * ComputeAllowedActions choose the remediation actions for each row. CreateTemplateStyles then
 * creates or updates the mapped text and dimension styles. BuildReassignmentMap lists the
 * old-to-new names whose consumers need repointing, and PurgeOldStyles erases originals that
 * nothing references any more. The three mapping-driven methods read the same StyleMapping list
 * and ignore rows that are not selected. Purging finds an original still referenced until its
 * consumers have moved, so it belongs after the reassignment step.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Creates missing text/dim styles and updates existing ones to match
    /// the remediation decisions.
    /// </summary>
    public static class StyleApplier
    {
        /// <summary>
        /// Compared ignoring case, so "STANDARD" or "standard" are protected too; PurgeOldStyles
        /// never erases these names, and ResolveAction gives them reassign-only actions.
        /// </summary>
        private static readonly HashSet<string> ProtectedStyleNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Standard", "Annotative" };

        /// <summary>
        /// Create missing styles and upsert existing styles from the template
        /// standards. All selected mappings with action != Skip are processed.
        /// </summary>
        public sealed class CreateResult
        {
            /// <summary>
            /// Created counts new records added to a table; Updated counts existing records that
            /// were touched, whether they got the full template or only fonts or units.
            /// </summary>
            public int Created { get; set; }
            public int Updated { get; set; }
            public int Skipped { get; set; }
            /// <summary>
            /// One message per style whose create or update threw, built from the style type, the
            /// quoted name and the exception message; the counters are raised last, so such a style
            /// is counted in neither Created nor Updated.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
        }

        /// <summary>
        /// The transaction must already be open, and the caller decides whether to commit or abort
        /// it; both style tables are opened for write here. Text styles are handled before dim
        /// styles, so a text style created in the first pass can be found when a dim style's text
        /// style reference is resolved.
        /// </summary>
        public static CreateResult CreateTemplateStyles(
            Database db,
            Transaction tr,
            List<StyleMapping> mappings,
            List<TextStyleStandard> templateText,
            List<DimStyleStandard> templateDim,
            StyleApplyOptions options)
        {
            var result = new CreateResult();
            // A null options object falls back to a default StyleApplyOptions, so later calls to
            // ConvertSize and HasDrawingScale need no null checks.
            StyleApplyOptions opts = options ?? new StyleApplyOptions();

            // Build lookup maps from template standards
            var textStandards = new Dictionary<string, TextStyleStandard>(StringComparer.OrdinalIgnoreCase);
            // A null template list counts as empty; if a name appears twice, ignoring case, the
            // later entry wins.
            foreach (TextStyleStandard ts in templateText ?? new List<TextStyleStandard>())
            {
                textStandards[ts.Name] = ts;
            }

            var dimStandards = new Dictionary<string, DimStyleStandard>(StringComparer.OrdinalIgnoreCase);
            foreach (DimStyleStandard ds in templateDim ?? new List<DimStyleStandard>())
            {
                dimStandards[ds.Name] = ds;
            }

            // Collect mapped styles that need creation/update (not skip, not none)
            var mappedTextStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mappedDimStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ReassignToTarget, ReassignThenPurge and UpdateInPlace require style property
            // enforcement so the target style matches the template definition. Keys are
            // "styleType|name", so a text target never makes a dim style of that name one.
            var styleTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (StyleMapping m in mappings)
            {
                // CreateOnly and UpdateInPlace rows also pass this filter, so a missing mapped
                // style is created for them as well.
                if (!m.IsSelected || m.Action == StyleRemediationAction.Skip)
                {
                    continue;
                }
                // A row with no mapped name has nothing to create or target and is ignored.
                if (string.IsNullOrEmpty(m.MappedName))
                {
                    continue;
                }

                // StyleType is matched exactly and case-sensitively; a row with any other type
                // adds to neither set, so no style is created or updated for it.
                if (m.StyleType == "textstyle")
                {
                    mappedTextStyles.Add(m.MappedName);
                }
                else if (m.StyleType == "dimstyle")
                {
                    mappedDimStyles.Add(m.MappedName);
                }

                if (m.Action == StyleRemediationAction.ReassignToTarget ||
                    m.Action == StyleRemediationAction.ReassignThenPurge ||
                    m.Action == StyleRemediationAction.UpdateInPlace)
                {
                    // Both reassign actions and an update in place make the mapped name a target,
                    // so an existing style with that name is brought fully in line with the template.
                    styleTargets.Add(m.StyleType + "|" + m.MappedName);
                }
            }

            // ---- TEXT STYLES ----
            TextStyleTable txtTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);

            // Each distinct name is handled once, even when several rows map to it, because the
            // set collapses duplicates ignoring case.
            foreach (string mappedName in mappedTextStyles)
            {
                TextStyleStandard ts;
                // A mapped name with no template standard is passed over without touching Created,
                // Updated or Errors.
                if (!textStandards.TryGetValue(mappedName, out ts))
                {
                    continue;
                }

                try
                {
                    if (txtTable.Has(mappedName))
                    {
                        // Existing style -- only enforce when it is a style-target.
                        TextStyleTableRecord rec = (TextStyleTableRecord)tr.GetObject(txtTable[mappedName], OpenMode.ForWrite);
                        // Only targets (reassigned to or updated in place) get the full template
                        // properties; a style that is only a mapped name gets fonts alone, so its
                        // own size and shape settings are kept.
                        if (styleTargets.Contains("textstyle|" + mappedName))
                        {
                            StyleFontResolver.ApplyTo(rec, ts.FontName, ts.BigFontName);
                            if (ts.Height > 0)
                            {
                                // The height goes through ConvertSize and then the drawing scale:
                                // if ConvertSize gives 2.5 and DimScaleValue is 50, TextSize
                                // becomes 125; without a drawing scale it stays 2.5. A height of
                                // zero or less leaves TextSize unchanged.
                                rec.TextSize = opts.ConvertSize(ts.Height) * (opts.HasDrawingScale ? opts.DimScaleValue : 1.0);
                            }

                            // A width factor of zero or less leaves XScale as it was.
                            if (ts.WidthFactor > 0)
                            {
                                rec.XScale = ts.WidthFactor;
                            }

                            // Copied without a check, so a template angle of zero clears any slant
                            // on the existing style.
                            rec.ObliquingAngle = ts.ObliqueAngle;
                        }
                        else
                        {
                            // Assigned (non-target) style: only apply fonts
                            StyleFontResolver.ApplyTo(rec, ts.FontName, ts.BigFontName);
                        }
                        // Counted for full targets and font-only updates alike.
                        result.Updated++;
                    }
                    else
                    {
                        // Create missing text style
                        TextStyleTableRecord rec = new TextStyleTableRecord();
                        rec.Name = mappedName;
                        StyleFontResolver.ApplyTo(rec, ts.FontName, ts.BigFontName);
                        // A new record follows the same property rules as a target, so a created
                        // style and an enforced one end up with the same settings.
                        if (ts.Height > 0)
                        {
                            rec.TextSize = opts.ConvertSize(ts.Height) * (opts.HasDrawingScale ? opts.DimScaleValue : 1.0);
                        }

                        if (ts.WidthFactor > 0)
                        {
                            rec.XScale = ts.WidthFactor;
                        }

                        rec.ObliquingAngle = ts.ObliqueAngle;
                        txtTable.Add(rec);
                        // Registering the new record with the transaction lets the transaction own
                        // it, so it is committed or discarded together with the other changes.
                        tr.AddNewlyCreatedDBObject(rec, true);
                        result.Created++;
                    }
                }
                catch (Exception ex)
                {
                    // The failure is recorded and the loop moves on to the next name; the
                    // transaction is not aborted here, so any properties set on that record before
                    // the exception stay set.
                    result.Errors.Add("TextStyle '" + mappedName + "': " + ex.Message);
                }
            }

            // ---- DIM STYLES ----
            DimStyleTable dimTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForWrite);

            // Mirrors the text-style pass: new dim styles and targets go through
            // ApplyDimProperties, while other existing ones get only unit and color settings.
            foreach (string mappedName in mappedDimStyles)
            {
                DimStyleStandard ds;
                if (!dimStandards.TryGetValue(mappedName, out ds))
                {
                    continue;
                }

                try
                {
                    if (dimTable.Has(mappedName))
                    {
                        // Existing dim style — only enforce when it is a style-target
                        DimStyleTableRecord rec = (DimStyleTableRecord)tr.GetObject(dimTable[mappedName], OpenMode.ForWrite);
                        if (styleTargets.Contains("dimstyle|" + mappedName))
                        {
                            // Full enforcement: sizes, Dimscale, arrows and the text style
                            // reference are applied on top of the unit, color and suppression
                            // settings that non-targets receive.
                            ApplyDimProperties(rec, db, tr, ds, opts);
                        }
                        else
                        {
                            // Assigned (non-target) dim style: units, colors and suppression only
                            ApplyDimUnitFormatSafe(rec, ds);
                        }
                        result.Updated++;
                    }
                    else
                    {
                        // Create missing dim style
                        DimStyleTableRecord rec = new DimStyleTableRecord();
                        rec.Name = mappedName;
                        ApplyDimProperties(rec, db, tr, ds, opts);
                        dimTable.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                        result.Created++;
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add("DimStyle '" + mappedName + "': " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Build the oldStyleName -> newStyleName map for consumer repair.
        /// Only includes mappings that actually need consumers to be repointed.
        /// </summary>
        public static List<StyleReassignmentEntry> BuildReassignmentMap(List<StyleMapping> mappings)
        {
            // Entries keep the order of the mappings and are not deduplicated, so two rows with
            // the same original name give two entries.
            var map = new List<StyleReassignmentEntry>();

            foreach (StyleMapping m in mappings)
            {
                if (!m.IsSelected)
                {
                    continue;
                }
                // CreateOnly, UpdateInPlace and Skip rows leave their consumers where they are, so
                // only the two reassign actions produce entries.
                if (m.Action != StyleRemediationAction.ReassignToTarget &&
                    m.Action != StyleRemediationAction.ReassignThenPurge)
                {
                    continue;
                }
                // Without both names there is no source or destination to repoint.
                if (string.IsNullOrEmpty(m.OriginalName) || string.IsNullOrEmpty(m.MappedName))
                {
                    continue;
                }
                // Case-insensitive original-name comparison; no normalization
                if (string.Equals(m.OriginalName, m.MappedName, StringComparison.OrdinalIgnoreCase))
                {
                    // A name that differs only in case would repoint consumers to the same style,
                    // so it is left out.
                    continue;
                }

                // IsDimStyle is true only for the exact type "dimstyle"; every other type,
                // textstyle included, is reported as a text style.
                map.Add(new StyleReassignmentEntry
                {
                    OldStyleName = m.OriginalName,
                    NewStyleName = m.MappedName,
                    IsDimStyle = m.StyleType == "dimstyle",
                });
            }

            return map;
        }

        /// <summary>
        /// Purge old styles that were remapped away. Only styles with
        /// action == ReassignThenPurge and zero remaining consumers.
        /// </summary>
        public sealed class PurgeResult
        {
            public int Purged { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
            public List<string> SkippedNames { get; set; } = new List<string>();
            public List<string> FailedNames { get; set; } = new List<string>();
        }

        /// <summary>
        /// Run this after consumers have been repointed from the reassignment map; a style that is
        /// still referenced is reported as skipped, not erased. Erasure happens in the caller's
        /// transaction, so aborting that transaction keeps the styles.
        /// </summary>
        public static PurgeResult PurgeOldStyles(Database db, Transaction tr, List<StyleMapping> mappings)
        {
            var result = new PurgeResult();
            var dimStylesToPurge = new List<string>();
            var txtStylesToPurge = new List<string>();

            foreach (StyleMapping m in mappings)
            {
                if (!m.IsSelected)
                {
                    continue;
                }
                // Only ReassignThenPurge rows name a style to remove; ReassignToTarget keeps the
                // original even when nothing uses it.
                if (m.Action != StyleRemediationAction.ReassignThenPurge)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(m.OriginalName))
                {
                    continue;
                }

                // Protected drawing defaults: never purge
                if (ProtectedStyleNames.Contains(m.OriginalName))
                {
                    // Protected names are reported as skipped with a reason; a row with an unknown
                    // style type is dropped without being counted.
                    result.Skipped++;
                    result.SkippedNames.Add(m.OriginalName + " (protected)");
                    continue;
                }

                if (m.StyleType == "dimstyle")
                {
                    dimStylesToPurge.Add(m.OriginalName);
                }
                else if (m.StyleType == "textstyle")
                {
                    txtStylesToPurge.Add(m.OriginalName);
                }
            }

            // Attempt purge of dim styles first, then text styles.
            // Database.Purge removes referenced ids from the collection; an id
            // still in it afterwards is unreferenced and can be erased.
            DimStyleTable dimTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForWrite);
            foreach (string name in dimStylesToPurge)
            {
                // A name already absent from the table, for example after an earlier purge run, is
                // ignored and counted nowhere.
                if (!dimTable.Has(name))
                {
                    continue;
                }

                try
                {
                    DimStyleTableRecord rec = (DimStyleTableRecord)tr.GetObject(dimTable[name], OpenMode.ForWrite);
                    // Xref-dependent records are left in place and listed as skipped with a
                    // reason.
                    if (rec.IsDependent)
                    {
                        result.Skipped++;
                        result.SkippedNames.Add(name + " (xref-dependent)");
                        continue;
                    }

                    var ids = new ObjectIdCollection();
                    ids.Add(rec.ObjectId);
                    // Purge filters the collection in place; with one id in it, a count of 1
                    // afterwards means nothing references the style, and 0 means something still
                    // does.
                    db.Purge(ids);
                    if (ids.Count > 0)
                    {
                        rec.Erase();
                        result.Purged++;
                    }
                    else
                    {
                        // Still referenced — should not purge
                        result.Skipped++;
                        result.SkippedNames.Add(name + " (still referenced)");
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one name stops neither the remaining names nor the text-style
                    // pass.
                    result.Failed++;
                    result.FailedNames.Add(name + ": " + ex.Message);
                }
            }

            TextStyleTable txtTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
            // Same checks and counting as the dim-style loop, applied to text styles.
            foreach (string name in txtStylesToPurge)
            {
                if (!txtTable.Has(name))
                {
                    continue;
                }

                try
                {
                    TextStyleTableRecord rec = (TextStyleTableRecord)tr.GetObject(txtTable[name], OpenMode.ForWrite);
                    if (rec.IsDependent)
                    {
                        result.Skipped++;
                        result.SkippedNames.Add(name + " (xref-dependent)");
                        continue;
                    }

                    var ids = new ObjectIdCollection();
                    ids.Add(rec.ObjectId);
                    db.Purge(ids);
                    if (ids.Count > 0)
                    {
                        rec.Erase();
                        result.Purged++;
                    }
                    else
                    {
                        result.Skipped++;
                        result.SkippedNames.Add(name + " (still referenced)");
                    }
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.FailedNames.Add(name + ": " + ex.Message);
                }
            }

            return result;
        }

        // ---- helpers ----

        private static void ApplyDimUnitFormatSafe(DimStyleTableRecord rec, DimStyleStandard ds)
        {
            // Non-target path: only unit format, precisions, linear scale, colors and
            // extension-line suppression change, while sizes, arrows and the text style are kept.
            // A unit format outside 1 to 6 falls back to 2, so 0 and 7 both become 2.
            rec.Dimlunit = ds.UnitFormat >= 1 && ds.UnitFormat <= 6 ? ds.UnitFormat : 2;
            // Precisions are clamped to 0 through 8: a template value of -1 becomes 0, and 10
            // becomes 8.
            rec.Dimdec = (short)Math.Max(0, Math.Min(8, ds.Precision));
            rec.Dimtdec = (short)Math.Max(0, Math.Min(8, ds.TolerancePrecision));
            // A scale factor of zero or less becomes 1.0, so measured lengths are never multiplied
            // by a value that is not positive.
            rec.Dimlfac = ds.LinearScaleFactor > 0 ? ds.LinearScaleFactor : 1.0;

            try
            {
                // The color number is cast to short and used as an ACI index; any exception from
                // building or assigning the color is swallowed, and the record keeps its previous
                // line color.
                rec.Dimclrd = Color.FromColorIndex(ColorMethod.ByAci, (short)ds.DimensionLineColor);
            }
            catch
            {
            }

            try
            {
                // The text color is handled the same way, whether or not the line color succeeded.
                rec.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, (short)ds.TextColor);
            }
            catch
            {
            }

            rec.Dimse1 = ds.ExtensionLine1Suppress;
            rec.Dimse2 = ds.ExtensionLine2Suppress;
        }

        private static void ApplyDimProperties(
            DimStyleTableRecord rec, Database db, Transaction tr, DimStyleStandard ds, StyleApplyOptions options)
        {
            // Starts with the same unit, precision, scale, color and suppression rules as
            // ApplyDimUnitFormatSafe, then adds sizes, Dimscale, arrows and the text style.
            rec.Dimlunit = ds.UnitFormat >= 1 && ds.UnitFormat <= 6 ? ds.UnitFormat : 2;
            rec.Dimdec = (short)Math.Max(0, Math.Min(8, ds.Precision));
            rec.Dimtdec = (short)Math.Max(0, Math.Min(8, ds.TolerancePrecision));
            rec.Dimlfac = ds.LinearScaleFactor > 0 ? ds.LinearScaleFactor : 1.0;

            try
            {
                rec.Dimclrd = Color.FromColorIndex(ColorMethod.ByAci, (short)ds.DimensionLineColor);
            }
            catch
            {
            }

            try
            {
                rec.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, (short)ds.TextColor);
            }
            catch
            {
            }

            rec.Dimse1 = ds.ExtensionLine1Suppress;
            rec.Dimse2 = ds.ExtensionLine2Suppress;

            // Text height and arrow size apply only when positive, while the offset and extension
            // values also accept zero; a negative template value leaves the record's setting as it
            // was.
            if (ds.TextHeight > 0)
            {
                rec.Dimtxt = options.ConvertSize(ds.TextHeight);
            }

            if (ds.ArrowSize > 0)
            {
                rec.Dimasz = options.ConvertSize(ds.ArrowSize);
            }

            if (ds.ExtensionLineOffset >= 0)
            {
                rec.Dimexo = options.ConvertSize(ds.ExtensionLineOffset);
            }

            if (ds.ExtensionLineExtension >= 0)
            {
                rec.Dimexe = options.ConvertSize(ds.ExtensionLineExtension);
            }

            if (ds.DimensionLineExtension >= 0)
            {
                rec.Dimdle = options.ConvertSize(ds.DimensionLineExtension);
            }

            // The gap has no range check, so zero and negative template values are written through
            // ConvertSize as they are.
            rec.Dimgap = options.ConvertSize(ds.DimensionLineGap);

            // Dimension sizes stay unscaled and the drawing scale goes into Dimscale, whereas text
            // style heights are multiplied by DimScaleValue directly.
            if (options.HasDrawingScale)
            {
                rec.Dimscale = options.DimScaleValue;
            }

            // Arrow blocks: resolve by name in the BlockTable.
            // DimBlk is the main arrow; DimBlk1/DimBlk2 are only used when Dimsah is set.
            try
            {
                // Arrow blocks are only read from the block table, never created here.
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ApplyDimArrows(rec, bt, ds.ArrowBlock1, ds.ArrowBlock2);
            }
            catch (Exception)
            {
                // Leave existing arrows alone
            }

            // Text style cross-reference
            if (!string.IsNullOrEmpty(ds.TextStyleName))
            {
                try
                {
                    TextStyleTable txtTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    // A text style the template names but the table lacks leaves Dimtxsty where it
                    // was; a style created in this call's text pass is already present by now.
                    if (txtTable.Has(ds.TextStyleName))
                    {
                        rec.Dimtxsty = txtTable[ds.TextStyleName];
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void ApplyDimArrows(DimStyleTableRecord rec, BlockTable bt,
            string firstArrow, string secondArrow)
        {
            // Both names empty means the template gives no arrows, so the current ones are kept.
            if (string.IsNullOrEmpty(firstArrow) && string.IsNullOrEmpty(secondArrow))
            {
                return;
            }
            // Names that match, ignoring case, use one arrowhead for both ends with Dimsah off.
            if (string.Equals(firstArrow, secondArrow, StringComparison.OrdinalIgnoreCase))
            {
                rec.Dimsah = false;
                rec.Dimblk = ResolveDimArrowBlock(bt, firstArrow);
            }
            else
            {
                // Different names turn Dimsah on and set each end separately; an empty name leaves
                // that end's block untouched, so "_Dot" with "" sets only Dimblk1.
                rec.Dimsah = true;
                if (!string.IsNullOrEmpty(firstArrow))
                    rec.Dimblk1 = ResolveDimArrowBlock(bt, firstArrow);
                if (!string.IsNullOrEmpty(secondArrow))
                    rec.Dimblk2 = ResolveDimArrowBlock(bt, secondArrow);
            }
        }

        private static ObjectId ResolveDimArrowBlock(BlockTable bt, string blockName)
        {
            // An empty name and "_ClosedFilled" both map to ObjectId.Null, which the dimension
            // style reads as the default closed filled arrowhead.
            if (string.IsNullOrEmpty(blockName) || blockName == "_ClosedFilled")
                return ObjectId.Null;
            // A name not found in the block table also falls back to the default arrowhead and
            // raises no error.
            if (bt.Has(blockName))
                return bt[blockName];
            return ObjectId.Null;
        }
        /// <summary>
        /// Choose the default remediation action for a style mapping.
        /// Protected originals and styles with unsupported consumers are
        /// reassign-only; other differing names are reassigned, then purged.
        /// </summary>
        public static StyleRemediationAction ResolveAction(string originalName,
            string mappedName, string styleType, StyleStatus status,
            bool isXrefDependent, int entityCount, bool hasUnsupportedConsumers = false)
        {
            // Xref-dependent: always skip
            if (isXrefDependent)
            {
                // The checks run in a fixed order and the first match wins, so an xref-dependent
                // style is skipped even when it is missing or protected.
                return StyleRemediationAction.Skip;
            }

            // Intentional Skip status: user decided to skip
            if (status == StyleStatus.Skip)
            {
                return StyleRemediationAction.Skip;
            }

            // Completely missing: just create
            if (status == StyleStatus.MissingCreate || string.IsNullOrEmpty(originalName))
            {
                // An empty original name is treated as a missing style, whatever the status.
                return StyleRemediationAction.CreateOnly;
            }

            // Drift / equivalent: update in place
            if (StyleNameNormalizer.IsEquivalent(originalName, mappedName))
            {
                // Equivalence is tested before protection, so a protected original whose mapped
                // name IsEquivalent accepts is updated in place, not reassigned.
                return StyleRemediationAction.UpdateInPlace;
            }

            // Protected styles and styles with unsupported consumers:
            // ONLY ReassignToTarget is safe (no ReassignThenPurge)
            bool isProtected = IsProtectedStyleName(originalName);
            if (isProtected || hasUnsupportedConsumers)
            {
                // For example, "Standard" mapped to a name that IsEquivalent rejects gives
                // ReassignToTarget, so consumers move but the original stays.
                return StyleRemediationAction.ReassignToTarget;
            }

            // Real style drift: reassign consumers, then purge old ones
            return StyleRemediationAction.ReassignThenPurge;
        }

        internal static bool IsProtectedStyleName(string name)
        {
            // Null or empty names are never protected; other names are compared ignoring case.
            return !string.IsNullOrEmpty(name) && ProtectedStyleNames.Contains(name);
        }

        /// <summary>
        /// Single per-row action matrix.
        /// </summary>
        public static IReadOnlyList<StyleRemediationAction> ComputeAllowedActions(StyleMapping m)
        {
            // A null row can only be skipped.
            if (m == null)
            {
                return new[] { StyleRemediationAction.Skip };
            }

            // Missing styles may be created or skipped, but not reassigned/purged
            if (string.IsNullOrEmpty(m.OriginalName))
            {
                // The missing-style check comes before the xref check, so a row with no original
                // name is offered CreateOnly even when it is flagged xref-dependent.
                return new[]
                {
                    StyleRemediationAction.CreateOnly,
                    StyleRemediationAction.Skip,
                };
            }

            // Dependent drawing / xref: no mutations permitted
            if (m.IsXrefDependent)
            {
                return new[] { StyleRemediationAction.Skip };
            }

            // No mapped name yet
            if (string.IsNullOrEmpty(m.MappedName))
            {
                // Reassign actions stay on offer before a target is chosen, and protection removes
                // only the purge option. This uses the row's IsProtected flag, not
                // IsProtectedStyleName.
                if (m.IsProtected)
                {
                    return new[]
                    {
                        StyleRemediationAction.Skip,
                        StyleRemediationAction.ReassignToTarget,
                    };
                }
                return new[]
                {
                    StyleRemediationAction.Skip,
                    StyleRemediationAction.ReassignToTarget,
                    StyleRemediationAction.ReassignThenPurge,
                };
            }

            // Similar style with no property drift: nothing would happen
            if (m.Analysis == null || m.Analysis.Diffs == null || m.Analysis.Diffs.Count == 0)
            {
                // With no recorded differences only Skip is offered, even when the names differ,
                // because this check comes before the name comparison.
                return new[] { StyleRemediationAction.Skip };
            }

            // Drift / equivalent-name case: nothing to reassign or purge
            if (StyleNameNormalizer.IsEquivalent(m.OriginalName, m.MappedName))
            {
                // Skip comes first in this list and the ones after it; only the missing-style list
                // starts with CreateOnly.
                return new[]
                {
                    StyleRemediationAction.Skip,
                    StyleRemediationAction.UpdateInPlace,
                };
            }

            // Truly different style name: protected originals are
            // reassign-only; everything else may also reassign + purge.
            if (m.IsProtected)
            {
                // Matches ResolveAction's protected case, which picks ReassignToTarget; purge is
                // left out, so a protected original is not removed.
                return new[]
                {
                    StyleRemediationAction.Skip,
                    StyleRemediationAction.ReassignToTarget,
                };
            }

            return new[]
            {
                StyleRemediationAction.Skip,
                StyleRemediationAction.ReassignToTarget,
                StyleRemediationAction.ReassignThenPurge,
            };
        }
    }
}
