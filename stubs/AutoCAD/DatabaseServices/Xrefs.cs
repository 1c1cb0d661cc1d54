// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// external references (Autodesk.AutoCAD.DatabaseServices). An xref is a block record with
// IsFromExternalReference and PathName; resolving it reads that drawing file (the stand-in's JSON
// form), adds its layers (but "0" and "Defpoints") as dependent layers "XREF|LAYER" and its own
// xrefs as nested xref blocks.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum XrefStatus
    {
        NotAnXref = 0,
        Resolved = 1,
        Unloaded = 2,
        Unreferenced = 3,
        FileNotFound = 4,
        Unresolved = 5,
    }

    public partial class Database
    {
        /// <summary>Resolves every xref block: an xref whose file is found is Resolved (Unresolved when the file can't be read), otherwise FileNotFound.</summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly) => ResolveAll(XrefBlocks());

        /// <summary>Reads the given xrefs' files again.</summary>
        public void ReloadXrefs(ObjectIdCollection xrefIds)
            => ResolveAll(xrefIds.Select(id => Lookup(id) as BlockTableRecord).Where(b => b != null && b._isXref));

        /// <summary>The xref graph: the root node is this drawing, its children the xrefs attached to it, theirs the nested xrefs.</summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            var graph = new XrefGraph();
            var root = graph.Add(new XrefGraphNode(Path.GetFileNameWithoutExtension(Filename ?? ""), ObjectId.Null, XrefStatus.NotAnXref));
            var nodes = XrefBlocks().ToDictionary(b => b.ObjectId, b => graph.Add(new XrefGraphNode(b.Name, b.ObjectId, b.XrefStatus)));
            foreach (var pair in nodes)
            {
                var parentId = ((BlockTableRecord)Lookup(pair.Key))._xrefParent;
                (nodes.TryGetValue(parentId, out var parent) ? parent : root).AddOut(pair.Value);
            }
            return graph;
        }

        private List<BlockTableRecord> XrefBlocks()
            => Blocks.Cast<ObjectId>().Select(id => Lookup(id) as BlockTableRecord).Where(b => b != null && b._isXref).ToList();

        private void ResolveAll(IEnumerable<BlockTableRecord> xrefs)
        {
            var queue = new Queue<BlockTableRecord>(xrefs);
            while (queue.Count > 0)
                foreach (var nested in Resolve(queue.Dequeue())) queue.Enqueue(nested);
        }

        private List<BlockTableRecord> Resolve(BlockTableRecord xref)
        {
            var nestedAdded = new List<BlockTableRecord>();
            string baseDir = Lookup(xref._xrefParent) is BlockTableRecord parent && parent._resolvedPath != null
                ? Path.GetDirectoryName(parent._resolvedPath)
                : string.IsNullOrEmpty(Filename) ? null : Path.GetDirectoryName(Path.GetFullPath(Filename));
            string path = FindXrefFile(xref.PathName, baseDir);
            xref._resolvedPath = path;
            xref._xrefStatus = path != null ? XrefStatus.Resolved : XrefStatus.FileNotFound;
            if (path == null) return nestedAdded;

            using var side = new Database(false, true);
            try
            {
                side.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
            }
            catch (System.Exception)
            {
                // A file that is there but can't be read leaves the xref unresolved.
                xref._xrefStatus = XrefStatus.Unresolved;
                return nestedAdded;
            }
            foreach (LayerTableRecord layer in side.Layers.Cast<ObjectId>().Select(id => side.Lookup(id)))
            {
                string name = xref.Name + "|" + layer.Name;
                // The xref's layers "0" and "Defpoints" are the host's own; they get no dependent copy.
                if (layer.IsDependent || layer.Name == "0" || string.Equals(layer.Name, "Defpoints", System.StringComparison.OrdinalIgnoreCase)
                    || Layers.Has(name)) continue;
                Layers.Add(new LayerTableRecord
                {
                    Name = name, Color = layer.Color, LineWeight = layer.LineWeight, Transparency = layer.Transparency,
                    IsOff = layer.IsOff, IsFrozen = layer.IsFrozen, IsLocked = layer.IsLocked, IsPlottable = layer.IsPlottable,
                    Description = layer.Description,
                });
            }
            foreach (var block in side.XrefBlocks().Where(b => !Blocks.Has(b.Name)))
            {
                var nested = new BlockTableRecord
                {
                    Name = block.Name, PathName = block.PathName, _isXref = true,
                    _xrefStatus = XrefStatus.Unresolved, _xrefParent = xref.ObjectId,
                };
                Blocks.Add(nested);
                nestedAdded.Add(nested);
            }
            return nestedAdded;
        }

        /// <summary>The xref file: the path itself, or relative to <paramref name="baseDir"/>, or its file name in <paramref name="baseDir"/>.</summary>
        private static string FindXrefFile(string pathName, string baseDir)
        {
            if (string.IsNullOrEmpty(pathName)) return null;
            var candidates = new List<string> { pathName };
            if (baseDir != null && !Path.IsPathRooted(pathName)) candidates.Add(Path.Combine(baseDir, pathName));
            if (baseDir != null) candidates.Add(Path.Combine(baseDir, Path.GetFileName(pathName)));
            var found = candidates.FirstOrDefault(File.Exists);
            return found == null ? null : Path.GetFullPath(found);
        }
    }

    /// <summary>A directed graph of nodes.</summary>
    public class Graph
    {
        private readonly List<GraphNode> _nodes = new List<GraphNode>();

        public GraphNode RootNode => _nodes.Count > 0 ? _nodes[0] : null;

        internal T Add<T>(T node) where T : GraphNode
        {
            _nodes.Add(node);
            return node;
        }
    }

    public class GraphNode
    {
        private readonly List<GraphNode> _out = new List<GraphNode>();
        private readonly List<GraphNode> _in = new List<GraphNode>();

        public int NumOut => _out.Count;
        public GraphNode Out(int index) => _out[index];
        public int NumIn => _in.Count;
        public GraphNode In(int index) => _in[index];

        internal void AddOut(GraphNode child)
        {
            _out.Add(child);
            child._in.Add(this);
        }
    }

    public class XrefGraph : Graph
    {
    }

    public class XrefGraphNode : GraphNode
    {
        internal XrefGraphNode(string name, ObjectId blockTableRecordId, XrefStatus status)
        {
            Name = name;
            BlockTableRecordId = blockTableRecordId;
            XrefStatus = status;
        }

        public string Name { get; }

        /// <summary>The xref's block record in the host drawing; Null for the host's own node.</summary>
        public ObjectId BlockTableRecordId { get; }

        public XrefStatus XrefStatus { get; }

        /// <summary>True for an xref attached to another xref rather than to the host.</summary>
        public bool IsNested => NumIn > 0 && !((XrefGraphNode)In(0)).BlockTableRecordId.IsNull;
    }
}
