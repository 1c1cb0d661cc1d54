namespace Ralsalio.Plugin
{
    /// <summary>
    /// The outcome of applying one layer mapping to a drawing (see LayerApplier).
    /// </summary>
    public class MappingApplyResult
    {
        public LayerMapping Mapping { get; set; }

        /// <summary>True when the drawing was changed as the mapping asked.</summary>
        public bool Success { get; set; }

        /// <summary>"skip", "merge", "update", "rename" or "error".</summary>
        public string Operation { get; set; }

        /// <summary>Why a mapping was skipped or failed; null on success.</summary>
        public string Reason { get; set; }
    }
}
