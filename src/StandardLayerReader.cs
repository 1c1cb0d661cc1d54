/*
 * Loads a layer standard library into LayerStandard records from a CSV file, an Excel workbook or
 * the layer table of a DWG drawing. ReadFromFile chooses the CSV or Excel reader by file
 * extension; ReadFromDwg is called on its own. Both tabular readers expect a header row and the
 * same column order: name, color index, linetype, lineweight, plottable, then optional
 * transparency, description, red, green, blue, off, frozen, locked, plot style, discipline,
 * family, agent, element code, presentation code and status. Rows with a blank name, or whose
 * color index or lineweight fails to parse, are dropped without any error.
 */
#pragma warning disable CS1591
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Ralsalio.Plugin
{
    public class StandardLayerReader
    {
        public static List<LayerStandard> ReadFromFile(string filePath)
        {
            // The extension is lower-cased, so ".CSV" and ".Xlsx" are accepted too.
            string ext = Path.GetExtension(filePath).ToLower();
            
            if (ext == ".csv")
            {
                return ReadFromCsv(filePath);
            }
            else if (ext == ".xlsx" || ext == ".xls")
            {
                return ReadFromExcel(filePath);
            }
            else
            {
                // Any other extension, including none at all, throws before the file is opened.
                throw new Exception("Unsupported file format: " + ext);
            }
        }

        public static List<LayerStandard> ReadFromCsv(string filePath)
        {
            var standards = new List<LayerStandard>();
            // Reads the whole file into memory at once, decoded as UTF-8.
            string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);

            // Skip header
            for (int i = 1; i < lines.Length; i++)
            {
                // The line is trimmed before splitting, so surrounding whitespace never reaches
                // the first or last field. Blank lines are skipped wherever they occur.
                string line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                var parts = SplitCsvLine(line);

                // Rows with fewer than five fields are skipped without notice.
                if (parts.Length >= 5)
                {
                    string name = parts[0].Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    // For example, the row "A-WALL,7,Continuous,0.25,true" gives color index 7,
                    // linetype Continuous, lineweight 0.25 and plottable true. The lineweight is
                    // parsed with the invariant culture, so the decimal separator is always a dot.
                    if (int.TryParse(parts[1].Trim(), out int colorIdx) &&
                        double.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lineweight))
                    {
                        // bool.TryParse accepts only "true" or "false" in any case. Any other
                        // value, such as "1" or "yes", leaves plottable false.
                        bool.TryParse(parts[4].Trim(), out bool plottable);
                        var stdLayer = new LayerStandard
                        {
                            Name = name,
                            ColorIndex = colorIdx,
                            Linetype = parts[2].Trim(),
                            Lineweight = lineweight,
                            IsPlottable = plottable
                        };

                        // Support optional Transparency
                        if (parts.Length > 5 && int.TryParse(parts[5].Trim(), out int trans))
                            stdLayer.Transparency = trans;

                        // Description is optional if exported early
                        if (parts.Length > 6)
                            stdLayer.Description = parts[6].Trim();

                        // Optional RGB
                        if (parts.Length > 7 && int.TryParse(parts[7].Trim(), out int r)) stdLayer.ColorRed = r;
                        // An optional column that is present but does not parse leaves the
                        // property at its LayerStandard default.
                        if (parts.Length > 8 && int.TryParse(parts[8].Trim(), out int g)) stdLayer.ColorGreen = g;
                        if (parts.Length > 9 && int.TryParse(parts[9].Trim(), out int b)) stdLayer.ColorBlue = b;

                        // Optional States
                        if (parts.Length > 10 && bool.TryParse(parts[10].Trim(), out bool isOff)) stdLayer.IsOff = isOff;
                        if (parts.Length > 11 && bool.TryParse(parts[11].Trim(), out bool isFrozen)) stdLayer.IsFrozen = isFrozen;
                        if (parts.Length > 12 && bool.TryParse(parts[12].Trim(), out bool isLocked)) stdLayer.IsLocked = isLocked;

                        // Optional Plot Style Name, Discipline & family/agent versions
                        if (parts.Length > 13) stdLayer.PlotStyleName = parts[13].Trim();
                        // Text columns are assigned whenever the column exists, even when empty.
                        // The Excel reader, by contrast, sets family, agent, codes and status only
                        // when they are non-empty.
                        if (parts.Length > 14) stdLayer.Discipline = parts[14].Trim();
                        if (parts.Length > 15) stdLayer.StandardFamily = parts[15].Trim();
                        if (parts.Length > 16) stdLayer.AgentResponsible = parts[16].Trim();
                        if (parts.Length > 17) stdLayer.ElementCode = parts[17].Trim();
                        if (parts.Length > 18) stdLayer.PresentationCode = parts[18].Trim();
                        if (parts.Length > 19) stdLayer.Status = parts[19].Trim();

                        standards.Add(stdLayer);
                    }
                }
            }
            return standards;
        }

        public static List<LayerStandard> ReadFromExcel(string filePath)
        {
            var standards = new List<LayerStandard>();

            // The using block disposes the workbook even when reading throws.
            using (var workbook = new ClosedXML.Excel.XLWorkbook(filePath))
            {
                // ClosedXML numbers worksheets from 1, so this is the first sheet; any other
                // sheets are ignored.
                var worksheet = workbook.Worksheet(1);
                var lastRow = worksheet.LastRowUsed();
                // A sheet with no used rows returns the empty list.
                if (lastRow == null) return standards;

                int rowCount = lastRow.RowNumber();
                // Row 1 is the header, so data starts at row 2 and runs to the last used row.
                for (int row = 2; row <= rowCount; row++)
                {
                    string name = worksheet.Cell(row, 1).GetString().Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    // Cells are read as text and then parsed, so numeric cells are parsed from
                    // their string form; a number's own text form follows the machine's locale
                    // ("0,25"), so the lineweight of a number cell is written invariantly first.
                    var lineweightValue = worksheet.Cell(row, 4).Value;
                    string lineweightText = lineweightValue.IsNumber ? lineweightValue.GetNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) : worksheet.Cell(row, 4).GetString();
                    if (int.TryParse(worksheet.Cell(row, 2).GetString().Trim(), out int colorIdx) &&
                        double.TryParse(lineweightText.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lineweight))
                    {
                        bool.TryParse(worksheet.Cell(row, 5).GetString().Trim(), out bool plottable);
                        var stdLayer = new LayerStandard
                        {
                            Name = name,
                            ColorIndex = colorIdx,
                            Linetype = worksheet.Cell(row, 3).GetString().Trim(),
                            Lineweight = lineweight,
                            IsPlottable = plottable
                        };

                        // All twenty columns are read on every row. Empty cells give empty
                        // strings, fail to parse and leave the defaults in place.
                        if (int.TryParse(worksheet.Cell(row, 6).GetString().Trim(), out int trans))
                            stdLayer.Transparency = trans;

                        // Description, PlotStyleName and Discipline are always overwritten, so a
                        // blank cell stores an empty string rather than leaving the default.
                        stdLayer.Description = worksheet.Cell(row, 7).GetString().Trim();

                        if (int.TryParse(worksheet.Cell(row, 8).GetString().Trim(), out int r)) stdLayer.ColorRed = r;
                        if (int.TryParse(worksheet.Cell(row, 9).GetString().Trim(), out int g)) stdLayer.ColorGreen = g;
                        if (int.TryParse(worksheet.Cell(row, 10).GetString().Trim(), out int b)) stdLayer.ColorBlue = b;

                        if (bool.TryParse(worksheet.Cell(row, 11).GetString().Trim(), out bool isOff)) stdLayer.IsOff = isOff;
                        if (bool.TryParse(worksheet.Cell(row, 12).GetString().Trim(), out bool isFrozen)) stdLayer.IsFrozen = isFrozen;
                        if (bool.TryParse(worksheet.Cell(row, 13).GetString().Trim(), out bool isLocked)) stdLayer.IsLocked = isLocked;

                        stdLayer.PlotStyleName = worksheet.Cell(row, 14).GetString().Trim();
                        stdLayer.Discipline = worksheet.Cell(row, 15).GetString().Trim();

                        // Family, agent, element code, presentation code and status are set only
                        // when their cell is non-empty, otherwise the LayerStandard defaults stay.
                        string family = worksheet.Cell(row, 16).GetString().Trim();
                        if (!string.IsNullOrEmpty(family)) stdLayer.StandardFamily = family;

                        string agent = worksheet.Cell(row, 17).GetString().Trim();
                        if (!string.IsNullOrEmpty(agent)) stdLayer.AgentResponsible = agent;

                        string elementCode = worksheet.Cell(row, 18).GetString().Trim();
                        if (!string.IsNullOrEmpty(elementCode)) stdLayer.ElementCode = elementCode;

                        string presCode = worksheet.Cell(row, 19).GetString().Trim();
                        if (!string.IsNullOrEmpty(presCode)) stdLayer.PresentationCode = presCode;

                        string statusStr = worksheet.Cell(row, 20).GetString().Trim();
                        if (!string.IsNullOrEmpty(statusStr)) stdLayer.Status = statusStr;

                        standards.Add(stdLayer);
                    }
                }
            }
            return standards;
        }

        /// <summary>
        /// Splits on commas that are outside double quotes. Quote characters only toggle quoting
        /// and are not kept. For example, "\"Walls, exterior\",7" gives [Walls, exterior] and [7].
        /// A doubled quote toggles twice, so it adds no character.
        /// </summary>
        private static string[] SplitCsvLine(string line)
        {
            var tokens = new List<string>();
            bool inQuotes = false;
            var sb = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            // The last field is always added, so a trailing comma produces an empty final field:
            // "a,b," yields three fields.
            tokens.Add(sb.ToString());
            return tokens.ToArray();
        }

        /// <summary>
        /// Reads all explicit layers from the provided DWG file path to act as a standard layer library.
        /// </summary>
        public static List<LayerStandard> ReadFromDwg(string dwgPath)
        {
            List<LayerStandard> standards = new List<LayerStandard>();

            // A side database not tied to any open document. Its first argument, false, skips
            // building a default drawing, because ReadDwgFile fills the database.
            using (Autodesk.AutoCAD.DatabaseServices.Database db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
            {
                // Read the target DWG
                db.ReadDwgFile(dwgPath, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndReadShare, false, null);
                
                using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = db.TransactionManager.StartTransaction())
                {
                    var layerTable = trans.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.LayerTable;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layerId in layerTable)
                    {
                        Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr = trans.GetObject(layerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
                        // Layer 0 and Defpoints (in any case) are left out, so the library holds
                        // only the drawing's other layers.
                        if (ltr != null && ltr.Name != "0" && !string.Equals(ltr.Name, "Defpoints", StringComparison.OrdinalIgnoreCase))
                        {
                            // LayerReader.ReadLayerProperties converts each layer record while it
                            // is still open in this transaction.
                            standards.Add(LayerReader.ReadLayerProperties(ltr, db, trans));
                        }
                    }
                    // Commit ends the transaction; nothing was opened for write.
                    trans.Commit();
                }
            }
            return standards;
        }
    }
}
