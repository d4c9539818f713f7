/*
 * Handles the crawl history tab's buttons. Every handler does its work only when the view's
 * DataContext is a MainViewModel, and the row buttons also need a CrawlHistoryEntry as the
 * DataContext of the clicked element. Refresh reloads the list from the database. Load opens a
 * session in the audit tab. Compare picks a base session for the clicked entry and shows the diff
 * in a modal window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SEOTool.Services;
using SEOTool.ViewModels;

namespace SEOTool.Views;

public partial class CrawlHistoryView : UserControl
{
    public CrawlHistoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the DataContext is not a MainViewModel.
    /// </summary>
    private async void RefreshHistory_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            await viewModel.LoadHistoryFromDatabaseAsync();
        }
    }

    private async void LoadSnapshotFromHistory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is CrawlHistoryEntry entry && DataContext is MainViewModel vm)
        {
            // Entries with a session id of zero or less are ignored, so they cannot be opened.
            if (entry.SessionId > 0)
            {
                await vm.LoadSessionIntoAuditAsync(entry.SessionId);
                // Tab 2, the Site Audit workspace, is switched to only after loading completes, so
                // the audit view shows the loaded session.
                vm.SelectedTabIndex = 2;
            }
        }
    }

    private async void CompareSnapshotFromHistory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is CrawlHistoryEntry targetEntry && DataContext is MainViewModel vm)
        {
            if (targetEntry.SessionId <= 0) return;

            // Find the chronological predecessor (an earlier crawl session)
            var baseEntry = vm.CrawlHistory
                .Where(h => h.SessionId != targetEntry.SessionId && h.Date < targetEntry.Date)
                .OrderByDescending(h => h.Date)
                .FirstOrDefault();

            // Example: sessions dated days 1, 2 and 3. Comparing day 3 uses day 2 as base.
            // Comparing day 1 finds no earlier date, so the base is the first other entry in
            // CrawlHistory order, which is then newer than the target. Entries sharing the
            // target's date are skipped by the strict comparison.
            if (baseEntry == null)
            {
                // If no earlier session exists, let's look for ANY other session
                baseEntry = vm.CrawlHistory.FirstOrDefault(h => h.SessionId != targetEntry.SessionId);
            }

            if (baseEntry == null)
            {
                System.Windows.MessageBox.Show("At least two crawl snapshots are required to perform a comparison.\nRun another audit to compare snapshots.", "No Previous Snapshot", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var diff = await SnapshotDiffService.CompareSessionsAsync(baseEntry.SessionId, targetEntry.SessionId);
            // When no diff comes back, nothing is shown and the user gets no message.
            if (diff != null)
            {
                // The owner ties the modal diff window to the window hosting this view.
                var diffWindow = new SnapshotDiffWindow
                {
                    Owner = Window.GetWindow(this)
                };
                diffWindow.Populate(diff);
                diffWindow.ShowDialog();
            }
        }
    }
}
