/*
 * Holds plain data-transfer classes for observations at six levels: a whole file, each layer, each
 * mapping decision, each block name, each dimstyle and each text source layer. They have only
 * public get/set properties, with no methods or validation, so the code that fills them sets every
 * value. Collection properties start as null, and only MappingDecisionDto sets a default.
 */
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    // ─── ÖĞRENME MODELI İÇİN GÖZLEM DTOs ─────────────────────────────────────

    /// <summary>Dosya düzeyi gözlemler.</summary>
    public class FileObservationDto
    {
        /// <summary>
        /// This list has no initializer, so it and the other collection properties stay null until
        /// a caller assigns them. Check for null before enumerating.
        /// </summary>
        public List<string> SelectedTemplateIds { get; set; }
        public string SelectedTemplateGroupId { get; set; }
        public string SelectedStandardFamily { get; set; }
        public string DetectedPrimaryDiscipline { get; set; }
        public List<string> DetectedSecondaryDisciplines { get; set; }
        /// <summary>
        /// Maps a discipline string to an integer score. The default string comparer is
        /// case-sensitive, so keys that differ only in case are separate entries.
        /// </summary>
        public Dictionary<string, int> DisciplineScores { get; set; }
        public int TotalLayerCount { get; set; }
        public int XrefLayerCount { get; set; }
        public int MemoryHitCount { get; set; }
        public int CacheHitCount { get; set; }
        public int AiSentCount { get; set; }
        public int OrgVocabHitCount { get; set; }
        /// <summary>
        /// These counters are independent integers that all start at zero. Nothing here keeps them
        /// consistent with each other or with TotalLayerCount.
        /// </summary>
        public int MappedCount { get; set; }
        public int UnmappedCount { get; set; }
        public int UserCorrectionCount { get; set; }
        public bool ForceByLayer { get; set; }
        public bool DeleteUnmapped { get; set; }
        public bool WasCancelled { get; set; }
        /// <summary>
        /// Nullable, so a file with no recorded prompt version can be told apart from version 0.
        /// </summary>
        public int? AiPromptVersion { get; set; }
        public string AiModel { get; set; }
    }

    /// <summary>Her katman için gözlem.</summary>
    public class LayerObservationDto
    {
        public string RawLayerName { get; set; }
        public string NormalizedLayerName { get; set; }
        public bool IsXrefDependent { get; set; }
        /// <summary>
        /// ColorIndex and the nullable flags below use null for a value that was not read. This
        /// keeps "unknown" apart from 0 or false.
        /// </summary>
        public int? ColorIndex { get; set; }
        public string Linetype { get; set; }
        public double? Lineweight { get; set; }
        public bool? IsPlottable { get; set; }
        public bool? IsLocked { get; set; }
        public bool? IsFrozen { get; set; }
        public bool? IsOff { get; set; }
        public string DetectedDiscipline { get; set; }
        public List<string> CanonicalConcepts { get; set; }
    }

    /// <summary>Her katman eşleştirme kararı için gözlem.</summary>
    public class MappingDecisionDto
    {
        public string OriginalLayer { get; set; }
        public string NormalizedLayer { get; set; }
        public string MappedTarget { get; set; }
        public string CanonicalConcept { get; set; }
        public string InferredDiscipline { get; set; }
        public string MappedDiscipline { get; set; }
        public string TemplateGroupId { get; set; }
        public string StandardFamily { get; set; }
        public string DecisionSource { get; set; }
        /// <summary>
        /// Nullable, so a decision with no confidence value differs from one scored 0.
        /// </summary>
        public int? Confidence { get; set; }
        /// <summary>
        /// Defaults to true, so a decision counts as accepted unless a caller sets it to false.
        /// WasCorrected defaults to false.
        /// </summary>
        public bool Accepted { get; set; } = true;
        public bool WasCorrected { get; set; }
        public string OriginalAiSuggestion { get; set; }
    }

    /// <summary>Blok adı gözlemi.</summary>
    public class BlockObservationDto
    {
        public string BlockName { get; set; }
        public string NormalizedBlockName { get; set; }
        public string InferredDiscipline { get; set; }
        public List<string> SourceLayers { get; set; }
        public int UsageCount { get; set; }
        public bool IsDynamic { get; set; }
        public bool IsFromXref { get; set; }
    }

    /// <summary>Dimstyle gözlemi.</summary>
    public class DimstyleObservationDto
    {
        public string DimstyleName { get; set; }
        public int UsageCount { get; set; }
        public List<string> RelatedLayers { get; set; }
    }

    /// <summary>Metin/açıklama stili gözlemi.</summary>
    public class AnnotationObservationDto
    {
        public string SourceLayer { get; set; }
        public string TextstyleName { get; set; }
        /// <summary>
        /// Maps a token to an integer count. It is null until assigned.
        /// </summary>
        public Dictionary<string, int> TokenSummary { get; set; }
        public int TextEntityCount { get; set; }
        public int MtextEntityCount { get; set; }
        public int DimensionCount { get; set; }
    }
}
