/*
 * Checks backup and restore, the storage figures and Clear All Data against the real database,
 * report folder and settings file. Because they replace shared state, the collection turns off
 * parallel runs. The backup test writes an audit report and saves settings, then archives them. It
 * then changes both and restores, checking that the report file and the setting return in memory
 * and on disk. The storage test clears everything first, adds known data, then compares the usage
 * figures before and after another clear.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>Clear All Data and restore replace the shared data and settings, so these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class BackupStorageCollection { public const string Name = "BackupStorage"; }

/// <summary>
/// Backup, restore, the storage metrics and Clear All Data as the settings view calls them,
/// with the HTML report an audit writes.
/// </summary>
[Collection(BackupStorageCollection.Name)]
public class BackupStorageTests
{
    /// <summary>
    /// Writes the HTML report for an empty audit and returns its file path, which the tests later
    /// look for in the archive and on disk.
    /// </summary>
    private static string WriteAuditReport() => HtmlExportService.AutoExport(new List<SiteAuditResult>(), new AuditSummary(), "https://reports.example.com/");

    [Fact]
    public async Task BackupHoldsTheAuditReportAndRestoreBringsBackTheReportAndTheSettings()
    {
        await DatabaseService.InitializeAsync(); // as the program's start does through the history
        string report = WriteAuditReport();
        bool sound = ApiSettings.Instance.PlayAuditCompleteSound;
        // Saving before the backup puts the current sound setting into the archive, so the restore
        // has a known value to bring back.
        ApiSettings.Instance.Save();
        string zip = Path.Combine(TestEnvironment.Root, "backup" + BackupRestoreService.BackupExtension);
        await BackupRestoreService.CreateBackupAsync(zip);
        Assert.Contains((await BackupRestoreService.ReadManifestOnlyAsync(zip)).Files, f => f.RelativePath == "reports/" + Path.GetFileName(report));

        // Deleting the report and saving the opposite setting makes any effect of the restore
        // visible.
        File.Delete(report);
        ApiSettings.Instance.PlayAuditCompleteSound = !sound;
        ApiSettings.Instance.Save();
        await BackupRestoreService.RestoreBackupAsync(zip);

        Assert.True(File.Exists(report));
        Assert.Equal(sound, ApiSettings.Instance.PlayAuditCompleteSound);
        // Saving again and then loading from disk shows the restored value was written to the
        // settings file, not only set on the instance.
        ApiSettings.Instance.Save();
        Assert.Equal(sound, ApiSettings.Load().PlayAuditCompleteSound);
    }

    [Fact]
    public async Task StorageCountsReportsAndSnapshotsAndClearAllRemovesThemAndShrinksTheDatabase()
    {
        var noBackup = new ClearAllDataOptions { CreateSafetyBackup = false };
        // Clearing without a safety backup first makes every count start from zero, whatever
        // earlier tests left behind.
        await StorageCleanupService.ClearAllDataAsync(noBackup);
        var project = await DatabaseService.GetOrCreateProjectAsync("https://storage.example.com/");
        await DatabaseService.CreateCrawlSessionAsync(project.Id, project.BaseUrl);
        await DatabaseService.CreateCrawlSessionAsync(project.Id, project.BaseUrl);
        // A one-million-character robots cache makes the database clearly larger than this string,
        // so the shrink after clearing can be measured against its length.
        string bulk = new('x', 1_000_000);
        await DatabaseService.SaveCachedRobotsAsync(project.Domain, bulk);
        WriteAuditReport();

        var before = await StorageCleanupService.GetStorageUsageAsync();
        var result = await StorageCleanupService.ClearAllDataAsync(noBackup);
        var after = await StorageCleanupService.GetStorageUsageAsync();

        Assert.Equal(2, before.TotalCrawlSnapshots);
        Assert.NotEqual(0, before.ReportsSizeBytes);
        // Exactly one report is expected, because the first clear removed any earlier ones.
        Assert.Equal(1, result.ReportsDeleted);
        Assert.True(after.DatabaseSizeBytes < bulk.Length);
        Assert.True(result.BytesFreed > bulk.Length);
    }
}
