/*
 * Runs the template commands against the backend's seeded template and against freshly exported
 * ones. It covers export from the open drawing or from a file named at the prompt, apply through
 * ApplyTemplateToCurrentDrawing without its windows, and batch over a folder. Commands are driven
 * by redirected standard input, and async service calls go through RalsalioCommands.Wait, so the
 * tests stay synchronous. Every test signs in first and closes and discards the document it opened
 * or added.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>The template jobs: RALSALIOEXPORT, RALSALIOAPPLY (below its windows) and RALSALIOBATCH.</summary>
    public class TemplateJobTests
    {
        /// <summary>
        /// The counts asserted below follow from this template's 10 layers and from one text style
        /// and one dim style that a new drawing already has.
        /// </summary>
        private const string SeededTemplate = "Ralsalio Office Standard";

        private const string OfficeDrawing = @"{
  ""Format"": ""Autodesk.AutoCAD.Stub drawing 1"",
  ""Linetypes"": [ { ""Name"": ""DASHED"" } ],
  ""Layers"": [
    { ""Name"": ""A-WALL"", ""Color"": ""1"", ""LineWeight"": ""LineWeight035"", ""Description"": ""Walls"" },
    { ""Name"": ""E-LITE"", ""Color"": ""2"", ""LinetypeObjectId"": ""DASHED"", ""Transparency"": 127 },
    { ""Name"": ""AR-DOOR-M2"", ""Color"": ""200,30,40"", ""IsPlottable"": false },
    { ""Name"": ""ST-WALL-M1"" } ],
  ""TextStyles"": [ { ""Name"": ""NOTES-25"", ""FileName"": ""isocp.shx"", ""TextSize"": 2.5, ""FlagBits"": 4 } ],
  ""DimStyles"": [ { ""Name"": ""DIM-100"", ""Dimtxsty"": ""NOTES-25"", ""Dimtxt"": 2.5 } ],
  ""Blocks"": [ { ""Name"": ""DOOR-900"" } ]
}";

        [Fact]
        public void ExportSavesTheDrawingsLayersAndStylesAndTheTemplateComesBack()
        {
            var svc = RalsalioCommands.Wait(TestBackend.SignInAsync);
            var doc = OpenDrawing("office.json", OfficeDrawing);
            string name = "Export " + Guid.NewGuid().ToString("N");

            // An empty first answer keeps the open drawing as the source. The next test answers
            // with file paths instead.
            string output = Run(new RalsalioCommands().RalsalioExport, $"\n{name}\nTests/Office\n");

            Assert.Contains($"Template '{name}' saved: 4 layers", output);
            var t = RalsalioCommands.Wait(svc.GetTemplatesAsync).Single(x => x.Name == name);
            Assert.Equal(new[] { "A-WALL", "E-LITE", "AR-DOOR-M2", "ST-WALL-M1" }, t.Content.Select(l => l.Name));
            Assert.Equal("Tests/Office", t.Folder);
            var wall = t.Content[0];
            // Discipline and element code come from the layer name: A-WALL yields Architecture and
            // WALL.
            Assert.Equal((1, 0.35, "Walls", "Architecture", "WALL"), (wall.ColorIndex, wall.Lineweight, wall.Description, wall.Discipline, wall.ElementCode));
            // The drawing's transparency of 127 is saved as 50, and the E- prefix maps to
            // Electrical.
            Assert.Equal(("DASHED", 50, "Electrical"), (t.Content[1].Linetype, t.Content[1].Transparency, t.Content[1].Discipline));
            var door = t.Content[2];
            Assert.Equal((200, 30, 40, false), (door.ColorRed, door.ColorGreen, door.ColorBlue, door.IsPlottable));
            // AR-DOOR-M2 is read as an ISO 13567 name and split into responsible agent AR, element
            // DOOR and presentation M2.
            Assert.Equal(("ISO_13567", "AR", "DOOR", "M2"), (door.StandardFamily, door.AgentResponsible, door.ElementCode, door.PresentationCode));
            Assert.Equal(("ST", "Structural"), (t.Content[3].AgentResponsible, t.Content[3].Discipline));
            Assert.Contains(t.TextStyles, s => s.Name == "NOTES-25" && !s.IsVertical);
            Assert.Contains(t.DimStyles, s => s.Name == "DIM-100");
            doc.CloseAndDiscard();
        }

        [Fact]
        public void ExportReadsTheStandardFromACsvOrADrawingFileGivenAtThePrompt()
        {
            var svc = RalsalioCommands.Wait(TestBackend.SignInAsync);
            // The third row has only three columns and is not read, while quoted fields keep their
            // comma.
            string csv = Write("standard.csv", "Name,Color,Linetype,Lineweight,Plottable,Transparency,Description\n"
                + "A-WALL-NEW,1,Continuous,0.35,true,0,New walls\n\"S-GRID\",3,CENTER,0.18,false,20,\"Grid, structural\"\nM-DUCT,4,Continuous\n");
            // A stand-in drawing under a .dwg name is read as a drawing.
            string dwg = Write("library.dwg", OfficeDrawing);
            // A new empty document is active, so the layers can only come from the files named at
            // the prompt.
            var doc = Application.DocumentManager.Add(null);
            string fromCsv = "Csv " + Guid.NewGuid().ToString("N"), fromDwg = "Dwg " + Guid.NewGuid().ToString("N");

            Run(new RalsalioCommands().RalsalioExport, $"{csv}\n{fromCsv}\n\n");
            // Quotes around the path are accepted.
            Run(new RalsalioCommands().RalsalioExport, $"\"{dwg}\"\n{fromDwg}\n\n");

            var templates = RalsalioCommands.Wait(svc.GetTemplatesAsync);
            var csvLayers = templates.Single(x => x.Name == fromCsv).Content;
            Assert.Equal(new[] { "A-WALL-NEW", "S-GRID" }, csvLayers.Select(l => l.Name));
            Assert.Equal(("CENTER", 0.18, false, 20, "Grid, structural"),
                (csvLayers[1].Linetype, csvLayers[1].Lineweight, csvLayers[1].IsPlottable, csvLayers[1].Transparency, csvLayers[1].Description));
            Assert.Equal(new[] { "A-WALL", "E-LITE", "AR-DOOR-M2", "ST-WALL-M1" }, templates.Single(x => x.Name == fromDwg).Content.Select(l => l.Name));

            // An Excel standard's number cells, on a machine whose locale writes "0,35".
            string xlsx = Write("standard.xlsx", "");
            // The workbook is written over the empty file made by Write, which serves only to
            // supply the unique folder and path.
            using (var book = new ClosedXML.Excel.XLWorkbook())
            {
                var sheet = book.AddWorksheet("Layers");
                sheet.Cell(1, 1).Value = "Name";
                sheet.Cell(2, 1).Value = "A-WALL-NEW";
                sheet.Cell(2, 2).Value = 1;
                sheet.Cell(2, 3).Value = "Continuous";
                sheet.Cell(2, 4).Value = 0.35;
                book.SaveAs(xlsx);
            }
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // tr-TR uses a comma as its decimal separator, so a culture-dependent number parse
            // would not give 0.35.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try { Assert.Equal(0.35, Assert.Single(StandardLayerReader.ReadFromFile(xlsx)).Lineweight); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            doc.CloseAndDiscard();
        }

        [Fact]
        public void ExportRefusesAnEmptyNameAndARoleThatMayNotSaveTemplates()
        {
            RalsalioCommands.Wait(TestBackend.SignInAsync);
            var doc = OpenDrawing("refused.json", OfficeDrawing);
            int before = TestBackend.Server.Rows("templates").Count;
            try
            {
                // A name of only spaces counts as empty, and the command stops.
                Assert.Contains("A template name is required.", Run(new RalsalioCommands().RalsalioExport, "\n   \n"));

                // A user who signs up is a plain member of an organization of its own.
                string email = $"member-{Guid.NewGuid():N}@ralsalio.test";
                var member = new SupabaseService();
                Assert.True(RalsalioCommands.Wait(() => member.SignUpAsync(email, "member-pass-1")));
                Assert.True(RalsalioCommands.Wait(() => member.LoginAsync(email, "member-pass-1")));
                // Saving the member's token makes the next command run as that member.
                ConfigManager.SaveToken(member.AccessToken);
                string output = Run(new RalsalioCommands().RalsalioExport, "\nMember template\n\n");

                Assert.Contains("Your role may not save templates", output);
                // The role check comes before the name prompt, and the template count stays
                // unchanged.
                Assert.DoesNotContain("Template name:", output);
                Assert.Equal(before, TestBackend.Server.Rows("templates").Count);
            }
            finally
            {
                // Signs the default user back in so that later tests do not run as the member.
                RalsalioCommands.Wait(TestBackend.SignInAsync);
                doc.CloseAndDiscard();
            }
        }

        [Fact]
        public void ApplyCreatesTheTickedCategoriesAndSkipsWhatTheDrawingHas()
        {
            var svc = RalsalioCommands.Wait(TestBackend.SignInAsync);
            var template = RalsalioCommands.Wait(svc.GetTemplatesAsync).Single(x => x.Name == SeededTemplate);
            var doc = Application.DocumentManager.Add(null);

            // Only layers are ticked: ten are created, with no styles and no errors.
            var layersOnly = RalsalioCommands.ApplyTemplateToCurrentDrawing(doc, template,
                new ApplyTemplateOptions { IncludeTextStyles = false, IncludeDimStyles = false });
            Assert.Equal((true, 10, 0, 0, 0), (layersOnly.Committed, layersOnly.LayersCreated, layersOnly.TextStylesCreated, layersOnly.DimStylesCreated, layersOnly.Errors.Count));
            Assert.False(HasRecord(doc.Database, db => db.TextStyleTableId, "RAL-NOTES"));

            var all = RalsalioCommands.ApplyTemplateToCurrentDrawing(doc, template, new ApplyTemplateOptions());
            // The ten layers now exist and are skipped. For each style kind, one is created and
            // one was already in the new drawing.
            Assert.Equal((0, 10, 1, 1, 1, 0), (all.LayersCreated, all.LayersSkipped, all.TextStylesCreated, all.TextStylesSkipped, all.DimStylesCreated, all.DimStylesSkipped));
            var again = RalsalioCommands.ApplyTemplateToCurrentDrawing(doc, template, new ApplyTemplateOptions());
            Assert.Equal((0, 10, 0, 2, 0, 1), (again.LayersCreated, again.LayersSkipped, again.TextStylesCreated, again.TextStylesSkipped, again.DimStylesCreated, again.DimStylesSkipped));

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                var wall = (LayerTableRecord)tr.GetObject(lt["A-WALL"], OpenMode.ForRead);
                Assert.Equal((7, LineWeight.LineWeight050, "Walls"), ((int)wall.Color.ColorIndex, wall.LineWeight, wall.Description));
                // A standard's negative lineweight is the layer's Default.
                Assert.Equal(LineWeight.ByLineWeightDefault, ((LayerTableRecord)tr.GetObject(lt["G-ANNO-NPLT"], OpenMode.ForRead)).LineWeight);
            }
            Assert.True(HasRecord(doc.Database, db => db.DimStyleTableId, "RAL-100"));
            doc.CloseAndDiscard();
        }

        [Fact]
        public void BatchAppliesTheTemplateToEachDrawingAndFailsOnlyTheMissingOne()
        {
            var svc = RalsalioCommands.Wait(TestBackend.SignInAsync);
            // The template number is 1-based, matching the list that the batch command shows.
            int number = RalsalioCommands.Wait(svc.GetTemplatesAsync).FindIndex(x => x.Name == SeededTemplate) + 1;
            string folder = Path.Combine(Path.GetTempPath(), "ralsalio-batch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string good = Path.Combine(folder, "plan.dwg");
            // A freshly created empty database, saved as DWG, is the good drawing.
            using (var empty = new Database(true, true))
                empty.SaveAs(good, DwgVersion.Current);
            // The missing file sits in a folder that does not exist.
            string missing = Path.Combine(folder, "gone", "missing.dwg");
            var doc = Application.DocumentManager.Add(null);

            // The answers give the template number, the folder, the missing file's path and then a
            // blank line.
            string output = Run(new RalsalioCommands().RalsalioBatch, $"{number}\n{folder}\n{missing}\n\n");

            // One failing file does not stop the other from being reported as done.
            Assert.Contains("plan.dwg: Done. created 10 layers, 1 text styles, 1 dim styles; skipped 1", output);
            Assert.Contains("missing.dwg: Failed.", output);
            // The saved file is read back from disk to show that batch saved the changes, not just
            // applied them in memory.
            using (var saved = new Database(false, true))
            {
                saved.ReadDwgFile(good, FileOpenMode.OpenForReadAndAllShare, false, null);
                Assert.True(HasRecord(saved, db => db.LayerTableId, "S-GRID"));
                Assert.True(HasRecord(saved, db => db.TextStyleTableId, "RAL-NOTES"));
            }
            doc.CloseAndDiscard();
        }

        /// <summary>Runs a command with the given prompt answers on standard input; returns what it wrote.</summary>
        private static string Run(Action command, string answers)
        {
            // Restores both streams in finally, so a throwing command leaves the console as it
            // found it.
            var (stdin, stdout) = (Console.In, Console.Out);
            var output = new StringWriter();
            Console.SetIn(new StringReader(answers));
            Console.SetOut(output);
            try { command(); }
            finally { Console.SetIn(stdin); Console.SetOut(stdout); }
            return output.ToString();
        }

        private static string Write(string fileName, string text)
        {
            // Each file gets its own Guid folder, so the same file name can recur across tests
            // without clashing.
            string path = Path.Combine(Path.GetTempPath(), "ralsalio-" + Guid.NewGuid().ToString("N"), fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static Document OpenDrawing(string fileName, string json) => Application.DocumentManager.Open(Write(fileName, json));

        /// <summary>
        /// Works for any symbol table: the caller picks which table id to read.
        /// </summary>
        private static bool HasRecord(Database db, Func<Database, ObjectId> table, string name)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ((SymbolTable)tr.GetObject(table(db), OpenMode.ForRead)).Has(name);
        }
    }
}
