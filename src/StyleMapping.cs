using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Ai;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin;

/// <summary>
/// Grid row view model for one style. Computed properties have no backing field, so each setter
/// below must raise PropertyChanged for every computed property that depends on it.
/// </summary>
public sealed class StyleMapping : INotifyPropertyChanged
{
    private bool _isSelected;
    private string? _mappedName;
    private StyleRemediationAction _action;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string? OriginalName { get; set; }
    public string? MappedName
    {
        get => _mappedName;
        set
        {
            // Assigning an equal value raises nothing, so bindings are not refreshed when nothing
            // changed.
            if (_mappedName == value) return;
            _mappedName = value;
            OnChanged();
            // A new computed property that reads MappedName needs its own notification here, or
            // the grid keeps showing its old value.
            OnChanged(nameof(AutomationSummary));
            OnChanged(nameof(ContributesToMemory));
            OnChanged(nameof(TargetDefLines));
            OnChanged(nameof(DiffLines));
        }
    }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnChanged();
            // Among the computed properties, only ContributesToMemory reads IsSelected.
            OnChanged(nameof(ContributesToMemory));
        }
    }
    public StyleRemediationAction Action
    {
        get => _action;
        set
        {
            if (_action == value) return;
            _action = value;
            // Only assignments made outside SetAction count as the user's choice. Once set,
            // the flag stays true until ClearUserExplicitAction is called.
            if (!_isProgrammaticChange)
                UserExplicitAction = true;
            OnChanged();
            OnChanged(nameof(ActionLabel));
            OnChanged(nameof(IsTargetEditable));
            OnChanged(nameof(ContributesToMemory));
            OnChanged(nameof(AutomationSummary));
            // IsAuthoritative reads Action. ContributesToMemory reads both IsAuthoritative and
            // Action, so both are raised here.
            OnChanged(nameof(IsAuthoritative));
        }
    }

    private bool _userExplicitAction;
    public bool UserExplicitAction
    {
        get => _userExplicitAction;
        // This can only become true through the Action setter. It is cleared without notification,
        // so a bound view may still show true after a clear.
        private set
        {
            if (_userExplicitAction == value) return;
            _userExplicitAction = value;
            OnChanged();
        }
    }

    public string? StyleType { get; set; }
    public string? Source { get; set; }
    public int Score { get; set; }
    public int EntityCount { get; set; }
    public double HeightMin { get; set; }
    public double HeightMax { get; set; }
    public bool IsXrefDependent { get; set; }
    public bool IsFromMemory { get; set; }
    public bool IsProtected { get; set; }
    public bool IsRowLocked { get; set; }

    /// <summary>Row actions allowed for this style.</summary>
    private IReadOnlyList<StyleRemediationAction>? _allowedActions;
    public IReadOnlyList<StyleRemediationAction>? AllowedActions
    {
        get => _allowedActions;
        set
        {
            // The check compares references. A new list with the same items still raises a change.
            // Changing the items of the current list raises nothing.
            if (ReferenceEquals(_allowedActions, value)) return;
            _allowedActions = value;
            OnChanged();
        }
    }

    /// <summary>The target names this row may be remapped/reassigned to.</summary>
    public IReadOnlyList<string>? AllowedTargets { get; set; }

    /// <summary>
    /// The collection is get-only and observable, so the view sees warnings as they are added or
    /// removed.
    /// </summary>
    public ObservableCollection<StyleWarning> Warnings { get; } = new();
    public StyleEntitySample SampleEntity { get; set; } = new();

    /// <summary>Structured DimStyle definitions for the current and target style.</summary>
    public DimStyleStandard? CurrentDimDef { get; set; }
    public DimStyleStandard? TargetDimDef { get; set; }
    /// <summary>Structured TextStyle definitions, analogous to CurrentDimDef/TargetDimDef.</summary>
    public TextStyleStandard? CurrentTextDef { get; set; }
    public TextStyleStandard? TargetTextDef { get; set; }
    public DiffAnalysis? Analysis { get; set; }

    // ---- display projection (computed) ----

    /// <summary>Label for the Action column ("Skip"/"Create"/"Update"/"Reassign").</summary>
    public string ActionLabel => Action switch
    {
        StyleRemediationAction.Skip               => "Skip",
        StyleRemediationAction.CreateOnly         => "Create",
        StyleRemediationAction.UpdateInPlace      => "Update",
        StyleRemediationAction.ReassignToTarget   => "Reassign",
        StyleRemediationAction.ReassignThenPurge  => "Reassign",
        _ => ""
    };

    /// <summary>The Target cell is editable unless the row is locked or xref-dependent.</summary>
    public bool IsTargetEditable => !IsRowLocked && !IsXrefDependent;

    /// <summary>A mapping from memory, a manual choice, or a reassign action.</summary>
    public bool IsAuthoritative =>
        Source == "memory" ||
        Source == "manual" ||
        Action == StyleRemediationAction.ReassignThenPurge ||
        Action == StyleRemediationAction.ReassignToTarget;

    /// <summary>True when this selected row would be kept as a remembered mapping.</summary>
    public bool ContributesToMemory =>
        IsSelected &&
        Action != StyleRemediationAction.Skip &&
        Action != StyleRemediationAction.CreateOnly &&
        !string.IsNullOrEmpty(OriginalName) &&
        !string.IsNullOrEmpty(MappedName) &&
        IsAuthoritative;

    /// <summary>Key used to group rows in the grid (one entry per StyleType).</summary>
    public string GroupKey => StyleType == "dimstyle"
        ? Localizer.Get("StyleReview_Group_DimStyles")
        : Localizer.Get("StyleReview_Group_TextStyles");

    /// <summary>
    /// One-line human summary of what this row will do, e.g. "ARCHITECTURAL Update ISO25,
    /// 128 entities, from memory".
    /// </summary>
    public string AutomationSummary
    {
        get
        {
            // For example, a null OriginalName with CreateOnly, MappedName "ISO25" and EntityCount
            // 0 gives "new style Create ISO25". A Skip row with a null MappedName ends in a
            // trailing space.
            string from = string.IsNullOrEmpty(OriginalName) ? "new style" : OriginalName!;
            string action = ActionLabel;
            string to = MappedName ?? "";
            // A zero or negative EntityCount leaves the entity count out.
            string ents = EntityCount > 0 ? $", {EntityCount} entities" : "";
            string mem = IsFromMemory ? ", from memory" : "";
            return $"{from} {action} {to}{ents}{mem}";
        }
    }

    /// <summary>Normalized display rows for the current style definition.</summary>
    public IReadOnlyList<PropertyLine> CurrentDefLines
        => StyleType == "dimstyle"
            ? PropertyLineBuilder.BuildDimStyleLines(CurrentDimDef, Analysis, false)
            : PropertyLineBuilder.BuildTextStyleLines(CurrentTextDef, Analysis, false);

    /// <summary>Normalized display rows for the target style definition.</summary>
    public IReadOnlyList<PropertyLine> TargetDefLines
        => StyleType == "dimstyle"
            ? PropertyLineBuilder.BuildDimStyleLines(TargetDimDef, Analysis, true)
            : PropertyLineBuilder.BuildTextStyleLines(TargetTextDef, Analysis, true);

    /// <summary>Per-property diff list for the selected row.</summary>
    public IReadOnlyList<PropertyLine> DiffLines
        => StyleType == "dimstyle"
            ? PropertyLineBuilder.CompareDimStyles(CurrentDimDef, TargetDimDef, Analysis)
            : PropertyLineBuilder.CompareTextStyles(CurrentTextDef, TargetTextDef, Analysis, SampleEntity, HeightMin, HeightMax, EntityCount);

    /// <summary>Update cached analysis and notify visual/detail consumers.</summary>
    internal void SetAnalysis(DiffAnalysis analysis)
    {
        // The Analysis setter raises nothing, so this method is the way to refresh the detail
        // pane. TargetTextDef and TargetDimDef are raised even though they are not reassigned
        // here.
        Analysis = analysis;
        OnChanged(nameof(CurrentDefLines));
        OnChanged(nameof(TargetDefLines));
        OnChanged(nameof(DiffLines));
        OnChanged(nameof(TargetTextDef));
        OnChanged(nameof(TargetDimDef));
    }

    /// <summary>Resets <see cref="UserExplicitAction"/> without raising PropertyChanged.</summary>
    internal void ClearUserExplicitAction() => _userExplicitAction = false;

    /// <summary>
    /// This is true only while SetAction is assigning Action.
    /// </summary>
    private bool _isProgrammaticChange;
    /// <summary>
    /// Assign Action programmatically without flipping UserExplicitAction to
    /// true. Re-entrant calls are ignored.
    /// </summary>
    internal void SetAction(StyleRemediationAction value)
    {
        // A nested call, for example from a PropertyChanged handler, is dropped rather than
        // queued, so its value is lost.
        if (_isProgrammaticChange) return;
        _isProgrammaticChange = true;
        // The finally block resets the flag even if a handler throws. Otherwise every later edit
        // would be treated as programmatic and never mark the user's choice.
        try { Action = value; }
        finally { _isProgrammaticChange = false; }
    }

}
