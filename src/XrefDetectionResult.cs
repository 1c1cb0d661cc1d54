/*
 * Summarizes a list of detected xrefs. Every count is recomputed from Xrefs on each read, so it
 * always matches the list's current contents.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    public class XrefDetectionResult
    {
        public List<XrefInfo> Xrefs { get; set; } = new List<XrefInfo>();

        public int TotalXrefLayerCount => Xrefs.Sum(e => e.LayerCount);
        public int WritableCount => Xrefs.Count(e => e.AccessStatus == XrefAccessStatus.Writable);
        public int ReadOnlyCount => Xrefs.Count(e => e.AccessStatus == XrefAccessStatus.ReadOnly);
        public int NotFoundCount => Xrefs.Count(e => e.AccessStatus == XrefAccessStatus.NotFound);
        public int NestedCount => Xrefs.Count(e => e.IsNested);
        /// <summary>
        /// Processable means writable, top-level and resolved; ProcessableLayerCount repeats this
        /// filter and must stay in step with it.
        /// </summary>
        public int ProcessableCount => Xrefs.Count(e => e.AccessStatus == XrefAccessStatus.Writable && !e.IsNested && e.IsResolved);
        public int ProcessableLayerCount => Xrefs
            .Where(e => e.AccessStatus == XrefAccessStatus.Writable && !e.IsNested && e.IsResolved)
            .Sum(e => e.LayerCount);
    }
}
