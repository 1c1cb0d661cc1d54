using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Represents a drawing template from the repository
    /// </summary>
    public class TemplateInfo
    {
        /// <summary>
        /// Unique template identifier
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Template name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// List of layers in the template
        /// </summary>
        [JsonProperty("content")]
        public List<LayerStandard> Content { get; set; }

        /// <summary>
        /// List of block names included in the template
        /// </summary>
        [JsonProperty("blocks")]
        public List<string> Blocks { get; set; }

        /// <summary>
        /// When the template was created
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Whether the template is public
        /// </summary>
        [JsonProperty("is_public")]
        public bool IsPublic { get; set; }

        /// <summary>
        /// Template group identifier (versions share the same group)
        /// </summary>
        [JsonProperty("template_group_id")]
        public string TemplateGroupId { get; set; }

        /// <summary>
        /// Folder/category path
        /// </summary>
        [JsonProperty("folder")]
        public string Folder { get; set; }

        /// <summary>
        /// Whether this is the authoritative master version
        /// </summary>
        [JsonProperty("is_master")]
        public bool IsMaster { get; set; }

        /// <summary>
        /// Version number (1, 2, 3...)
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        /// <summary>
        /// Dimension styles embedded in this template
        /// </summary>
        [JsonProperty("dimstyles")]
        public List<DimStyleStandard> DimStyles { get; set; }

        /// <summary>
        /// Text styles embedded in this template
        /// </summary>
        [JsonProperty("textstyles")]
        public List<TextStyleStandard> TextStyles { get; set; }

        /// <summary>
        /// Template status (defaults to "active")
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; } = "active";

        /// <summary>
        /// When the template was published
        /// </summary>
        [JsonProperty("published_at")]
        public DateTime? PublishedAt { get; set; }

        /// <summary>
        /// Gets the standard family from the first layer that has one
        /// </summary>
        [JsonIgnore]
        public string StandardFamily
        {
            // The family is worked out on every read from the current layer list and is never
            // stored. It is marked JsonIgnore, so it is not written to JSON or read back from it.
            get
            {
                // Content may be null when the JSON has no "content" key, so the null-conditional
                // makes the family null rather than throwing. Find returns the first layer in list
                // order with a non-empty family and ignores later layers, even if their families
                // differ. If every layer has a null or empty family, or the list is empty, no
                // layer matches.
                var layer = Content?.Find(l => !string.IsNullOrEmpty(l.StandardFamily));
                // With no match, the layer is null and the family comes back null, not an empty
                // string, so callers must handle null.
                return layer?.StandardFamily;
            }
        }

        /// <summary>
        /// Gets the number of dim styles in this template
        /// </summary>
        [JsonIgnore]
        public int DimStyleCount => DimStyles?.Count ?? 0;

        /// <summary>
        /// Gets the number of text styles in this template
        /// </summary>
        [JsonIgnore]
        public int TextStyleCount => TextStyles?.Count ?? 0;

        /// <summary>
        /// Whether the template is the organization's own (not a public one), so it counts
        /// against the plan's template quota
        /// </summary>
        [JsonIgnore]
        public bool IsLocal => !IsPublic;
    }
}
