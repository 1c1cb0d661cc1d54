namespace Ralsalio.Plugin;

/// <summary>One normalized property row used by the detail-pane builders.</summary>
public sealed class PropertyLine
{
    public string? Name { get; set; }
    public string? Value { get; set; }
    public string? CurrentValue { get; set; }
    public string? TargetValue { get; set; }
    public DiffCategory Category { get; set; }
    /// <summary>
    /// This is stored as given. It is not computed from CurrentValue and TargetValue here.
    /// </summary>
    public bool IsDifferent { get; set; }
}
