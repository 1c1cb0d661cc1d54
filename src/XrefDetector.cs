/*
 * Builds one entry per external reference file of a host drawing. Detect first resolves xrefs and
 * walks the xref graph to collect the paths of xrefs reached through another xref. It then scans
 * the block table for xref records, turns each stored path into a full path, probes write access
 * and reads the file's layer names. Records that lead to the same file, compared
 * case-insensitively, merge into one entry that keeps every record id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

public static class XrefDetector
{
    public static XrefDetectionResult Detect(Database db)
    {
        var result = new XrefDetectionResult();
        // Keyed by resolved full path, so several xref records of one file collapse into one
        // entry.
        var xrefMap = new Dictionary<string, XrefInfo>(StringComparer.OrdinalIgnoreCase);

        // Stays null for an unsaved drawing, and ResolvePath then skips its host-folder step.
        string? hostDir = null;
        if (!string.IsNullOrEmpty(db.Filename))
            hostDir = Path.GetDirectoryName(db.Filename);

        // Resolve xrefs before enumeration
        try
        {
            db.ResolveXrefs(true, false);
        }
        catch (Exception) { }

        // Walk xref graph to capture nested xrefs
        var nestedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var xrefGraph = db.GetHostDwgXrefGraph(false);
            // If the graph cannot be built, nestedPaths stays empty and every xref is treated as
            // direct.
            WalkXrefGraph(xrefGraph, xrefGraph.RootNode as XrefGraphNode, depth: 0, nestedPaths, db);
        }
        catch (Exception) { }

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

            foreach (ObjectId btrId in blockTable)
            {
                BlockTableRecord btrRec;
                try
                {
                    btrRec = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                }
                catch { continue; } // skip inaccessible entries
                if (btrRec == null) continue;
                if (!btrRec.IsFromExternalReference) continue;

                string? rawPath = btrRec.PathName;
                if (string.IsNullOrEmpty(rawPath)) continue;

                string resolvedPath = ResolvePath(rawPath, hostDir, db);
                if (string.IsNullOrEmpty(resolvedPath)) continue;

                // A file reached both directly and through another xref is marked nested.
                bool isNested = nestedPaths.Contains(resolvedPath);

                if (xrefMap.TryGetValue(resolvedPath, out var existing))
                {
                    // Same physical file referenced multiple times — aggregate
                    if (!existing.HostReferenceIds.Contains(btrId))
                        existing.HostReferenceIds.Add(btrId);
                }
                else
                {
                    var info = new XrefInfo
                    {
                        XrefName = btrRec.Name,
                        SourcePath = resolvedPath,
                        IsResolved = btrRec.IsResolved,
                        IsNested = isNested,
                    };
                    info.HostReferenceIds.Add(btrId);
                    // Name, resolved flag, access and layers come from the first record seen for a
                    // path; later duplicates only add their ids.
                    info.AccessStatus = CheckAccess(resolvedPath);

                    // Extract layer names from accessible xrefs
                    if (info.AccessStatus != XrefAccessStatus.NotFound)
                    {
                        try { info.LayerNames = ExtractXrefLayers(resolvedPath); }
                        catch (Exception) { /* unreadable xref */ }
                    }

                    xrefMap[resolvedPath] = info;
                }
            }

            tr.Commit();
        }

        result.Xrefs = new List<XrefInfo>(xrefMap.Values);
        return result;
    }

    /// <summary>
    /// Tries, in order: the stored path if it is rooted and exists, the path joined to the host
    /// folder, then DWGPREFIX plus the bare file name. For example, "..\x.dwg" with host folder
    /// "D:\p\a" gives "D:\p\x.dwg" if that file exists. If no candidate exists, it returns the full
    /// form of the stored path, so CheckAccess later reports NotFound.
    /// </summary>
    private static string ResolvePath(string path, string? hostDir, Database hostDb)
    {
        // Already absolute and valid
        if (Path.IsPathRooted(path) && File.Exists(path))
            return Path.GetFullPath(path);

        // Relative to host directory
        if (!string.IsNullOrEmpty(hostDir))
        {
            string combined = Path.Combine(hostDir, path);
            try
            {
                string full = Path.GetFullPath(combined);
                if (File.Exists(full)) return full;
            }
            catch { /* invalid path chars */ }
        }

        // Relative to current drawing folder (DWGPREFIX system variable)
        try
        {
            string? drawingFolder = Application.GetSystemVariable("DWGPREFIX") as string;
            if (!string.IsNullOrEmpty(drawingFolder))
            {
                string combined = Path.Combine(drawingFolder, Path.GetFileName(path));
                if (File.Exists(combined)) return Path.GetFullPath(combined);
            }
        }
        catch { /* DWGPREFIX unavailable */ }

        // Return path as-is; xref may be unresolved (missing file)
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>
    /// Opens the file for writing with no sharing and closes it at once; a lock held elsewhere or a
    /// denied write right yields ReadOnly rather than an error.
    /// </summary>
    private static XrefAccessStatus CheckAccess(string path)
    {
        if (!File.Exists(path))
            return XrefAccessStatus.NotFound;

        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            return XrefAccessStatus.Writable;
        }
        catch (UnauthorizedAccessException) { return XrefAccessStatus.ReadOnly; }
        catch (IOException) { return XrefAccessStatus.ReadOnly; }
    }

    /// <summary>
    /// Reads the xref into a separate database with no document, in the all-share read mode, and
    /// disposes it on return.
    /// </summary>
    private static List<string> ExtractXrefLayers(string xrefPath)
    {
        using var xrefDb = new Database(false, true);
        xrefDb.ReadDwgFile(xrefPath, FileOpenMode.OpenForReadAndAllShare, false, null);
        return LayerReader.GetAllLayers(xrefDb);
    }

    /// <summary>
    /// Recurses through graph nodes, where depth counts levels below the root, so only children of
    /// a node at depth 1 or more, which are xrefs of xrefs, are recorded.
    /// </summary>
    private static void WalkXrefGraph(
        XrefGraph graph,
        XrefGraphNode? node,
        int depth,
        HashSet<string> nestedPaths,
        Database hostDb)
    {
        int numOut = node?.NumOut ?? 0;
        for (int i = 0; i < numOut; i++)
        {
            var child = node?.Out(i) as XrefGraphNode;
            if (child == null) continue;

            // Depth 0 children = direct xrefs in host (already collected by table scan)
            // Depth 1+ children = nested xrefs (xrefs-of-xrefs)
            if (depth > 0 && child.XrefStatus == XrefStatus.Resolved)
            {
                try
                {
                    // A fresh transaction per node opens the child's block record in the host
                    // database to read its stored path.
                    using var tr = hostDb.TransactionManager.StartTransaction();
                    var btr = tr.GetObject(child.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null && !string.IsNullOrEmpty(btr.PathName))
                    {
                        string hostDir = !string.IsNullOrEmpty(hostDb.Filename)
                            ? Path.GetDirectoryName(hostDb.Filename)! : null!;
                        string resolved = ResolvePath(btr.PathName, hostDir, hostDb);
                        nestedPaths.Add(resolved);
                    }
                    tr.Commit();
                }
                catch { /* ignore graph node errors */ }
            }

            WalkXrefGraph(graph, child, depth + 1, nestedPaths, hostDb);
        }
    }
}
