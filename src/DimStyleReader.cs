using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    public class DimStyleReader
    {
        /// <summary>
        /// Reads every dimension style of the drawing, skipping system styles (names starting
        /// with "*"). Like TextStyleReader, a failure on one record skips only that record, and a
        /// failure opening the table yields an empty or partial list, never an exception.
        /// </summary>
        public static List<DimStyleStandard> ReadAllDimStyles(Database db)
        {
            var dimStyles = new List<DimStyleStandard>();

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var dimStyleTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId dimStyleId in dimStyleTable)
                    {
                        try
                        {
                            var rec = tr.GetObject(dimStyleId, OpenMode.ForRead) as DimStyleTableRecord;
                            if (rec == null || rec.Name.StartsWith("*"))
                                continue;
                            dimStyles.Add(ReadDimStyleProperties(rec, tr));
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }
                    }

                    // Only reads were made, so committing changes nothing in the drawing.
                    tr.Commit();
                }
            }
            catch (System.Exception)
            {
            }

            return dimStyles;
        }

        /// <summary>
        /// The inverse of what StyleApplier writes: unit format (Dimlunit), precisions (Dimdec,
        /// Dimtdec), linear scale (Dimlfac), line and text colour indexes (Dimclrd, Dimclrt),
        /// extension line suppression (Dimse1/2), sizes as stored in drawing units (Dimtxt,
        /// Dimasz, Dimexo, Dimexe, Dimdle, Dimgap, which is both the dimension line gap and the
        /// text gap), Dimscale, the text style's name (Dimtxsty) and the arrow block names. Arrows:
        /// with separate arrows (Dimsah) ArrowBlock1/2 are the names of Dimblk1/Dimblk2, otherwise
        /// both are the name of Dimblk; the default closed filled arrow (a null id) reads as "".
        /// </summary>
        private static DimStyleStandard ReadDimStyleProperties(DimStyleTableRecord rec, Transaction tr)
        {
            var ds = new DimStyleStandard
            {
                Name = rec.Name,
                UnitFormat = rec.Dimlunit,
                Precision = rec.Dimdec,
                TolerancePrecision = rec.Dimtdec,
                LinearScaleFactor = rec.Dimlfac,
                DimensionLineColor = rec.Dimclrd.ColorIndex,
                TextColor = rec.Dimclrt.ColorIndex,
                ExtensionLine1Suppress = rec.Dimse1,
                ExtensionLine2Suppress = rec.Dimse2,
                TextHeight = rec.Dimtxt,
                ArrowSize = rec.Dimasz,
                ExtensionLineOffset = rec.Dimexo,
                ExtensionLineExtension = rec.Dimexe,
                DimensionLineExtension = rec.Dimdle,
                DimensionLineGap = rec.Dimgap,
                TextGap = rec.Dimgap,
                DimScale = rec.Dimscale,
                TextStyleName = SymbolName(rec.Dimtxsty, tr),
            };

            if (rec.Dimsah)
            {
                ds.ArrowBlock1 = SymbolName(rec.Dimblk1, tr);
                ds.ArrowBlock2 = SymbolName(rec.Dimblk2, tr);
            }
            else
            {
                ds.ArrowBlock1 = SymbolName(rec.Dimblk, tr);
                ds.ArrowBlock2 = ds.ArrowBlock1;
            }

            return ds;
        }

        private static string SymbolName(ObjectId id, Transaction tr)
        {
            if (id == ObjectId.Null) return "";
            return (tr.GetObject(id, OpenMode.ForRead) as SymbolTableRecord)?.Name ?? "";
        }
    }
}
