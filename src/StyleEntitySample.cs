namespace Ralsalio.Plugin;

/// <summary>
/// Representative text content plus appearance metrics of the entities
/// using a text style.
/// </summary>
public sealed class StyleEntitySample
{
    public const int MaxDisplayLength = 40;

    /// <summary>
    /// Null, empty or whitespace-only content counts as no text. In that case DisplayText returns
    /// the placeholder and IsFallback is true.
    /// </summary>
    public string? TextContent { get; set; }

    public double ActualHeight { get; set; }
    public double ActualWidthFactor { get; set; }
    public double ActualObliqueAngle { get; set; }

    public double StyleHeight { get; set; }
    public double StyleWidthFactor { get; set; }
    public double StyleObliqueAngle { get; set; }

    public bool HasHeightOverride { get; set; }
    public bool HasWidthFactorOverride { get; set; }
    public bool HasObliqueAngleOverride { get; set; }

    /// <summary>
    /// Any single flag makes this true. OverrideSummary is set separately and is not checked
    /// against these flags.
    /// </summary>
    public bool HasAnyOverride => HasHeightOverride || HasWidthFactorOverride || HasObliqueAngleOverride;

    public string? OverrideSummary { get; set; }

    /// <summary>Text for the preview panel; a placeholder when there is no sampled text.</summary>
    public string DisplayText => string.IsNullOrWhiteSpace(TextContent) ? "AaBbCc 123" : TextContent!;

    /// <summary>True when <see cref="DisplayText"/> is the AaBbCc fallback rather than real drawing text.</summary>
    public bool IsFallback => string.IsNullOrWhiteSpace(TextContent);
}
