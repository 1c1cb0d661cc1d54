/*
 * Holds the three access states given to an xref file, and the per-xref outcome of a
 * standardization run with its layer counts and error text.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

public enum XrefAccessStatus
{
    Writable,
    ReadOnly,
    NotFound
}

public class XrefStandardizeResult
{
    public string XrefName { get; set; }
    public string FilePath { get; set; }
    public bool Success { get; set; }
    public int LayersMapped { get; set; }
    public int TotalLayers { get; set; }
    public string ErrorMessage { get; set; }
    public XrefInfo SourceInfo { get; set; }
}
