/*
 * Tracks one file row of a batch list with change-notifying status, color and result text, and
 * copies a template's layers, dimension styles and text styles into an AutoCAD database. Apply
 * checks its inputs and opens one transaction. It runs ApplyLayers and then ApplyStyles inside
 * that transaction, then commits. Both helpers report through a shared BootstrapResult and
 * StringBuilder log. Per-item problems are recorded and the loop moves on, but an exception
 * escaping a helper skips the commit, so the transaction is disposed uncommitted. The log text is
 * copied into the result on every return path.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Each setter except FilePath raises PropertyChanged, so a bound view refreshes when a row's
    /// status, color or result changes.
    /// </summary>
    public class BatchFileItem : INotifyPropertyChanged
    {
        private string _statusColor = "#94A3B8";
        private string _result = "";

        public string FilePath { get; set; }
        /// <summary>
        /// Computed on every read, so it follows FilePath, but changing FilePath raises no
        /// notification for FileName.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged("Status"); }
        }
        /// <summary>
        /// The pending text is looked up once, when each item is constructed.
        /// </summary>
        private string _status = Resources.Localizer.Get("Batch_StatusPending");

        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged("StatusColor"); }
        }
        public string Result
        {
            get => _result;
            set { _result = value; OnPropertyChanged("Result"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call makes raising with no subscribers a no-op.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Options for ApplyTemplateToCurrentDrawing. Every category is included by
    // default; a false value means "skip this category".
    public class ApplyTemplateOptions
    {
        public bool IncludeLayers { get; set; } = true;
        public bool IncludeDimStyles { get; set; } = true;
        public bool IncludeTextStyles { get; set; } = true;
    }

    // Outcome of a bootstrap apply. Errors/Log are populated regardless of
    // Committed so callers can surface failures without inspecting Database.
    public class BootstrapResult
    {
        public int LayersCreated { get; set; } = 0;
        public int LayersSkipped { get; set; } = 0;
        public int DimStylesCreated { get; set; } = 0;
        public int DimStylesSkipped { get; set; } = 0;
        public int TextStylesCreated { get; set; } = 0;
        public int TextStylesSkipped { get; set; } = 0;
        /// <summary>
        /// Starts as an empty list rather than null, so Apply and its helpers can add errors
        /// without a null check.
        /// </summary>
        public System.Collections.Generic.List<string> Errors { get; set; }
            = new System.Collections.Generic.List<string>();
        public string Log { get; set; } = "";
        /// <summary>
        /// Set to true only after tr.Commit() returns in Apply, so a result can be committed and
        /// still carry per-item errors.
        /// </summary>
        public bool Committed { get; set; } = false;
    }

    public static class BootstrapApplier
    {
        // Applies a DWG template's layer registry and style standards into the
        // currently active AutoCAD Database. Every write happens inside one
        // transaction that commits at the end. Per-item failures are captured
        // in result.Errors; only an unexpected exception aborts the transaction.
        public static BootstrapResult Apply(Autodesk.AutoCAD.DatabaseServices.Database db,
            TemplateInfo info, ApplyTemplateOptions opts)
        {
            var result = new BootstrapResult();
            var sb = new System.Text.StringBuilder();
            // A null options object means every category is included.
            opts = opts ?? new ApplyTemplateOptions();

            // These early returns happen before any transaction starts, so Committed stays false
            // and Log is an empty string.
            if (db == null)
            {
                result.Errors.Add("Drawing database is unavailable.");
                result.Log = sb.ToString();
                return result;
            }
            if (info == null)
            {
                result.Errors.Add("Template information is missing.");
                result.Log = sb.ToString();
                return result;
            }

            Autodesk.AutoCAD.DatabaseServices.Transaction tr = null;
            try
            {
                // Both helpers share this transaction, so everything they create takes effect
                // together at the commit.
                tr = db.TransactionManager.StartTransaction();

                if (opts.IncludeLayers)
                    ApplyLayers(db, tr, info.Content, result, sb);

                // ApplyStyles runs once if either style kind is wanted, and filters each kind
                // against opts itself.
                if (opts.IncludeDimStyles || opts.IncludeTextStyles)
                    ApplyStyles(db, tr, info, opts, result, sb);

                // Reached only when neither helper threw; errors caught inside the helpers do not
                // prevent this commit.
                tr.Commit();
                result.Committed = true;
            }
            catch (System.Exception ex)
            {
                result.Errors.Add("Bootstrap failed: " + ex.Message);
                sb.AppendLine("ERROR: Transaction aborted — " + ex.Message);
            }
            finally
            {
                // tr is still null if StartTransaction threw; disposing a started but uncommitted
                // transaction abandons its changes.
                tr?.Dispose();
            }

            result.Log = sb.ToString();
            return result;
        }

        // Creates layers declared in the template, skipping the built-in "0" and
        // Defpoints layers plus anything that already exists. Per-layer failures
        // are recorded into result.Errors without aborting the loop.
        private static void ApplyLayers(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            System.Collections.Generic.List<LayerStandard> layers,
            BootstrapResult result, System.Text.StringBuilder sb)
        {
            // A null or empty layer list returns without touching the counters or the log.
            if (layers == null || layers.Count == 0) return;

            // The layer table is opened for write once, before the loop, and reused for every
            // existence check.
            var layerTable = tr.GetObject(db.LayerTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                as Autodesk.AutoCAD.DatabaseServices.LayerTable;
            if (layerTable == null) return;

            foreach (var layer in layers)
            {
                // Entries with no name are ignored outright and counted neither as created nor as
                // skipped.
                if (layer == null || string.IsNullOrEmpty(layer.Name)) continue;

                // "0" is matched exactly, while Defpoints is matched ignoring case, so "DEFPOINTS"
                // is also protected.
                if (layer.Name == "0"
                    || string.Equals(layer.Name, "Defpoints", System.StringComparison.OrdinalIgnoreCase))
                {
                    result.LayersSkipped++;
                    sb.AppendLine("SKIP: Layer '" + layer.Name + "' (protected)");
                    continue;
                }

                if (layerTable.Has(layer.Name))
                {
                    result.LayersSkipped++;
                    sb.AppendLine("SKIP: Layer '" + layer.Name + "' (already exists)");
                    continue;
                }

                try
                {
                    // A false return becomes an error entry with no log line, while a thrown
                    // exception produces both.
                    if (LayerApplier.CreateLayerFromStandard(tr, db, layer, sb))
                    {
                        result.LayersCreated++;
                        sb.AppendLine("CREATE: Layer '" + layer.Name + "'");
                    }
                    else
                    {
                        result.Errors.Add("Layer '" + layer.Name + "': creation returned false.");
                    }
                }
                catch (System.Exception ex)
                {
                    // Catching per layer lets the remaining layers still be attempted in the same
                    // transaction.
                    result.Errors.Add("Layer '" + layer.Name + "': " + ex.Message);
                    sb.AppendLine("ERROR: Layer '" + layer.Name + "' — " + ex.Message);
                }
            }
        }

        // Creates text styles and dim styles that do not already exist, delegating
        // the real work to StyleApplier.CreateTemplateStyles and forwarding its
        // errors.
        private static void ApplyStyles(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            TemplateInfo info, ApplyTemplateOptions opts,
            BootstrapResult result, System.Text.StringBuilder sb)
        {
            // Collects one create-only mapping per style that is missing from the drawing; these
            // decide what CreateTemplateStyles builds.
            var mappings = new System.Collections.Generic.List<StyleMapping>();

            // Both tables are opened read-only, for existence checks only. If either cast yields
            // null, no existing style of that kind is skipped, and every named style is planned.
            var textTable = tr.GetObject(db.TextStyleTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                as Autodesk.AutoCAD.DatabaseServices.TextStyleTable;
            var dimTable = tr.GetObject(db.DimStyleTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                as Autodesk.AutoCAD.DatabaseServices.DimStyleTable;

            int textPlanned = 0;
            int dimPlanned = 0;

            if (opts.IncludeTextStyles && info.TextStyles != null)
            {
                foreach (var ts in info.TextStyles)
                {
                    if (ts == null || string.IsNullOrEmpty(ts.Name)) continue;

                    if (textTable != null && textTable.Has(ts.Name))
                    {
                        result.TextStylesSkipped++;
                        sb.AppendLine("SKIP: TextStyle '" + ts.Name + "' (already exists)");
                        continue;
                    }

                    // Each style maps to its own name, so it is created under the template's name.
                    mappings.Add(new StyleMapping
                    {
                        StyleType = "textstyle",
                        OriginalName = ts.Name,
                        MappedName = ts.Name,
                        Action = StyleRemediationAction.CreateOnly,
                        IsSelected = true
                    });
                    textPlanned++;
                }
            }

            if (opts.IncludeDimStyles && info.DimStyles != null)
            {
                foreach (var ds in info.DimStyles)
                {
                    if (ds == null || string.IsNullOrEmpty(ds.Name)) continue;

                    if (dimTable != null && dimTable.Has(ds.Name))
                    {
                        result.DimStylesSkipped++;
                        sb.AppendLine("SKIP: DimStyle '" + ds.Name + "' (already exists)");
                        continue;
                    }

                    mappings.Add(new StyleMapping
                    {
                        StyleType = "dimstyle",
                        OriginalName = ds.Name,
                        MappedName = ds.Name,
                        Action = StyleRemediationAction.CreateOnly,
                        IsSelected = true
                    });
                    dimPlanned++;
                }
            }

            // With nothing planned, CreateTemplateStyles is not called and the created counts stay
            // 0.
            if (mappings.Count == 0) return;

            // Full template lists are passed for the included kinds and null for excluded ones;
            // the mappings select which entries get built.
            var res = StyleApplier.CreateTemplateStyles(
                db, tr, mappings,
                opts.IncludeTextStyles ? info.TextStyles : null,
                opts.IncludeDimStyles ? info.DimStyles : null,
                new StyleApplyOptions());

            // Forward per-style errors and attribute them back per category.
            int textFailures = 0;
            int dimFailures = 0;
            if (res.Errors != null)
            {
                foreach (var err in res.Errors)
                {
                    result.Errors.Add(err);
                    sb.AppendLine("ERROR: " + err);

                    // Errors are attributed by their text prefix. An error starting with neither
                    // prefix is still forwarded but lowers neither created count.
                    if (err.StartsWith("TextStyle", System.StringComparison.OrdinalIgnoreCase))
                        textFailures++;
                    else if (err.StartsWith("DimStyle", System.StringComparison.OrdinalIgnoreCase))
                        dimFailures++;
                }
            }

            // Created counts are inferred, not read back from the database. For example, 5 planned
            // text styles with 2 "TextStyle" errors gives 3, and 1 planned with 3 errors clamps to
            // 0.
            result.TextStylesCreated = System.Math.Max(0, textPlanned - textFailures);
            result.DimStylesCreated = System.Math.Max(0, dimPlanned - dimFailures);

            if (result.TextStylesCreated > 0)
                sb.AppendLine("CREATE: " + result.TextStylesCreated + " text style(s)");
            if (result.DimStylesCreated > 0)
                sb.AppendLine("CREATE: " + result.DimStylesCreated + " dim style(s)");
        }
    }
}
