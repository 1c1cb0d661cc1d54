using System.Collections.Generic;

namespace Ralsalio.Plugin;

/// <summary>Outcome of a style apply: counts, per-row failures, and a top-level error.</summary>
public sealed class ApplyResult
{
    public int Updated { get; set; }
    public int Created { get; set; }
    public int Errors { get; set; }
    /// <summary>Style names whose update failed.</summary>
    public List<string> FailedNames { get; set; } = new();
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// This counts successes only. Errors and FailedNames are not included.
    /// </summary>
    public int Total => Updated + Created;
}
