using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Ralsalio.Plugin.Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The template commands: export the drawing (or a standard file) as a template, apply a
    /// template to the current drawing, and apply one to a batch of drawing files.
    /// </summary>
    public partial class RalsalioCommands
    {
        /// <summary>
        /// Saves a template: its layer standard from the current drawing or from a .csv, .xlsx or
        /// .dwg file, and the drawing's text styles, dim styles and block names. Only the roles
        /// that CanAddTemplateAsync allows may save.
        /// </summary>
        [CommandMethod("RALSALIOEXPORT")]
        public void RalsalioExport()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var svc = StartSession();
            if (svc == null) return;
            if (!Wait(() => svc.CanAddTemplateAsync()))
            {
                ed.WriteMessage("\n[Ralsalio] Your role may not save templates (admin, editor or owner only).");
                return;
            }

            var source = ed.GetString(new PromptStringOptions("\nLayer standard file (.csv, .xlsx, .dwg) <current drawing>: ") { AllowSpaces = true });
            if (source.Status != PromptStatus.OK) return;
            string sourcePath = source.StringResult.Trim().Trim('"');

            List<LayerStandard> layers;
            try
            {
                layers = sourcePath.Length == 0 ? ReadDrawingStandard(doc.Database) : ReadStandardFile(sourcePath);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[Ralsalio] Could not read the layer standard: {ex.Message}");
                return;
            }
            var textStyles = TextStyleReader.ReadAllTextStyles(doc.Database);
            var dimStyles = DimStyleReader.ReadAllDimStyles(doc.Database);
            var blocks = ReadBlockNames(doc.Database);

            var name = ed.GetString(new PromptStringOptions("\nTemplate name: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            string templateName = name.StringResult.Trim();
            if (templateName.Length == 0)
            {
                ed.WriteMessage("\n[Ralsalio] A template name is required.");
                return;
            }
            var folderAnswer = ed.GetString(new PromptStringOptions("\nFolder <none>: ") { AllowSpaces = true });
            if (folderAnswer.Status != PromptStatus.OK) return;
            string folder = folderAnswer.StringResult.Trim();

            bool saved = Wait(() => svc.SaveTemplateAsync(templateName, layers, blocks,
                folder.Length == 0 ? null : folder, dimStyles, textStyles));
            ed.WriteMessage(saved
                ? $"\n[Ralsalio] Template '{templateName}' saved: {layers.Count} layers, {textStyles.Count} text styles, {dimStyles.Count} dim styles, {blocks.Count} blocks."
                : $"\n[Ralsalio] Template '{templateName}' was not saved.");
        }

        /// <summary>
        /// The drawing's own layers (not "0", Defpoints or xref-dependent ones) as a standard, the
        /// empty discipline fields inferred from each name.
        /// </summary>
        private static List<LayerStandard> ReadDrawingStandard(Database db)
        {
            var names = LayerReader.GetAllLayers(db)
                .Where(n => n != "0" && !string.Equals(n, "Defpoints", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var properties = LayerReader.ReadCurrentProperties(db, names);
            var layers = names.Select(n => properties[n]).ToList();
            foreach (var std in layers)
            {
                if (string.IsNullOrEmpty(std.Discipline)) std.Discipline = DisciplineDetector.InferDiscipline(std.Name);
                if (string.IsNullOrEmpty(std.StandardFamily)) std.StandardFamily = DisciplineDetector.InferStandardFamily(std.Name);
                if (string.IsNullOrEmpty(std.AgentResponsible)) std.AgentResponsible = DisciplineDetector.InferAgentResponsible(std.Name);
                if (string.IsNullOrEmpty(std.ElementCode)) std.ElementCode = DisciplineDetector.InferElementCode(std.Name);
                if (string.IsNullOrEmpty(std.PresentationCode)) std.PresentationCode = DisciplineDetector.InferPresentationCode(std.Name);
                if (string.IsNullOrEmpty(std.Status)) std.Status = DisciplineDetector.InferStatus(std.Name);
            }
            return layers;
        }

        /// <summary>A standard file: a drawing's layers for .dwg, else the CSV or Excel reader.</summary>
        private static List<LayerStandard> ReadStandardFile(string path) =>
            string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase)
                ? StandardLayerReader.ReadFromDwg(path)
                : StandardLayerReader.ReadFromFile(path);

        /// <summary>The names of the drawing's block definitions (no layouts, anonymous blocks or xrefs).</summary>
        private static List<string> ReadBlockNames(Database db)
        {
            var names = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsLayout || btr.IsFromExternalReference || btr.IsDependent
                        || btr.Name.StartsWith("*")) continue;
                    names.Add(btr.Name);
                }
                tr.Commit();
            }
            return names;
        }

        /// <summary>Applies a template picked from the list to the current drawing, with the options the user ticks.</summary>
        [CommandMethod("RALSALIOAPPLY")]
        public void RalsalioApply()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var svc = StartSession();
            if (svc == null) return;
            var template = PickTemplate(doc.Editor, svc);
            if (template == null) return;

            var options = ShowApplyTemplateOptionsWindow(template);
            if (options == null) return;
            var result = ApplyTemplateToCurrentDrawing(doc, template, options);
            ShowBootstrapResultWindow(result);
        }

        /// <summary>Creates the template's missing layers and styles in the document, under its lock.</summary>
        internal static BootstrapResult ApplyTemplateToCurrentDrawing(Document doc, TemplateInfo template, ApplyTemplateOptions options)
        {
            using (doc.LockDocument())
                return BootstrapApplier.Apply(doc.Database, template, options);
        }

        /// <summary>The options ticked in the window, or null when it was not applied.</summary>
        private static ApplyTemplateOptions ShowApplyTemplateOptionsWindow(TemplateInfo template)
        {
            var window = new ApplyTemplateOptionsWindow(template);
            Application.ShowModalWindow(window);
            return window.Applied ? window.Options : null;
        }

        private static void ShowBootstrapResultWindow(BootstrapResult result)
        {
            Application.ShowModalWindow(new BootstrapResultWindow(result));
        }

        /// <summary>
        /// Applies a template, every category, to drawing files given on the command line (paths,
        /// or folders whose .dwg files are taken), saving each; one row a file is written back.
        /// </summary>
        [CommandMethod("RALSALIOBATCH")]
        public void RalsalioBatch()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var svc = StartSession();
            if (svc == null) return;
            var template = PickTemplate(ed, svc);
            if (template == null) return;

            var files = new List<string>();
            while (true)
            {
                var answer = ed.GetString(new PromptStringOptions("\nDrawing file or folder <done>: ") { AllowSpaces = true });
                if (answer.Status != PromptStatus.OK) return;
                string path = answer.StringResult.Trim().Trim('"');
                if (path.Length == 0) break;
                if (Directory.Exists(path))
                    files.AddRange(Directory.GetFiles(path, "*.dwg").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                else
                    files.Add(path);
            }
            if (files.Count == 0)
            {
                ed.WriteMessage("\n[Ralsalio] No drawing files given.");
                return;
            }

            var items = files.Select(f => new BatchFileItem { FilePath = f }).ToList();
            foreach (var item in items)
                ApplyTemplateToFile(item, template);

            ed.WriteMessage($"\n[Ralsalio] Template '{template.Name}' applied to {items.Count} drawing(s):");
            foreach (var item in items)
                ed.WriteMessage($"\n  {item.FileName}: {item.Status}. {item.Result}");
        }

        /// <summary>
        /// Opens the row's file as a side database, applies every category of the template and
        /// saves it in its own format; the row's Status, StatusColor and Result follow.
        /// </summary>
        private static void ApplyTemplateToFile(BatchFileItem item, TemplateInfo template)
        {
            item.Status = Localizer.Get("Batch_StatusProcessing");
            item.StatusColor = "#60A5FA";
            try
            {
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(item.FilePath, FileOpenMode.OpenForReadAndAllShare, false, null);
                    db.CloseInput(true);
                    var result = BootstrapApplier.Apply(db, template, new ApplyTemplateOptions());
                    if (!result.Committed)
                        throw new InvalidOperationException(string.Join("; ", result.Errors));
                    db.SaveAs(item.FilePath, db.OriginalFileVersion);

                    item.Result = $"created {result.LayersCreated} layers, {result.TextStylesCreated} text styles, {result.DimStylesCreated} dim styles; "
                        + $"skipped {result.LayersSkipped + result.TextStylesSkipped + result.DimStylesSkipped}"
                        + (result.Errors.Count > 0 ? "; errors: " + string.Join("; ", result.Errors) : "");
                    item.Status = Localizer.Get("Batch_StatusDone");
                    item.StatusColor = "#22C55E";
                }
            }
            catch (System.Exception ex)
            {
                item.Result = ex.Message;
                item.Status = Localizer.Get("Batch_StatusFailed");
                item.StatusColor = "#EF4444";
            }
        }
    }
}
