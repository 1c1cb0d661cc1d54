/*
 * Describes one external reference: its source, the host references to it, its access state and
 * its layer names. LayerCount gives 0 if LayerNames is set to null.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    public class XrefInfo
    {
        public string? XrefName { get; set; }
        public string? SourcePath { get; set; }
        public List<ObjectId> HostReferenceIds { get; set; } = new List<ObjectId>();
        public XrefAccessStatus AccessStatus { get; set; }
        public List<string> LayerNames { get; set; } = new List<string>();
        public bool IsNested { get; set; }
        public bool IsResolved { get; set; }
        public int LayerCount => LayerNames?.Count ?? 0;
    }
}
