/*
 * Builds a confirmation dialog from an ApplySummaryData and records whether the user accepted it.
 * The constructor fills every section once: rename and merge counts, a card for each merge group
 * that shows how its properties will change, keep/delete toggles for unmapped layers, counts of
 * memory activity, and two yes/no flags. A section is switched to visible only when it has
 * something to show. The toggles and the Keep all / Delete all buttons write ShouldDelete straight
 * onto the UnmappedLayerItem objects held in the data, and the caller reads them back through
 * UnmappedLayerDecisions. Confirmed becomes true only through the confirm button or the Enter key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    public partial class ApplySummaryWindow : Window
    {
        /// <summary>
        /// The summary being shown. Its UnmappedLayers list is not copied, so every toggle change
        /// lands in the same item objects that UnmappedLayerDecisions hands back.
        /// </summary>
        private readonly ApplySummaryData _data;

        /// <summary>
        /// Starts false. It is set true only by ConfirmButton_Click or the Enter key, and set false
        /// again by the close and cancel buttons. Closing the window any other way leaves it false.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Legacy — kein UI-Element mehr.
        /// </summary>
        public bool CreateLayerGroups => false;

        /// <summary>
        /// Per-layer decisions the user made in the "Nicht umbenannt"
        /// section: each row is a resolved ACad layer with either
        /// <c>ShouldDelete</c> true or false (user chose Keep).
        /// </summary>
        public List<UnmappedLayerItem> UnmappedLayerDecisions => _data.UnmappedLayers;

        /// <summary>
        /// Holds one entry for each row that BuildUnmappedRow creates, pairing the layer item with
        /// its thumb and label so the bulk buttons can redraw every row. It stays empty when the
        /// unmapped section is skipped on a partial apply, and then the bulk buttons change
        /// nothing.
        /// </summary>
        private readonly List<(UnmappedLayerItem item, Border indicator, TextBlock label)> _unmappedRows = new();

        /// <summary>
        /// Names for colour indices 1 to 9, used by FormatColor as the "index (name)" suffix. Any
        /// other index is shown as a bare number.
        /// </summary>
        private static readonly Dictionary<int, string> AcadColorNames = new()
        {
            {1, "Red"},{2, "Yellow"},{3, "Green"},{4, "Cyan"},{5, "Blue"},
            {6, "Magenta"},{7, "White"},{8, "Dark Gray"},{9, "Light Gray"}
        };

        /// <summary>
        /// The order matters. InitializeComponent creates the named XAML elements that BuildContent
        /// fills, and BuildContent runs last, after the theme and performance helpers, because it
        /// reads theme brushes from this window while building.
        /// </summary>
        public ApplySummaryWindow(ApplySummaryData data)
        {
            _data = data;
            InitializeComponent();
            ThemeManager.ApplyTheme(this);
            WindowPerformanceHelper.Apply(this);
            BuildContent();
        }

        private void BuildContent()
        {
            // Counts each rename plus each merge source layer. Unmapped layers and memory activity
            // are not counted. For example, 3 renames and two merge groups with 2 and 3 sources
            // give 3 + 5 = 8.
            int totalChanges = 0;

            if (_data.Renames.Count > 0)
            {
                // Sections are only switched to Visible here and never hidden again, so an empty
                // list leaves its section in the state set in the XAML.
                renamesSection.Visibility = Visibility.Visible;
                renamesCountText.Text = _data.Renames.Count.ToString();
                totalChanges += _data.Renames.Count;
            }

            if (_data.MergeGroups.Count > 0)
            {
                mergeSection.Visibility = Visibility.Visible;
                mergeCountText.Text = _data.MergeGroups.Count.ToString();
                foreach (var group in _data.MergeGroups)
                    mergeItemsControl.Items.Add(BuildMergeCard(group));
                // A merge adds one change for every source layer it folds in, not one for each
                // group.
                totalChanges += _data.MergeGroups.Sum(g => g.Sources.Count);
            }

            // On a partial apply the unmapped rows are never built. UnmappedLayerDecisions then
            // returns the items with whatever ShouldDelete they already carried.
            if (_data.UnmappedLayers.Count > 0 && !_data.IsPartialApply)
            {
                unmappedSection.Visibility = Visibility.Visible;
                unmappedCountText.Text = _data.UnmappedLayers.Count.ToString();
                foreach (var layer in _data.UnmappedLayers)
                    unmappedItemsControl.Items.Add(BuildUnmappedRow(layer));
            }

            // Section is shown whenever any memory activity will be applied.
            if (_data.CorrectionSaves > 0 || _data.CacheDeletions > 0
                || _data.CorrectionDeletions > 0)
            {
                memorySection.Visibility = Visibility.Visible;
                // Only called while the section is shown. AddMemoryRow appends to the panel, so
                // building it a second time would add duplicate rows.
                BuildMemorySection();
            }

            // Both flags appear as localized Yes/No, in the success colour when on and in the
            // muted colour when off.
            forceByLayerText.Text = _data.ForceByLayer ? Localizer.Get("Common_Yes") : Localizer.Get("Common_No");
            forceByLayerText.Foreground = _data.ForceByLayer
                ? ThemeHelper.GetBrush(this, "SuccessBrush")
                : ThemeHelper.GetBrush(this, "TextMutedBrush");

            saveToMemoryText.Text = _data.SaveToMemoryEnabled ? Localizer.Get("Common_Yes") : Localizer.Get("Common_No");
            saveToMemoryText.Foreground = _data.SaveToMemoryEnabled
                ? ThemeHelper.GetBrush(this, "SuccessBrush")
                : ThemeHelper.GetBrush(this, "TextMutedBrush");

            footerTotalText.Text = Localizer.Format("Summary_FooterTotal", totalChanges);
        }

        // ============================================================
        // Merge Card
        // ============================================================

        private UIElement BuildMergeCard(MergeGroupInfo group)
        {
            // Builds one card per merge group. It has a header with an arrow and the target layer
            // name, one row per source layer with its entity count, and an optional block of
            // property changes when the group has a target standard.
            var card = new Border
            {
                Background = ThemeHelper.GetBrush(this, "WindowBackgroundBrush"),
                BorderBrush = ThemeHelper.GetBrush(this, "RalsalioBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 0)
            };

            var stack = new StackPanel();

            var targetHeader = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            targetHeader.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "→ ",
                Foreground = ThemeHelper.GetBrush(this, "MergeBrush"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center
            });
            targetHeader.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = group.TargetLayerName,
                Foreground = ThemeHelper.GetBrush(this, "MergeBrush"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(targetHeader);

            foreach (var source in group.Sources)
            {
                // A star column for the name and an auto column for the count, so the count stays
                // right-aligned against the card edge.
                var sourceRow = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new System.Windows.Controls.TextBlock
                {
                    Text = "•  " + source.LayerName,
                    Foreground = ThemeHelper.GetBrush(this, "TextTertiaryBrush"),
                    FontSize = 11,
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameText, 0);
                sourceRow.Children.Add(nameText);

                var countText = new System.Windows.Controls.TextBlock
                {
                    Text = Localizer.Format("Summary_MergeEntities", source.EntityCount),
                    Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                    FontSize = 10,
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(countText, 1);
                sourceRow.Children.Add(countText);

                stack.Children.Add(sourceRow);
            }

            // Property diff — only if standard is known
            if (group.TargetStandard is { } std && group.Sources.Count > 0)
            {
                // An empty result means every source already matches the standard, and then no
                // separator line or heading is added either.
                var diffs = GetPropertyDiffs(group.Sources, std);
                if (diffs.Count > 0)
                {
                    stack.Children.Add(new Border
                    {
                        Background = ThemeHelper.GetBrush(this, "RalsalioBorderBrush"),
                        Height = 1,
                        Margin = new Thickness(0, 8, 0, 8)
                    });
                    stack.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = Localizer.Get("Summary_MergePropertyChanges"),
                        Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                        FontSize = 10,
                        FontWeight = FontWeights.Medium,
                        FontFamily = new FontFamily("Segoe UI"),
                        Margin = new Thickness(0, 0, 0, 4)
                    });

                    foreach (var diff in diffs)
                    {
                        // Four columns: a fixed 90-pixel label, the old value right-aligned in a
                        // star column, the arrow in an auto column, and the new value in a second
                        // star column. This makes old and new values meet at the arrow in every
                        // row.
                        var diffRow = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                        diffRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                        diffRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        diffRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        diffRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                        var label = new System.Windows.Controls.TextBlock
                        {
                            Text = diff.Label,
                            Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                            FontSize = 10,
                            FontFamily = new FontFamily("Segoe UI")
                        };
                        Grid.SetColumn(label, 0);
                        diffRow.Children.Add(label);

                        var oldText = new System.Windows.Controls.TextBlock
                        {
                            Text = diff.Value,
                            Foreground = ThemeHelper.GetBrush(this, "TextSecondaryBrush"),
                            FontSize = 10,
                            FontFamily = new FontFamily("Segoe UI"),
                            HorizontalAlignment = HorizontalAlignment.Right
                        };
                        Grid.SetColumn(oldText, 1);
                        diffRow.Children.Add(oldText);

                        var arrow = new System.Windows.Controls.TextBlock
                        {
                            Text = "  →  ",
                            Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                            FontSize = 10,
                            FontFamily = new FontFamily("Segoe UI")
                        };
                        Grid.SetColumn(arrow, 2);
                        diffRow.Children.Add(arrow);

                        var newText = new System.Windows.Controls.TextBlock
                        {
                            Text = diff.TargetValue,
                            Foreground = ThemeHelper.GetBrush(this, "SuccessLightBrush"),
                            FontSize = 10,
                            FontWeight = FontWeights.Medium,
                            FontFamily = new FontFamily("Segoe UI")
                        };
                        Grid.SetColumn(newText, 3);
                        diffRow.Children.Add(newText);

                        stack.Children.Add(diffRow);
                    }
                }
            }

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Checks colour, lineweight and linetype in turn. For each one it collects the distinct
        /// source values that differ from the standard and adds a row only when at least one source
        /// differs. For example, with a standard of colour 1 and sources at index 1, index 1 and
        /// RGB 10,20,30, it lists only "RGB(10,20,30)" against "1 (Red)".
        /// </summary>
        private List<MergePropertyRow> GetPropertyDiffs(List<MergeSourceInfo> sources, LayerStandard std)
        {
            var diffs = new List<MergePropertyRow>();

            string targetColor = FormatColor(std.ColorIndex, std.ColorRed, std.ColorGreen, std.ColorBlue);
            // A null linetype counts as Continuous, both for the standard here and for each source
            // below, so null and "Continuous" never show up as a change.
            string targetLinetype = std.Linetype ?? "Continuous";

            // Colours are compared as formatted strings and ignore case. Distinct keeps the first
            // spelling it meets, and several remaining values are joined with commas.
            var sourceColors = sources
                .Select(s => FormatColor(s.CurrentColorIndex, s.CurrentColorR, s.CurrentColorG, s.CurrentColorB))
                .Where(c => !string.Equals(c, targetColor, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (sourceColors.Count > 0)
            {
                diffs.Add(new MergePropertyRow
                {
                    Label = Localizer.Get("Summary_MergeColor"),
                    Value = sourceColors.Count == 1 ? sourceColors[0] : string.Join(", ", sourceColors),
                    TargetValue = targetColor
                });
            }

            // A lineweight differs when it is more than 0.001 away from the standard. Distinct
            // then uses exact equality. With a standard of 0.25 and sources at 0.25, 0.50 and 0.50
            // the row reads "0.50 mm → 0.25 mm". Several values are listed without the mm unit.
            var sourceLw = sources
                .Where(s => Math.Abs(s.CurrentLineweight - std.Lineweight) > 0.001)
                .Select(s => s.CurrentLineweight)
                .Distinct()
                .ToList();
            if (sourceLw.Count > 0)
            {
                diffs.Add(new MergePropertyRow
                {
                    Label = Localizer.Get("Summary_MergeLineweight"),
                    Value = sourceLw.Count == 1
                        ? $"{sourceLw[0]:0.00} mm"
                        : string.Join(", ", sourceLw.Select(v => $"{v:0.00}")),
                    TargetValue = $"{std.Lineweight:0.00} mm"
                });
            }

            var sourceLts = sources
                .Select(s => s.CurrentLinetype ?? "Continuous")
                .Where(lt => !string.Equals(lt, targetLinetype, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (sourceLts.Count > 0)
            {
                diffs.Add(new MergePropertyRow
                {
                    Label = Localizer.Get("Summary_MergeLinetype"),
                    Value = sourceLts.Count == 1 ? sourceLts[0] : string.Join(", ", sourceLts),
                    TargetValue = targetLinetype
                });
            }

            return diffs;
        }

        /// <summary>
        /// Uses RGB only when all three components are present; if any one is missing, it falls
        /// back to the index. Index 3 gives "3 (Green)", and 256 gives "256".
        /// </summary>
        private static string FormatColor(int index, int? r, int? g, int? b)
        {
            if (r.HasValue && g.HasValue && b.HasValue)
                return $"RGB({r},{g},{b})";
            if (AcadColorNames.TryGetValue(index, out var name))
                return $"{index} ({name})";
            return index.ToString();
        }

        /// <summary>
        /// Value holds one or more comma-joined source values, and TargetValue holds the formatted
        /// value from the standard.
        /// </summary>
        private struct MergePropertyRow
        {
            public string Label;
            public string Value;
            public string TargetValue;
        }

        // ============================================================
        // Unmapped Row (toggle switch)
        // ============================================================

        private UIElement BuildUnmappedRow(UnmappedLayerItem layer)
        {
            // Builds one row with the layer name and entity count on the left and a toggle on the
            // right. The toggle is a Border track holding a Border thumb, and it is first drawn in
            // the Keep style.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = layer.LayerName,
                Foreground = ThemeHelper.GetBrush(this, "TextTertiaryBrush"),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI")
            });
            infoPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localizer.Format("Summary_MergeEntities", layer.EntityCount),
                Foreground = ThemeHelper.GetBrush(this, "TextMutedBrush"),
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI")
            });
            Grid.SetColumn(infoPanel, 0);
            row.Children.Add(infoPanel);

            var togglePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            var toggleLabel = new System.Windows.Controls.TextBlock
            {
                Text = Localizer.Get("Summary_Keep"),
                Foreground = ThemeHelper.GetBrush(this, "SuccessLightBrush"),
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // The track is the click target and the thumb's Parent. UpdateToggle depends on that
            // parent being this Border when it recolours the track.
            var toggleTrack = new Border
            {
                Width = 36,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = ThemeHelper.GetBrush(this, "SuccessBgBrush"),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };

            var toggleThumb = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = ThemeHelper.GetBrush(this, "SuccessLightBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3, 0, 0, 0)
            };
            toggleTrack.Child = toggleThumb;

            // Registered before the handler is attached, so Keep all / Delete all can redraw this
            // row through the same UpdateToggle path as a click.
            _unmappedRows.Add((layer, toggleThumb, toggleLabel));

            // Each click flips the decision on the shared item and then redraws it. Marking the
            // event handled stops it from routing on to the track's ancestors.
            toggleTrack.MouseLeftButtonDown += (_, e) =>
            {
                layer.ShouldDelete = !layer.ShouldDelete;
                UpdateToggle(layer, toggleThumb, toggleLabel);
                e.Handled = true;
            };

            togglePanel.Children.Add(toggleLabel);
            togglePanel.Children.Add(toggleTrack);
            Grid.SetColumn(togglePanel, 1);
            row.Children.Add(togglePanel);

            return row;
        }

        /// <summary>
        /// Redraws a row only from layer.ShouldDelete. Delete moves the thumb right with a 3-pixel
        /// inset, uses the error colour and the accent track, and sets the label to the Delete
        /// text. Keep restores the left position and the success colours that BuildUnmappedRow
        /// starts with.
        /// </summary>
        private void UpdateToggle(UnmappedLayerItem layer, Border thumb, TextBlock label)
        {
            if (layer.ShouldDelete)
            {
                thumb.Background = ThemeHelper.GetBrush(this, "ErrorLightBrush");
                thumb.HorizontalAlignment = HorizontalAlignment.Right;
                thumb.Margin = new Thickness(0, 0, 3, 0);
                ((Border)thumb.Parent!).Background = ThemeHelper.GetBrush(this, "AccentBgBrush");
                label.Text = Localizer.Get("Summary_Delete");
                label.Foreground = ThemeHelper.GetBrush(this, "ErrorLightBrush");
            }
            else
            {
                thumb.Background = ThemeHelper.GetBrush(this, "SuccessLightBrush");
                thumb.HorizontalAlignment = HorizontalAlignment.Left;
                thumb.Margin = new Thickness(3, 0, 0, 0);
                ((Border)thumb.Parent!).Background = ThemeHelper.GetBrush(this, "SuccessBgBrush");
                label.Text = Localizer.Get("Summary_Keep");
                label.Foreground = ThemeHelper.GetBrush(this, "SuccessLightBrush");
            }
        }

        // ============================================================

        private void BuildMemorySection()
        {
            // Adds a row only for nonzero counts, always in the order saves, cache rejections,
            // then forgotten corrections. Each row gets its own colour: success, warning or error.
            if (_data.CorrectionSaves > 0)
                AddMemoryRow(Localizer.Get("Summary_MemorySaves"), _data.CorrectionSaves, "SuccessLightBrush");
            if (_data.CacheDeletions > 0)
                AddMemoryRow(Localizer.Get("Summary_MemoryCacheReject"), _data.CacheDeletions, "WarningLightBrush");
            if (_data.CorrectionDeletions > 0)
                AddMemoryRow(Localizer.Get("Summary_MemoryForget"), _data.CorrectionDeletions, "ErrorLightBrush");
        }

        /// <summary>
        /// Appends a label/count row to memoryStatsPanel, with the count right-aligned and coloured
        /// by the brush key passed in.
        /// </summary>
        private void AddMemoryRow(string label, int count, string brushKey)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new System.Windows.Controls.TextBlock
            {
                Text = label,
                Foreground = ThemeHelper.GetBrush(this, "TextSecondaryBrush"),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(labelText, 0);
            row.Children.Add(labelText);

            var countText = new System.Windows.Controls.TextBlock
            {
                Text = count.ToString(),
                Foreground = ThemeHelper.GetBrush(this, brushKey),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(countText, 1);
            row.Children.Add(countText);

            memoryStatsPanel.Children.Add(row);
        }

        // ============================================================
        // Shared title-bar / button handlers
        // ============================================================

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left press starts DragMove, which is valid only while the left button is held
            // down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing from the title bar counts as a cancel, the same as the Cancel button.
            Confirmed = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the value is already in place when the window closes.
            Confirmed = true;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter confirms exactly like the confirm button. Other keys are left alone and keep
            // routing.
            if (e.Key == Key.Enter)
            {
                Confirmed = true;
                Close();
                e.Handled = true;
            }
        }

        private void KeepAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset every unmapped layer's decision to "keep".
            foreach (var (layer, thumb, label) in _unmappedRows)
            {
                // Sets the decision first, because UpdateToggle draws only from ShouldDelete.
                layer.ShouldDelete = false;
                UpdateToggle(layer, thumb, label);
            }
        }

        private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Marks every row built in this window for deletion and redraws it. Items that never
            // got a row, as on a partial apply, are not touched.
            foreach (var (layer, thumb, label) in _unmappedRows)
            {
                layer.ShouldDelete = true;
                UpdateToggle(layer, thumb, label);
            }
        }

        /// <summary>
        /// Parses any string that the WPF ColorConverter accepts, such as "#RRGGBB" or a named
        /// colour. A string it cannot parse makes the converter throw instead of returning a
        /// default colour.
        /// </summary>
        private static System.Windows.Media.Color HexToColor(string hex)
            => (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
    }
}
