/*
 * Reads the text styles of an AutoCAD database into serializable TextStyleStandard objects.
 * ReadAllTextStyles walks the text style table inside one transaction and hands each record to
 * ReadTextStyleProperties, which copies its fields one at a time. Failures are absorbed at three
 * levels: per property, per record and for the whole read. Callers therefore get a list back
 * instead of an exception.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    public class TextStyleReader
    {
        /// <summary>
        /// If the transaction fails partway, the styles gathered so far are still returned, so the
        /// result may be partial or empty but is never null.
        /// </summary>
        public static List<TextStyleStandard> ReadAllTextStyles(Database db)
        {
            List<TextStyleStandard> textStyles = new List<TextStyleStandard>();

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Acceder a la tabla de estilos de texto
                    TextStyleTable textStyleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

                    // Iterar por todos los estilos de texto
                    foreach (ObjectId textStyleId in textStyleTable)
                    {
                        // A record that cannot be opened or read is dropped, and the loop goes on
                        // with the next id.
                        try
                        {
                            TextStyleTableRecord textStyle = (TextStyleTableRecord)tr.GetObject(textStyleId, OpenMode.ForRead);
                            if (textStyle == null)
                                continue;

                            // Saltar estilos del sistema (empiezan con *)
                            if (textStyle.Name.StartsWith("*"))
                                continue;

                            textStyles.Add(ReadTextStyleProperties(textStyle));
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception)
            {
            }

            return textStyles;
        }

        /// <summary>
        /// Each property is read in its own try block, so one unreadable field falls back to its
        /// default (empty string, 0.0, 1.0 or false) without losing the others.
        /// </summary>
        public static TextStyleStandard ReadTextStyleProperties(TextStyleTableRecord tsr)
        {
            TextStyleStandard textStyle = new TextStyleStandard();
            textStyle.Name = tsr.Name;

            try
            {
                // For example, a style whose font TypeFace is Arial gets FontName Arial, while a
                // style with an empty TypeFace falls back to its font FileName.
                string typeFace = tsr.Font.TypeFace ?? "";
                string fileName = tsr.FileName ?? "";

                // Preferir el nombre de fuente real si existe
                if (!string.IsNullOrEmpty(typeFace))
                {
                    textStyle.FontName = typeFace;
                }
                else
                {
                    textStyle.FontName = fileName;
                }
            }
            catch
            {
                textStyle.FontName = "";
            }

            try
            {
                textStyle.BigFontName = tsr.BigFontFileName ?? "";
            }
            catch
            {
                textStyle.BigFontName = "";
            }

            try
            {
                textStyle.Height = tsr.TextSize;
            }
            catch
            {
                textStyle.Height = 0.0;
            }

            try
            {
                // The fallback is 1.0, which means normal width, rather than 0.
                textStyle.WidthFactor = tsr.XScale;
            }
            catch
            {
                textStyle.WidthFactor = 1.0;
            }

            try
            {
                textStyle.ObliqueAngle = tsr.ObliquingAngle;
            }
            catch
            {
                textStyle.ObliqueAngle = 0.0;
            }

            try
            {
                // The style's own vertical flag; FlagBits 4 is upside-down text, not vertical.
                textStyle.IsVertical = tsr.IsVertical;
            }
            catch
            {
                textStyle.IsVertical = false;
            }

            return textStyle;
        }
    }
}
