/*
 * Holds layer and style mappings as flat records, with converters to and from the LayerMapping and
 * StyleMapping types. LayerMappingRecord folds the optional TargetStandard into its own fields and
 * rebuilds it on the way back, using StandardName as the only sign that a standard was present.
 * Both back-conversions mark the rebuilt mapping as selected, because the records keep no
 * selection state. ScanSession and StyleApplyRequest group lists of these records with run
 * settings and counters. TimedEntry pairs a cached value with its key, a handle and the time it
 * was stored.
 */
using System;
using System.Collections.Generic;
using Ralsalio.Plugin;

namespace Ai
{
	internal sealed class LayerMappingRecord
	{
		internal string OriginalLayer;

		internal string MappedLayer;

		internal int Confidence;

		internal string ConfidenceLevel;

		internal string Source;

		internal string Decision;

		internal bool IsFromDictionary;

		internal string OriginalAISuggestion;

		internal string DisciplineGroup;

		internal int EntityCount;

		internal string SourceFile;

		internal string SourceDisplayName;

		internal string StandardName;

		internal int ColorIndex;

		internal int? ColorRed;

		internal int? ColorGreen;

		internal int? ColorBlue;

		internal string Linetype;

		internal double Lineweight;

		internal bool IsPlottable;

		internal int Transparency;

		internal string Description;

		internal bool IsOff;

		internal bool IsFrozen;

		internal bool IsLocked;

		internal string PlotStyleName;

		internal string Discipline;

		internal string StandardFamily;

		internal string AgentResponsible;

		internal string ElementCode;

		internal string PresentationCode;

		internal string Status;

		/// <summary>
		/// Copies the mapping's own fields, then the TargetStandard fields only when a standard
		/// exists. With no standard, those fields keep their defaults: StandardName and the three
		/// color components stay null, and ColorIndex, Lineweight and Transparency stay 0. The null
		/// StandardName is what ToLayerMapping later reads as "no standard". A null mapping throws
		/// NullReferenceException at the first field read.
		/// </summary>
		internal static LayerMappingRecord FromLayerMapping(LayerMapping mapping)
		{
			LayerMappingRecord record = new LayerMappingRecord();
			record.OriginalLayer = mapping.OriginalLayer;
			record.MappedLayer = mapping.MappedLayer;
			record.Confidence = mapping.Confidence;
			record.ConfidenceLevel = mapping.ConfidenceLevel;
			record.Source = mapping.Source;
			record.Decision = mapping.Decision;
			record.IsFromDictionary = mapping.IsFromDictionary;
			record.OriginalAISuggestion = mapping.OriginalAISuggestion;
			record.DisciplineGroup = mapping.DisciplineGroup;
			record.EntityCount = mapping.EntityCount;
			record.SourceFile = mapping.SourceFile;
			record.SourceDisplayName = mapping.SourceDisplayName;
			LayerStandard targetStandard = mapping.TargetStandard;
			if (targetStandard != null)
			{
				record.StandardName = targetStandard.Name;
				record.ColorIndex = targetStandard.ColorIndex;
				record.ColorRed = targetStandard.ColorRed;
				record.ColorGreen = targetStandard.ColorGreen;
				record.ColorBlue = targetStandard.ColorBlue;
				record.Linetype = targetStandard.Linetype;
				record.Lineweight = targetStandard.Lineweight;
				record.IsPlottable = targetStandard.IsPlottable;
				record.Transparency = targetStandard.Transparency;
				record.Description = targetStandard.Description;
				record.IsOff = targetStandard.IsOff;
				record.IsFrozen = targetStandard.IsFrozen;
				record.IsLocked = targetStandard.IsLocked;
				record.PlotStyleName = targetStandard.PlotStyleName;
				record.Discipline = targetStandard.Discipline;
				record.StandardFamily = targetStandard.StandardFamily;
				record.AgentResponsible = targetStandard.AgentResponsible;
				record.ElementCode = targetStandard.ElementCode;
				record.PresentationCode = targetStandard.PresentationCode;
				record.Status = targetStandard.Status;
			}
			return record;
		}

		/// <summary>
		/// Rebuilds the mapping from the flat fields. IsSelected is forced to true because the
		/// record never stored the earlier selection.
		/// </summary>
		internal LayerMapping ToLayerMapping()
		{
			LayerMapping mapping = new LayerMapping
			{
				IsSelected = true,
				OriginalLayer = this.OriginalLayer,
				MappedLayer = this.MappedLayer,
				Confidence = this.Confidence,
				ConfidenceLevel = this.ConfidenceLevel,
				Source = this.Source,
				Decision = this.Decision,
				IsFromDictionary = this.IsFromDictionary,
				OriginalAISuggestion = this.OriginalAISuggestion,
				DisciplineGroup = this.DisciplineGroup,
				EntityCount = this.EntityCount,
				SourceFile = this.SourceFile,
				SourceDisplayName = this.SourceDisplayName
			};
			LayerStandard standard = null;
			// StandardName is the only test for whether a standard existed. A record with a null
			// StandardName yields a null TargetStandard even if other standard fields such as
			// Linetype are set. A standard whose Name was null therefore comes back as no standard
			// at all.
			if (this.StandardName != null)
			{
				standard = new LayerStandard();
				standard.Name = this.StandardName;
				standard.ColorIndex = this.ColorIndex;
				standard.ColorRed = this.ColorRed;
				standard.ColorGreen = this.ColorGreen;
				standard.ColorBlue = this.ColorBlue;
				standard.Linetype = this.Linetype;
				standard.Lineweight = this.Lineweight;
				standard.IsPlottable = this.IsPlottable;
				standard.Transparency = this.Transparency;
				standard.Description = this.Description;
				standard.IsOff = this.IsOff;
				standard.IsFrozen = this.IsFrozen;
				standard.IsLocked = this.IsLocked;
				standard.PlotStyleName = this.PlotStyleName;
				standard.Discipline = this.Discipline;
				standard.StandardFamily = this.StandardFamily;
				standard.AgentResponsible = this.AgentResponsible;
				standard.ElementCode = this.ElementCode;
				standard.PresentationCode = this.PresentationCode;
				standard.Status = this.Status;
			}
			mapping.TargetStandard = standard;
			return mapping;
		}
	}

	internal sealed class StyleMappingRecord
	{
		internal string OriginalName;

		internal string MappedName;

		internal StyleRemediationAction Action;

		internal string StyleType;

		internal string Source;

		internal int Score;

		internal int EntityCount;

		internal bool IsXrefDependent;

		internal bool IsAuthoritative;

		internal bool IsFromMemory;

		/// <summary>
		/// Copies the ten stored fields one to one. The source mapping's IsSelected is not kept.
		/// </summary>
		internal static StyleMappingRecord FromStyleMapping(StyleMapping mapping)
		{
			StyleMappingRecord record = new StyleMappingRecord();
			record.OriginalName = mapping.OriginalName;
			record.MappedName = mapping.MappedName;
			record.Action = mapping.Action;
			record.StyleType = mapping.StyleType;
			record.Source = mapping.Source;
			record.Score = mapping.Score;
			record.EntityCount = mapping.EntityCount;
			record.IsXrefDependent = mapping.IsXrefDependent;
			record.IsAuthoritative = mapping.IsAuthoritative;
			record.IsFromMemory = mapping.IsFromMemory;
			return record;
		}

		/// <summary>
		/// IsSelected is set to true on every rebuilt mapping, whatever the original selection was.
		/// </summary>
		internal StyleMapping ToStyleMapping()
		{
			return new StyleMapping
			{
				OriginalName = this.OriginalName,
				MappedName = this.MappedName,
				IsSelected = true,
				Action = this.Action,
				StyleType = this.StyleType,
				Source = this.Source,
				Score = this.Score,
				EntityCount = this.EntityCount,
				IsXrefDependent = this.IsXrefDependent,
				IsFromMemory = this.IsFromMemory
			};
		}
	}

	/// <summary>
	/// Mutable state for one scan run. The layer records are held in four separate lists (all,
	/// pending, skipped and conflicting), next to review, apply, dry-run and cancel flags,
	/// counters, paths and the xref result. No field has an initializer, so each list and object
	/// stays null until assigned, and callers must check for that before use.
	/// </summary>
	internal sealed class ScanSession
	{
		internal List<LayerMappingRecord> LayerMappings;

		internal bool IsReviewed;

		internal bool IsApplied;

		internal List<LayerMappingRecord> PendingLayerMappings;

		internal bool IsDryRun;

		internal bool IsCancelled;

		internal List<LayerMappingRecord> SkippedLayerMappings;

		internal int ProcessedCount;

		internal string DrawingPath;

		internal string ProfileName;

		internal string OutputFolder;

		internal string LogPath;

		internal int ErrorCount;

		internal string StatusMessage;

		internal int WarningCount;

		internal ObservationCollector Observations;

		internal MutationSnapshot Outcome;

		internal bool HasXrefs;

		internal List<LayerMappingRecord> ConflictingLayerMappings;

		internal XrefDetectionResult XrefResult;
	}

	/// <summary>
	/// Bundles the style records with the text and dimension style standards and the options for a
	/// single style application. Its lists stay null until they are assigned.
	/// </summary>
	internal sealed class StyleApplyRequest
	{
		internal List<StyleMappingRecord> StyleMappings;

		internal List<TextStyleStandard> TextStyleStandards;

		internal List<DimStyleStandard> DimStyleStandards;

		internal StyleApplyOptions Options;

		internal bool ShouldPurgeUnused;

		internal string TargetFileName;

		internal string SourceFileName;

		internal string Label;
	}

	/// <summary>
	/// A cached value stored with its key, a native-sized handle and the time it was cached. The
	/// class constraint limits T to reference types, so Value may be null. CachedAt reads as
	/// DateTime.MinValue until it is set, which makes an unset entry look older than any real one.
	/// </summary>
	internal sealed class TimedEntry<T> where T : class
	{
		internal T Value;

		internal nint Handle;

		internal string Key;

		internal DateTime CachedAt;
	}
}
