/*
 * Runs a window inside AutoCAD that proposes a mapping from each layer of the host drawing to a
 * standard layer name, then lets the user review, edit, select and confirm those mappings. The
 * constructor starts a background pipeline that fills _mappings in stages: stored corrections,
 * then cached AI results filtered by rejected pairs, then layers already named as standards, then
 * AI batches for the rest. Each stage hands its rows to the UI thread through InvokeOnUi and
 * AddMappings, under _dataLock. Edits and Forget queue deferred deletions and rejections in
 * Pending. Apply copies the chosen rows and flags into public properties and closes with
 * DialogResult true for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using Localizer = Ralsalio.Plugin.Resources.Localizer;

namespace Ralsalio.Plugin
{
    public partial class MappingWindow : Window
    {
        /// <summary>
        /// Host drawing database. It is read for entity counts, current layer properties and entity
        /// hints, and its Filename decides whether xref standardization can be offered.
        /// </summary>
        private readonly Database _hostDb;
        /// <summary>
        /// Passed to every backend call and to every Pending entry. An empty _templateId skips the
        /// corrections lookup and makes Forget do nothing.
        /// </summary>
        private readonly string _token, _templateId, _templateGroupId;
        private readonly int _groupCacheEpoch;
        /// <summary>
        /// Step 1 compares this with each correction's version. When both are positive and the
        /// correction's is lower, the correction is stale and the layer is handed to later steps.
        /// Example: correction version 2 with template version 3 is skipped; a 0 on either side
        /// turns the check off.
        /// </summary>
        private readonly int _templateVersion;
        /// <summary>
        /// Also the grid's ItemsSource, so the grid binds this exact list instance. Because it is a
        /// plain List, additions only appear after a view refresh or Items.Refresh. Reads and
        /// writes that can overlap the background threads take _dataLock.
        /// </summary>
        private List<LayerMapping> _mappings;
        private List<string> _standardNames;
        private List<LayerStandard> _standards;
        private List<string> _sourceLayers;
        /// <summary>
        /// Starts as a copy of every source layer. The pipeline thread narrows it after the cache
        /// and identity steps, and Apply's partial-apply prompt shows its count, so that number is
        /// only final once the pipeline reaches Step 5.
        /// </summary>
        private List<string> _remainingLayers;
        /// <summary>
        /// Forwarded to the corrections and AI cache lookups together with the single template id.
        /// </summary>
        private List<string> _templateIds;

        // Single persistence mechanism: every deferred mutation lives in Pending.
        private readonly PendingMutations _pending = new PendingMutations();

        // True until the corrections lookup fails; gates saving approved mappings to memory.
        private bool _correctionsLoaded = true;
        // Step 3 (negative rejections) fail-safe. Mirrors _correctionsLoaded: true until Step 3 fails.
        private bool _step3Loaded = true;

        /// <summary>
        /// Set by SetStatusInfo before the banner is built. LoadXrefBanner offers xref
        /// standardization only when this is exactly "office" or "enterprise"; any other value,
        /// including null, produces the upgrade button.
        /// </summary>
        private string _planName;
        /// <summary>
        /// Step 5 results without the rows whose decision is unmapped or
        /// needs_additional_discipline. The list is taken before the rejection check, so it can
        /// still hold pairs that the grid drops. It stays null when Step 5 is never reached or
        /// returns null.
        /// </summary>
        private List<LayerMapping> _pendingAiCacheMappings;
        /// <summary>
        /// Stays null unless the vocabulary lookup returns at least one entry. It is passed as the
        /// last argument of the Step 5 mapping call.
        /// </summary>
        private Dictionary<string, (string, string, float)> _orgVocabulary;

        /// <summary>
        /// Only CloseWindow cancels this token. Step 5 waits on the mapping task with it, so
        /// closing ends the pipeline thread's wait without necessarily stopping the task itself.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Volatile because background threads read it. Once it is set, InvokeOnUi drops all
        /// further UI work, and the pipeline returns at its next checkpoint.
        /// </summary>
        private volatile bool _isWindowClosing;
        private bool _loadingAI => _busyRuns > 0;
        // The runs under way (the AI pipeline, the xref analysis), counted on the UI thread.
        private int _busyRuns;
        /// <summary>
        /// Guards _mappings between the UI thread and the pipeline, xref and reanalysis threads.
        /// Those threads only ever add rows through InvokeOnUi, so the actual mutations happen on
        /// the UI thread.
        /// </summary>
        private readonly object _dataLock = new object();

        /// <summary>
        /// Index into the three sort keys (Confidence, Original, Mapped). It stays within 0 to 2
        /// because OnSortClick advances it modulo 3.
        /// </summary>
        private int _currentSortIndex;
        private bool _sortAscending;
        /// <summary>
        /// Starts false, so rows are grouped by discipline only after the sidebar has been shown
        /// once.
        /// </summary>
        private bool _sidebarVisible;
        private ContextMenu _rowContextMenu;

        /// <summary>
        /// Set in the finally block of the xref run whether or not any file produced rows.
        /// </summary>
        public bool XrefStandardizeRequested { get; private set; }
        public List<string> StandardNames => _standardNames;
        /// <summary>
        /// Assigned from the pipeline thread after the vocabulary step. It is null when no layers
        /// were left or the lookup failed or returned nothing.
        /// </summary>
        public Dictionary<string, string> OrgContext { get; set; }
        /// <summary>
        /// Exposes the same queue the window fills, so the caller can read it after the window
        /// closes. CloseWindow clears it on cancel.
        /// </summary>
        public PendingMutations Pending => _pending;

        /// <summary>
        /// The public results below are set only in OnApplyClick after the summary is confirmed.
        /// They stay at their defaults (null or false) when the window closes any other way.
        /// </summary>
        public List<LayerMapping> SelectedMappings { get; private set; }
        public List<LayerMapping> UnmappedMappings { get; private set; }
        public bool ForceByLayer { get; private set; }
        public bool ShouldDeleteUnmapped { get; private set; }
        public List<LayerMapping> UserCorrectedMappings { get; private set; }
        public bool SaveApprovedToMemory { get; private set; }
        public bool CreateLayerGroups { get; private set; }
        public List<LayerMapping> PendingAiCacheMappings => _pendingAiCacheMappings;
        public int GroupCacheEpoch => _groupCacheEpoch;

        // Header pill: e-mail + plan + quota counter.
        public void SetStatusInfo(string email, string plan, int used, int limit)
        {
            // Stored before the UI dispatch so that LoadXrefBanner, which runs inside it, sees the
            // plan.
            _planName = plan;
            InvokeOnUi(() =>
            {
                ConnectionStatusText.Text = !string.IsNullOrEmpty(email) ? email : "Connected";
                // With a positive limit the detail shows a counter, for example used 3, limit 20,
                // plan "pro" gives "3/20 runs • pro". Otherwise it shows the plan alone, or
                // nothing when the plan is null.
                if (limit > 0)
                    ConnectionDetailText.Text = $"{used}/{limit} runs • {plan}";
                else
                    ConnectionDetailText.Text = plan ?? "";
                // The banner is built here rather than in the constructor because its action
                // button depends on the plan name that arrives with this call.
                LoadXrefBanner();
            });
        }

        // Track selected discipline filter
        private string _selectedDiscipline = "All";
        /// <summary>
        /// Holds the trimmed search text. ApplyViewFilter reads it when the discipline filter is
        /// reapplied, so the search survives a discipline change.
        /// </summary>
        private string _searchText = "";

        /// <summary>
        /// Field setup and InitializeComponent come before anything that touches controls. The row
        /// context menu is hooked before any row loads. StartAiPipeline runs last because its
        /// thread immediately posts to controls that must already exist. standards and sourceLayers
        /// must not be null: ConvertAll and the List copy constructor throw on null.
        /// </summary>
        public MappingWindow(Database db, List<LayerStandard> standards, List<string> sourceLayers, string templateId = null, string templateGroupId = null, string token = null, List<string> templateIds = null, int groupCacheEpoch = 1, int templateVersion = 0, XrefDetectionResult xrefResult = null)
        {
            _hostDb = db;
            _templateId = templateId;
            _token = token;
            _xrefResult = xrefResult;
            _templateGroupId = templateGroupId;
            _groupCacheEpoch = groupCacheEpoch;
            _templateVersion = templateVersion;
            _mappings = new List<LayerMapping>();
            _standardNames = standards.ConvertAll(s => s.Name);
            _standards = standards;
            _sourceLayers = sourceLayers;
            // This is a separate copy, so narrowing the remaining layers later never changes
            // _sourceLayers, which Step 1, Step 3 and the cache filter still iterate.
            _remainingLayers = new List<string>(sourceLayers);
            _templateIds = templateIds;

            InitializeComponent();
            ThemeManager.ApplyTheme(this, null);
            WindowPerformanceHelper.Apply(this);
            SelectAllCheckBox.IsChecked = true;
            // The grid binds to the empty list now; pipeline stages append to it later.
            MappingGrid.ItemsSource = _mappings;

            BuildRowContextMenu();
            UpdateBottomStats();
            StartAiPipeline();
        }

        // ================================================================
        // UI HELPERS
        // ================================================================
        private void InvokeOnUi(Action action)
        {
            // Once the window is closing, every UI update is dropped silently, including the
            // counter decrements in the pipeline's and xref run's finally blocks.
            if (_isWindowClosing) return;
            try
            {
                // Invoke is synchronous, so a background caller waits until the UI has run the
                // action. This keeps the order of pipeline steps the same as the order the user
                // sees. Only the two exception types below are swallowed; any other exception from
                // the action reaches the caller.
                Dispatcher.Invoke(action);
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }
            catch (InvalidOperationException) { }
        }

        // Tri-state step caption: success / loading / idle.
        private void SetLoadingText(TextBlock target, string text, bool loading = false, bool success = false)
        {
            // Success takes precedence over loading. The success style is dimmed to 0.7 opacity.
            // The idle path resets colour and opacity but not the SemiBold weight that the loading
            // path sets.
            InvokeOnUi(() =>
            {
                target.Text = text;
                if (success)
                {
                    target.Foreground = ThemeHelper.GetBrush(this, "SuccessLightBrush");
                    target.Opacity = 0.7;
                    return;
                }
                if (loading)
                {
                    target.Foreground = ThemeHelper.GetBrush(this, "InfoBrush");
                    target.Opacity = 1.0;
                    target.FontWeight = FontWeights.SemiBold;
                    return;
                }
                target.Foreground = ThemeHelper.GetBrush(this, "TextFaintBrush");
                target.Opacity = 1.0;
            });
        }

        /// <summary>
        /// Bands are 90 and above for High, 70 to 89 for Medium, and everything else for Low.
        /// Example: 89 gives Medium, 69 and any negative value give Low. UpdateBottomStats counts
        /// with the same cut-offs.
        /// </summary>
        private string ConfidenceLevelOf(int confidence)
        {
            if (confidence >= 90) return "High";
            if (confidence >= 70) return "Medium";
            return "Low";
        }

        /// <summary>
        /// Must run on the UI thread because it refreshes the view. Background stages reach it
        /// through InvokeOnUi. The lock covers only the list mutation, and the refresh re-sorts new
        /// rows by the current sort key.
        /// </summary>
        private void AddMappings(List<LayerMapping> mappings)
        {
            lock (_dataLock)
            {
                _mappings.AddRange(mappings);
            }
            RefreshMappingsView();
            UpdateBottomStats();
        }

        private void UpdateBottomStats()
        {
            int high, medium, low, selected, total, generic, unmapped;
            // All counts come from one locked snapshot so they agree with each other. Controls are
            // written after the lock is released.
            lock (_dataLock)
            {
                // When _mappings is null, nothing is updated, including the pending badge.
                if (_mappings == null) return;
                high = _mappings.Count(m => m.Confidence >= 90);
                medium = _mappings.Count(m => m.Confidence >= 70 && m.Confidence < 90);
                low = _mappings.Count(m => m.Confidence < 70);
                selected = _mappings.Count(m => m.IsSelected);
                total = _mappings.Count;
                generic = _mappings.Count(m => m.DisciplineGroup == "Generic");
                unmapped = _mappings.Count(m => m.Source == "unmapped");
            }

            MappedCountText.Text = high.ToString();
            UnmappedCountText.Text = medium.ToString();
            ThresholdCountText.Text = low.ToString();
            SelectedHighText.Text = high.ToString();
            SelectedMidText.Text = medium.ToString();
            SelectedLowText.Text = low.ToString();
            ErrorText.Text = Localizer.Format("Mapping_LayerSelected", selected);
            SelectedCountText.Text = $"  ({selected} selected)";
            CountTotalText.Text = total.ToString();
            // The middle counter is total minus generic minus unmapped. Example: 40 rows with 5 in
            // Generic and 3 unmapped shows 32.
            CountMidText.Text = (total - generic - unmapped).ToString();
            CountHighText.Text = generic.ToString();
            CountLowText.Text = unmapped.ToString();

            // Rows without the "unmapped" source count as mapped, so 40 rows with 3 unmapped show
            // 37 in the sidebar.
            int mapped = total - unmapped;
            SidebarMappedText.Text = $"• {mapped} {Localizer.Get("Sidebar_Mapped")}";
            SidebarUnmappedText.Text = unmapped > 0 ? $"• {unmapped} {Localizer.Get("Sidebar_Unmapped")}" : "";
            SidebarTotalText.Text = $"• {total} {Localizer.Get("Sidebar_TotalLayers")}";

            // The badge is refreshed here, so every action that updates the stats also shows the
            // current size of the Pending queue.
            UpdatePendingBadge();
        }

        private void UpdatePendingBadge()
        {
            // Pending.Count is a count of queued entries, not of layers; one layer can contribute
            // several entries, for example a cache deletion and a rejection.
            int pendingCount = Pending.Count;
            if (pendingCount > 0)
            {
                PendingBadgeText.Visibility = Visibility.Visible;
                PendingBadgeText.Text = Localizer.Format("Mapping_PendingChanges", pendingCount);
                return;
            }
            PendingBadgeText.Visibility = Visibility.Collapsed;
        }

        // ================================================================
        // DISCIPLINE SIDEBAR
        // ================================================================
        private void RecalculateCategories()
        {
            // Rebuilds the sidebar from scratch on each call: the panel is cleared, then one
            // Border is added per DisciplineGroup with its row count, largest first. The "All"
            // entry is a separate element that this method does not build.
            Dictionary<string, int> counts;
            lock (_dataLock)
            {
                if (_mappings == null) return;
                counts = _mappings.GroupBy(m => m.DisciplineGroup).ToDictionary(g => g.Key, g => g.Count());
            }

            GroupListPanel.Children.Clear();
            // Each Border carries its group name in Tag, which OnDisciplineGroupClick reads back.
            // Background and text colour mark the currently selected group.
            foreach (var pair in counts.OrderByDescending(p => p.Value))
            {
                var border = new Border
                {
                    Background = pair.Key == _selectedDiscipline ? ThemeHelper.GetBrush(this, "AccentBgBrush") : ThemeHelper.GetBrush(this, "WindowBackgroundBrush"),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 0, 3),
                    Cursor = Cursors.Hand,
                    Tag = pair.Key
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock
                {
                    Text = pair.Key, FontSize = 11,
                    Foreground = pair.Key == _selectedDiscipline ? ThemeHelper.GetBrush(this, "AccentBrush") : ThemeHelper.GetBrush(this, "TextSecondaryBrush"),
                    FontFamily = new FontFamily("Segoe UI")
                };
                var countText = new TextBlock
                {
                    Text = pair.Value.ToString(), FontSize = 10, FontWeight = FontWeights.Bold,
                    Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                    FontFamily = new FontFamily("Segoe UI")
                };
                Grid.SetColumn(countText, 1);

                grid.Children.Add(nameText);
                grid.Children.Add(countText);
                border.Child = grid;
                // Handlers are attached to the new Borders only; the old Borders leave the tree
                // when the panel is cleared.
                border.MouseLeftButtonDown += OnDisciplineGroupClick;
                GroupListPanel.Children.Add(border);
            }
        }

        private void OnDisciplineGroupClick(object sender, MouseButtonEventArgs e)
        {
            // sender is the element the handler was attached to. The Parent fallback handles a
            // handler wired on a direct child of a Border.
            var border = sender as Border ?? (sender as FrameworkElement)?.Parent as Border;
            if (border == null) return;

            // A Border with no Tag selects "All", which turns off discipline filtering.
            _selectedDiscipline = border.Tag?.ToString() ?? "All";
            GroupAllBorder.Background = _selectedDiscipline == "All"
                ? ThemeHelper.GetBrush(this, "AccentBgBrush")
                : ThemeHelper.GetBrush(this, "WindowBackgroundBrush");
            // The filter is applied before the rebuild, and the rebuild repaints the highlight to
            // match the new selection.
            RefreshFilter();
            RecalculateCategories();
        }

        /// <summary>
        /// Showing the sidebar reapplies filter and grouping through RefreshFilter. Hiding it
        /// removes grouping and the filter from the view, but _selectedDiscipline and _searchText
        /// are kept, so the next RefreshFilter (for example after xref results arrive) applies them
        /// again.
        /// </summary>
        private void ToggleSidebar(object sender, MouseButtonEventArgs e)
        {
            _sidebarVisible = !_sidebarVisible;
            if (_sidebarVisible)
            {
                SidebarPanel.Visibility = Visibility.Visible;
                SidebarColumn.Width = new GridLength(220);
                SidebarBorder.Background = ThemeHelper.GetBrush(this, "RalsalioBorderBrush");
                RefreshFilter();
                return;
            }

            SidebarPanel.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new GridLength(0);
            SidebarBorder.Background = ThemeHelper.GetBrush(this, "SurfaceBrush");
            var view = CollectionViewSource.GetDefaultView(MappingGrid.ItemsSource);
            if (view != null)
            {
                view.GroupDescriptions.Clear();
                view.Filter = null;
                view.Refresh();
            }
        }

        // ================================================================
        // FILTER / SEARCH / SORT
        // ================================================================
        private void RefreshFilter()
        {
            // Routed through InvokeOnUi so it can be called from any thread. When already on the
            // UI thread, Dispatcher.Invoke runs the action at once.
            InvokeOnUi(ApplyViewFilter);
        }

        private void ApplyViewFilter()
        {
            var view = CollectionViewSource.GetDefaultView(MappingGrid.ItemsSource);
            if (view == null) return;

            // Copied into locals so the predicate keeps the values that applied when it was built.
            // OnSearchTextChanged's predicate instead reads _selectedDiscipline live.
            string discipline = _selectedDiscipline;
            string search = _searchText ?? "";
            if (discipline != "All" || !string.IsNullOrEmpty(search))
                view.Filter = item => MatchesFilter(item, discipline, search);
            else
                view.Filter = null;

            // Grouping is added only while the sidebar is visible and none exists yet, so repeated
            // calls never stack group descriptions.
            if (_sidebarVisible && view.GroupDescriptions.Count == 0)
                view.GroupDescriptions.Add(new PropertyGroupDescription("DisciplineGroup"));

            view.Refresh();
        }

        /// <summary>
        /// Search is a case-insensitive substring test on the original or the mapped name. Example:
        /// "wall" matches a row whose original is "A-WALL-EXT". Items that are not LayerMapping
        /// never pass.
        /// </summary>
        private static bool MatchesFilter(object item, string discipline, string search)
        {
            var mapping = item as LayerMapping;
            if (mapping == null) return false;

            bool disciplineMatches = discipline == "All" || mapping.DisciplineGroup == discipline;
            bool searchMatches = string.IsNullOrEmpty(search)
                || (mapping.OriginalLayer != null && mapping.OriginalLayer.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                || (mapping.MappedLayer != null && mapping.MappedLayer.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            return disciplineMatches & searchMatches;
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

            // The placeholder above tests the raw text, so a search of only spaces hides the
            // placeholder but trims to empty and filters nothing.
            string searchText = SearchBox.Text?.Trim() ?? "";
            _searchText = searchText;

            var view = CollectionViewSource.GetDefaultView(MappingGrid.ItemsSource);
            if (view == null) return;

            // The filter is dropped only when there is no search text and no discipline is
            // selected; otherwise both conditions apply together.
            if (string.IsNullOrEmpty(searchText) && _selectedDiscipline == "All")
                view.Filter = null;
            else
                view.Filter = item => MatchesFilter(item, _selectedDiscipline, searchText);
            view.Refresh();
        }

        /// <summary>
        /// Each click steps through six states. From Confidence ↓: Confidence ↑, Original ↓,
        /// Original ↑, Mapped ↓, Mapped ↑, then back to Confidence ↓. A click while ascending moves
        /// to the next key in descending order.
        /// </summary>
        private void OnSortClick(object sender, MouseButtonEventArgs e)
        {
            lock (_dataLock)
            {
                if (_mappings == null) return;
                if (_sortAscending)
                {
                    _sortAscending = false;
                    _currentSortIndex = (_currentSortIndex + 1) % 3;
                }
                else
                {
                    _sortAscending = true;
                }
                RefreshMappingsView();
            }
        }

        private void RefreshMappingsView()
        {
            // labels and propName must stay in the same index order. Index 0 sorts on Confidence,
            // 1 on OriginalLayer, 2 on MappedLayer.
            string[] labels = { "Confidence", "Original", "Mapped" };
            SortLabelText.Text = labels[_currentSortIndex] + " " + (_sortAscending ? "↑" : "↓");

            var view = CollectionViewSource.GetDefaultView(MappingGrid.ItemsSource);
            if (view == null) return;

            // The single SortDescription is replaced rather than appended, so only one key sorts
            // at a time.
            view.SortDescriptions.Clear();
            string propName = _currentSortIndex == 0 ? "Confidence" : (_currentSortIndex == 1 ? "OriginalLayer" : "MappedLayer");
            view.SortDescriptions.Add(new SortDescription(propName, _sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending));
            view.Refresh();
        }

        // ================================================================
        // SELECTION
        // ================================================================
        private void OnSelectAllChecked(object sender, RoutedEventArgs e)
        {
            // Marks every row, including rows hidden by the current filter, not just the visible
            // ones.
            lock (_dataLock)
            {
                if (_mappings == null) return;
                foreach (var mapping in _mappings) mapping.IsSelected = true;
            }
            // Items.Refresh redraws the rows so their checkboxes show the new flags.
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        private void OnSelectAllUnchecked(object sender, RoutedEventArgs e)
        {
            lock (_dataLock)
            {
                if (_mappings == null) return;
                foreach (var mapping in _mappings) mapping.IsSelected = false;
            }
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        /// <summary>
        /// The lock here only checks for null. The clicked row's IsSelected is then copied to every
        /// other highlighted row, but only when the clicked row is part of a multi-row highlight. A
        /// click on an unhighlighted row, or on the only highlighted row, affects just that row.
        /// </summary>
        private void OnRowCheckBoxClick(object sender, RoutedEventArgs e)
        {
            lock (_dataLock)
            {
                if (_mappings == null) return;
            }

            var mapping = (sender as FrameworkElement)?.DataContext as LayerMapping;
            if (mapping == null) return;

            var selectedRows = MappingGrid.SelectedItems.Cast<LayerMapping>().ToList();
            if (selectedRows.Contains(mapping) && selectedRows.Count > 1)
            {
                foreach (var row in selectedRows) row.IsSelected = mapping.IsSelected;
            }
            UpdateBottomStats();
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            lock (_dataLock)
            {
                // Any key other than Space returns before Handled is set, so the grid keeps its
                // normal key handling.
                if (e.Key != Key.Space || _mappings == null) return;
            }

            // Space is marked handled even when nothing is highlighted, so it never reaches the
            // grid's own handling.
            e.Handled = true;
            var selectedRows = MappingGrid.SelectedItems.Cast<LayerMapping>().ToList();
            if (selectedRows.Count == 0) return;

            // If any highlighted row is unchecked, all of them become checked; otherwise all
            // become unchecked. Example: three rows with two checked all turn checked, and a
            // second Space unchecks all three.
            bool selectAll = selectedRows.Any(m => !m.IsSelected);
            foreach (var row in selectedRows) row.IsSelected = selectAll;
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        /// <summary>
        /// The combo's SelectedItem binding is OneWay, so picking an item never writes MappedLayer
        /// by itself: TargetStandard and MappedLayer are both set here, as Apply and the saved
        /// corrections compare MappedLayer. SelectionChanged also fires when the binding sets the
        /// first item; comparing against OriginalAISuggestion keeps that from queueing anything
        /// while the row is still on its suggestion.
        /// </summary>
        private void OnTargetLayerChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            var mapping = combo?.DataContext as LayerMapping;
            if (mapping == null || combo.SelectedItem == null) return;

            string standardName = combo.SelectedItem.ToString();
            // The match on standard names ignores case. When no standard matches, the row is left
            // unchanged, but the stats are still refreshed.
            var standard = _standards.FirstOrDefault(s => string.Equals(s.Name, standardName, StringComparison.OrdinalIgnoreCase));
            if (standard != null)
            {
                // A queue entry is written only when the row moves away from a non-empty
                // suggestion. Memory rows skip the cache deletion, and only ai, cache and
                // cache_alias rows record a rejected pair, so memory and identity rows never queue
                // a rejection.
                if (!string.IsNullOrEmpty(mapping.OriginalAISuggestion)
                    && !string.Equals(mapping.OriginalAISuggestion, standardName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!mapping.IsFromDictionary)
                        Pending.AddCacheDeletion(mapping.OriginalLayer, _templateId, _templateGroupId);

                    string source = mapping.Source ?? "";
                    if (source == "ai" || source == "cache" || source == "cache_alias")
                        Pending.AddRejection(mapping.OriginalLayer, mapping.OriginalAISuggestion, _templateId, _templateGroupId);
                }
                // Both fields are set together, because Apply groups by MappedLayer and the
                // summary reads TargetStandard.
                mapping.TargetStandard = standard;
                mapping.MappedLayer = standard.Name;
            }
            UpdateBottomStats();
        }

        private void OnThresholdPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any typed character that is not a digit is blocked, so a minus sign cannot be typed.
            // Range checks happen on LostFocus and at Apply.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void OnThresholdLostFocus(object sender, RoutedEventArgs e)
        {
            // Text that is empty, non-numeric or outside 0 to 100 is reset to the default of 70.
            if (!int.TryParse(ThresholdBox.Text, out int threshold) || threshold < 0 || threshold > 100)
                ThresholdBox.Text = "70";
        }

        /// <summary>
        /// Checks rows at or above the threshold and unchecks the rest. Example: with 85, a row at
        /// 90 is checked and one at 84 is cleared. Unmapped rows carry confidence 0, so they stay
        /// unchecked unless the threshold is 0.
        /// </summary>
        private void OnApplyThresholdClick(object sender, MouseButtonEventArgs e)
        {
            if (!int.TryParse(ThresholdBox.Text, out int threshold) || threshold < 0 || threshold > 100)
                threshold = 70;

            lock (_dataLock)
            {
                if (_mappings == null) return;
                foreach (var mapping in _mappings) mapping.IsSelected = mapping.Confidence >= threshold;
            }
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        // ================================================================
        // APPLY
        // ================================================================
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // A snapshot is taken under the lock, so rows that background runs add later do not
            // change this apply.
            List<LayerMapping> allMappings;
            lock (_dataLock)
            {
                if (_mappings == null) return;
                allMappings = _mappings.ToList();
            }

            // A run still in progress makes the apply partial. The user is asked first, with the
            // number of layers still waiting and the number of rows so far; declining returns with
            // nothing set.
            bool isPartial = _loadingAI;
            if (isPartial)
            {
                if (!RalsalioDialog.Show(Localizer.Get("Mapping_AIStillLoadingTitle"),
                    Localizer.Format("Mapping_AIStillLoadingMsg", _remainingLayers?.Count ?? 0, allMappings.Count),
                    Localizer.Get("Mapping_AIStillLoadingYes"), Localizer.Get("Mapping_AIStillLoadingNo")))
                    return;
            }

            var selected = allMappings.Where(m => m.IsSelected).ToList();
            if (selected.Count == 0)
            {
                RalsalioDialog.ShowInfo(Localizer.Get("Mapping_NoSelectionTitle"), Localizer.Get("Mapping_NoSelectionMsg"));
                return;
            }

            // Entity counts come from the host database and feed the summary's merge sources and
            // unmapped list. The summary is modal, and if it is not confirmed the window stays
            // open with nothing set.
            var entityCounts = LayerReader.CountEntitiesPerLayer(_hostDb);
            var summaryWindow = new ApplySummaryWindow(BuildApplySummary(allMappings, selected, entityCounts, isPartial));
            Application.ShowModalWindow(summaryWindow);
            if (!summaryWindow.Confirmed) return;

            // Xref rows name the layers of their own files (XrefStandardizer maps those), not the host's.
            SelectedMappings = selected.Where(m => m.SourceFile == null).ToList();
            // SaveApprovedToMemory is forced off for a partial apply or when the corrections
            // lookup failed; otherwise it follows the checkbox.
            ForceByLayer = ForceByLayerCheckBox.IsChecked.GetValueOrDefault();
            if (isPartial || !_correctionsLoaded)
                SaveApprovedToMemory = false;
            else
                SaveApprovedToMemory = SaveToMemoryCheckBox.IsChecked.GetValueOrDefault();
            CreateLayerGroups = summaryWindow.CreateLayerGroups;

            // Deletion decisions count only in a full apply. UnmappedMappings holds unselected
            // host rows whose layer name the user marked for deletion, matched ignoring case.
            // ShouldDeleteUnmapped is true as soon as any layer is marked.
            if (!isPartial)
            {
                var layersToDelete = new HashSet<string>(
                    summaryWindow.UnmappedLayerDecisions.Where(i => i.ShouldDelete).Select(i => i.LayerName),
                    StringComparer.OrdinalIgnoreCase);
                UnmappedMappings = allMappings.Where(m => !m.IsSelected && m.SourceFile == null && layersToDelete.Contains(m.OriginalLayer)).ToList();
                ShouldDeleteUnmapped = layersToDelete.Count > 0;
            }
            else
            {
                UnmappedMappings = new List<LayerMapping>();
                ShouldDeleteUnmapped = false;
            }

            // Compared with case-sensitive inequality, so a row whose MappedLayer differs from its
            // suggestion only in letter case counts as corrected. Xref rows are included here
            // because selected is not filtered by SourceFile.
            UserCorrectedMappings = selected.Where(m => m.MappedLayer != m.OriginalAISuggestion).ToList();

            ApplyProgressBorder.Visibility = Visibility.Visible;
            ApplyResultBorder.Visibility = Visibility.Collapsed;

            // Closing is deferred 600 ms on a DispatcherTimer, so the progress border set just
            // above shows first. _isWindowClosing is set before Close so that later background
            // posts are dropped.
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            closeTimer.Tick += (s, args) =>
            {
                closeTimer.Stop();
                _isWindowClosing = true;
                DialogResult = true;
                Close();
            };
            closeTimer.Start();
        }

        private ApplySummaryData BuildApplySummary(List<LayerMapping> allMappings, List<LayerMapping> selected, Dictionary<string, int> entityCounts, bool isPartial)
        {
            var summary = new ApplySummaryData
            {
                IsPartialApply = isPartial,
                ForceByLayer = ForceByLayerCheckBox.IsChecked.GetValueOrDefault(),
                SaveToMemoryEnabled = SaveToMemoryCheckBox.IsChecked.GetValueOrDefault()
            };

            // Selected rows are grouped by target. A target chosen by more than one row becomes a
            // merge; a target chosen once is a rename. Example: rows "WALL1" and "WALLS" both
            // mapped to "A-WALL" form one merge group with two sources.
            var groups = selected.GroupBy(m => m.MappedLayer);
            var mergeSourceLayers = groups.Where(g => g.Count() > 1).SelectMany(g => g.Select(m => m.OriginalLayer)).ToList();
            // Current colours, linetype and lineweight are read only for layers that take part in
            // a merge, and the database read is skipped entirely when there are none.
            var currentProperties = mergeSourceLayers.Count > 0
                ? LayerReader.ReadCurrentProperties(_hostDb, mergeSourceLayers)
                : new Dictionary<string, LayerStandard>();

            foreach (var group in groups)
            {
                if (group.Count() > 1)
                {
                    var merge = new MergeGroupInfo { TargetLayerName = group.Key, TargetStandard = group.First().TargetStandard };
                    foreach (var mapping in group)
                    {
                        var source = new MergeSourceInfo
                        {
                            LayerName = mapping.OriginalLayer,
                            EntityCount = entityCounts.ContainsKey(mapping.OriginalLayer) ? entityCounts[mapping.OriginalLayer] : 0
                        };
                        if (currentProperties.TryGetValue(mapping.OriginalLayer, out var current))
                        {
                            source.CurrentColorIndex = current.ColorIndex;
                            source.CurrentColorR = current.ColorRed;
                            source.CurrentColorG = current.ColorGreen;
                            source.CurrentColorB = current.ColorBlue;
                            source.CurrentLinetype = current.Linetype;
                            source.CurrentLineweight = current.Lineweight;
                        }
                        merge.Sources.Add(source);
                    }
                    summary.MergeGroups.Add(merge);
                }
                else
                {
                    summary.Renames.Add(group.First());
                }
            }

            // In a full apply, every unselected row (xref rows included) is listed so that the
            // user can decide to delete it. A partial apply lists none.
            if (!isPartial)
            {
                foreach (var mapping in allMappings.Where(m => !m.IsSelected).ToList())
                {
                    summary.UnmappedLayers.Add(new UnmappedLayerItem
                    {
                        LayerName = mapping.OriginalLayer,
                        EntityCount = entityCounts.ContainsKey(mapping.OriginalLayer) ? entityCounts[mapping.OriginalLayer] : 0
                    });
                }
            }

            // With memory saving on, every selected row that is not from memory counts; otherwise
            // only rows changed from their suggestion count. Example: 10 selected, 4 from memory
            // and 2 changed gives 6 with saving on and 2 with it off.
            bool saveToMemory = !isPartial && _correctionsLoaded && SaveToMemoryCheckBox.IsChecked.GetValueOrDefault();
            summary.CorrectionSaves = saveToMemory
                ? selected.Count(m => !m.IsFromDictionary)
                : selected.Count(m => m.MappedLayer != m.OriginalAISuggestion);

            // Item1 and Item3 of the pending summary fill the cache and correction deletion
            // counts; Item2 is not used here.
            var pendingSummary = Pending.GetSummary();
            summary.CacheDeletions = pendingSummary.Item1;
            summary.CorrectionDeletions = pendingSummary.Item3;
            return summary;
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies only when no run is busy and the onboarding overlay is hidden, so
            // Enter can never start a partial apply; the Apply button still can.
            if (e.Key == Key.Enter && !_loadingAI && OnboardingBorder.Visibility != Visibility.Visible)
            {
                OnApplyClick(sender, e);
                e.Handled = true;
            }
        }

        private void DismissOnboarding(object sender, RoutedEventArgs e)
        {
            OnboardingBorder.Visibility = Visibility.Collapsed;
            // Recorded persistently, so FinishPipeline does not show the overlay again.
            ConfigManager.MarkOnboardingDone();
        }

        // ================================================================
        // xRef Banner & Standardization
        // ================================================================
        private XrefDetectionResult _xrefResult;
        /// <summary>
        /// Chosen by LoadXrefBanner and read by XrefStandardize_Click. None leaves the action
        /// button doing nothing.
        /// </summary>
        private XrefActionMode _xrefAction = XrefActionMode.None;

        private void LoadXrefBanner()
        {
            // No banner is built when there is no result or no xrefs.
            if (_xrefResult == null || _xrefResult.Xrefs.Count == 0)
                return;

            XrefBorder.Visibility = Visibility.Visible;

            var r = _xrefResult;

            XrefSummaryText.Text = Localizer.Format("Xref_BannerSummary",
                r.Xrefs.Count, r.WritableCount, r.ReadOnlyCount, r.NestedCount, r.NotFoundCount);

            // An unsaved host has an empty Filename. That shows the no-path note and blocks
            // standardization.
            bool hostIsSaved = !string.IsNullOrEmpty(_hostDb.Filename);

            if (!hostIsSaved)
                XrefNoPathText.Visibility = Visibility.Visible;

            var rows = new List<UIElement>();
            foreach (var xref in _xrefResult.Xrefs)
            {
                rows.Add(CreateXrefRow(xref));
            }
            foreach (var row in rows)
            {
                XrefItemsList.Items.Add(row);
            }

            string plan = _planName ?? "";
            // The plan comparison is exact and case-sensitive. Any plan other than these two gets
            // the upgrade button, even when the host is unsaved or nothing is processable.
            bool isOfficeOrHigher = plan == "office" || plan == "enterprise";
            bool hasProcessable = r.ProcessableCount > 0;

            if (!isOfficeOrHigher)
            {
                _xrefAction = XrefActionMode.Upgrade;
                XrefActionButton.Content = Localizer.Get("Xref_UpgradeButton");
                XrefActionButton.IsEnabled = true;
                XrefActionButton.Background = ThemeHelper.GetBrush(this, "WarningBgBrush");
                XrefActionButton.Foreground = ThemeHelper.GetBrush(this, "WarningLightBrush");
                return;
            }
            else if (!hostIsSaved || !hasProcessable)
            {
                _xrefAction = XrefActionMode.None;
                XrefActionButton.Content = Localizer.Get("Xref_StandardizeButton");
                XrefActionButton.IsEnabled = false;
                XrefActionButton.ToolTip = !hostIsSaved
                    ? Localizer.Get("Xref_UnsavedHost")
                    : Localizer.Get("Xref_NoWritable");
                return;
            }
            else
            {
                _xrefAction = XrefActionMode.Standardize;
                XrefActionButton.Content = Localizer.Get("Xref_StandardizeButton");
                XrefActionButton.IsEnabled = true;
            }
        }

        private UIElement CreateXrefRow(XrefInfo xref)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2)
            };

            string icon; string brushKey;
            // Nested status takes precedence over access status. Any status other than Writable or
            // ReadOnly gets not-found styling. The suffix key below follows the same order, so
            // icon, colour and text always agree.
            if (xref.IsNested)
            {
                icon = "○"; brushKey = "TextMutedBrush";
            }
            else if (xref.AccessStatus == XrefAccessStatus.Writable)
            {
                icon = "✓"; brushKey = "SuccessLightBrush";
            }
            else if (xref.AccessStatus == XrefAccessStatus.ReadOnly)
            {
                icon = "⚠"; brushKey = "WarningLightBrush";
            }
            else
            {
                icon = "✗"; brushKey = "ErrorLightBrush";
            }

            row.Children.Add(new TextBlock
            {
                Text = icon, FontSize = 11, Margin = new Thickness(0, 0, 6, 0),
                Foreground = ThemeHelper.GetBrush(this, brushKey)
            });

            // Shows only the file name of the xref's source path.
            string displayName = Path.GetFileName(xref.SourcePath);
            row.Children.Add(new TextBlock
            {
                Text = displayName, FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"), Foreground = ThemeHelper.GetBrush(this, "TextSecondaryBrush")
            });

            row.Children.Add(new TextBlock
            {
                Text = "  " + Localizer.Format("Xref_LayerCount", xref.LayerCount), FontSize = 10,
                FontFamily = new FontFamily("Segoe UI"), Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush")
            });

            string statusSuffixKey = xref.IsNested ? "Xref_NestedNote" :
                xref.AccessStatus == XrefAccessStatus.Writable ? "Xref_StatusWritable" :
                xref.AccessStatus == XrefAccessStatus.ReadOnly ? "Xref_StatusReadOnly" : "Xref_StatusNotFound";
            row.Children.Add(new TextBlock
            {
                Text = "  " + Localizer.Get(statusSuffixKey), FontSize = 10,
                FontFamily = new FontFamily("Segoe UI"), Foreground = ThemeHelper.GetBrush(this, brushKey)
            });

            return row;
        }

        private void XrefStandardize_Click(object sender, RoutedEventArgs e)
        {
            // XrefActionMode.None falls through with no action; LoadXrefBanner disables the button
            // in that state.
            switch (_xrefAction)
            {
                case XrefActionMode.Upgrade:
                    RalsalioDialog.ShowInfo(Localizer.Get("Xref_UpgradeTitle"),
                        Localizer.Get("Xref_UpgradeMsg"));
                    break;

                case XrefActionMode.Standardize:
                    PerformXrefStandardization();
                    break;
            }
        }

        /// <summary>
        /// Only writable, top-level, resolved xrefs are processed. ProcessableCount is checked
        /// first only as a quick exit. Counting the run in _busyRuns makes Apply partial and blocks Enter and
        /// Forget until the run ends.
        /// </summary>
        private void PerformXrefStandardization()
        {
            if (_xrefResult == null || _xrefResult.ProcessableCount == 0) return;

            // This filter is the real test. A file must be writable, top-level and resolved, so an
            // unresolved writable file is skipped even when ProcessableCount counted it.
            var processable = _xrefResult.Xrefs
                .Where(x => x.AccessStatus == XrefAccessStatus.Writable && !x.IsNested && x.IsResolved)
                .ToList();
            if (processable.Count == 0) return;

            // Large runs need confirmation: 10 or more files, or 500 or more layers in total.
            // Example: 3 files of 200 layers each gives 600 and asks first.
            int totalLayers = processable.Sum(x => x.LayerCount);
            if (processable.Count >= 10 || totalLayers >= 500)
            {
                if (!RalsalioDialog.Show(Localizer.Get("Xref_LargeWorkloadTitle"),
                    Localizer.Format("Xref_LargeWorkloadConfirm", processable.Count, totalLayers),
                    Localizer.Get("Common_Yes"), Localizer.Get("Common_Cancel")))
                    return;
            }

            XrefActionButton.Content = "Analiz ediliyor...";
            XrefActionButton.IsEnabled = false;
            // Incremented on the UI thread before the thread starts, so Apply sees the run at
            // once. The finally block of RunXrefAnalysis decrements it through InvokeOnUi.
            _busyRuns++;
            XrefProgressBorder.Visibility = Visibility.Visible;
            InvokeOnUi(() => { Step1Text.Text = "Xref dosyaları analiz ediliyor..."; });

            // Standards and token are copied into locals and passed to the thread as arguments.
            var standardsList = _standards;
            string token = _token;

            var thread = new Thread(() => { RunXrefAnalysis(processable, standardsList, token); });
            thread.IsBackground = true;
            thread.Start();
        }

        // Standardize xRef via live AI backend flows (each file checks the usage quota first)
        private void RunXrefAnalysis(List<XrefInfo> xrefsToProcess, List<LayerStandard> standards, string token)
        {
            // Files are handled one at a time with a shared service. Results are collected and
            // handed to the UI in a single call at the end. failedFiles counts timeouts, faults
            // and exceptions, but not quota refusals or skipped empty files.
            int failedFiles = 0;
            try
            {
                var results = new List<LayerMapping>();
                var service = new SupabaseService();
                if (!string.IsNullOrEmpty(token)) service.SetToken(token);

                for (int index = 0; index < xrefsToProcess.Count; index++)
                {
                    var xref = xrefsToProcess[index];
                    string fileName = Path.GetFileName(xref.SourcePath);
                    // A per-iteration copy for the progress lambda.
                    int position = index;
                    InvokeOnUi(() => { Step1Text.Text = $"Xref analiz: {fileName} ({position + 1}/{xrefsToProcess.Count})"; });

                    if (xref.LayerNames == null || xref.LayerNames.Count == 0) continue;

                    // Layer "0" and empty names are never sent. A file left with no layers is
                    // skipped without counting as a failure.
                    var layerNames = xref.LayerNames.Where(n => !string.IsNullOrEmpty(n) && n != "0").ToList();
                    if (layerNames.Count == 0) continue;

                    try
                    {
                        var usageTask = service.CheckUsageLimitAsync();
                        usageTask.Wait(TimeSpan.FromSeconds(10));
                        // The order of these tests matters: Result is read only after the task has
                        // finished without a fault, because reading it earlier would block or
                        // throw. A refusal skips the file without counting it as failed.
                        if (!usageTask.IsCompleted || usageTask.IsFaulted || !usageTask.Result.CanProceed)
                        {
                            InvokeOnUi(() => { Step1Text.Text = "Xref " + fileName + ": quota limit"; });
                            continue;
                        }

                        string reservationId = usageTask.Result.ReservationId;
                        var claudeService = new ClaudeApiService();
                        // The reservation from the quota check is stored in the static
                        // CurrentReservationId before the mapping call. That value is shared with
                        // every other mapping call in the process.
                        if (!string.IsNullOrEmpty(reservationId))
                            ClaudeApiService.CurrentReservationId = reservationId;

                        var mappingTask = claudeService.GetMappingsAsync(layerNames, standards, null, null, null, null);
                        // The wait ends after 60 seconds. An unfinished task counts as a failed
                        // file and is not cancelled.
                        mappingTask.Wait(TimeSpan.FromSeconds(60));
                        if (mappingTask.IsCompleted && !mappingTask.IsFaulted && mappingTask.Result != null)
                        {
                            foreach (var mapping in mappingTask.Result)
                            {
                                // SourceFile marks a row as belonging to an xref. Apply leaves
                                // such rows out of SelectedMappings and UnmappedMappings.
                                mapping.SourceFile = xref.SourcePath;
                                mapping.SourceDisplayName = "Xref: " + fileName;
                                // Rows the AI could not map are normalized as in Step 5:
                                // unchecked, confidence 0, empty target, source "unmapped". Their
                                // discipline is always "Other" here.
                                if (mapping.Decision == "unmapped" || mapping.Decision == "needs_additional_discipline")
                                {
                                    mapping.IsSelected = false;
                                    mapping.Confidence = 0;
                                    mapping.ConfidenceLevel = "Unmapped";
                                    mapping.MappedLayer = "";
                                    mapping.Source = "unmapped";
                                    mapping.DisciplineGroup = "Other";
                                }
                                else
                                {
                                    mapping.ConfidenceLevel = ConfidenceLevelOf(mapping.Confidence);
                                    mapping.DisciplineGroup = mapping.TargetStandard?.Discipline ?? DisciplineDetector.InferDiscipline(mapping.MappedLayer) ?? "Other";
                                }
                            }
                            results.AddRange(mappingTask.Result);
                        }
                        else failedFiles++;
                    }
                    catch (Exception ex)
                    {
                        failedFiles++;
                        InvokeOnUi(() => { Step1Text.Text = "Xref " + fileName + ": " + (ex.InnerException ?? ex).Message; });
                    }
                }

                // With no results the grid is left untouched, but the finally block still reports
                // completion.
                if (results.Count > 0)
                    InvokeOnUi(() => ApplyXrefResults(results));
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs whatever the outcome, so XrefStandardizeRequested is true even when
                // nothing was found. The action button stays disabled; it counts the files that failed.
                InvokeOnUi(() =>
                {
                    _busyRuns--;
                    XrefProgressBorder.Visibility = Visibility.Collapsed;
                    XrefActionButton.Content = failedFiles == 0 ? "Xref analiz tamamlandı" : $"Xref analiz tamamlandı ({failedFiles} hata)";
                    XrefStandardizeRequested = true;
                });
            }
        }

        /// <summary>
        /// Must run on the UI thread. New rows are appended, then the view is re-sorted and
        /// redrawn, the sidebar counts are rebuilt, the filter is reapplied and the stats are
        /// updated, in that order.
        /// </summary>
        private void ApplyXrefResults(List<LayerMapping> results)
        {
            lock (_dataLock)
            {
                _mappings.AddRange(results);
            }
            RefreshMappingsView();
            MappingGrid.Items.Refresh();
            RecalculateCategories();
            RefreshFilter();
            UpdateBottomStats();
        }

        private void ToggleXrefDetails(object sender, MouseButtonEventArgs e)
        {
            if (XrefItemsList.Visibility == Visibility.Visible)
            {
                XrefItemsList.Visibility = Visibility.Collapsed;
                XrefDetailsToggleText.Text = Localizer.Get("Xref_ShowDetails");
                return;
            }
            XrefItemsList.Visibility = Visibility.Visible;
            XrefDetailsToggleText.Text = Localizer.Get("Xref_HideDetails");
        }

        // ================================================================
        // LOADING & AI PIPELINE
        // ================================================================
        private void StartAiPipeline()
        {
            // Counted before the thread starts so Apply and Enter see the run at once.
            // FinishPipeline, posted from the pipeline's finally block, decrements it.
            _busyRuns++;
            new Thread(RunPipelineCallback) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a background thread. Each step's rows are posted to the UI as soon as they are
        /// ready. Every exception ends in the error banner, and FinishPipeline always runs unless
        /// the window is closing.
        /// </summary>
        private void RunPipelineCallback()
        {
            try
            {
                var service = new SupabaseService();
                if (!string.IsNullOrEmpty(_token)) service.SetToken(_token);

                Dictionary<string, int> entitiesByLayer = null;
                // Entity counts are best effort. When the read fails, unmapped rows carry no
                // EntityCount.
                try { entitiesByLayer = LayerReader.CountEntitiesPerLayer(_hostDb); } catch { }

                // Both lookups ignore case. When _standards has duplicate names, the last one wins
                // in stdByName.
                var stdSet = new HashSet<string>(_standards.Select(standard => standard.Name), StringComparer.OrdinalIgnoreCase);
                var stdByName = new Dictionary<string, LayerStandard>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in _standards) stdByName[s.Name] = s;

                // ---- Step 1 ----
                SetLoadingText(Step1DetailText, Localizer.Get("Mapping_Step1Loading"), loading: true);
                InvokeOnUi(() =>
                {
                    Step1Text.Text = Localizer.Get("Mapping_LoadingCloudMemory");
                    ProgressFill.Width = 0;
                });

                // Starts empty so the loops below work when the lookup is skipped or fails.
                // Without a template id there is no lookup, and _correctionsLoaded stays true with
                // no corrections.
                var correctionVal = new CorrectionReadResult();
                try
                {
                    if (!string.IsNullOrEmpty(_templateId))
                    {
                        var correctionTask = service.GetCorrectionsAsync(_sourceLayers, _templateId, _templateGroupId, _templateIds);
                        // Task.Wait on a faulted task throws, so the catch below also clears
                        // _correctionsLoaded. A cleared flag later forces SaveApprovedToMemory to false.
                        if (!correctionTask.Wait(TimeSpan.FromSeconds(10)) || correctionTask.IsFaulted) { _correctionsLoaded = false; }
                        else { correctionVal = correctionTask.Result ?? correctionVal; }
                    }
                }
                catch (Exception) { _correctionsLoaded = false; }
                // Every layer with a stored exact or alias correction leaves the later steps, unless
                // the loop below skips its correction as stale or as naming a non-standard layer.
                var correctedLayers = new HashSet<string>(correctionVal.Exact.Keys, StringComparer.OrdinalIgnoreCase);
                // Alias matches also count as "already mapped".
                foreach (var alias in correctionVal.Aliases.Keys) correctedLayers.Add(alias);
                // Layers that have a stored correction which Step 1 declined. They are returned to
                // the AI candidates.
                var step1Released = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int step1Exact = 0, step1Fuzzy = 0, step1Skipped = 0;
                var step1Mappings = new List<LayerMapping>();
                foreach (var layerName in _sourceLayers)
                {
                    // fromExact tells an exact correction from an alias match; it sets the
                    // confidence, the source and IsFromDictionary.
                    if (!correctionVal.TryGet(layerName, out string corrected, out bool fromExact)) continue;
                    // Stale template-scoped suggestion → skip.
                    int suggestVersion = correctionVal.GetVersion(layerName);
                    if (suggestVersion > 0 && _templateVersion > 0 && suggestVersion < _templateVersion)
                    {
                        step1Skipped++;
                        step1Released.Add(layerName);
                        continue;
                    }
                    // The corrected name must be a current standard; otherwise no row is made and
                    // the later steps map the layer (an empty name is a stored "no mapping").
                    if (!stdSet.Contains(corrected))
                    {
                        if (!string.IsNullOrEmpty(corrected)) step1Released.Add(layerName);
                        continue;
                    }
                    // stdSet already contains this name, so this only guards against a null
                    // standard entry.
                    if (!stdByName.TryGetValue(corrected, out var _) || stdByName[corrected] == null) continue;
                    string disc = null;
                    // A discipline stored with the correction takes precedence over the standard's
                    // own discipline.
                    correctionVal.Disciplines?.TryGetValue(layerName, out disc);
                    var item = new LayerMapping
                    {
                        OriginalLayer = layerName,
                        MappedLayer = corrected,
                        OriginalAISuggestion = corrected,
                        Confidence = fromExact ? 100 : 95,
                        ConfidenceLevel = "High",
                        IsFromDictionary = fromExact,
                        Source = fromExact ? "memory" : "memory_alias",
                        TargetStandard = stdByName[corrected],
                        DisciplineGroup = disc ?? stdByName[corrected]?.Discipline ?? DisciplineDetector.InferDiscipline(corrected) ?? "Other"
                    };
                    step1Mappings.Add(item);
                    if (fromExact) step1Exact++; else step1Fuzzy++;
                }

                if (step1Mappings.Count > 0)
                    InvokeOnUi(() => AddMappings(step1Mappings));

                string staleNote = step1Skipped > 0 ? Localizer.Format("Mapping_StaleSkipped", step1Skipped) : "";
                string step1Label = _correctionsLoaded
                    ? (step1Fuzzy > 0 ? Localizer.Format("Mapping_Step1DoneAlias", step1Exact, step1Fuzzy) : Localizer.Format("Mapping_Step1Done", step1Exact)) + staleNote
                    : Localizer.Get("Mapping_Step1Unavailable");
                SetLoadingText(Step1DetailText, step1Label, loading: false, success: _correctionsLoaded);
                // ProgressFill widths assume a 300-wide track: 60 after Step 1, 120 after the
                // cache, 150 after vocabulary, and 150 to 300 during AI batches.
                InvokeOnUi(() => { ProgressFill.Width = 60; });

                if (_isWindowClosing) return;

                // Candidates are layers with no correction, plus the ones Step 1 released. A layer
                // whose correction is an empty name is in neither set, so it gets no row from any
                // step.
                var aiCandidates = _sourceLayers.Where(name => !correctedLayers.Contains(name) || step1Released.Contains(name)).ToList();
                var cacheValResult = new AICacheReadResult();
                try
                {
                    // The cache lookup needs a template group id. A failure or a timeout is silent
                    // and leaves the result empty; no flag records it.
                    if (aiCandidates.Count > 0 && !string.IsNullOrEmpty(_templateGroupId))
                    {
                        var aiCacheTask = service.GetAICacheAsync(aiCandidates, _templateId, _templateGroupId, _templateIds, _groupCacheEpoch);
                        aiCacheTask.Wait(TimeSpan.FromSeconds(10));
                        if (aiCacheTask.IsCompleted && !aiCacheTask.IsFaulted)
                            cacheValResult = aiCacheTask.Result ?? cacheValResult;
                    }
                }
                catch (Exception) { }

                if (_isWindowClosing) return;

                // ---- Step 3 ----
                SetLoadingText(Step3Text, Localizer.Get("Mapping_Step3Loading"), loading: true);
                InvokeOnUi(() => { Step1Text.Text = Localizer.Get("Mapping_LoadingNegativeMemory"); });
                // Keys take the form normalized layer name, then "|", then target. The cache check
                // and the Step 5 check build the same key.
                var rejectedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Step 3 (negative rejections) fail-safe: on failure we cannot tell "0 rejections"
                // from "we never asked", so _step3Loaded drives the caption.
                try
                {
                    // Rejections are fetched for every source layer, not only the candidates, and
                    // the request runs even without a template id.
                    var negTask = service.GetRejectedTargetsAsync(_sourceLayers, _templateId, _templateGroupId);
                    if (negTask.Wait(TimeSpan.FromSeconds(10)) && !negTask.IsFaulted)
                        rejectedPairs = negTask.Result ?? rejectedPairs;
                    else _step3Loaded = false;
                }
                catch (Exception) { _step3Loaded = false; }
                string step3Label = _step3Loaded ? Localizer.Format("Mapping_Step3Done", rejectedPairs.Count) : Localizer.Get("Mapping_Step3Unavailable");
                SetLoadingText(Step3Text, step3Label, loading: false, success: _step3Loaded);

                var cacheResolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cacheMappings = new List<LayerMapping>();
                foreach (var layerName in aiCandidates)
                {
                    // A cached target must still be a current standard and its pair must not be
                    // rejected. Candidates failing either test stay in the remaining layers and go
                    // on to the AI.
                    if (!cacheValResult.TryGet(layerName, out string cachedTarget, out int cachedConf, out bool fromExactCache)) continue;
                    if (!stdSet.Contains(cachedTarget)) continue;
                    string pairKey = LayerNameNormalizer.Normalize(layerName) + "|" + cachedTarget;
                    if (rejectedPairs.Contains(pairKey)) continue;
                    if (!stdByName.TryGetValue(cachedTarget, out var stdObj) || stdObj == null) continue;

                    var item = new LayerMapping
                    {
                        OriginalLayer = layerName,
                        MappedLayer = cachedTarget,
                        OriginalAISuggestion = cachedTarget,
                        Confidence = cachedConf,
                        ConfidenceLevel = ConfidenceLevelOf(cachedConf),
                        IsFromDictionary = false,
                        Source = fromExactCache ? "cache" : "cache_alias",
                        TargetStandard = stdObj,
                        DisciplineGroup = stdObj?.Discipline ?? DisciplineDetector.InferDiscipline(cachedTarget) ?? "Other"
                    };
                    cacheMappings.Add(item);
                    cacheResolved.Add(layerName);
                }

                if (cacheMappings.Count > 0) InvokeOnUi(() => AddMappings(cacheMappings));

                // The Step 2 caption is cleared and given success styling. Step 3's caption is
                // repeated unchanged.
                SetLoadingText(Step2Text, "", loading: false, success: true);
                SetLoadingText(Step3Text, step3Label, loading: false, success: _step3Loaded);
                InvokeOnUi(() => { ProgressFill.Width = 120; });

                if (_isWindowClosing) return;

                _remainingLayers = aiCandidates.Where(name => !cacheResolved.Contains(name)).ToList();

                // Layers that already carry a standard name map onto themselves.
                var identityLayers = _remainingLayers.Where(name => stdSet.Contains(name)).ToList();
                if (identityLayers.Count > 0)
                {
                    var identityMappings = new List<LayerMapping>();
                    foreach (var layerName in identityLayers)
                    {
                        if (stdByName.TryGetValue(layerName, out var identityStd) && identityStd != null)
                        {
                            identityMappings.Add(new LayerMapping
                            {
                                OriginalLayer = layerName,
                                MappedLayer = layerName,
                                OriginalAISuggestion = layerName,
                                Confidence = 100,
                                ConfidenceLevel = "High",
                                IsFromDictionary = true,
                                Source = "identity",
                                TargetStandard = identityStd,
                                DisciplineGroup = identityStd.Discipline ?? DisciplineDetector.InferDiscipline(layerName) ?? "Other"
                            });
                        }
                    }
                    if (identityMappings.Count > 0)
                        InvokeOnUi(() => AddMappings(identityMappings));
                    // Every standard-named layer leaves the remaining list, including one whose
                    // standard entry is null and so got no row.
                    _remainingLayers = _remainingLayers.Where(name => !stdSet.Contains(name)).ToList();
                }

                // Org vocabulary is loaded before the AI batches and injected into the prompts.
                Dictionary<string, string> orgContext = null;
                try
                {
                    // Vocabulary is requested only while layers remain. An empty result leaves
                    // both _orgVocabulary and orgContext null.
                    if (_remainingLayers.Count > 0)
                    {
                        var vocabTask = service.GetOrgVocabularyAsync(_remainingLayers);
                        if (vocabTask.Wait(TimeSpan.FromSeconds(10)) && !vocabTask.IsFaulted && vocabTask.Result?.Count > 0)
                        {
                            _orgVocabulary = vocabTask.Result;
                            orgContext = MappingPipeline.BuildOrgContext(_remainingLayers, vocabTask.Result);
                        }
                    }
                }
                catch (Exception) { }
                OrgContext = orgContext;

                SetLoadingText(Step4Text, "", loading: false, success: true);
                InvokeOnUi(() => { ProgressFill.Width = 150; });

                if (_isWindowClosing) return;

                // Everything is resolved before the AI step. The return still passes through the
                // finally block, so FinishPipeline runs.
                if (_remainingLayers.Count == 0)
                {
                    SetLoadingText(Step5Text, Localizer.Get("Mapping_Step5AllResolved"), loading: false, success: true);
                    InvokeOnUi(() => { ProgressFill.Width = 300; });
                    return;
                }

                // ---- Step 5: AI execute ----
                SetLoadingText(Step5Text, Localizer.Format("Mapping_Step5Loading", _remainingLayers.Count), loading: true);
                InvokeOnUi(() =>
                {
                    Step1Text.Text = Localizer.Format("Mapping_Step5Loading", _remainingLayers.Count);
                    LoadingPanel.Visibility = Visibility.Visible;
                    LoadingText.Text = Localizer.Format("Mapping_Step5Loading", _remainingLayers.Count);
                });

                // Homonym-disambiguation hints from DWG geometry/structure.
                Dictionary<string, string> entityHints = null;
                if (_hostDb != null)
                {
                    try
                    {
                        // Entity hints are best effort; on failure the AI call gets null hints.
                        entityHints = LayerEntityHintCollector.CollectHints(_hostDb, _remainingLayers);
                    }
                    catch (Exception) { }
                }

                var claudeService = new ClaudeApiService();
                int totalLayers = _remainingLayers.Count;
                // The progress callback is posted to the UI with the layer total fixed when the
                // call starts.
                var mappingTask = claudeService.GetMappingsAsync(_remainingLayers, _standards, entityHints, orgContext,
                    (done, total) => InvokeOnUi(() => UpdateBatchProgress(done, total, totalLayers)), _orgVocabulary);
                try
                {
                    // Cancellation returns quietly. A faulted task makes Wait throw, and the outer
                    // catch shows the error banner with the inner message.
                    mappingTask.Wait(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                var finalMappings = mappingTask.Result;
                _pendingAiCacheMappings = finalMappings?
                    .Where(m => m.Decision != "unmapped" && m.Decision != "needs_additional_discipline")
                    .ToList();

                if (finalMappings != null)
                {
                    var aiMappings = new List<LayerMapping>();
                    int unmappedLayerCount = 0;
                    foreach (var mapping in finalMappings)
                    {
                        if (mapping.Decision == "unmapped" || mapping.Decision == "needs_additional_discipline")
                        {
                            mapping.IsSelected = false;
                            mapping.Confidence = 0;
                            mapping.ConfidenceLevel = "Unmapped";
                            mapping.MappedLayer = "";
                            mapping.Source = "unmapped";
                            // Unmapped layers with an ambiguous name are grouped under "Generic";
                            // all other unmapped layers go under "Other".
                            mapping.DisciplineGroup = LayerEntityHintCollector.IsAmbiguousName(mapping.OriginalLayer) ? "Generic" : "Other";
                            if (entitiesByLayer != null && entitiesByLayer.TryGetValue(mapping.OriginalLayer, out int uEntCount))
                                mapping.EntityCount = uEntCount;
                            aiMappings.Add(mapping);
                            unmappedLayerCount++;
                        }
                        else
                        {
                            // Step 3 rejection check
                            string nKey = LayerNameNormalizer.Normalize(mapping.OriginalLayer) + "|" + mapping.MappedLayer;
                            // A suggestion the user once rejected gets no row at all. The layer
                            // disappears from the grid and is counted with the unmapped layers in
                            // the caption.
                            if (rejectedPairs.Contains(nKey))
                            {
                                unmappedLayerCount++;
                                continue;
                            }

                            mapping.ConfidenceLevel = ConfidenceLevelOf(mapping.Confidence);
                            mapping.DisciplineGroup = mapping.TargetStandard?.Discipline ?? DisciplineDetector.InferDiscipline(mapping.MappedLayer) ?? "Other";
                            aiMappings.Add(mapping);
                        }
                    }

                    // Posted even when the list is empty, so the stats and sort label still
                    // refresh.
                    InvokeOnUi(() => AddMappings(aiMappings));
                    SetLoadingText(Step5Text, unmappedLayerCount > 0
                        ? Localizer.Format("Mapping_Step5DoneSkipped", aiMappings.Count, unmappedLayerCount)
                        : Localizer.Format("Mapping_Step5Done", aiMappings.Count), loading: false, success: true);
                }
            }
            catch (Exception ex)
            {
                string message = (ex.InnerException ?? ex).Message;
                InvokeOnUi(() => ShowAnalysisErrorBanner(message));
            }
            finally
            {
                InvokeOnUi(FinishPipeline);
            }
        }

        private void UpdateBatchProgress(int batchIndex, int batchCount, int totalLayers)
        {
            // The bar moves from half to full across batches. Example: batch 2 of 4 gives 0.5 +
            // 0.5 × 0.5 = 0.75, which is 225 px. The layer count assumes 50 per batch, so batch 2
            // shows min(100, total).
            double ratio = 0.5 + 0.5 * ((double)batchIndex / batchCount);
            ProgressFill.Width = 300 * ratio;
            BatchTitleText.Text = Localizer.Format("Mapping_BatchProgress", batchIndex, batchCount);
            BatchDetailText.Text = $"{Math.Min(batchIndex * 50, totalLayers)} / {totalLayers} layers";
            LoadingText.Text = Localizer.Format("Mapping_Step5Loading", totalLayers);
            Step5Text.Text = $"● AI analyzing... batch {batchIndex}/{batchCount}";
        }

        private void ShowAnalysisErrorBanner(string message)
        {
            // The inline text is cut to 80 characters plus an ellipsis; the dialog shows the full
            // message.
            ErrorText.Text = Localizer.Format("Mapping_ErrorPrefix", message.Length > 80 ? message.Substring(0, 80) + "…" : message);
            RalsalioDialog.ShowInfo(Localizer.Get("Common_Error"), Localizer.Format("Mapping_PipelineError", message));
        }

        private void FinishPipeline()
        {
            // Decremented on the UI thread to match the increment in StartAiPipeline.
            _busyRuns--;
            // The xref analysis keeps its own progress while it runs.
            if (!_loadingAI) XrefProgressBorder.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Collapsed;
            MappingGrid.Items.Refresh();
            RecalculateCategories();
            RefreshFilter();
            lock (_dataLock)
            {
                // The empty state shows only when no step produced any row.
                EmptyStateBorder.Visibility = _mappings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // The onboarding overlay appears once rows exist, until DismissOnboarding records it
            // as done.
            if (!ConfigManager.IsOnboardingDone() && _mappings.Count > 0)
                OnboardingBorder.Visibility = Visibility.Visible;
        }

        // ================================================================
        // ROW CONTEXT MENU (Select / Deselect / Forget)
        // ================================================================
        private void BuildRowContextMenu()
        {
            // One menu instance is shared by all rows. LoadingRow attaches it to every row as the
            // row is loaded or reused, and the handlers find their row through PlacementTarget.
            _rowContextMenu = new ContextMenu
            {
                Background = ThemeHelper.GetBrush(this, "WindowBackgroundBrush"),
                BorderBrush = ThemeHelper.GetBrush(this, "SurfaceBrush"),
                BorderThickness = new Thickness(1),
                Foreground = ThemeHelper.GetBrush(this, "TextPrimaryBrush"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11
            };

            var selectItem = new MenuItem { Header = Localizer.Get("Mapping_ContextSelect") };
            selectItem.Click += OnContextSelect;
            var deselectItem = new MenuItem { Header = Localizer.Get("Mapping_ContextDeselect") };
            deselectItem.Click += OnContextDeselect;
            var forgetItem = new MenuItem
            {
                Header = Localizer.Get("Mapping_ContextForget"),
                ToolTip = Localizer.Get("Mapping_ContextForgetTooltip"),
                Foreground = ThemeHelper.GetBrush(this, "ErrorLightBrush")
            };
            forgetItem.Click += OnContextForget;

            _rowContextMenu.Items.Add(selectItem);
            _rowContextMenu.Items.Add(deselectItem);
            _rowContextMenu.Items.Add(new Separator { Background = ThemeHelper.GetBrush(this, "SurfaceBrush") });
            _rowContextMenu.Items.Add(forgetItem);

            MappingGrid.LoadingRow += (s, args) => { args.Row.ContextMenu = _rowContextMenu; };
        }

        private LayerMapping GetContextMenuMapping(object sender)
        {
            var menuItem = sender as MenuItem;
            // Walks up from the menu item to its ContextMenu. The result is null when there is no
            // menu or its target is not a row.
            var parent = menuItem?.Parent as ItemsControl ?? VisualTreeHelper.GetParent(menuItem) as ItemsControl;
            while (parent != null && !(parent is ContextMenu))
                parent = VisualTreeHelper.GetParent(parent) as ItemsControl;
            return ((parent as ContextMenu)?.PlacementTarget as DataGridRow)?.DataContext as LayerMapping;
        }

        private void OnContextSelect(object sender, RoutedEventArgs e)
        {
            var mapping = GetContextMenuMapping(sender);
            if (mapping == null) return;
            mapping.IsSelected = true;
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        private void OnContextDeselect(object sender, RoutedEventArgs e)
        {
            var mapping = GetContextMenuMapping(sender);
            if (mapping == null) return;
            mapping.IsSelected = false;
            MappingGrid.Items.Refresh();
            UpdateBottomStats();
        }

        private void OnContextForget(object sender, RoutedEventArgs e)
        {
            var mapping = GetContextMenuMapping(sender);
            // Only rows with IsFromDictionary (memory or identity rows) can be forgotten. For any
            // other row the click does nothing.
            if (mapping == null || !mapping.IsFromDictionary) return;

            var row = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as DataGridRow;
            // When no row is found, a new DataGridRow carrying the mapping as its DataContext is
            // passed, because OnForgetClick reads only DataContext.
            if (row == null)
                row = new DataGridRow { DataContext = mapping };
            OnForgetClick(row, e);
        }

        // Forget: queue the memory/cache deletions and re-analyze the layer with AI.
        private void OnForgetClick(object sender, RoutedEventArgs e)
        {
            var mapping = (sender as FrameworkElement)?.DataContext as LayerMapping;
            // Forget needs a template id and no run in progress; otherwise nothing is queued.
            if (mapping == null || string.IsNullOrEmpty(_templateId)) return;
            if (_loadingAI) return;

            // Both deletions are queued and the row is removed at once. The reanalysis thread is
            // not counted in _busyRuns, so Apply does not treat its result as pending.
            mapping.IsFromDictionary = false;
            string layerName = mapping.OriginalLayer;
            Pending.AddCorrectionDeletion(layerName, _templateId, _templateGroupId);
            Pending.AddCacheDeletion(layerName, _templateId, _templateGroupId);
            lock (_dataLock)
            {
                _mappings.Remove(mapping);
            }
            MappingGrid.Items.Refresh();
            UpdateBottomStats();

            new Thread(() => ReanalyzeLayer(layerName)) { IsBackground = true }.Start();
        }

        private void ReanalyzeLayer(string layerName)
        {
            // The static reservation is cleared for this single-layer call and restored in
            // finally, even when the call fails.
            string savedReservation = ClaudeApiService.CurrentReservationId;
            ClaudeApiService.CurrentReservationId = null;
            try
            {
                var claudeService = new ClaudeApiService();
                var task = claudeService.GetMappingsAsync(new List<string> { layerName }, _standards, null, null, null, null);
                // Waits with no timeout. Unlike Step 5, the decision is not checked and every
                // result is added as returned.
                task.Wait();
                var results = task.Result;
                foreach (var mapping in results)
                {
                    mapping.ConfidenceLevel = ConfidenceLevelOf(mapping.Confidence);
                    mapping.Source = "ai (pending forget)";
                }
                InvokeOnUi(() => AddMappings(results));
            }
            catch (Exception ex)
            {
                InvokeOnUi(() => { ErrorText.Text = "Could not re-analyze: " + (ex.InnerException ?? ex).Message; });
            }
            finally
            {
                ClaudeApiService.CurrentReservationId = savedReservation;
            }
        }

        // ================================================================
        // WINDOW DRAG
        // ================================================================
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Double-click toggles maximize/restore (the title bar is a drag region).
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        // ================================================================
        // THEME TOGGLE
        // ================================================================
        private void ToggleTheme(object sender, RoutedEventArgs e)
        {
            // The sidebar is rebuilt because its brushes are assigned directly when it is built,
            // so they would not follow the theme.
            var newTheme = ThemeManager.ToggleTheme(this);
            ThemeToggleButton.Content = newTheme == "light" ? "☾" : "☼";
            RecalculateCategories();
        }

        // ================================================================
        // WINDOW STATE — Minimize / Maximize / Close
        // ================================================================
        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeWindow(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            // Fades to 0.7 over 80 ms, switches the window state when the fade-out completes, then
            // fades back over 120 ms.
            var fadeOut = new DoubleAnimation(1.0, 0.7, TimeSpan.FromMilliseconds(80));
            var fadeIn = new DoubleAnimation(0.7, 1.0, TimeSpan.FromMilliseconds(120));
            fadeOut.Completed += (s, args) =>
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    MaximizeButton.Content = "□";
                    MaximizeButton.ToolTip = Localizer.Get("Common_Maximize");
                }
                else
                {
                    WindowState = WindowState.Maximized;
                    MaximizeButton.Content = "⧉";
                    MaximizeButton.ToolTip = Localizer.Get("Common_Restore");
                }
                BeginAnimation(OpacityProperty, fadeIn);
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Discarding queued changes needs confirmation; declining keeps the window open.
            if (Pending.Count > 0 && !RalsalioDialog.Show(Localizer.Get("Mapping_DiscardTitle"),
                Localizer.Format("Mapping_DiscardMsg", Pending.Count),
                Localizer.Get("Mapping_DiscardYes"), Localizer.Get("Mapping_DiscardNo")))
                return;

            // Cleared so the caller reading Pending after a cancelled window sees nothing. The
            // token cancel releases the pipeline's Step 5 wait.
            Pending.Clear();
            _isWindowClosing = true;
            _cancellationTokenSource.Cancel();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Upgrade shows plan information, Standardize runs the xref analysis, and None does
        /// nothing.
        /// </summary>
        private enum XrefActionMode
        {
            Upgrade = 0,
            None = 1,
            Standardize = 2
        }
    }
}
