using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// One layer of a template's standard. Stored in the template's content with camelCase JSON
    /// names; the column order of StandardLayerReader follows these fields.
    /// </summary>
    public class LayerStandard
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("colorIndex")]
        public int ColorIndex { get; set; }

        /// <summary>Null when the layer has no true color.</summary>
        [JsonProperty("colorRed")]
        public int? ColorRed { get; set; }

        [JsonProperty("colorGreen")]
        public int? ColorGreen { get; set; }

        [JsonProperty("colorBlue")]
        public int? ColorBlue { get; set; }

        [JsonProperty("linetype")]
        public string Linetype { get; set; }

        /// <summary>Millimetres; a negative value is ByLayer/Default.</summary>
        [JsonProperty("lineweight")]
        public double Lineweight { get; set; }

        [JsonProperty("isPlottable")]
        public bool IsPlottable { get; set; }

        /// <summary>Percent, 0 to 90.</summary>
        [JsonProperty("transparency")]
        public int Transparency { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("isOff")]
        public bool IsOff { get; set; }

        [JsonProperty("isFrozen")]
        public bool IsFrozen { get; set; }

        [JsonProperty("isLocked")]
        public bool IsLocked { get; set; }

        [JsonProperty("plotStyleName")]
        public string PlotStyleName { get; set; }

        [JsonProperty("discipline")]
        public string Discipline { get; set; }

        [JsonProperty("standardFamily")]
        public string StandardFamily { get; set; }

        [JsonProperty("agentResponsible")]
        public string AgentResponsible { get; set; }

        [JsonProperty("elementCode")]
        public string ElementCode { get; set; }

        [JsonProperty("presentationCode")]
        public string PresentationCode { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
