namespace Ralsalio.Plugin
{
    /// <summary>
    /// The key under which a layer name is stored and looked up in the cloud memory (corrections,
    /// AI cache, rejections, organization vocabulary).
    /// </summary>
    public static class LayerNameNormalizer
    {
        /// <summary>
        /// Trims surrounding white space and lower-cases the name (invariant culture); null gives
        /// "". For example " A-Wall " and "a-wall" both give "a-wall". Inner characters,
        /// separators included, are kept: "A_WALL" and "A-WALL" stay different keys. This is the
        /// form the normalized_layer columns hold (rejected mappings are read back by
        /// l.Trim().ToLowerInvariant(), and the AI cache is matched with eq on it), so the keys
        /// built here match the stored rows. Normalizing a normalized name changes nothing.
        /// </summary>
        public static string Normalize(string layerName)
        {
            if (layerName == null) return "";
            return layerName.Trim().ToLowerInvariant();
        }
    }
}
