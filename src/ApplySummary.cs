/*
 * Holds counts of selected text and dimension style mappings, split by update versus create, plus
 * blocked rows.
 */
namespace Ralsalio.Plugin;

/// <summary>Per-apply summary of the selected mappings.</summary>
public sealed class ApplySummary
{
    public int TextUpdate { get; set; }
    public int TextCreate { get; set; }
    public int DimUpdate { get; set; }
    public int DimCreate { get; set; }
    public int Blocked { get; set; }
    /// <summary>
    /// Blocked is left out, e.g. 2+1+0+3 with 4 blocked gives 6.
    /// </summary>
    public int Total => TextUpdate + TextCreate + DimUpdate + DimCreate;
}
