using System.Collections.Generic;

namespace Ralsalio.Plugin;

/// <summary>One property-level comparison between the current and standard styles.</summary>
public sealed class PropertyDiff
{
    public string? PropertyName { get; set; }
    public string? CurrentValue { get; set; }
    public string? StandardValue { get; set; }
    public DiffCategory Category { get; set; }

    /// <summary>HardStandard or Review.</summary>
    public bool IsMajor
    {
        // Both HardStandard and Review count as major.
        get { return Category == DiffCategory.HardStandard || Category == DiffCategory.Review; }
        // Setting false leaves Category unchanged. Setting true always overwrites it with
        // HardStandard, including a Review.
        set { if (value) Category = DiffCategory.HardStandard; }
    }
}

/// <summary>The full set of property diffs for one target comparison.</summary>
public sealed class DiffAnalysis
{
    public List<PropertyDiff> Diffs { get; set; } = new();
    public bool HasHardDiff { get; set; }
    public bool HasReviewDiff { get; set; }
    public bool HasOnlyPreserveOrInfo { get; set; }

    /// <summary>
    /// This one instance is shared by every user. Its Diffs list and flags are settable, so a
    /// change made through one user shows up for all of them.
    /// </summary>
    public static readonly DiffAnalysis Empty = new()
    {
        HasHardDiff = false,
        HasReviewDiff = false,
        HasOnlyPreserveOrInfo = true
    };
}
