/*
 * Turns a line-based result log into rows with an icon, category, original and mapped text, and
 * counts them per category for the summary cards and subtitle. The rows are then reordered so that
 * each merge target's ok row is followed by the rows merged into it. That full list is kept in
 * _allItems, and the card clicks filter it by category, toggling off on a second click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace Ralsalio.Plugin
{
    public partial class ResultWindow : Window
    {
        // Hex kodları için helper
        private string GetHex(string brushKey)
        {
            // Throws if the key is missing or the brush isn't a SolidColorBrush. Alpha is dropped,
            // so an opaque red brush gives "#FF0000".
            var color = ((SolidColorBrush)FindResource(brushKey)).Color;
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        /// <summary>
        /// Null means no filter is active. Otherwise it holds the category shown last, so a second
        /// click on the same card clears the filter.
        /// </summary>
        private string _activeFilter = null;
        /// <summary>
        /// The grouped list built by LoadLog. Filters always select from it, so clearing a filter
        /// restores the grouped order.
        /// </summary>
        private List<LogItem> _allItems = new List<LogItem>();

        public ResultWindow(string log)
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this, null);
            Ralsalio.Plugin.WindowPerformanceHelper.Apply(this);
            LoadLog(log);
        }

        private void LoadLog(string log)
        {
            var items = new List<LogItem>();
            int ok = 0, skipped = 0, merged = 0, errors = 0;

            // A null or empty log shows an empty list and leaves the counters and subtitle
            // untouched.
            if (string.IsNullOrEmpty(log))
            {
                ResultsList.ItemsSource = items;
                return;
            }

            // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings, and the Trim
            // below removes it.
            var lines = log.Split('\n');

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Prefixes are tested in turn, and each Substring offset equals its prefix's
                // length. A line that matches no prefix is dropped without a row or a count.
                if (line.StartsWith("OK:"))
                {
                    // Example: "OK: WALL → A-WALL" gives Original "WALL" and Mapped "A-WALL".
                    // Without an arrow, Mapped is empty.
                    var parts = line.Substring(3).Trim().Split('→');
                    items.Add(new LogItem
                    {
                        Icon = "✓",
                        Category = "ok",
                        Original = parts.Length > 0 ? parts[0].Trim() : line,
                        Mapped = parts.Length > 1 ? parts[1].Trim() : "",
                        Color = GetHex("TextSecondaryBrush")
                    });
                    ok++;
                }
                else if (line.StartsWith("MERGED:"))
                {
                    // Mapped keeps an "→ " prefix for display. The grouping below strips it to
                    // recover the target name.
                    var parts = line.Substring(7).Trim().Split('→');
                    items.Add(new LogItem
                    {
                        Icon = "⇄",
                        Category = "merged",
                        Original = parts.Length > 0 ? parts[0].Trim() : "",
                        Mapped = parts.Length > 1 ? "→ " + parts[1].Trim() : "",
                        Color = GetHex("ErrorBrush")
                    });
                    merged++;
                }
                else if (line.StartsWith("SKIPPED:"))
                {
                    // SKIPPED, NOT FOUND, NO STANDARD and LINETYPE NOT FOUND share the skipped
                    // category and counter. They differ only in the localized status text.
                    items.Add(new LogItem
                    {
                        Icon = "⚠",
                        Category = "skipped",
                        Original = line.Substring(8).Trim(),
                        Mapped = Ralsalio.Plugin.Resources.Localizer.Get("Result_StatusSkipped"),
                        Color = GetHex("TextSecondaryBrush")
                    });
                    skipped++;
                }
                else if (line.StartsWith("NOT FOUND:"))
                {
                    items.Add(new LogItem
                    {
                        Icon = "⚠",
                        Category = "skipped",
                        Original = line.Substring(10).Trim(),
                        Mapped = Ralsalio.Plugin.Resources.Localizer.Get("Result_StatusNotFound"),
                        Color = GetHex("TextSecondaryBrush")
                    });
                    skipped++;
                }
                else if (line.StartsWith("NO STANDARD:"))
                {
                    items.Add(new LogItem
                    {
                        Icon = "⚠",
                        Category = "skipped",
                        Original = line.Substring(12).Trim(),
                        Mapped = Ralsalio.Plugin.Resources.Localizer.Get("Result_StatusNoStandard"),
                        Color = GetHex("TextSecondaryBrush")
                    });
                    skipped++;
                }
                else if (line.StartsWith("BYLAYER:"))
                {
                    // BYLAYER rows join the ok category for filtering and grouping but add to no
                    // counter.
                    items.Add(new LogItem
                    {
                        Icon = "⚙",
                        Category = "ok",
                        Original = Ralsalio.Plugin.Resources.Localizer.Get("Result_ForceByLayer"),
                        Mapped = line.Substring(8).Trim(),
                        Color = GetHex("InfoBrush")
                    });
                }
                else if (line.StartsWith("LINETYPE NOT FOUND:"))
                {
                    items.Add(new LogItem
                    {
                        Icon = "⚠",
                        Category = "skipped",
                        Original = line.Substring(19).Trim(),
                        Mapped = Ralsalio.Plugin.Resources.Localizer.Get("Result_StatusLinetypeMissing"),
                        Color = GetHex("TextSecondaryBrush")
                    });
                    skipped++;
                }

                else if (line.StartsWith("ERROR:"))
                {
                    // Split the same way as OK lines: text before the arrow is Original, text
                    // after it is Mapped.
                    var parts = line.Substring(6).Trim().Split('→');
                    items.Add(new LogItem
                    {
                        Icon = "✗",
                        Category = "error",
                        Original = parts.Length > 0 ? parts[0].Trim() : line,
                        Mapped = parts.Length > 1 ? parts[1].Trim() : "",
                        Color = GetHex("TextSecondaryBrush")
                    });
                    errors++;
                }
            }

            // Sayaçları güncelle
            OkCountText.Text = ok.ToString();
            SkippedCountText.Text = skipped.ToString();
            MergedCountText.Text = merged.ToString();
            // Errors reach only this counter. The subtitle gets the ok, merged and skipped counts,
            // in that order.
            ErrorCountText.Text = errors.ToString();

            // Subtitle
            SubtitleText.Text = Ralsalio.Plugin.Resources.Localizer.Format("Result_Subtitle", ok, merged, skipped);

            // Mapped → Merged grupla (hedefe göre), sonra diğerleri
            var mappedGrouped = new List<LogItem>();
            // Groups merged rows by target name, ignoring case, with groups ordered by target. For
            // example, "→ A-WALL" and "→ a-wall" fall into one group.
            var mergedGroups = items
                .Where(i => i.Category == "merged")
                .GroupBy(i => i.Mapped.Replace("→ ", "").Trim(),
                         StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key);

            // Her hedef için: önce mapped olan, sonra merged kaynaklar
            var okItems = items.Where(i => i.Category == "ok").ToList();
            // Skipped and error rows, which go to the end in their log order.
            var otherItems = items.Where(i => i.Category != "ok" && i.Category != "merged").ToList();

            foreach (var group in mergedGroups)
            {
                // Mapped hedef
                var targetMapped = okItems.FirstOrDefault(o =>
                    o.Mapped != null && o.Mapped.Trim().Equals(group.Key,
                    StringComparison.OrdinalIgnoreCase));
                // Only the first ok row whose Mapped equals the target is pulled ahead of the
                // group. Removing it from okItems keeps it from being listed twice. A target with
                // no ok row shows only its merged sources.
                if (targetMapped != null)
                {
                    mappedGrouped.Add(targetMapped);
                    okItems.Remove(targetMapped);
                }
                // Merged kaynaklar
                foreach (var item in group)
                    mappedGrouped.Add(item);
            }

            // Kalan OK'ları ve diğerlerini ekle
            mappedGrouped.AddRange(okItems);
            // Final order: each merge target with its sources, then the remaining ok rows, then
            // skipped and error rows.
            mappedGrouped.AddRange(otherItems);

            _allItems = mappedGrouped;
            ResultsList.ItemsSource = mappedGrouped;
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        private void Filter(string category)
        {
            // Aynı filtreye tekrar tıklanırsa iptal et
            if (_activeFilter == category)
            {
                _activeFilter = null;
                ResultsList.ItemsSource = _allItems;
                return;
            }
            _activeFilter = category;
            // FindAll returns a new list, so filtering never reorders or shrinks _allItems.
            ResultsList.ItemsSource = _allItems.FindAll(i => i.Category == category);
        }

        /// <summary>
        /// The mapped card filters the ok category, which also holds the BYLAYER rows.
        /// </summary>
        private void cardMapped_Click(object sender, MouseButtonEventArgs e) => Filter("ok");
        private void cardSkipped_Click(object sender, MouseButtonEventArgs e) => Filter("skipped");
        private void cardMerged_Click(object sender, MouseButtonEventArgs e) => Filter("merged");
        private void cardErrors_Click(object sender, MouseButtonEventArgs e) => Filter("error");

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
