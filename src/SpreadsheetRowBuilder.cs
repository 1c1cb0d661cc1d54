/*
 * Builds an OpenXML spreadsheet row where every cell holds its value as a string. Each cell's
 * A1-style reference comes from turning its 1-based column number into letters.
 */
using System;

namespace Ralsalio.Plugin
{
    public class SpreadsheetRowBuilder
    {
        private static DocumentFormat.OpenXml.Spreadsheet.Row CreateRow(int rowIndex, string[] values)
        {
            var row = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = (uint)rowIndex };
            for (int i = 0; i < values.Length; i++)
            {
                // Null entries become empty strings, and i + 1 turns the zero-based array index
                // into the 1-based column number.
                var cell = new DocumentFormat.OpenXml.Spreadsheet.Cell
                {
                    CellReference = $"{ConvertColumnIndex(i + 1)}{rowIndex}",
                    DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String,
                    CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(values[i] ?? "")
                };
                row.Append(cell);
            }
            return row;
        }
        
        // Convert column index to letter
        private static string ConvertColumnIndex(int columnIndex)
        {
            string result = "";
            while (columnIndex > 0) {
                // Decrementing first maps 1 to A and 26 to Z with no zero digit. For 28: 27 gives
                // B, then 1 becomes 0 and gives A, so the result is AB.
                columnIndex--;
                result = (char)(65 + columnIndex % 26) + result;
                columnIndex /= 26;
            }
            return result;
        }
    }
}
