/*
 * Standardizes the layers of an AutoCAD drawing database against a list of layer mappings.
 * ApplyMappingsWithResults walks the mappings inside one transaction and handles each one in one
 * of three ways: it merges the source layer into an existing target, renames it to the target, or
 * updates it in place. It then styles the resulting layer through ApplyPropertiesManual and
 * records one MappingApplyResult per mapping, along with a text log. Merging moves entities with
 * MergeLayers and purges the emptied layer, and an optional pass resets entity overrides to
 * ByLayer on the target layers. ApplyMappings wraps this with document locking and a result
 * window, and CreateLayerFromStandard reuses the same styling for brand-new layers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Every member is static and all work happens on the Database and Transaction passed in, so
    /// calls share no state with each other.
    /// </summary>
    public class LayerApplier
    {
        /// <summary>
        /// Aplica la estandarizacion y ahora devuelve ademas una lista de resultados por layer.
        /// </summary>
        public static (List<MappingApplyResult> results, string log) ApplyMappingsWithResults(
            Database db, List<LayerMapping> mappings, bool forceByLayer = false, Transaction externalTr = null)
        {
            var log            = new StringBuilder();
            var mappingResults = new List<MappingApplyResult>();
            // With a caller-supplied transaction, this method neither commits nor disposes it, so
            // every change stays pending until the caller commits. With its own transaction, an
            // exception escaping the loop leaves it uncommitted, and disposing it then discards
            // all changes.
            bool ownTransaction = (externalTr == null);
            var tr = ownTransaction ? db.TransactionManager.StartTransaction() : externalTr;
            try
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
                foreach (var mapping in mappings)
                {
                    // Each mapping has its own try, so a failure is logged as an "error" result
                    // and the loop goes on. Changes made for that mapping before the exception are
                    // not undone and are committed with the rest.
                    try
                    {
                        // CRITICO: nunca mergear ni renombrar '0' ni 'Defpoints' (root-layers protegidos por ACAD).
                        // Renombrar '0' deja el dibujo corrupto; los Purge posteriores abortan en fase 2.
                        if (mapping.OriginalLayer == "0" || string.Equals(mapping.OriginalLayer, "Defpoints", StringComparison.OrdinalIgnoreCase))
                        {
                            log.AppendLine($"SKIPPED: Layer '{mapping.OriginalLayer}' is protected.");
                            // Protected skips report Success false with operation "skip", the same
                            // shape as missing layers and missing standards, so callers can tell
                            // these cases apart only by Reason.
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "skip", Reason = "Protected layer" });
                            continue;
                        }
                        // This Has check must come before the lt[...] indexer below, which is only
                        // read for names present in the table.
                        if (!lt.Has(mapping.OriginalLayer))
                        {
                            log.AppendLine($"NOT FOUND: {mapping.OriginalLayer}");
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "skip", Reason = "Layer not found in DWG" });
                            continue;
                        }
                        var std = mapping.TargetStandard;
                        if (std == null)
                        {
                            log.AppendLine($"NO STANDARD: {mapping.OriginalLayer}");
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "skip", Reason = "No target standard" });
                            continue;
                        }
                        bool targetExists = lt.Has(std.Name);
                        // The comparison is case-insensitive, so a mapping from "walls" to "WALLS"
                        // counts as the same layer. It falls to the update branch and keeps its
                        // original spelling, because no rename is done.
                        bool isSameLayer  = string.Equals(mapping.OriginalLayer, std.Name, StringComparison.OrdinalIgnoreCase);

                        // CRITICO: una capa xref-dependiente (ej: "RP_xref|WALLS") no se puede merger ni renombrar.
                        var origRec = tr.GetObject(lt[mapping.OriginalLayer], OpenMode.ForRead) as LayerTableRecord;
                        // The xref check needs the record, so it comes after the existence check.
                        // A null origRec falls through to the merge or rename paths.
                        if (origRec != null && origRec.IsDependent)
                        {
                            log.AppendLine($"SKIPPED: '{mapping.OriginalLayer}' is an xref-dependent layer.");
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "skip", Reason = "Xref-dependent layer" });
                            continue;
                        }

                        // A merge happens only when a different layer already holds the target
                        // name. Otherwise the source is renamed to the target (target absent) or
                        // updated in place (same layer).
                        if (targetExists && !isSameLayer)
                        {
                            // MERGE (MergeLayers refuses a protected target, so neither is it updated)
                            if (std.Name == "0" || string.Equals(std.Name, "Defpoints", StringComparison.OrdinalIgnoreCase))
                            {
                                log.AppendLine($"SKIPPED: Merge into protected layer '{std.Name}'.");
                                mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "skip", Reason = "Protected layer" });
                                continue;
                            }
                            MergeLayers(db, tr, mapping.OriginalLayer, std.Name, log);
                            // Unlocking first and styling after the merge means the target ends up
                            // with the standard's properties, including its lock state, whatever
                            // state it had before.
                            if (lt.Has(std.Name))
                            {
                                var targetRec = tr.GetObject(lt[std.Name], OpenMode.ForWrite) as LayerTableRecord;
                                if (targetRec != null)
                                {
                                    if (targetRec.IsLocked) targetRec.IsLocked = false;
                                    ApplyPropertiesManual(tr, db, targetRec, std, log);
                                }
                            }
                            log.AppendLine($"OK: {mapping.OriginalLayer} → {std.Name}");
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = true, Operation = "merge" });
                        }
                        else
                        {
                            var rec = tr.GetObject(lt[mapping.OriginalLayer], OpenMode.ForWrite) as LayerTableRecord;
                            if (rec.IsLocked) rec.IsLocked = false;
                            // A rename keeps the same record and ObjectId, so entities on the
                            // layer follow without being touched; only the name changes.
                            string op = isSameLayer ? "update" : "rename";
                            if (!isSameLayer) rec.Name = std.Name;
                            ApplyPropertiesManual(tr, db, rec, std, log);
                            log.AppendLine($"OK: {mapping.OriginalLayer} → {std.Name}");
                            mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = true, Operation = op });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        log.AppendLine($"ERROR: {mapping.OriginalLayer} → {ex.Message}");
                        mappingResults.Add(new MappingApplyResult { Mapping = mapping, Success = false, Operation = "error", Reason = ex.Message });
                    }
                }
                if (forceByLayer)
                {
                    // The set is built from target names, not original names, because after a
                    // rename or merge the entities sit on the target layers. For example, mappings
                    // A→WALLS and B→WALLS give the single set {WALLS}. Mappings skipped above
                    // still contribute their target name.
                    var mappedLayers = new HashSet<string>(
                        mappings.Where(m => m.TargetStandard != null).Select(m => m.TargetStandard.Name),
                        StringComparer.OrdinalIgnoreCase);
                    ForceEntitiesToByLayer(db, tr, log, mappedLayers);
                }
                if (ownTransaction)
                    tr.Commit();
            }
            finally
            {
                if (ownTransaction) tr.Dispose();
            }
            return (mappingResults, log.ToString());
        }

        /// <summary>
        /// Aplica la estandarizacion y opcionalmente muestra un resultado modal.
        /// </summary>
        public static string ApplyMappings(
            Database db, List<LayerMapping> mappings,
            bool forceByLayer = false, bool showResult = true, bool lockDocument = true,
            Transaction externalTr = null)
        {
            // Lock the document during execution
            Document acDoc = lockDocument && externalTr == null ? Application.DocumentManager.MdiActiveDocument : null;
            // acDoc is null when locking is off or an external transaction is used. A using
            // statement on a null value is allowed in C# and simply skips the lock.
            using (acDoc?.LockDocument())
            {
                var result = ApplyMappingsWithResults(db, mappings, forceByLayer, externalTr);
                // Only show the modal if not called from a pipeline where we want silent execution.
                
                if (showResult && externalTr == null)
                {
                    Application.ShowModalWindow(new ResultWindow(result.log));
                }
                
                return result.log;
            }
        }

        // Fuerza ByLayer en todas las entidades de tipo Entity.
        // Optimizacion: si mappedLayers != null, solo procesa entidades en esas capas (O(entidades en capas mapeadas)).
        // mappedLayers == null: procesa todo.
        private static void ForceEntitiesToByLayer(Database db, Transaction tr, StringBuilder log,
            HashSet<string> mappedLayers = null)
        {
            // ACI index 256 is the ByLayer color.
            var clrByLayer  = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            var ltTable     = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
            // If no ByLayer linetype is found, needLT is always false and entity linetypes are
            // left alone.
            var ltByLayerId = ltTable.Has("ByLayer") ? ltTable["ByLayer"] : ObjectId.Null;

            // Unlock locked layers temporarily for writing
            var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            // Every locked layer in the drawing is unlocked here, not only the mapped ones, and
            // relocked at the end. The per-entity catch below keeps the loop from escaping before
            // the relock runs.
            var unlockedLayers = new List<LayerTableRecord>();
            foreach (ObjectId id in layerTable)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is LayerTableRecord r2
                    && r2.IsLocked)
                {
                    r2.UpgradeOpen(); r2.IsLocked = false; unlockedLayers.Add(r2);
                }
            }

            var bt    = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            int count = 0;
            foreach (ObjectId btrId in bt)
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                // Model space and block definitions are processed, while records whose names start
                // with "*Paper_Space" are left as drawn.
                if (btr.Name.StartsWith("*Paper_Space")) continue;
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        if (!(tr.GetObject(entId, OpenMode.ForRead) is Entity ent)) continue;
                        // ent.Layer is matched case-insensitively through the set's comparer, and
                        // a null set lets every entity through.
                        if (mappedLayers != null && !mappedLayers.Contains(ent.Layer)) continue;

                        bool needColor = ent.Color.ColorMethod != ColorMethod.ByLayer;
                        bool needLW    = ent.LineWeight != LineWeight.ByLayer;
                        bool needLT    = ltByLayerId != ObjectId.Null && ent.LinetypeId != ltByLayerId;
                        bool needTrans = !ent.Transparency.IsByLayer;

                        // Entities already ByLayer on all four properties are neither opened for
                        // write nor counted, so count reports only entities actually changed.
                        if (!needColor && !needLW && !needLT && !needTrans) continue;

                        ent.UpgradeOpen();
                        if (needColor) ent.Color        = clrByLayer;
                        if (needLW)    ent.LineWeight   = LineWeight.ByLayer;
                        if (needLT)    ent.LinetypeId   = ltByLayerId;
                        if (needTrans) ent.Transparency = new Transparency();
                        count++;
                    }
                    catch (System.Exception) { }
                }
            }

            foreach (var r3 in unlockedLayers) r3.IsLocked = true;
            log.AppendLine($"BYLAYER: {count} entity(s) reset to ByLayer");
        }

        // Fusiona una capa en otra
        private static void MergeLayers(Database db, Transaction tr, string oldName, string newName, StringBuilder log)
        {
            // This repeats the protected-layer guard so direct calls also never merge into or out
            // of '0' or 'Defpoints'. The '0' test is case-sensitive, while the Defpoints test is
            // not.
            if (oldName == "0" || string.Equals(oldName, "Defpoints", StringComparison.OrdinalIgnoreCase)
                || newName == "0" || string.Equals(newName, "Defpoints", StringComparison.OrdinalIgnoreCase))
            {
                log.AppendLine($"SKIPPED: Merge involving protected layer '{oldName}' or '{newName}'.");
                return;
            }

            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
            
            bool wasLocked = false;
            // 1. Mover entidades primero para vaciar la capa y evitar el error de "Layer in Use" al purgar
            if (lt.Has(oldName) && lt.Has(newName))
            {
                // The current layer cannot be purged, so the drawing's current layer is moved to
                // the target before the old layer is removed.
                var oldRec = tr.GetObject(lt[oldName], OpenMode.ForWrite) as LayerTableRecord;
                if (oldRec != null && oldRec.ObjectId == db.Clayer) // Seguridad por si AutoCAD no lo cambió a tiempo
                    db.Clayer = lt[newName];

                if (oldRec != null && oldRec.IsLocked) oldRec.IsLocked = false;
                var newRec = tr.GetObject(lt[newName], OpenMode.ForWrite) as LayerTableRecord;
                // wasLocked stays false when either layer is missing, so the target's lock is
                // restored only when it was actually cleared here.
                wasLocked = newRec != null && newRec.IsLocked;
                if (wasLocked) newRec.IsLocked = false;
            }

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            // The loop walks every block table record, including model space, layouts and block
            // definitions, so entities nested in block definitions move too. Layer names compare
            // case-insensitively.
            foreach (ObjectId btrId in bt)
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId entId in btr)
                {
                    var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    if (string.Equals(ent.Layer, oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        ent.UpgradeOpen();
                        ent.Layer = newName;
                    }
                }
            }

            // 2. Intentar borrar la capa vieja (ahora vacía y no activa)
            var ltPost = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
            if (ltPost.Has(oldName))
            {
                var layer = tr.GetObject(ltPost[oldName], OpenMode.ForWrite) as LayerTableRecord;
                if (layer != null && !layer.IsDependent)
                {
                    ObjectIdCollection ids = new ObjectIdCollection();
                    ids.Add(layer.ObjectId);
                    // Purge removes from ids each id that is still referenced. An id left in the
                    // collection means the layer is unused and can be erased; otherwise the old
                    // layer stays in the drawing.
                    db.Purge(ids);
                    if (ids.Count > 0) layer.Erase();
                }
            }

            // Restore locked state on target layer after merge
            if (wasLocked && ltPost.Has(newName))
            {
                var restoredRec = tr.GetObject(ltPost[newName], OpenMode.ForWrite) as LayerTableRecord;
                if (restoredRec != null) restoredRec.IsLocked = true;
            }

            // The MERGED line is logged even when the purge left the old layer in place.
            log.AppendLine($"MERGED: {oldName} → {newName}");
        }

        /// <summary>
        /// Crea una capa nueva desde un LayerStandard y la deja lista para uso.
        /// Pensado para el flujo "sin mapeo manual": el usuario marca layers como NUEVOS estándar.
        /// </summary>
        public static bool CreateLayerFromStandard(Transaction tr, Database db,
            LayerStandard std, StringBuilder log)
        {
            // This returns false only for a missing standard, an empty name or no layer table. The
            // record is added and registered with the transaction before styling, so rec.ObjectId
            // is already valid for the current-layer check in ApplyPropertiesManual.
            if (std == null || string.IsNullOrEmpty(std.Name)) return false;
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
            if (lt == null) return false;

            var newRec = new LayerTableRecord { Name = std.Name };
            lt.Add(newRec);
            tr.AddNewlyCreatedDBObject(newRec, true);

            ApplyPropertiesManual(tr, db, newRec, std, log);
            return true;
        }

        /// <summary>
        /// Overwrites every standard property on the record in a fixed order, ending with the on,
        /// frozen and locked states; it is used after a rename, a merge and a creation.
        /// </summary>
        private static void ApplyPropertiesManual(Transaction tr, Database db, LayerTableRecord rec, LayerStandard std, StringBuilder log)
        {
            // Color: RGB si viene completo, si no indice ACI.
            if (std.ColorRed.HasValue && std.ColorGreen.HasValue && std.ColorBlue.HasValue)
            {
                rec.Color = Color.FromRgb((byte)std.ColorRed.Value, (byte)std.ColorGreen.Value, (byte)std.ColorBlue.Value);
            }
            else
            {
                // If any RGB channel is missing, ColorIndex is used instead; for example, red 255,
                // green 128 and blue null falls back to the ACI index.
                rec.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)std.ColorIndex);
            }

            // Linetype: cargar desde archivo .lin si la capa aun no lo tiene
            var ltTable = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
            if (!string.IsNullOrEmpty(std.Linetype) && !ltTable.Has(std.Linetype))
            {
                bool loaded = false;
                // acad.lin is tried before acadiso.lin, and the first file that loads the name
                // wins. A load exception only moves on to the next file.
                foreach (var linFile in new[] { "acad.lin", "acadiso.lin" })
                {
                    try
                    {
                        db.LoadLineTypeFile(std.Linetype, linFile);
                        loaded = true;
                        log.AppendLine($"LINETYPE LOADED: {std.Linetype} (from {linFile})");
                        break;
                    }
                    catch
                    {
                        // intentar siguiente archivo
                    }
                }
                if (!loaded)
                    log.AppendLine($"LINETYPE NOT FOUND: {std.Linetype}");
                // Refrescar ltTable despues de cargar
                ltTable = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
            }
            // If loading failed, the name is still absent and the record keeps its current
            // linetype.
            if (!string.IsNullOrEmpty(std.Linetype) && ltTable.Has(std.Linetype))
                rec.LinetypeObjectId = ltTable[std.Linetype];

            rec.LineWeight    = GetLineWeightValue(std.Lineweight);
            rec.IsPlottable   = std.IsPlottable;
            // Transparencia en porcentaje (1..90); fuera de rango se deja ByLayer.
            if (std.Transparency > 0 && std.Transparency <= 90)
            {
                // For example, 50 gives 255*50/100 = 127 in integer math, and 90 gives 25. The
                // byte is the opacity, so a lower value means more transparent.
                rec.Transparency = new Transparency((byte)(255 * (100 - std.Transparency) / 100));
            }
            else
            {
                rec.Transparency = new Transparency();
            }
            // Failures setting the description and plot style are swallowed, so these two
            // properties never stop the rest of the styling.
            if (std.Description != null) { try { rec.Description = std.Description; } catch (System.Exception) { } }
            if (!string.IsNullOrEmpty(std.PlotStyleName)) { try { rec.PlotStyleName = std.PlotStyleName; } catch (System.Exception) { } }
            // Despues de merge, las capas fuente llegarian como IsOff/IsFrozen/IsLocked. Se restablece
            // el estado del estandar; la capa actual nunca se congela.
            rec.IsOff    = std.IsOff;
            // If the standard is frozen but the record is the current layer, IsFrozen is left
            // unchanged rather than forced either way.
            if (std.IsFrozen && rec.ObjectId != db.Clayer)
                rec.IsFrozen = true;
            else if (!std.IsFrozen)
                rec.IsFrozen = false;
            // Setting the lock last means a layer unlocked earlier for merging or renaming ends in
            // the standard's lock state.
            rec.IsLocked = std.IsLocked;
        }

        /// <summary>
        /// Convierte un grosor en milimetros a LineWeight enum.
        /// Pasos estandar ISO: 0.05, 0.09, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.50, 0.53, 0.60, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11
        /// </summary>
        public static LineWeight GetLineWeightValue(double mm)
        {
            // Each branch rounds up to the next standard step, so 0.22 mm gives 0.25 and 0.01 mm
            // gives 0.05. Zero gives LineWeight000; a negative value (a layer's "Default", as
            // LayerReader reads it) gives ByLineWeightDefault.
            if (mm < 0)      return LineWeight.ByLineWeightDefault;
            // Only exactly zero reaches this line, since negative values returned above.
            if (mm <= 0)     return LineWeight.LineWeight000;
            if (mm <= 0.05)  return LineWeight.LineWeight005;
            if (mm <= 0.09)  return LineWeight.LineWeight009;
            if (mm <= 0.13)  return LineWeight.LineWeight013;
            if (mm <= 0.15)  return LineWeight.LineWeight015;
            if (mm <= 0.18)  return LineWeight.LineWeight018;
            if (mm <= 0.20)  return LineWeight.LineWeight020;
            if (mm <= 0.25)  return LineWeight.LineWeight025;
            if (mm <= 0.30)  return LineWeight.LineWeight030;
            if (mm <= 0.35)  return LineWeight.LineWeight035;
            if (mm <= 0.40)  return LineWeight.LineWeight040;
            if (mm <= 0.50)  return LineWeight.LineWeight050;
            if (mm <= 0.53)  return LineWeight.LineWeight053;
            if (mm <= 0.60)  return LineWeight.LineWeight060;
            if (mm <= 0.70)  return LineWeight.LineWeight070;
            if (mm <= 0.80)  return LineWeight.LineWeight080;
            if (mm <= 0.90)  return LineWeight.LineWeight090;
            if (mm <= 1.00)  return LineWeight.LineWeight100;
            if (mm <= 1.06)  return LineWeight.LineWeight106;
            if (mm <= 1.20)  return LineWeight.LineWeight120;
            if (mm <= 1.40)  return LineWeight.LineWeight140;
            if (mm <= 1.58)  return LineWeight.LineWeight158;
            if (mm <= 2.00)  return LineWeight.LineWeight200;
            // Anything above 2.00 mm, for example 5.0, is capped at the largest step, 2.11 mm.
            return LineWeight.LineWeight211;
        }
    }
}
