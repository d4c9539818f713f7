/*
 * Shows the result of comparing two crawl sessions and can save it as a Markdown report. Populate
 * fills the header, the two delta metrics, the four grids and the footer from one
 * SnapshotDiffResult, and keeps that result in a field. The export button later reads the same
 * stored result to build the report, so Populate must run before export does anything. Closing the
 * window is the only other action.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SEOTool.Models;

namespace SEOTool.Views;

/// <summary>
/// Interaction logic for SnapshotDiffWindow.xaml
/// Displays side-by-side historical comparison between two crawl sessions.
/// </summary>
public partial class SnapshotDiffWindow : Window
{
    /// <summary>
    /// Null until Populate runs; the export handler returns immediately while it is still null.
    /// </summary>
    private SnapshotDiffResult? _diffResult;

    public SnapshotDiffWindow()
    {
        InitializeComponent();
    }

    public void Populate(SnapshotDiffResult diff)
    {
        _diffResult = diff;

        // Populate session metadata
        SubtitleText.Text = $"Base: {diff.BaseSession.BaseUrl} ({diff.BaseSession.CrawledAtDisplay})  ⇄  Target: {diff.TargetSession.BaseUrl} ({diff.TargetSession.CrawledAtDisplay})";

        // Health Score Metrics
        ScoreDeltaText.Text = diff.HealthScoreDelta >= 0 ? $"+{diff.HealthScoreDelta}" : $"{diff.HealthScoreDelta}";
        // Health score delta is green at zero or above and red when negative, because a higher
        // score is better; e.g. 72 → 68 shows -4 in red.
        ScoreDeltaText.Foreground = diff.HealthScoreDelta >= 0 ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(220, 38, 38));
        ScoreTransitionText.Text = $"({diff.BaseSession.HealthScore} → {diff.TargetSession.HealthScore})";

        // A zero change is printed as "+0" by the same rule as the score.
        CriticalDeltaText.Text = diff.CriticalDelta >= 0 ? $"+{diff.CriticalDelta}" : $"{diff.CriticalDelta}";
        // Colour rule is reversed for critical issues, since fewer is better: no change or a drop
        // is green, a rise is red; e.g. 3 → 5 shows +2 in red.
        CriticalDeltaText.Foreground = diff.CriticalDelta <= 0 ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(220, 38, 38));
        CriticalTransitionText.Text = $"({diff.BaseSession.CriticalCount} → {diff.TargetSession.CriticalCount})";

        ResolvedCountText.Text = $"{diff.ResolvedIssues.Count} issues fixed";
        NewIssuesCountText.Text = $"{diff.NewIssues.Count} new";

        // Bind collections
        NewIssuesGrid.ItemsSource = diff.NewIssues;
        // The grids are bound to the diff's own collections, so the window and the exported report
        // show the same entries.
        ResolvedIssuesGrid.ItemsSource = diff.ResolvedIssues;
        PersistingIssuesGrid.ItemsSource = diff.PersistingIssues;
        PageScoreDiffGrid.ItemsSource = diff.PageScoreDiffs;

        // Footer summary
        FooterSummaryText.Text = $"Snapshot Comparison: {diff.ResolvedIssues.Count} issues resolved, {diff.NewIssues.Count} new issues, {diff.PageScoreDiffs.Count} pages changed score.";
    }

    private void ExportDiff_Click(object sender, RoutedEventArgs e)
    {
        if (_diffResult == null) return;

        // Suggests a timestamped .md name; choosing the .txt filter still writes the same Markdown
        // text.
        var dialog = new SaveFileDialog
        {
            Filter = "Markdown Report (*.md)|*.md|Text File (*.txt)|*.txt",
            FileName = $"SEO_Comparison_{DateTime.Now:yyyyMMdd_HHmm}.md"
        };

        // ShowDialog returns a nullable bool, so cancelling or closing the dialog writes nothing.
        if (dialog.ShowDialog() == true)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# SEOTool — Snapshot Comparison & Regression Review");
            sb.AppendLine($"**Base Crawl:** {_diffResult.BaseSession.BaseUrl} ({_diffResult.BaseSession.CrawledAtDisplay})");
            sb.AppendLine($"**Target Crawl:** {_diffResult.TargetSession.BaseUrl} ({_diffResult.TargetSession.CrawledAtDisplay})");
            sb.AppendLine();
            sb.AppendLine("## Summary Metrics");
            // The report uses the diff's own delta display strings rather than the sign formatting
            // done in Populate.
            sb.AppendLine($"- **Health Score:** {_diffResult.BaseSession.HealthScore} → {_diffResult.TargetSession.HealthScore} ({_diffResult.HealthScoreDeltaDisplay})");
            sb.AppendLine($"- **Critical Issues:** {_diffResult.BaseSession.CriticalCount} → {_diffResult.TargetSession.CriticalCount} ({_diffResult.CriticalDeltaDisplay})");
            sb.AppendLine($"- **Resolved Issues:** {_diffResult.ResolvedIssues.Count}");
            sb.AppendLine($"- **New Issues (Regressions):** {_diffResult.NewIssues.Count}");
            sb.AppendLine();

            // Each section is left out when its list is empty, so a diff with no changes yields
            // only the header and summary.
            if (_diffResult.NewIssues.Count > 0)
            {
                sb.AppendLine("## 🔴 New Issues (Potential Regressions)");
                foreach (var i in _diffResult.NewIssues)
                {
                    sb.AppendLine($"- **[{i.Severity}] {i.IssueName}** ({i.Category}) — Affected: {i.AffectedCount} URLs");
                    // The recommendation goes on an indented line under its bullet and is skipped
                    // when null or empty.
                    if (!string.IsNullOrEmpty(i.Recommendation)) sb.AppendLine($"  *Fix:* {i.Recommendation}");
                }
                sb.AppendLine();
            }

            if (_diffResult.ResolvedIssues.Count > 0)
            {
                sb.AppendLine("## 🟢 Resolved Issues (Confirmed Fixes)");
                foreach (var i in _diffResult.ResolvedIssues)
                {
                    sb.AppendLine($"- **{i.IssueName}** ({i.Category}) — Previously affected {i.AffectedCount} URLs");
                }
                sb.AppendLine();
            }

            if (_diffResult.PageScoreDiffs.Count > 0)
            {
                sb.AppendLine("## 📈 Page Score Changes");
                sb.AppendLine("| URL | Old Score | New Score | Delta | Status |");
                sb.AppendLine("| :--- | :--- | :--- | :--- | :--- |");
                foreach (var p in _diffResult.PageScoreDiffs)
                {
                    // Each URL is wrapped in backticks so it is shown as code rather than
                    // formatted as Markdown.
                    sb.AppendLine($"| `{p.Url}` | {p.OldScore} | {p.NewScore} | {p.ScoreDelta} | {p.Status} |");
                }
            }

            // WriteAllText replaces any existing file at the chosen path before the confirmation
            // shows that path.
            File.WriteAllText(dialog.FileName, sb.ToString());
            MessageBox.Show($"Comparison report saved to:\n{dialog.FileName}", "Export Completed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
