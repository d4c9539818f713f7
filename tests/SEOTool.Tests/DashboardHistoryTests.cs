/*
 * Exercises the database and storage calls the main view model makes, in the order it makes them.
 * The first test creates a project and stores two scored crawl sessions. It then syncs projects,
 * reads the history and builds a comparison from the two newest sessions. The second test calls
 * all three clean-up entry points with a crawl flagged as running and checks that nothing is
 * removed. Both tests work on the database DatabaseService opens, which is shared by the process.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>
/// The data paths the main view model joins: crawl history and the dashboard comparison, and the
/// storage clean-up as the view model calls it while an audit runs.
/// </summary>
public class DashboardHistoryTests
{
    [Fact]
    public async Task HistoryListsTheProjectsSessionsNewestFirstAndTheDashboardComparesTheLastTwo()
    {
        const string url = "https://history.example.com/";
        var project = await DatabaseService.GetOrCreateProjectAsync(url);
        foreach (var score in new[] { 60, 75 })
        {
            // Sessions are created oldest first, scoring 60 then 75, so a newest-first listing
            // must return 75 before 60.
            int id = await DatabaseService.CreateCrawlSessionAsync(project.Id, url);
            await DatabaseService.UpdateCrawlSessionSummaryAsync(project.Id, id, new AuditSummary { OverallScore = score, TotalPages = 10 }, null, 3);
        }

        // LoadHistoryFromDatabaseAsync
        await DatabaseService.SyncProjectsFromCrawlSessionsAsync();
        Assert.Contains(await DatabaseService.GetAllProjectsAsync(), p => p.Id == project.Id);
        Assert.Equal(new[] { 75, 60 }, (await DatabaseService.GetCrawlSessionsAsync(project.Id)).Select(s => s.HealthScore));

        // LoadDashboardProjectComparisonAsync
        var sessions = await DatabaseService.GetCrawlSessionsForDomainAsync(project.Domain, project.Id);
        // The sessions come back newest first, so the first is the latest and the second the
        // previous. Skip(1).FirstOrDefault leaves PreviousSession null when only one session
        // exists. Here 75 minus 60 gives the expected delta of 15.
        var comparison = new CrawlComparisonModel { LatestSession = sessions.FirstOrDefault(), PreviousSession = sessions.Skip(1).FirstOrDefault() };
        Assert.Equal((75, 60, 15), (comparison.CurrentScore, comparison.PreviousScore, comparison.ScoreDelta));
    }

    [Fact]
    public async Task StorageCleanUpRefusesWhileACrawlRunsAndKeepsTheData()
    {
        var project = await DatabaseService.GetOrCreateProjectAsync("https://kept.example.com/");

        // All three calls are told a crawl is running. The project created just before is the
        // evidence that ClearAllDataAsync left the database alone.
        var scan = await StorageCleanupService.ScanTemporaryDataAsync(isCrawlActive: true);
        var clean = await StorageCleanupService.ClearTemporaryFilesSafelyAsync(isCrawlActive: true);
        var reset = await StorageCleanupService.ClearAllDataAsync(new ClearAllDataOptions { CreateSafetyBackup = false }, isCrawlActive: true);

        Assert.True(scan.IsCrawlActive);
        Assert.Equal(0, scan.DisposableFileCount);
        Assert.False(clean.Success);
        Assert.False(reset.Success);
        Assert.Contains(await DatabaseService.GetAllProjectsAsync(), p => p.Id == project.Id);
    }
}
