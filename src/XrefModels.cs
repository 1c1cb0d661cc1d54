using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

/// <summary>
/// NotFound means the file does not exist on disk; ReadOnly covers both permission denial and I/O
/// sharing errors.
/// </summary>
public enum XrefAccessStatus
{
    Writable,
    ReadOnly,
    NotFound
}

public class XrefInfo
{
    public string XrefName { get; set; }
    public string SourcePath { get; set; }
    public bool IsResolved { get; set; }
    public bool IsNested { get; set; }
    public XrefAccessStatus AccessStatus { get; set; }
    /// <summary>
    /// Every host block record that resolves to this file; all of them are reloaded after a
    /// successful save.
    /// </summary>
    public List<ObjectId> HostReferenceIds { get; set; } = new List<ObjectId>();
    public List<string> LayerNames { get; set; } = new List<string>();
}

public class XrefDetectionResult
{
    public List<XrefInfo> Xrefs { get; set; } = new List<XrefInfo>();
}

public class XrefStandardizeResult
{
    public string XrefName { get; set; }
    public string FilePath { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Counts only the mappings that applied successfully; a value of 0 keeps the xref out of the
    /// reload step.
    /// </summary>
    public int LayersMapped { get; set; }
    public int TotalLayers { get; set; }
    public string ErrorMessage { get; set; }
    public XrefInfo SourceInfo { get; set; }
}
