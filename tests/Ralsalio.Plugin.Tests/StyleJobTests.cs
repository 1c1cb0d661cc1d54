/*
 * Runs the style review and compliance commands end to end. Each test exports a template through a
 * signed-in SupabaseService, writes a JSON drawing and opens it as the active document. It then
 * feeds the prompts through redirected standard input and inspects both the drawing database and
 * the rows that TestBackend.Server saved. The template answer is its 1-based position from
 * GetTemplatesAsync. Rows are matched to a drawing by file name, which is why every opened drawing
 * gets a fresh Guid in its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>RALSALIOSTYLES and RALSALIOCOMPLIANCE, run as the host runs them, against the backend stand-in.</summary>
    public class StyleJobTests
    {
        // Text styles Standard and ROMANS with a text, an annotative text and an insert's attribute on ROMANS;
        // a dim style unlike the template's, with a dimension.
        private const string Plan = @"{
            ""Format"": ""Autodesk.AutoCAD.Stub drawing 1"",
            ""Header"": { ""Insunits"": ""Millimeters"" },
            ""Layers"": [ { ""Name"": ""A-ANNO-TEXT"", ""Color"": ""2"", ""LineWeight"": ""LineWeight025"" } ],
            ""TextStyles"": [ { ""Name"": ""ROMANS"", ""FileName"": ""romans.shx"", ""TextSize"": 2.5 } ],
            ""DimStyles"": [ { ""Name"": ""DIM-100"", ""Dimtxsty"": ""ROMANS"", ""Dimtxt"": 2.5, ""Dimasz"": 2.5, ""Dimdec"": 0, ""Dimclrd"": ""1"" } ],
            ""Blocks"": [ { ""Name"": ""*Model_Space"", ""Entities"": [
                { ""Type"": ""DBText"", ""Layer"": ""A-ANNO-TEXT"", ""TextStyleId"": ""ROMANS"", ""TextString"": ""LIVING"", ""Height"": 2.5 },
                { ""Type"": ""DBText"", ""Layer"": ""A-ANNO-TEXT"", ""TextStyleId"": ""ROMANS"", ""TextString"": ""1:50"", ""Height"": 125, ""Annotative"": ""True"" },
                { ""Type"": ""BlockReference"", ""Layer"": ""A-ANNO-TEXT"", ""BlockTableRecord"": ""TAG"",
                  ""Attributes"": [ { ""Tag"": ""NO"", ""Layer"": ""A-ANNO-TEXT"", ""TextStyleId"": ""ROMANS"", ""TextString"": ""1"", ""Height"": 2.5 } ] },
                { ""Type"": ""RotatedDimension"", ""Layer"": ""A-ANNO-TEXT"", ""DimensionStyle"": ""DIM-100"" } ] },
              { ""Name"": ""TAG"" } ] }";

        /// <summary>
        /// A drawing with only its format line, used to show that scoring a drawing with nothing in
        /// it gives a report without an Error.
        /// </summary>
        private const string Empty = @"{ ""Format"": ""Autodesk.AutoCAD.Stub drawing 1"" }";

        [Fact]
        public async Task StyleReviewAppliesTheTemplateStylesMovesTheEntitiesAndPurgesTheOldOnes()
        {
            // The template's dim style names RAL-ROMANS as its text style, so the preflight finds
            // every style it needs.
            var (number, template) = await ExportTemplateAsync("RAL-ROMANS");
            var doc = Open(Plan);

            // The answers are the template number and Yes to the confirmation.
            string output = Run(() => new RalsalioCommands().RalsalioStyles(), number + "\nYes\n");

            Assert.Contains("ROMANS -> RAL-ROMANS", output);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var texts = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                var dims = (DimStyleTable)tr.GetObject(doc.Database.DimStyleTableId, OpenMode.ForRead);
                // The old text and dim styles no longer exist, so every reference to them was
                // moved before they were removed.
                Assert.False(texts.Has("ROMANS"));
                Assert.False(dims.Has("DIM-100"));
                var entities = Entities(doc, tr);
                // Every DBText, both the plain one and the annotative one, now points at the
                // template's text style.
                Assert.All(entities.OfType<DBText>(), t => Assert.Equal(texts["RAL-ROMANS"], t.TextStyleId));
                Assert.Equal(dims["RAL-DIM-100"], entities.OfType<Dimension>().Single().DimensionStyle);
                // The annotative text keeps its scaled height; the insert's attribute moves too.
                Assert.Equal(125, entities.OfType<DBText>().Single(t => t.Annotative == AnnotativeStates.True).Height);
                // The attribute lives in the insert's attribute collection rather than in model
                // space, so it is opened separately.
                var attribute = (AttributeReference)tr.GetObject(entities.OfType<BlockReference>().Single().AttributeCollection.Single(), OpenMode.ForRead);
                Assert.Equal(texts["RAL-ROMANS"], attribute.TextStyleId);
            }
            // The rename is saved as a style correction under the template's group, which later
            // compliance runs read back.
            Assert.Contains(TestBackend.Server.Rows("style_corrections"), r => (string)r["template_group_id"] == template.TemplateGroupId
                && (string)r["original_name"] == "ROMANS" && (string)r["target_name"] == "RAL-ROMANS");
            var log = Assert.Single(RowsOf("style_remediation_logs", doc));
            // Four references moved: the two texts, the attribute and the dimension.
            Assert.Equal(4, (int)log["reassigned"]);
        }

        [Fact]
        public async Task StyleReviewBringsADriftedStyleOfTheTemplatesNameInLineInPlace()
        {
            var (number, _) = await ExportTemplateAsync("RAL-ROMANS");
            var doc = Open(@"{
                ""Format"": ""Autodesk.AutoCAD.Stub drawing 1"",
                ""Header"": { ""Insunits"": ""Millimeters"" },
                ""TextStyles"": [ { ""Name"": ""RAL-ROMANS"", ""FileName"": ""romans.shx"", ""TextSize"": 5, ""XScale"": 0.8 } ],
                ""DimStyles"": [ { ""Name"": ""RAL-DIM-100"", ""Dimtxsty"": ""RAL-ROMANS"", ""Dimtxt"": 2.5, ""Dimasz"": 5, ""Dimdec"": 0 } ] }");

            string output = Run(() => new RalsalioCommands().RalsalioStyles(), number + "\nYes\n");

            // A style already named like the template's is mapped onto itself and updated in place
            // rather than renamed.
            Assert.Contains("RAL-ROMANS -> RAL-ROMANS", output);
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var text = (TextStyleTableRecord)tr.GetObject(((TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead))["RAL-ROMANS"], OpenMode.ForRead);
            var dim = (DimStyleTableRecord)tr.GetObject(((DimStyleTable)tr.GetObject(doc.Database.DimStyleTableId, OpenMode.ForRead))["RAL-DIM-100"], OpenMode.ForRead);
            // The drawing's TextSize 5 and XScale 0.8 are replaced by the template's height 2.5
            // and width factor 1.0, and its Dimasz 5 by the template's arrow size 2.5.
            Assert.Equal((2.5, 1.0, 2.5), (text.TextSize, text.XScale, dim.Dimasz));
        }

        [Fact]
        public async Task StyleReviewAppliesNothingWhenThePreflightFindsAnError()
        {
            // The template's dim style needs a text style that neither the drawing nor the template has.
            var (number, _) = await ExportTemplateAsync("NO-SUCH-STYLE");
            var doc = Open(Plan);

            string output = Run(() => new RalsalioCommands().RalsalioStyles(), number + "\nYes\n");

            // The preflight error is printed and nothing is applied: no new dim style is created,
            // the dimension keeps DIM-100, and no remediation log is saved.
            Assert.Contains("Error:", output);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var dims = (DimStyleTable)tr.GetObject(doc.Database.DimStyleTableId, OpenMode.ForRead);
                Assert.False(dims.Has("RAL-DIM-100"));
                Assert.Equal(dims["DIM-100"], Entities(doc, tr).OfType<Dimension>().Single().DimensionStyle);
            }
            Assert.Empty(RowsOf("style_remediation_logs", doc));
        }

        [Fact]
        public async Task ComplianceScoresTheDrawingHigherAfterTheStyleApplyAndReadsTheStyleCorrections()
        {
            var (number, template) = await ExportTemplateAsync("RAL-ROMANS");

            // The compliance command takes only the template number, with no confirmation.
            var empty = Open(Empty);
            Run(() => new RalsalioCommands().RalsalioCompliance(), number + "\n");
            var emptyReport = (JsonObject)Assert.Single(RowsOf("compliance_scores", empty))["report"];
            Assert.Null((string)emptyReport["Error"]);

            var doc = Open(Plan);
            // Three runs on the same drawing (score, apply styles, score again), of which only the
            // two compliance runs add score rows.
            Run(() => new RalsalioCommands().RalsalioCompliance(), number + "\n");
            Run(() => new RalsalioCommands().RalsalioStyles(), number + "\nYes\n");
            Run(() => new RalsalioCommands().RalsalioCompliance(), number + "\n");
            var scores = RowsOf("compliance_scores", doc).Select(r => (int)r["report"]["OverallScore"]).ToList();
            Assert.Equal(2, scores.Count);
            // If the second score is not higher, the message shows both scores.
            Assert.True(scores[1] > scores[0], $"{scores[0]} then {scores[1]}");

            // The apply taught ROMANS -> RAL-ROMANS: another drawing's ROMANS is now auto-fixable.
            var other = Open(Plan);
            Run(() => new RalsalioCommands().RalsalioCompliance(), number + "\n");
            // The correction saved by the earlier apply is what marks this fresh copy's ROMANS as
            // auto_fixable.
            var items = Assert.Single(RowsOf("compliance_scores", other))["report"]["TextStyles"]["Items"].AsArray();
            Assert.Contains(items, i => (string)i["Name"] == "ROMANS" && (string)i["Status"] == "auto_fixable");

            // A text style and a dim style of one name are taught apart.
            var svc = await TestBackend.SignInAsync();
            // One original name, Standard, is saved twice with different targets and types. The
            // read must keep the two in separate dictionaries rather than letting one overwrite
            // the other.
            await svc.SaveStyleCorrectionsAsync(new List<(string, string, bool, string)> { ("Standard", "RAL-ROMANS", true, "textstyle"), ("Standard", "RAL-DIM-100", true, "dimstyle") }, template.TemplateGroupId);
            var memory = await svc.GetStyleCorrectionsAsync(template.TemplateGroupId);
            Assert.Equal(("RAL-ROMANS", "RAL-DIM-100"), (memory.TextStyleCorrections["Standard"], memory.DimStyleCorrections["Standard"]));
        }

        /// <summary>
        /// Exports a template, as the export command does (one layer, text style RAL-ROMANS, dim style
        /// RAL-DIM-100 with the given text style), and gives its number in the list PickTemplate shows.
        /// </summary>
        private static async Task<(string Number, TemplateInfo Template)> ExportTemplateAsync(string dimTextStyle)
        {
            // Each call signs in again, so the helper works whatever session an earlier test left.
            var svc = await TestBackend.SignInAsync();
            // A unique name lets FindIndex pick this template from among those that earlier tests
            // saved to the same backend.
            string name = "Styles " + Guid.NewGuid().ToString("N");
            var layers = new List<LayerStandard> { new LayerStandard { Name = "A-ANNO-TEXT", ColorIndex = 2, Linetype = "Continuous", Lineweight = 0.25, IsPlottable = true } };
            var texts = new List<TextStyleStandard> { new TextStyleStandard { Name = "RAL-ROMANS", FontName = "romans.shx", BigFontName = "", Height = 2.5, WidthFactor = 1.0 } };
            var dims = new List<DimStyleStandard>
            {
                new DimStyleStandard
                {
                    // TextStyleName is the only field that varies, so a test can choose a text
                    // style that exists or one that does not.
                    Name = "RAL-DIM-100", UnitFormat = 2, Precision = 0, TextHeight = 2.5, ArrowSize = 2.5, TextStyleName = dimTextStyle,
                    LinearScaleFactor = 1.0, DimScale = 1.0, DimensionLineColor = 256, TextColor = 256,
                    ExtensionLineOffset = 0.625, ExtensionLineExtension = 1.25, DimensionLineGap = 0.625, TextGap = 0.625,
                },
            };
            Assert.True(await svc.SaveTemplateAsync(name, layers, null, null, dims, texts));
            var templates = await svc.GetTemplatesAsync();
            int index = templates.FindIndex(t => t.Name == name);
            // PickTemplate numbers the list from 1, hence index + 1.
            return ((index + 1).ToString(), templates[index]);
        }

        /// <summary>Writes the drawing to a file of its own and opens it as the active document.</summary>
        private static Document Open(string drawing)
        {
            // A fresh file name per drawing keeps RowsOf from matching rows saved for another
            // test's drawing.
            string path = Path.Combine(Path.GetTempPath(), "ralsalio-styles-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, drawing);
            return Application.DocumentManager.Open(path);
        }

        /// <summary>Runs a command with the given answers on standard input and returns what it wrote.</summary>
        private static string Run(Action command, string input)
        {
            // Both streams are saved and then restored in finally, so a throwing command cannot
            // leave later tests reading this input or writing into this buffer.
            var stdin = Console.In;
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                command();
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        /// <summary>
        /// Opens every model-space entity for read in the caller's transaction. The results are
        /// only usable while that transaction is open.
        /// </summary>
        private static List<Entity> Entities(Document doc, Transaction tr)
        {
            var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            return model.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        /// <summary>The backend rows saved for this drawing's file.</summary>
        private static List<JsonNode> RowsOf(string table, Document doc)
            => TestBackend.Server.Rows(table).Where(r => (string)r["file_name"] == Path.GetFileName(doc.Name)).ToList();
    }
}
