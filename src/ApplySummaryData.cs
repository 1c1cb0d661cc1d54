/*
 * Data holders for a layer-apply summary: renames, merge groups with the source layers they
 * absorb, unmapped layers the user can flag for deletion, and counts and flags for the apply.
 * UnmappedLayerItem raises PropertyChanged only for ShouldDelete, so a bound view sees changes to
 * that flag but not to LayerName or EntityCount.
 */
using System.Collections.Generic;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Ralsalio.Plugin
{
    public class ApplySummaryData
    {
        /// <summary>
        /// The three collections start empty through target-typed new, so callers can add to them
        /// without a null check.
        /// </summary>
        public List<LayerMapping> Renames { get; set; } = new();
        public List<MergeGroupInfo> MergeGroups { get; set; } = new();
        public List<UnmappedLayerItem> UnmappedLayers { get; set; } = new();
        public int CorrectionSaves { get; set; }
        public int CacheDeletions { get; set; }
        public int CorrectionDeletions { get; set; }
        public bool ForceByLayer { get; set; }
        public bool IsPartialApply { get; set; }
        public bool SaveToMemoryEnabled { get; set; }
    }

    public class MergeGroupInfo
    {
        public string? TargetLayerName { get; set; }
        public LayerStandard? TargetStandard { get; set; }
        public List<MergeSourceInfo> Sources { get; set; } = new();
    }

    public class MergeSourceInfo
    {
        public string? LayerName { get; set; }
        public int EntityCount { get; set; }
        public int CurrentColorIndex { get; set; }
        /// <summary>
        /// R, G and B are nullable, so a source can carry only CurrentColorIndex and leave these
        /// null.
        /// </summary>
        public int? CurrentColorR { get; set; }
        public int? CurrentColorG { get; set; }
        public int? CurrentColorB { get; set; }
        public string? CurrentLinetype { get; set; }
        public double CurrentLineweight { get; set; }
    }

    public class UnmappedLayerItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string? LayerName { get; set; }
        public int EntityCount { get; set; }

        private bool _shouldDelete;
        public bool ShouldDelete
        {
            get => _shouldDelete;
            // The event fires on every set, even when the value does not change, and goes to every
            // subscriber.
            set { _shouldDelete = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ShouldDelete))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
