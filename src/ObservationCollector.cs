using System;
using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Everything one mapping session observed, sent by SupabaseService.SaveObservationsAsync:
    /// the matching observations (Observations, ComplianceObservations, RejectedCandidates) go to
    /// create_my_mapping_observations, the file with its layers, decisions, blocks, dimstyles and
    /// annotations to file_observations and its child tables.
    /// </summary>
    public class ObservationCollector
    {
        /// <summary>Identifies the session; new for each collector.</summary>
        public string SessionId { get; set; } = Guid.NewGuid().ToString();

        public FileObservationDto File { get; set; } = new FileObservationDto();

        public List<ObsRow> Observations { get; } = new List<ObsRow>();

        public List<ComplianceObsRow> ComplianceObservations { get; } = new List<ComplianceObsRow>();

        public List<RejectedRow> RejectedCandidates { get; } = new List<RejectedRow>();

        public List<LayerObservationRow> Layers { get; } = new List<LayerObservationRow>();

        public List<DecisionObservationRow> Decisions { get; } = new List<DecisionObservationRow>();

        public List<BlockObservationRow> Blocks { get; } = new List<BlockObservationRow>();

        public List<DimstyleObservationRow> Dimstyles { get; } = new List<DimstyleObservationRow>();

        public List<AnnotationObservationRow> Annotations { get; } = new List<AnnotationObservationRow>();

        /// <summary>Number of rows collected, of every kind; 0 means there is nothing to send.</summary>
        public int Count =>
            Observations.Count + ComplianceObservations.Count + RejectedCandidates.Count
            + Layers.Count + Decisions.Count + Blocks.Count + Dimstyles.Count + Annotations.Count;
    }

    /// <summary>How one layer name was matched to a standard.</summary>
    public class ObsRow
    {
        public string RawName { get; set; }
        public string PredictedStandard { get; set; }
        public string FinalChosen { get; set; }
        public List<string> Candidates { get; set; }
        public List<string> Rules { get; set; }
        public List<string> Keywords { get; set; }
        public string Source { get; set; }
        public double? Confidence { get; set; }
        public string Outcome { get; set; }
        public string OtSlot { get; set; }
        public string TemplateGroupId { get; set; }
        public int VocabVersion { get; set; }
    }

    /// <summary>A layer name met by a compliance scan; Outcome defaults to "compliance_scan".</summary>
    public class ComplianceObsRow
    {
        public string RawName { get; set; }
        public string PredictedStandard { get; set; }
        public string FinalChosen { get; set; }
        public List<string> Candidates { get; set; }
        public string Source { get; set; }
        public double? Confidence { get; set; }
        public string Outcome { get; set; }
        public string TemplateGroupId { get; set; }
    }

    /// <summary>A suggestion the user rejected for a layer name.</summary>
    public class RejectedRow
    {
        public string RawName { get; set; }
        public string Candidate { get; set; }
        public string TemplateGroupId { get; set; }
    }

    /// <summary>A row of layer_observations.</summary>
    public class LayerObservationRow
    {
        public string LayerNameRaw { get; set; }
        public string NormalizedLayerName { get; set; }
        public bool IsXref { get; set; }
        public string ResolutionTier { get; set; }
        public double? ConfidenceScore { get; set; }
        public string ProposedTemplateId { get; set; }
        public double? AiConfidenceRetained { get; set; }
        public bool IsCassShaped { get; set; }
        public bool UserOverridden { get; set; }
        public string OverrideTemplateId { get; set; }
        public List<string> SampleEntityTypes { get; set; }
    }

    /// <summary>A row of mapping_decision_observations.</summary>
    public class DecisionObservationRow
    {
        public string LayerName { get; set; }
        public string DecisionType { get; set; }
        public string OriginalProposedTemplateId { get; set; }
        public string FinalTemplateId { get; set; }
        public double? OriginalConfidence { get; set; }
        public string ResolutionTier { get; set; }
        public bool IsCassShaped { get; set; }
        public bool IsXref { get; set; }
        public string CorrectionReason { get; set; }
    }

    /// <summary>A row of block_observations.</summary>
    public class BlockObservationRow
    {
        public string BlockName { get; set; }
        public int OccurrenceCount { get; set; }
        public bool IsAnonymous { get; set; }
        public bool IsDynamic { get; set; }
        public List<string> ContainedAttributes { get; set; }
    }

    /// <summary>A row of dimstyle_observations.</summary>
    public class DimstyleObservationRow
    {
        public string StyleName { get; set; }
        public int DimensionCount { get; set; }
        /// <summary>Layer name → number of dimensions with this style on it.</summary>
        public Dictionary<string, int> LayerDistribution { get; set; }
    }

    /// <summary>A row of annotation_observations.</summary>
    public class AnnotationObservationRow
    {
        public string LayerNameRaw { get; set; }
        public string NormalizedLayerName { get; set; }
        /// <summary>Entity type → count on this layer.</summary>
        public Dictionary<string, int> EntityTypeCounts { get; set; }
        public int TotalCount { get; set; }
        public int DimensionCount { get; set; }
        public int LeaderCount { get; set; }
    }
}
