/*
 * Scores a drawing database against lists of standard layers, dimension styles and text styles,
 * producing one CategoryScore per category plus drawing-unit details. Score is the only public
 * entry point. It reads layer names and properties, scans entity style usage once, and passes that
 * shared StyleEntityCounts to the dim style, text style and override evaluators. It then runs the
 * naming check over the same layer list. Each evaluator fills Total, Compliant, Items and Missing
 * on its own score, using a diff helper to decide which differences count against compliance and
 * which are only reported.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    // Aggregates per-item checks into per-category scores:
    // Layers, DimStyles, TextStyles, Overrides, Naming.
    public class ComplianceScorer
    {
        /// <summary>
        /// Null style standard lists are replaced with empty lists before evaluation, so those
        /// categories come back NotApplicable instead of throwing. A null layer standard list is
        /// passed through as is, and the layer and naming evaluators return an empty score for it.
        /// The two correction arguments are optional: without them, no layer or style is reported
        /// as auto_fixable.
        /// </summary>
        public static ComplianceReport Score(
            Database db, List<LayerStandard> standardLayers,
            List<DimStyleStandard> standardDimStyles, List<TextStyleStandard> standardTextStyles,
            CorrectionReadResult corrections = null, StyleCorrectionReadResult styleCorrections = null)
        {
            var report = new ComplianceReport();

            // Any exception stops the remaining steps. Categories assigned before the failure stay
            // on the report, later ones keep whatever ComplianceReport starts with, and the
            // message is stored in Error.
            try
            {
                // Layers category
                var layers = LayerReader.GetAllLayers(db);
                // The layer list read here is shared by the layer and naming evaluations, so both
                // categories see the same set of names.
                var currentProps = LayerReader.ReadCurrentProperties(db, layers);
                report.Layers = EvaluateLayers(layers, standardLayers, currentProps, corrections);

                // Scan entities once for all style categories
                var entityCounts = StyleEntityScanner.ScanEntityStyleUsage(db);

                // DimStyles category (with inline entity counts)
                var dimStyles = DimStyleReader.ReadAllDimStyles(db);
                // The dim style standards go in as a list. The correction read result contributes
                // only its DimStyles map, which is used to mark unmatched styles as auto_fixable.
                report.DimStyles = EvaluateDimStyles(dimStyles, standardDimStyles ?? new List<DimStyleStandard>(), styleCorrections?.DimStyles, entityCounts);

                // TextStyles category (with inline entity counts)
                var textStyles = TextStyleReader.ReadAllTextStyles(db);
                report.TextStyles = EvaluateTextStyles(textStyles, standardTextStyles ?? new List<TextStyleStandard>(), styleCorrections?.TextStyles, entityCounts);

                // Overrides category
                report.Overrides = EvaluateOverrides(entityCounts, standardTextStyles ?? new List<TextStyleStandard>());

                // Naming category
                report.Naming = EvaluateNaming(layers, standardLayers);

                // Drawing units
                report.DrawingUnit = db.Insunits;
                // Supported units get a display name. Any other value falls back to the enum's own
                // name, so DrawingUnitName is never left empty when the reads succeed.
                report.DrawingUnitName = UnitConversion.IsSupported(db.Insunits)
                    ? UnitConversion.ToDisplayName(db.Insunits)
                    : db.Insunits.ToString();
                // Only Undefined produces a warning. A defined but unsupported unit gets the enum
                // name above and no warning.
                report.DrawingUnitWarning = db.Insunits == UnitsValue.Undefined
                    ? "INSUNITS is Undefined. Set drawing units for correct scaling."
                    : null;
            }
            catch (System.Exception ex)
            {
                report.Error = ex.Message;
            }

            // Runs in both the success and the failure path, so the overall score always reflects
            // whatever categories were filled.
            report.CalculateOverall();
            return report;
        }

        /// <summary>
        /// Skips "0" and "Defpoints" and counts every other drawing layer in Total. Layers whose
        /// names match a standard are compliant unless a diff is major. Layers that are not
        /// standard are classified as auto_fixable, naming_mismatch or non_standard, and none of
        /// those three ever increments Compliant.
        /// </summary>
        private static CategoryScore EvaluateLayers(
            List<string> currentLayers, List<LayerStandard> standardLayers,
            Dictionary<string, LayerStandard> currentProps, CorrectionReadResult corrections = null)
        {
            var score = new CategoryScore { Category = "Layers" };
            // With no standards the score is returned empty and NotApplicable is left unset,
            // unlike the style categories.
            if (standardLayers == null || standardLayers.Count == 0) return score;

            var standardNames = new HashSet<string>(
                standardLayers.Select(l => l.Name), System.StringComparer.OrdinalIgnoreCase);
            // If two standards share a name ignoring case, the later one overwrites the earlier
            // here. The style evaluators keep the first instead.
            var standardByName = new Dictionary<string, LayerStandard>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var sl in standardLayers)
                standardByName[sl.Name] = sl;
            // Keyed by the normalized standard name and holding the original spelling for the
            // detail text. When two standards normalize to the same key, the later one wins.
            var normalizedStandards = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var sl in standardLayers)
                normalizedStandards[LayerNameNormalizer.Normalize(sl.Name)] = sl.Name;

            // These layers are excluded from Total. They still enter currentSet below, so a
            // standard named "0" or "Defpoints" is never reported missing when the drawing has it.
            var skipLayers = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
                { "0", "Defpoints" };

            foreach (var layerName in currentLayers)
            {
                if (skipLayers.Contains(layerName)) continue;

                score.Total++;

                // The lookup ignores case, so "a-wall" matches a standard "A-WALL" and goes
                // through the property comparison rather than the naming checks below.
                if (standardNames.Contains(layerName))
                {
                    LayerStandard current = null;
                    LayerStandard standard = null;
                    currentProps?.TryGetValue(layerName, out current);
                    standardByName.TryGetValue(layerName, out standard);

                    // Both lookups can fail: currentProps may be null or lack the layer. In that
                    // case the layer is counted compliant without any property check.
                    if (current != null && standard != null)
                    {
                        var diffs = ComputePropertyDiffs(current, standard);
                        if (diffs.Count == 0)
                        {
                            score.Compliant++;
                            score.Items.Add(new ComplianceItem { Name = layerName, Status = "compliant" });
                        }
                        else
                        {
                            // A single diff with IsMajor set makes the whole layer a
                            // property_mismatch that is not counted compliant. The detail lists
                            // every diff, major and minor, as "Name: current -> standard".
                            bool hasMajor = diffs.Any(d => d.IsMajor);
                            string detail = string.Join(", ", diffs.Select(d =>
                                $"{d.PropertyName}: {d.CurrentValue} -> {d.StandardValue}"));

                            if (hasMajor)
                            {
                                // Major mismatch = hard standard properties differ from standard
                                score.Items.Add(new ComplianceItem { Name = layerName, Status = "property_mismatch", Detail = detail });
                            }
                            else
                            {
                                // Minor mismatch = only preserved properties differ (Transparency),
                                // still counted as compliant
                                score.Compliant++;
                                score.Items.Add(new ComplianceItem { Name = layerName, Status = "property_minor", Detail = detail });
                            }
                        }
                    }
                    else
                    {
                        // Fallback: no diff data available, assume compliant
                        score.Compliant++;
                        score.Items.Add(new ComplianceItem { Name = layerName, Status = "compliant" });
                    }
                }
                else
                {
                    // Check correction tracker before other checks
                    string trackedCorrection = null;
                    bool wasCorrected = false;
                    string correctedToName;
                    bool fromExact;
                    // A tracked correction only counts if its target is itself a standard name. A
                    // correction pointing at a non-standard name falls through to the normalized
                    // and synonym checks. fromExact is read but does not affect the result.
                    if (corrections != null && corrections.TryGet(layerName, out correctedToName, out fromExact)
                        && standardNames.Contains(correctedToName))
                    {
                        wasCorrected = true;
                        trackedCorrection = correctedToName;
                    }

                    // An auto_fixable layer is counted in Total but not in Compliant, so it still
                    // lowers the score until the fix is applied.
                    if (wasCorrected)
                    {
                        // A tracked correction maps this layer to a standard name
                        score.Items.Add(new ComplianceItem
                        {
                            Name = layerName,
                            Status = "auto_fixable",
                            Detail = $"Auto-fix available: {layerName} -> {trackedCorrection} (run RALSALIO)"
                        });
                    }
                    else
                    {
                        // Check if normalized form matches a standard name
                        string normalized = LayerNameNormalizer.Normalize(layerName);
                        // This is only reached when the name differs from every standard even
                        // ignoring case. A hit therefore means the normalizer has merged a
                        // difference beyond letter case.
                        if (normalizedStandards.ContainsKey(normalized))
                        {
                            score.Items.Add(new ComplianceItem
                            {
                                Name = layerName,
                                Status = "naming_mismatch",
                                Detail = $"Close match: {normalizedStandards[normalized]} (case/separator differs)"
                            });
                        }
                        else
                        {
                            // Check synonym concept hint for non-standard layers
                            var concepts = SemanticSynonyms.ExtractConcepts(layerName);
                            // The detail lists any concepts the synonym lookup finds. It is only a
                            // hint and has no effect on the counts.
                            string detail = concepts.Count > 0
                                ? $"Detected: {string.Join(", ", concepts)}"
                                : "No standard match";
                            score.Items.Add(new ComplianceItem
                            {
                                Name = layerName,
                                Status = "non_standard",
                                Detail = detail
                            });
                        }
                    }
                }
            }

            // Check for missing standard layers
            var currentSet = new HashSet<string>(currentLayers, System.StringComparer.OrdinalIgnoreCase);
            // Compared ignoring case, so a standard "A-WALL" is not reported missing when the
            // drawing has "a-wall".
            foreach (var sl in standardLayers)
            {
                if (!currentSet.Contains(sl.Name))
                    score.Missing.Add(sl.Name);
            }

            return score;
        }

        /// <summary>
        /// Computes property-level diffs between a drawing layer and its standard definition.
        /// Hard-standard properties: Color, Lineweight, Linetype, Plottable (major if different).
        /// Preserve-level properties: Transparency (reported but not counted against).
        /// </summary>
        private static List<PropertyDiff> ComputePropertyDiffs(LayerStandard current, LayerStandard standard)
        {
            // Diffs are checked in a fixed order: Color, Lineweight, Linetype, Plottable,
            // Transparency. That order is the order they appear in the joined detail text.
            var diffs = new List<PropertyDiff>();

            // Color (hard standard)
            if (current.ColorIndex != standard.ColorIndex)
            {
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Color",
                    CurrentValue = current.ColorIndex.ToString(),
                    StandardValue = standard.ColorIndex.ToString(),
                    Category = DiffCategory.HardStandard
                });
            }

            // Lineweight (hard standard)
            double curLw = (int)LayerApplier.GetLineWeightValue(current.Lineweight) / 100.0;
            // Both sides are converted through the lineweight lookup to an integer and divided by
            // 100, so 25 becomes 0.25. Since the results are hundredths, the 0.001 tolerance
            // amounts to exact equality of the converted values. The displayed values use the raw
            // Lineweight fields.
            double stdLw = (int)LayerApplier.GetLineWeightValue(standard.Lineweight) / 100.0;
            if (System.Math.Abs(curLw - stdLw) > 0.001)
            {
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Lineweight",
                    CurrentValue = $"{current.Lineweight:F2}mm",
                    StandardValue = $"{standard.Lineweight:F2}mm",
                    Category = DiffCategory.HardStandard
                });
            }

            // Linetype (hard standard)
            string curLt = current.Linetype ?? "Continuous";
            // A null linetype is treated as Continuous on either side, so null compared with
            // "CONTINUOUS" produces no diff.
            string stdLt = standard.Linetype ?? "Continuous";
            if (!string.Equals(curLt, stdLt, System.StringComparison.OrdinalIgnoreCase))
            {
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Linetype",
                    CurrentValue = curLt,
                    StandardValue = stdLt,
                    Category = DiffCategory.HardStandard
                });
            }

            // Plottable (hard standard)
            if (current.IsPlottable != standard.IsPlottable)
            {
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Plottable",
                    CurrentValue = current.IsPlottable ? "Yes" : "No",
                    StandardValue = standard.IsPlottable ? "Yes" : "No",
                    Category = DiffCategory.HardStandard
                });
            }

            // Transparency (preserve level — not counted as major mismatch)
            if (System.Math.Abs(current.Transparency - standard.Transparency) > 1 && standard.Transparency > 0)
            {
                // Reported only when the standard transparency is above 0 and the values differ by
                // more than 1. Standard 50 with current 51 is ignored, standard 50 with current 52
                // is reported, and a standard of 0 never produces a diff.
                diffs.Add(new PropertyDiff
                {
                    PropertyName = "Transparency",
                    CurrentValue = $"{current.Transparency}%",
                    StandardValue = $"{standard.Transparency}%",
                    Category = DiffCategory.Preserve
                });
            }

            return diffs;
        }

        /// <summary>
        /// The standard list must not be null, and Score guarantees this. A drawing style is
        /// skipped when its name is "Standard" and the standards lack it, or when it is unmatched
        /// and the entity scan counts zero uses. Every other style adds one to Total.
        /// </summary>
        private static CategoryScore EvaluateDimStyles(
            List<DimStyleStandard> currentDimStyles, List<DimStyleStandard> standardDimStyles,
            Dictionary<string, (string name, bool inTables)> styleMem = null,
            StyleEntityCounts entityCounts = null)
        {
            var score = new CategoryScore { Category = "DimStyles" };

            // Not applicable if no standard DimStyles defined
            if (standardDimStyles.Count == 0)
            {
                // NotApplicable lets the overall calculation treat this category differently from
                // one that scored zero.
                score.NotApplicable = true;
                return score;
            }

            // Duplicate standard names, compared ignoring case, collapse to the first occurrence.
            var standardByName = standardDimStyles
                .GroupBy(ds => ds.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

            foreach (var cds in currentDimStyles)
            {
                // Built-in Standard DimStyle is ignored unless the standards define it
                if (string.Equals(cds.Name, "Standard", System.StringComparison.OrdinalIgnoreCase)
                    && !standardByName.ContainsKey("Standard"))
                    continue;

                if (standardByName.TryGetValue(cds.Name, out var stdDs))
                {
                    score.Total++;
                    var diffs = ComputeDimStyleDiffs(cds, stdDs);
                    if (diffs.Count == 0)
                    {
                        score.Compliant++;
                        score.Items.Add(new ComplianceItem { Name = cds.Name, Status = "compliant" });
                    }
                    else
                    {
                        bool hasMajor = diffs.Any(d => d.IsMajor);
                        string detail = string.Join(", ", diffs.Select(d => $"{d.PropertyName}: {d.CurrentValue} -> {d.StandardValue}"));
                        score.Items.Add(new ComplianceItem
                        {
                            Name = cds.Name,
                            Status = hasMajor ? "major_mismatch" : "minor_mismatch",
                            Detail = detail
                        });
                        // A style whose diffs are all preserve-level is still shown as
                        // minor_mismatch but counts as compliant.
                        if (!hasMajor)
                            score.Compliant++; // Minor mismatches don't count against
                    }
                }
                else
                {
                    // Check entity scan — only report if entities reference it or count is unknown
                    int entityCount = entityCounts?.GetDimStyleCount(cds.Name) ?? -1;
                    // A null entityCounts gives -1, meaning unknown, and the style is still
                    // reported. Only a confirmed count of 0 leaves an unused non-standard style
                    // out of Total entirely.
                    if (entityCount != 0)
                    {
                        score.Total++;
                        // A style found in the correction map becomes auto_fixable. The map's own
                        // key comparer decides whether the match ignores case. Otherwise the
                        // detail shows the entity count when it is known and above 0, and null
                        // when the count is -1.
                        bool hasMemoryMapping = styleMem != null && styleMem.ContainsKey(cds.Name);
                        score.Items.Add(new ComplianceItem
                        {
                            Name = cds.Name,
                            Status = hasMemoryMapping ? "auto_fixable" : "non_standard",
                            Detail = hasMemoryMapping ? "Style Memory mapping available" : entityCount > 0 ? $"{entityCount} entities still using this style" : null
                        });
                    }
                }
            }

            // Missing standard DimStyles
            var currentSet = new HashSet<string>(currentDimStyles.Select(ds => ds.Name), System.StringComparer.OrdinalIgnoreCase);
            // Missing styles are listed but do not change Total or Compliant here.
            foreach (var sds in standardDimStyles)
            {
                if (!currentSet.Contains(sds.Name))
                    score.Missing.Add(sds.Name);
            }

            return score;
        }

        /// <summary>
        /// Computes diffs between a drawing DimStyle and its standard definition.
        /// Major mismatches (count against compliance): UnitFormat, Precision, TextStyleName, ArrowSize.
        /// Preserve mismatches (reported but don't count): ArrowBlock, DimensionLineColor, TextColor,
        /// ExtensionLine1Suppress, ExtensionLine2Suppress, LinearScaleFactor, TextHeight, DimScale.
        /// </summary>
        private static List<PropertyDiff> ComputeDimStyleDiffs(DimStyleStandard current, DimStyleStandard standard)
        {
            // Major diffs set IsMajor and preserve diffs set only Category. EvaluateDimStyles
            // reads IsMajor alone to pick major_mismatch, so a style with only preserve diffs
            // stays compliant.
            var diffs = new List<PropertyDiff>();

            // Major mismatches (count against compliance)
            if (current.UnitFormat != standard.UnitFormat)
                diffs.Add(new PropertyDiff { PropertyName = "UnitFormat", IsMajor = true, CurrentValue = current.UnitFormat.ToString(), StandardValue = standard.UnitFormat.ToString() });
            if (current.Precision != standard.Precision)
                diffs.Add(new PropertyDiff { PropertyName = "Precision", IsMajor = true, CurrentValue = current.Precision.ToString(), StandardValue = standard.Precision.ToString() });
            // Null names compare as empty strings, so a null name and an empty name are treated as
            // equal.
            if (!string.Equals(current.TextStyleName ?? "", standard.TextStyleName ?? "", System.StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff { PropertyName = "TextStyle", IsMajor = true, CurrentValue = current.TextStyleName ?? "", StandardValue = standard.TextStyleName ?? "" });
            if (System.Math.Abs(current.ArrowSize - standard.ArrowSize) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "ArrowSize", IsMajor = true, CurrentValue = current.ArrowSize.ToString("F2"), StandardValue = standard.ArrowSize.ToString("F2") });

            // Preserve mismatches (reported but don't count)
            if (!string.Equals(current.ArrowBlock1 ?? "", standard.ArrowBlock1 ?? "", System.StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff { PropertyName = "ArrowBlock", Category = DiffCategory.Preserve, CurrentValue = current.ArrowBlock1 ?? "", StandardValue = standard.ArrowBlock1 ?? "" });
            if (current.DimensionLineColor != standard.DimensionLineColor)
                diffs.Add(new PropertyDiff { PropertyName = "DimLineColor", Category = DiffCategory.Preserve, CurrentValue = current.DimensionLineColor.ToString(), StandardValue = standard.DimensionLineColor.ToString() });
            if (current.TextColor != standard.TextColor)
                diffs.Add(new PropertyDiff { PropertyName = "TextColor", Category = DiffCategory.Preserve, CurrentValue = current.TextColor.ToString(), StandardValue = standard.TextColor.ToString() });
            if (current.ExtensionLine1Suppress != standard.ExtensionLine1Suppress)
                diffs.Add(new PropertyDiff { PropertyName = "ExtLine1Suppress", Category = DiffCategory.Preserve, CurrentValue = current.ExtensionLine1Suppress.ToString(), StandardValue = standard.ExtensionLine1Suppress.ToString() });
            if (current.ExtensionLine2Suppress != standard.ExtensionLine2Suppress)
                diffs.Add(new PropertyDiff { PropertyName = "ExtLine2Suppress", Category = DiffCategory.Preserve, CurrentValue = current.ExtensionLine2Suppress.ToString(), StandardValue = standard.ExtensionLine2Suppress.ToString() });
            // Numeric properties use a 0.001 tolerance. For example, scale factors 1.0000 and
            // 1.0005 are treated as equal, but 1.000 and 1.002 are not.
            if (System.Math.Abs(current.LinearScaleFactor - standard.LinearScaleFactor) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "LinearScaleFactor", Category = DiffCategory.Preserve, CurrentValue = current.LinearScaleFactor.ToString("F3"), StandardValue = standard.LinearScaleFactor.ToString("F3") });
            if (System.Math.Abs(current.TextHeight - standard.TextHeight) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "TextHeight", Category = DiffCategory.Preserve, CurrentValue = current.TextHeight.ToString("F2"), StandardValue = standard.TextHeight.ToString("F2") });
            if (System.Math.Abs(current.DimScale - standard.DimScale) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "DimScale", Category = DiffCategory.Preserve, CurrentValue = current.DimScale.ToString("F2"), StandardValue = standard.DimScale.ToString("F2") });

            return diffs;
        }

        /// <summary>
        /// Follows the same rules as EvaluateDimStyles: NotApplicable with no standards, first
        /// duplicate wins, built-in "Standard" skipped unless defined, unused unmatched styles
        /// skipped, and minor-only diffs counted compliant.
        /// </summary>
        private static CategoryScore EvaluateTextStyles(
            List<TextStyleStandard> current, List<TextStyleStandard> standard,
            Dictionary<string, (string name, bool inTables)> styleMem = null,
            StyleEntityCounts entityCounts = null)
        {
            var score = new CategoryScore { Category = "TextStyles" };

            // Not applicable if no standard TextStyles defined
            if (standard.Count == 0)
            {
                score.NotApplicable = true;
                return score;
            }

            var standardByName = standard
                .GroupBy(ts => ts.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

            foreach (var cts in current)
            {
                if (string.Equals(cts.Name, "Standard", System.StringComparison.OrdinalIgnoreCase)
                    && !standardByName.ContainsKey("Standard"))
                    continue;

                if (standardByName.TryGetValue(cts.Name, out var stdTs))
                {
                    score.Total++;
                    var diffs = ComputeTextStyleDiffs(cts, stdTs);
                    if (diffs.Count == 0)
                    {
                        score.Compliant++;
                        score.Items.Add(new ComplianceItem { Name = cts.Name, Status = "compliant" });
                    }
                    else
                    {
                        bool hasMajor = diffs.Any(d => d.IsMajor);
                        string detail = string.Join(", ", diffs.Select(d => $"{d.PropertyName}: {d.CurrentValue} -> {d.StandardValue}"));
                        score.Items.Add(new ComplianceItem
                        {
                            Name = cts.Name,
                            Status = hasMajor ? "major_mismatch" : "minor_mismatch",
                            Detail = detail
                        });
                        if (!hasMajor)
                            score.Compliant++;
                    }
                }
                else
                {
                    // Check entity scan — only report if entities reference it or count is unknown
                    int entityCount = entityCounts?.GetTextStyleCount(cts.Name) ?? -1;
                    // As with dim styles, -1 from a null entityCounts means unknown and still
                    // reports the style. Only a counted 0 hides it.
                    if (entityCount != 0)
                    {
                        score.Total++;
                        bool hasMemoryMapping = styleMem != null && styleMem.ContainsKey(cts.Name);
                        score.Items.Add(new ComplianceItem
                        {
                            Name = cts.Name,
                            Status = hasMemoryMapping ? "auto_fixable" : "non_standard",
                            Detail = hasMemoryMapping ? "Style Memory mapping available" : entityCount > 0 ? $"{entityCount} entities still using this style" : null
                        });
                    }
                }
            }

            // Uses the drawing's full style list, including a skipped "Standard", so a standard
            // named "Standard" is not missing when the drawing has one.
            var currentSet = new HashSet<string>(current.Select(ts => ts.Name), System.StringComparer.OrdinalIgnoreCase);
            foreach (var sts in standard)
            {
                if (!currentSet.Contains(sts.Name))
                    score.Missing.Add(sts.Name);
            }

            return score;
        }

        /// <summary>
        /// Computes diffs between a drawing TextStyle and its standard definition.
        /// Major: FontName (font identity), IsVertical (structural).
        /// Preserve: Height (flexible — preserve preference), WidthFactor, ObliqueAngle.
        /// </summary>
        private static List<PropertyDiff> ComputeTextStyleDiffs(TextStyleStandard current, TextStyleStandard standard)
        {
            // Font and IsVertical are the only major checks. Differences in height, width or
            // obliqueness alone leave a style compliant as minor_mismatch.
            var diffs = new List<PropertyDiff>();

            // Major mismatches (count against compliance)
            if (!string.Equals(current.FontName ?? "", standard.FontName ?? "", System.StringComparison.OrdinalIgnoreCase))
                diffs.Add(new PropertyDiff { PropertyName = "Font", IsMajor = true, CurrentValue = current.FontName ?? "", StandardValue = standard.FontName ?? "" });
            if (current.IsVertical != standard.IsVertical)
                diffs.Add(new PropertyDiff { PropertyName = "IsVertical", IsMajor = true, CurrentValue = current.IsVertical.ToString(), StandardValue = standard.IsVertical.ToString() });

            // Preserve mismatches (reported but don't count) — height is flexible
            if (System.Math.Abs(current.Height - standard.Height) > 0.001 && standard.Height > 0)
                diffs.Add(new PropertyDiff { PropertyName = "Height", Category = DiffCategory.Preserve, CurrentValue = current.Height.ToString("F2"), StandardValue = standard.Height.ToString("F2") });
            // Because the height check above needs a standard height above 0, a standard with
            // height 0 never flags a height difference. Width factor and oblique angle have no
            // such exemption.
            if (System.Math.Abs(current.WidthFactor - standard.WidthFactor) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "WidthFactor", Category = DiffCategory.Preserve, CurrentValue = current.WidthFactor.ToString("F2"), StandardValue = standard.WidthFactor.ToString("F2") });
            if (System.Math.Abs(current.ObliqueAngle - standard.ObliqueAngle) > 0.001)
                diffs.Add(new PropertyDiff { PropertyName = "ObliqueAngle", Category = DiffCategory.Preserve, CurrentValue = current.ObliqueAngle.ToString("F2"), StandardValue = standard.ObliqueAngle.ToString("F2") });

            return diffs;
        }

        // Real text height override scanning via entity loop
        private static CategoryScore EvaluateOverrides(StyleEntityCounts entityCounts, List<TextStyleStandard> standardStyles)
        {
            // Unlike the other style evaluators, this one reads entityCounts without a null check,
            // so it relies on Score always supplying the scan result.
            var score = new CategoryScore { Category = "Overrides" };

            int totalTexts = entityCounts.TotalTexts;
            int totalOverrides = entityCounts.TotalTextHeightOverrides;

            // Having no text entities makes the category NotApplicable instead of a zero-of-zero
            // score.
            if (totalTexts == 0)
            {
                score.NotApplicable = true;
                return score;
            }

            // Counted per text entity, not per style. For example, 40 texts with 6 height
            // overrides give Total 40 and Compliant 34.
            score.Total = totalTexts;
            score.Compliant = totalTexts - totalOverrides;

            // Report overrides per standard text style
            if (totalOverrides > 0)
            {
                // Items are built only for standard style names. Overrides on non-standard styles
                // still lower Compliant above but get no item, and a standard name listed twice
                // produces two items.
                foreach (var sts in standardStyles)
                {
                    int overridesForStyle = entityCounts.GetTextHeightOverrideCount(sts.Name);
                    if (overridesForStyle > 0)
                    {
                        score.Items.Add(new ComplianceItem
                        {
                            Name = sts.Name,
                            Status = "override",
                            Detail = $"{overridesForStyle} entities with height overrides"
                        });
                    }
                }
            }

            return score;
        }

        // Naming convention check with case + separator uniformity checks
        private static CategoryScore EvaluateNaming(List<string> layers, List<LayerStandard> standardLayers)
        {
            // Only layers that match no standard, ignoring case, are checked. Each such layer adds
            // one to Total and is compliant only if it raises neither a case issue nor a separator
            // issue.
            var score = new CategoryScore { Category = "Naming" };
            if (standardLayers == null || standardLayers.Count == 0) return score;

            var skipLayers = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "0", "Defpoints" };
            var standardSet = new HashSet<string>(standardLayers.Select(l => l.Name), System.StringComparer.OrdinalIgnoreCase);

            // Separator uniformity: detect the separator the standard mostly uses
            var standardNames = standardLayers.Select(l => l.Name).ToList();
            // Derived from the standard names alone, so it describes the standard's convention
            // rather than the drawing's.
            string dominantSeparator = DetectDominantSeparator(standardNames);

            // Case uniformity: all standard layers uppercase
            bool isUpperCaseStandard = standardLayers.All(l => l.Name == l.Name.ToUpperInvariant());

            foreach (var layer in layers)
            {
                if (skipLayers.Contains(layer)) continue;
                // Since the set ignores case, a case variant of a standard name is skipped here
                // and never gets a case mismatch.
                if (standardSet.Contains(layer)) continue; // Only check non-standard layers

                score.Total++;

                var issues = new List<string>();

                // Case mismatch: standard uses uppercase, this one doesn't
                if (isUpperCaseStandard && layer != layer.ToUpperInvariant())
                    issues.Add("case mismatch");

                // Separator mismatch: dominant separator used in standard, but this uses a different one
                if (!string.IsNullOrEmpty(dominantSeparator))
                {
                    // Only the dash and underscore conventions are enforced. With a dot as the
                    // dominant separator no layer is flagged, and a layer with no separator at all
                    // always passes.
                    bool hasOtherSeparator = false;
                    if (dominantSeparator == "-" && (layer.Contains("_") || layer.Contains(".")))
                        hasOtherSeparator = true;
                    else if (dominantSeparator == "_" && (layer.Contains("-") || layer.Contains(".")))
                        hasOtherSeparator = true;
                    if (hasOtherSeparator)
                        issues.Add("separator mismatch");
                }

                // Compliant layers get no item. Only layers with issues appear in Items, each with
                // its issues joined into the detail.
                if (issues.Count == 0)
                {
                    score.Compliant++;
                }
                else
                {
                    score.Items.Add(new ComplianceItem
                    {
                        Name = layer,
                        Status = "naming_issue",
                        Detail = string.Join(", ", issues)
                    });
                }
            }

            return score;
        }

        /// <summary>
        /// Detects the dominant separator used in naming standards.
        /// Returns "-", "_", "." or null if no separator is used.
        /// </summary>
        private static string DetectDominantSeparator(List<string> names)
        {
            // Counts how many names contain each separator, not how many times it occurs. "A-B-C"
            // adds one dash.
            int dashes = 0, underscores = 0, dots = 0;
            foreach (var name in names)
            {
                if (name.Contains("-")) dashes++;
                if (name.Contains("_")) underscores++;
                if (name.Contains(".")) dots++;
            }
            // On a tie the dash wins over the underscore, and both win over the dot. For example,
            // three names with a dash and three with an underscore give "-". The > 0 checks make
            // the result null when no name uses any of the three.
            if (dashes >= underscores && dashes >= dots && dashes > 0) return "-";
            if (underscores >= dashes && underscores >= dots && underscores > 0) return "_";
            if (dots >= dashes && dots >= underscores && dots > 0) return ".";
            return null;
        }
    }
}
