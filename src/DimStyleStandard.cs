/*
 * Carries one dimension style's settings as a plain data object for Newtonsoft.Json. Each property
 * is bound to a fixed camelCase key by its JsonProperty attribute, so renaming a C# property
 * leaves the JSON shape unchanged. A key missing from the input leaves its property at the type
 * default: 0, false or null.
 */
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Describes a template dimension style (mirrors AutoCAD's <c>DimStyleTableRecord</c>).
    /// Only the most commonly used properties are surfaced here.
    /// </summary>
    public class DimStyleStandard
    {
        /// <summary>
        /// Nullable, so a style read from JSON without a name key keeps a null Name.
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }

        // --- geometry and basic settings ----------------------------------
        [JsonProperty("dimensionLineColor")]
        public int DimensionLineColor { get; set; }

        [JsonProperty("dimensionLineGap")]
        public double DimensionLineGap { get; set; }

        [JsonProperty("dimensionLineExtension")]
        public double DimensionLineExtension { get; set; }

        [JsonProperty("extensionLineOffset")]
        public double ExtensionLineOffset { get; set; }

        [JsonProperty("extensionLineExtension")]
        public double ExtensionLineExtension { get; set; }

        [JsonProperty("extensionLine1Suppress")]
        public bool ExtensionLine1Suppress { get; set; }

        [JsonProperty("extensionLine2Suppress")]
        public bool ExtensionLine2Suppress { get; set; }

        /// <summary>
        /// Each arrow block name is its own nullable string and stays null when its key is absent.
        /// </summary>
        [JsonProperty("arrowBlock1")]
        public string? ArrowBlock1 { get; set; }

        [JsonProperty("arrowBlock2")]
        public string? ArrowBlock2 { get; set; }

        [JsonProperty("arrowSize")]
        public double ArrowSize { get; set; }

        // --- text ---------------------------------------------------------
        [JsonProperty("textStyleName")]
        public string? TextStyleName { get; set; }

        [JsonProperty("textHeight")]
        public double TextHeight { get; set; }

        [JsonProperty("textColor")]
        public int TextColor { get; set; }

        [JsonProperty("textGap")]
        public double TextGap { get; set; }

        /// <summary>
        /// Alignment, movement and the format codes below are raw ints with no enum mapping or
        /// range check, so whatever number the JSON holds is kept unchanged.
        /// </summary>
        [JsonProperty("textAlignment")]
        public int TextAlignment { get; set; }

        [JsonProperty("textMovement")]
        public int TextMovement { get; set; }

        // --- numeric formatting -------------------------------------------
        [JsonProperty("unitFormat")]
        public int UnitFormat { get; set; }

        [JsonProperty("precision")]
        public int Precision { get; set; }

        /// <summary>
        /// These scale values default to 0.0 rather than 1.0 when their keys are missing, so a
        /// consumer multiplying by them gets zero unless the JSON supplies a value.
        /// </summary>
        [JsonProperty("scaleFactor")]
        public double ScaleFactor { get; set; }

        [JsonProperty("linearScaleFactor")]
        public double LinearScaleFactor { get; set; }

        [JsonProperty("tolerancePrecision")]
        public int TolerancePrecision { get; set; }

        // --- misc --------------------------------------------------------
        [JsonProperty("fitTextMove")]
        public int FitTextMove { get; set; }

        [JsonProperty("dimScale")]
        public double DimScale { get; set; }
    }
}
