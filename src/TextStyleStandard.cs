/*
 * A flat text style record whose JsonProperty attributes set camelCase JSON keys, such as name and
 * widthFactor, independent of the C# property names.
 */
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    public class TextStyleStandard
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("fontName")]
        public string? FontName { get; set; }

        [JsonProperty("bigFontName")]
        public string? BigFontName { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("widthFactor")]
        public double WidthFactor { get; set; }

        [JsonProperty("obliqueAngle")]
        public double ObliqueAngle { get; set; }

        [JsonProperty("isVertical")]
        public bool IsVertical { get; set; }
    }
}
