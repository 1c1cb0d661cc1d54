namespace Ralsalio.Plugin;

/// <summary>A single advisory attached to a <see cref="StyleMapping"/>.</summary>
public sealed class StyleWarning
{
    /// <summary>
    /// Code and Message may both be null. Nothing here requires either one.
    /// </summary>
    public WarningSeverity Severity { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
}
