/*
 * Plain data models for an annotative-scale sync: a summary of drawing scales and per-entity
 * previews, the options that steer the sync, and counters for its outcome. The summary's counts
 * are computed from its Entities list each time they are read. They match RiskLevel against the
 * lowercase strings "safe", "review" and "risky", so a preview with any other value falls into
 * none of those three counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Ralsalio.Plugin
{
    public class AnnotativeScaleInfo
    {
        /// <summary>
        /// Both lists start empty, so the properties are non-null unless a caller assigns null
        /// through the setters.
        /// </summary>
        private List<ScaleInfo> _drawingScales = new List<ScaleInfo>();
        private List<AnnotativeEntityPreview> _entities = new List<AnnotativeEntityPreview>();

        public int AnnotativeObjectCount { get; set; }
        public List<ScaleInfo> DrawingScales { get => _drawingScales; set => _drawingScales = value; }
        public List<AnnotativeEntityPreview> Entities { get => _entities; set => _entities = value; }

        /// <summary>
        /// Every preview in Entities counts here whatever its risk level, so this is the sum of the
        /// three risk counts only when each RiskLevel is one of the three expected strings.
        /// </summary>
        public int NeedsSyncCount => Entities.Count;
        /// <summary>
        /// String equality is case-sensitive, so "Safe" is not counted; each read rescans the whole
        /// list.
        /// </summary>
        public int SafeCount => Entities.Count(e => e.RiskLevel == "safe");
        public int ReviewCount => Entities.Count(e => e.RiskLevel == "review");
        public int RiskyCount => Entities.Count(e => e.RiskLevel == "risky");
    }

    public class ScaleInfo
    {
        public string? Name { get; set; }
        public double PaperUnits { get; set; }
        public double DrawingUnits { get; set; }
    }

    public class AnnotativeEntityPreview
    {
        private List<string> _currentScales = new List<string>();
        private List<string> _proposedScales = new List<string>();
        private List<string> _missingScales = new List<string>();
        private List<string> _orphanScales = new List<string>();
        /// <summary>
        /// Defaults to "safe", so a preview whose risk is never set counts toward SafeCount.
        /// </summary>
        private string _riskLevel = "safe";
        private string _riskReason = "";

        public string? Layer { get; set; }
        public string? EntityType { get; set; }
        public string? StyleName { get; set; }
        public List<string> CurrentScales { get => _currentScales; set => _currentScales = value; }
        public List<string> ProposedScales { get => _proposedScales; set => _proposedScales = value; }
        public List<string> MissingScales { get => _missingScales; set => _missingScales = value; }
        public List<string> OrphanScales { get => _orphanScales; set => _orphanScales = value; }
        public string? Action { get; set; }
        public string RiskLevel { get => _riskLevel; set => _riskLevel = value; }
        public string RiskReason { get => _riskReason; set => _riskReason = value; }
    }

    public class AnnotativeScaleSyncOptions
    {
        /// <summary>
        /// With these defaults a sync adds missing scales, keeps orphan scales and skips risky
        /// entities.
        /// </summary>
        public bool AddMissingScales { get; set; } = true;
        public bool RemoveOrphanScales { get; set; } = false;
        public bool SkipRiskyEntities { get; set; } = true;
    }

    public class AnnotativeScaleResult
    {
        public int ScalesAdded { get; set; }
        public int ScalesRemoved { get; set; }
        public int EntitiesModified { get; set; }
        public int RiskySkipped { get; set; }
        public int Errors { get; set; }
        public bool TransactionFailed { get; set; }
    }
}
