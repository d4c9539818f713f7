/*
 * Shows groups of audited pages that share the same title or meta description, lets the user
 * switch between the two views, copy a page URL and export the shown groups to CSV. The
 * constructor builds both group lists once from the audit results. Then one of the two switch
 * methods sets the header text and tab styling and calls RefreshList, which binds the list and
 * rebuilds the summary chips and the empty-state panel. The _showingTitles flag, set by the switch
 * methods, is what the CSV export reads to pick which list and label to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SEOTool.Models;

namespace SEOTool.Views
{
    public partial class DuplicatesPopupWindow : Window
    {
        /// <summary>
        /// Both lists are filled once in the constructor and never rebuilt; switching tabs only
        /// rebinds one of them.
        /// </summary>
        private List<DupGroup> _titleGroups = new List<DupGroup>();
        private List<DupGroup> _metaGroups = new List<DupGroup>();
        /// <summary>
        /// Kept in step with the visible tab, so ExportCsv_Click writes the same groups the user is
        /// looking at.
        /// </summary>
        private bool _showingTitles = true;

        public DuplicatesPopupWindow(IList<SiteAuditResult> auditResults,
                                     bool openOnMetas = false,
                                     Window? owner = null)
        {
            // Must run before the switch calls below, because they set properties on named
            // controls that InitializeComponent creates.
            InitializeComponent();
            if (owner != null) Owner = owner;

            _titleGroups = BuildTitleGroups(auditResults);
            _metaGroups  = BuildMetaGroups(auditResults);

            if (openOnMetas) SwitchToMetas();
            else SwitchToTitles();
        }

        /// <summary>
        /// Skips blank titles and groups the rest by trimmed text, ignoring case. It keeps only
        /// groups of two or more and sorts the largest first. Each group's key is the first trimmed
        /// title seen, so "Home " and "home" form one group shown as "Home". The page count uses
        /// all members, but Urls drops null or empty URLs, so "3 pages" can sit above fewer listed
        /// URLs.
        /// </summary>
        private static List<DupGroup> BuildTitleGroups(IList<SiteAuditResult> results)
        {
            return results
                .Where(r => !string.IsNullOrWhiteSpace(r.Title))
                .GroupBy(r => r.Title!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .OrderByDescending(g => g.Count())
                .Select(g => new DupGroup
                {
                    SharedText = g.Key,
                    CountLabel = $"{g.Count()} pages",
                    Urls       = g.Select(r => r.Url ?? string.Empty).Where(u => u.Length > 0).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Same pipeline as BuildTitleGroups, applied to the meta description instead of the title.
        /// </summary>
        private static List<DupGroup> BuildMetaGroups(IList<SiteAuditResult> results)
        {
            return results
                .Where(r => !string.IsNullOrWhiteSpace(r.MetaDescription))
                .GroupBy(r => r.MetaDescription!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .OrderByDescending(g => g.Count())
                .Select(g => new DupGroup
                {
                    SharedText = g.Key,
                    CountLabel = $"{g.Count()} pages",
                    Urls       = g.Select(r => r.Url ?? string.Empty).Where(u => u.Length > 0).ToList()
                })
                .ToList();
        }

        private void SwitchToTitles()
        {
            _showingTitles = true;
            PopupTitle.Text    = "Duplicate Titles";
            PopupSubtitle.Text = "Pages sharing the same <title> tag";
            // Dynamic resource references let the tab colours follow theme changes; the inactive
            // tab's border is cleared so only the active tab shows the accent border.
            TabTitles.SetResourceReference(Control.ForegroundProperty, "AccentBlue");
            TabTitles.FontFamily = new FontFamily("Segoe UI Semibold");
            TabTitles.SetResourceReference(Border.BorderBrushProperty, "AccentBlue");
            TabMetas.SetResourceReference(Control.ForegroundProperty, "TextLow");
            TabMetas.FontFamily  = new FontFamily("Segoe UI");
            TabMetas.BorderBrush = Brushes.Transparent;
            RefreshList(_titleGroups, "title");
        }

        private void SwitchToMetas()
        {
            _showingTitles = false;
            PopupTitle.Text    = "Duplicate Meta Descriptions";
            PopupSubtitle.Text = "Pages sharing the same <meta description> tag";
            TabMetas.SetResourceReference(Control.ForegroundProperty, "AccentBlue");
            TabMetas.FontFamily = new FontFamily("Segoe UI Semibold");
            TabMetas.SetResourceReference(Border.BorderBrushProperty, "AccentBlue");
            TabTitles.SetResourceReference(Control.ForegroundProperty, "TextLow");
            TabTitles.FontFamily = new FontFamily("Segoe UI");
            TabTitles.BorderBrush = Brushes.Transparent;
            RefreshList(_metaGroups, "meta description");
        }

        /// <summary>
        /// The label is spliced into the empty-state and footer text; for example, "title" yields
        /// "No duplicate titles found."
        /// </summary>
        private void RefreshList(List<DupGroup> groups, string label)
        {
            GroupList.ItemsSource = groups;

            // Summary counts
            int totalAffected = groups.Sum(g => g.Urls.Count);
            int groupCount    = groups.Count;

            // Cleared first because every tab switch calls this method again, and the chips would
            // otherwise stack up.
            SummaryBar.Children.Clear();
            AddSummaryChip(SummaryBar, $"{groupCount} groups",            "Amber",  "YellowBg");
            AddSummaryChip(SummaryBar, $"{totalAffected} pages affected", "Red",    "RedBg");

            // Empty / populated visibility
            if (groupCount == 0)
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
                EmptyStateSubtext.Text = $"All crawled pages have unique {label}s. No duplicate issues detected!";
                GroupScrollViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                GroupScrollViewer.Visibility = Visibility.Visible;
            }

            // For example, 3 groups with the label "meta description" read "3 duplicate meta
            // description groups — fix each to improve SEO rankings."
            FooterInfo.Text = groupCount == 0
                ? $"No duplicate {label}s found."
                : $"{groupCount} duplicate {label} groups — fix each to improve SEO rankings.";
        }

        /// <summary>
        /// Colours come from resource keys; strokeKey drives both the border and the text so the
        /// two always match.
        /// </summary>
        private static void AddSummaryChip(StackPanel parent, string text,
                                            string strokeKey, string bgKey)
        {
            var chip = new Border
            {
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 4, 10, 4),
                Margin          = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(1)
            };
            chip.SetResourceReference(Border.BackgroundProperty, bgKey);
            chip.SetResourceReference(Border.BorderBrushProperty, strokeKey);

            var tb = new TextBlock
            {
                Text       = text,
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize   = 11
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, strokeKey);
            chip.Child = tb;
            parent.Children.Add(chip);
        }

        // ── Tab switching ────────────────────────────────────────────────────
        private void TabTitles_Click(object sender, RoutedEventArgs e) => SwitchToTitles();
        private void TabMetas_Click(object sender, RoutedEventArgs e)  => SwitchToMetas();

        // ── Window chrome ────────────────────────────────────────────────────
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click on the title bar toggles between maximised and normal; a single press
            // starts a window drag, which DragMove requires the left button to be held for.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Normal
                    ? WindowState.Maximized
                    : WindowState.Normal;
            else
                DragMove();
        }

        // ── Copy URL ─────────────────────────────────────────────────────────
        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // Buttons whose Tag is not a non-empty string are ignored.
            if (btn.Tag is not string url || string.IsNullOrEmpty(url)) return;
            System.Windows.Clipboard.SetText(url);
            // The original content is put back 1.5 seconds later by a timer that stops itself in
            // its own Tick handler, so it fires only once.
            var orig = btn.Content;
            btn.Content = "Copied";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => { btn.Content = orig; timer.Stop(); };
            timer.Start();
        }

        // ── CSV Export ───────────────────────────────────────────────────────
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var groups = _showingTitles ? _titleGroups : _metaGroups;
            // The short "meta" is used instead of "meta description", so the default file name
            // reads duplicate_metas_yyyyMMdd and the header column reads "Shared meta".
            var label  = _showingTitles ? "title" : "meta";

            var dlg = new SaveFileDialog
            {
                FileName   = $"duplicate_{label}s_{System.DateTime.Now:yyyyMMdd}",
                DefaultExt = ".csv",
                Filter     = "CSV files|*.csv|All files|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            // Overwrites any existing file (append is false) and writes UTF-8; the using
            // declaration disposes and flushes the writer when the method ends.
            using var sw = new StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);
            sw.WriteLine("Group," + "Shared " + label + ",Page URL");
            // Group numbers start at 1 and go up once per group, so all rows that share a number
            // belong to the same duplicate set.
            int groupIdx = 1;
            foreach (var g in groups)
            {
                foreach (var url in g.Urls)
                    sw.WriteLine($"{groupIdx},\"{g.SharedText.Replace("\"","\"\"")}\",\"{url.Replace("\"","\"\"")}\"");
                groupIdx++;
            }
            FooterInfo.Text = "Exported to " + System.IO.Path.GetFileName(dlg.FileName);
        }

        /// <summary>
        /// One row of the list; CountLabel holds the member count as text, for example "3 pages".
        /// </summary>
        public class DupGroup
        {
            public string       SharedText { get; set; } = string.Empty;
            public string       CountLabel { get; set; } = string.Empty;
            public List<string> Urls       { get; set; } = new List<string>();
        }
    }
}
