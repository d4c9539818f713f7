/*
 * Measures and frees the application's local storage. GetStorageUsageAsync sizes the SQLite
 * database with its write-ahead log, the disposable temporary files and the generated reports;
 * GetDisposableFiles is the single source of temporary file paths for that measure, the scan and
 * the cleanup. The scan and the temporary cleanup refuse to work while a crawl or export is
 * reported active, and the cleanup skips database, settings and report paths. ClearAllDataAsync
 * runs a fixed order: optional safety backup (whose failure aborts everything), usage measurement,
 * database purge and vacuum, report deletion, temporary cleanup, optional credential reset, then a
 * second measurement whose difference becomes the freed byte count. Most file and database errors
 * are caught and ignored so one unreadable file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Choices for ClearAllDataAsync. With the defaults a safety backup is made and credentials are
    /// kept; an empty or nonexistent SafetyBackupDirectory makes the backup go to a folder under
    /// the user's Documents directory.
    /// </summary>
    public class ClearAllDataOptions
    {
        public bool ResetApiCredentials { get; set; } = false;
        public bool CreateSafetyBackup { get; set; } = true;
        public string SafetyBackupDirectory { get; set; } = "";
    }

    /// <summary>
    /// Outcome of ClearAllDataAsync. Success reflects only the guards, the backup step and the
    /// database purge; SafetyBackupPath stays null when no backup was made, and BytesFreed is the
    /// measured drop in storage, not a sum of deleted file sizes.
    /// </summary>
    public class ClearAllDataResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string? SafetyBackupPath { get; set; }
        public int ProjectsCleared { get; set; }
        public int ReportsDeleted { get; set; }
        public long BytesFreed { get; set; }
    }

    /// <summary>
    /// Result of ScanTemporaryDataAsync; when either active flag is set, the counts and
    /// descriptions stay at zero and empty.
    /// </summary>
    public class CleanupScanResult
    {
        public int DisposableFileCount { get; set; }
        public long DisposableSizeBytes { get; set; }
        public bool IsCrawlActive { get; set; }
        public bool IsExportActive { get; set; }
        public List<string> FileDescriptions { get; set; } = new List<string>();

        /// <summary>
        /// Sizes are shown in mebibytes: 3,145,728 bytes divided by 1024 twice give 3.00, so three
        /// such bytes across 3 files read "3 files (3.00 MB)".
        /// </summary>
        public string DisplaySummary => DisposableFileCount > 0
            ? $"{DisposableFileCount} files ({DisposableSizeBytes / 1024.0 / 1024.0:F2} MB)"
            : "0 disposable files (0.00 MB)";

        /// <summary>
        /// FileCount and TotalBytesFormatted are read-only aliases of the same data under other
        /// names.
        /// </summary>
        public int FileCount => DisposableFileCount;
        public string TotalBytesFormatted => $"{DisposableSizeBytes / 1024.0 / 1024.0:F2} MB";
    }

    /// <summary>
    /// Outcome of ClearTemporaryFilesSafelyAsync. SkippedLockedCount counts files whose deletion
    /// threw, for any reason, not files left out by the protected-path filter; the four computed
    /// properties repeat the stored values under other names.
    /// </summary>
    public class CleanupExecutionReport
    {
        public bool Success { get; set; }
        public int DeletedFilesCount { get; set; }
        public long BytesFreed { get; set; }
        public int SkippedLockedCount { get; set; }
        public string Message { get; set; } = "";

        public string BytesFreedDisplay => $"{BytesFreed / 1024.0 / 1024.0:F2} MB";
        public int DeletedFileCount => DeletedFilesCount;
        public string BytesFreedFormatted => BytesFreedDisplay;
        public int SkippedFileCount => SkippedLockedCount;
    }

    public static class StorageCleanupService
    {
        /// <summary>
        /// Runs on a thread-pool thread because it does synchronous file and database I/O. Each
        /// stage catches its own errors, so a failed stage leaves its unset fields at their
        /// defaults while later stages still run.
        /// </summary>
        public static async Task<StorageUsageInfo> GetStorageUsageAsync()
        {
            return await Task.Run(() =>
            {
                var info = new StorageUsageInfo();

                // 1. SQLite Database size
                string dbPath = DatabaseService.DatabasePath;
                if (File.Exists(dbPath))
                {
                    try
                    {
                        var fi = new FileInfo(dbPath);
                        long size = fi.Length;

                        // The -wal file holds committed pages not yet moved into the main file, so
                        // it is added to get the database's real footprint; the -shm file is not
                        // counted.
                        string walPath = dbPath + "-wal";
                        if (File.Exists(walPath))
                        {
                            size += new FileInfo(walPath).Length;
                        }
                        info.DatabaseSizeBytes = size;

                        using var conn = new SqliteConnection($"Data Source={dbPath}");
                        conn.Open();
                        using var countCmd = conn.CreateCommand();
                        countCmd.CommandText = "SELECT COUNT(*) FROM crawl_sessions;";
                        // Opens a separate connection only to count crawl sessions; if the query
                        // fails, the exception lands in the empty catch and the size already
                        // stored is kept.
                        info.TotalCrawlSnapshots = Convert.ToInt32(countCmd.ExecuteScalar());
                    }
                    catch
                    {
                    }
                }

                // 2. Temporary cache files size
                var tempFiles = GetDisposableFiles();
                long tempTotal = 0;
                // Files that vanish or cannot be read between listing and sizing are skipped, so
                // the total covers only files that could be measured.
                foreach (var f in tempFiles)
                {
                    try
                    {
                        tempTotal += new FileInfo(f).Length;
                    }
                    catch
                    {
                    }
                }
                info.TemporaryFilesSizeBytes = tempTotal;

                // 3. Generated Reports directory size
                string reportsDir = HtmlExportService.ReportsFolder;

                if (Directory.Exists(reportsDir))
                {
                    try
                    {
                        // Recurses into subfolders; one unreadable file is skipped, while a
                        // failure to list the folder leaves ReportsSizeBytes at zero.
                        var files = Directory.GetFiles(reportsDir, "*.*", SearchOption.AllDirectories);
                        long reportsTotal = 0;
                        foreach (var f in files)
                        {
                            try
                            {
                                reportsTotal += new FileInfo(f).Length;
                            }
                            catch
                            {
                            }
                        }
                        info.ReportsSizeBytes = reportsTotal;
                    }
                    catch
                    {
                    }
                }

                return info;
            });
        }

        /// <summary>
        /// Collects candidate temporary files from three places, each in its own try so a failure
        /// in one does not hide the others. The system temp folder is searched only at its top
        /// level and only for the two name prefixes, while the application's Temp and Caches
        /// folders are searched recursively with every file included. Paths are returned
        /// unfiltered; protected files are excluded only later, during deletion.
        /// </summary>
        public static List<string> GetDisposableFiles()
        {
            var files = new List<string>();

            // System temporary directory with bravevex_ or seotool_ prefixes
            string sysTemp = Path.GetTempPath();
            try
            {
                if (Directory.Exists(sysTemp))
                {
                    files.AddRange(Directory.GetFiles(sysTemp, "bravevex_*"));
                    files.AddRange(Directory.GetFiles(sysTemp, "seotool_*"));
                }
            }
            catch
            {
            }

            // AppData Temp directory
            string appTemp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SEOTool",
                "Temp");
            try
            {
                if (Directory.Exists(appTemp))
                {
                    files.AddRange(Directory.GetFiles(appTemp, "*.*", SearchOption.AllDirectories));
                }
            }
            catch
            {
            }

            // AppData Caches directory (if utilized)
            string appCache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SEOTool",
                "Caches");
            try
            {
                if (Directory.Exists(appCache))
                {
                    files.AddRange(Directory.GetFiles(appCache, "*.*", SearchOption.AllDirectories));
                }
            }
            catch
            {
            }

            return files;
        }

        /// <summary>
        /// Read-only preview of what ClearTemporaryFilesSafelyAsync would target; it returns before
        /// listing any files when a crawl or export is active. DisposableFileCount counts every
        /// listed path, while FileDescriptions and the byte total include only files whose size
        /// could be read, so the count can exceed the number of descriptions. The list is not
        /// passed through the protected-path filter, so it can include files the cleanup later
        /// keeps.
        /// </summary>
        public static async Task<CleanupScanResult> ScanTemporaryDataAsync(bool isCrawlActive = false, bool isExportActive = false)
        {
            return await Task.Run(() =>
            {
                var result = new CleanupScanResult
                {
                    IsCrawlActive = isCrawlActive,
                    IsExportActive = isExportActive
                };

                if (isCrawlActive || isExportActive)
                {
                    return result;
                }

                var files = GetDisposableFiles();
                long totalBytes = 0;

                foreach (var f in files)
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        totalBytes += fi.Length;
                        // Each description shows the name with its size in KiB to one decimal
                        // place, for example a 2,560-byte file as "name (2.5 KB)".
                        result.FileDescriptions.Add($"{fi.Name} ({fi.Length / 1024.0:F1} KB)");
                    }
                    catch
                    {
                    }
                }

                result.DisposableFileCount = files.Count;
                result.DisposableSizeBytes = totalBytes;
                return result;
            });
        }

        /// <summary>
        /// Deletes the listed temporary files and then every subfolder of the application's Temp
        /// folder. The crawl check runs before the export check, so when both are active the
        /// message names the crawl. Once past those checks the report is always marked successful,
        /// however many files could not be deleted.
        /// </summary>
        public static async Task<CleanupExecutionReport> ClearTemporaryFilesSafelyAsync(bool isCrawlActive = false, bool isExportActive = false)
        {
            return await Task.Run(() =>
            {
                var report = new CleanupExecutionReport();

                if (isCrawlActive)
                {
                    report.Success = false;
                    report.Message = "Cannot clear temporary files while a Site Audit is actively running.";
                    return report;
                }

                if (isExportActive)
                {
                    report.Success = false;
                    report.Message = "Cannot clear temporary files while a report export is actively running.";
                    return report;
                }

                var disposableFiles = GetDisposableFiles();
                int deletedCount = 0;
                long bytesFreed = 0;
                int skippedCount = 0;

                foreach (var file in disposableFiles)
                {
                    // Backslashes become forward slashes and the path is lower-cased so the checks
                    // below match regardless of separator style or letter case, for example
                    // C:\Data\Reports\a.html contains "/reports/".
                    string lowerPath = file.Replace('\\', '/').ToLowerInvariant();

                    // Skip SQLite DB files, WAL, SHM, config, or reports directory
                    if (lowerPath.EndsWith(".db") ||
                        lowerPath.EndsWith(".db-wal") ||
                        lowerPath.EndsWith(".db-shm") ||
                        lowerPath.Contains("/reports/") ||
                        lowerPath.EndsWith("settings.json") ||
                        lowerPath.EndsWith("appsettings.json"))
                    {
                        // Protected files are left in place without being counted as deleted or
                        // skipped.
                        continue;
                    }

                    try
                    {
                        var fi = new FileInfo(file);
                        // Size is read before deleting and added only after Delete returns, so a
                        // file that fails to delete adds nothing to bytesFreed.
                        long size = fi.Length;
                        fi.Delete();
                        deletedCount++;
                        bytesFreed += size;
                    }
                    catch (IOException)
                    {
                        // All three exception branches do the same thing: the file is counted as
                        // skipped and the loop moves on, so a locked file never stops the cleanup.
                        skippedCount++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        skippedCount++;
                    }
                    catch (Exception)
                    {
                        skippedCount++;
                    }
                }

                // Clean subdirectories inside AppData Temp if any are empty
                string appTemp = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SEOTool",
                    "Temp");
                if (Directory.Exists(appTemp))
                {
                    try
                    {
                        var subDirs = Directory.GetDirectories(appTemp);
                        foreach (var subDir in subDirs)
                        {
                            try
                            {
                                // Every subfolder is removed with all its contents, empty or not;
                                // deletion failures are ignored and nothing removed here is
                                // counted in the report.
                                Directory.Delete(subDir, recursive: true);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                report.Success = true;
                report.DeletedFilesCount = deletedCount;
                report.BytesFreed = bytesFreed;
                report.SkippedLockedCount = skippedCount;
                // For example 12 files totalling 5,242,880 bytes with 2 failures give "Cleaned 12
                // temporary files (5.00 MB freed). (2 locked files retained safely)".
                report.Message = $"Cleaned {deletedCount} temporary files ({bytesFreed / 1024.0 / 1024.0:F2} MB freed)." +
                                 (skippedCount > 0 ? $" ({skippedCount} locked files retained safely)" : "");

                return report;
            });
        }

        /// <summary>
        /// Resets the application to an empty state on a thread-pool thread; the async lambda lets
        /// it await the backup and the other service calls. progress, when given, receives stage
        /// updates at fixed percentages between 5 and 100.
        /// </summary>
        public static async Task<ClearAllDataResult> ClearAllDataAsync(ClearAllDataOptions options, bool isCrawlActive = false, bool isExportActive = false, IProgress<OperationProgressReport>? progress = null)
        {
            return await Task.Run(async () =>
            {
                var totalTimer = Stopwatch.StartNew();
                var result = new ClearAllDataResult();

                if (isCrawlActive)
                {
                    result.Success = false;
                    result.Message = "Cannot clear application data while a Site Audit is actively running. Please stop the crawl first.";
                    return result;
                }

                if (isExportActive)
                {
                    result.Success = false;
                    result.Message = "Cannot clear application data while an export is running.";
                    return result;
                }

                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Clear All Application Data",
                    StageStatus = "Preparing data reset...",
                    DetailMessage = "Verifying database locks and active background jobs...",
                    ProgressPercentage = 5.0,
                    ElapsedTime = totalTimer.Elapsed
                });

                // 1. Create mandatory pre-reset safety backup archive
                if (options.CreateSafetyBackup)
                {
                    try
                    {
                        // A custom folder is used only if it is non-blank and already exists;
                        // otherwise the default folder is created if needed.
                        string backupDir = !string.IsNullOrWhiteSpace(options.SafetyBackupDirectory) && Directory.Exists(options.SafetyBackupDirectory)
                            ? options.SafetyBackupDirectory
                            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BraveVex_Backups");

                        if (!Directory.Exists(backupDir))
                        {
                            Directory.CreateDirectory(backupDir);
                        }

                        // The local time stamp to the second keeps successive backups from
                        // overwriting each other unless two resets start in the same second.
                        string safetyBackupPath = Path.Combine(backupDir, $"BraveVex_PreResetSafetyBackup_{DateTime.Now:yyyyMMdd_HHmmss}.bravevex-backup.zip");

                        progress?.Report(new OperationProgressReport
                        {
                            OperationName = "Clear All Application Data",
                            StageStatus = "Creating safety backup archive...",
                            DetailMessage = $"Saving current state to {Path.GetFileName(safetyBackupPath)}...",
                            ProgressPercentage = 20.0,
                            ElapsedTime = totalTimer.Elapsed
                        });

                        await BackupRestoreService.CreateBackupAsync(safetyBackupPath);
                        result.SafetyBackupPath = safetyBackupPath;
                    }
                    catch (Exception bEx)
                    {
                        // Any failure while choosing the folder or writing the backup returns
                        // before anything is deleted, so with backups enabled data is removed only
                        // after CreateBackupAsync has returned without error.
                        result.Success = false;
                        result.Message = $"Safety backup failed ({bEx.Message}). Aborting data reset to prevent data loss.";
                        return result;
                    }
                }

                // Measure size before clearing
                var initialUsage = await GetStorageUsageAsync();

                // 2. Clear all actively running database transactions and reset tables
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Clear All Application Data",
                    StageStatus = "Purging database records...",
                    DetailMessage = "Deleting crawl sessions, audit issues, page caches, and projects...",
                    ProgressPercentage = 50.0,
                    ElapsedTime = totalTimer.Elapsed
                });

                // Holds the database error so file cleanup can still run and the final message and
                // Success can report it.
                string? dbPurgeError = null;
                string dbPath = DatabaseService.DatabasePath;
                // When the database file does not exist, this block is skipped and the purge
                // counts as successful with zero projects.
                if (File.Exists(dbPath))
                {
                    try
                    {
                        using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                        {
                            conn.Open();

                            // Checkpoint and truncate WAL first to release file locks
                            using (var checkpointCmd = conn.CreateCommand())
                            {
                                checkpointCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                                checkpointCmd.ExecuteNonQuery();
                            }

                            using (var countCmd = conn.CreateCommand())
                            {
                                countCmd.CommandText = "SELECT COUNT(*) FROM projects;";
                                // Projects are counted before the deletes so the result can report
                                // how many were removed.
                                result.ProjectsCleared = Convert.ToInt32(countCmd.ExecuteScalar());
                            }

                            using (var deleteCmd = conn.CreateCommand())
                            {
                                // There is no explicit transaction, so each DELETE commits on its
                                // own. If one fails, for example on a missing table, the earlier
                                // deletes stay done, the remaining ones and VACUUM are skipped,
                                // and the catch below records the error. Projects, crawl_sessions
                                // and crawl_pages are emptied after the tables listed before them.
                                deleteCmd.CommandText = @"
                                DELETE FROM background_jobs;
                                DELETE FROM bing_backlinks;
                                DELETE FROM bing_cache;
                                DELETE FROM rank_tracked_keywords;
                                DELETE FROM robots_cache;
                                DELETE FROM crawl_schemas;
                                DELETE FROM crawl_images;
                                DELETE FROM crawl_internal_links;
                                DELETE FROM gsc_cached_daily;
                                DELETE FROM gsc_cached_queries;
                                DELETE FROM audit_issues;
                                DELETE FROM crawl_pages;
                                DELETE FROM crawl_sessions;
                                DELETE FROM projects;
                            ";
                                deleteCmd.ExecuteNonQuery();
                            }

                            // Vacuum database to reclaim and clear disk space
                            progress?.Report(new OperationProgressReport
                            {
                                OperationName = "Clear All Application Data",
                                StageStatus = "Optimizing storage...",
                                DetailMessage = "Running SQLite VACUUM to reclaim disk space...",
                                ProgressPercentage = 75.0,
                                ElapsedTime = totalTimer.Elapsed
                            });

                            using (var vacuumCmd = conn.CreateCommand())
                            {
                                vacuumCmd.CommandText = "VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
                                // VACUUM rewrites the file to drop the freed pages; in WAL mode it
                                // writes them to the -wal file, which the checkpoint moves into
                                // the .db file and empties. Without them the .db file would keep
                                // its size after the deletes.
                                vacuumCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception dbEx)
                    {
                        dbPurgeError = dbEx.Message;
                        // Continue file cleanup if db-level purge fails
                    }
                }

                // 3. Clear generated reports directory
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Clear All Application Data",
                    StageStatus = "Removing saved reports...",
                    DetailMessage = "Cleaning generated PDF, HTML, and CSV reports directory...",
                    ProgressPercentage = 85.0,
                    ElapsedTime = totalTimer.Elapsed
                });

                string reportsDir = HtmlExportService.ReportsFolder;

                int reportsDeleted = 0;
                // Only files are deleted; the reports folder and its subfolders stay. Files that
                // cannot be deleted are left in place and not counted.
                if (Directory.Exists(reportsDir))
                {
                    try
                    {
                        var files = Directory.GetFiles(reportsDir, "*.*", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            try
                            {
                                File.Delete(file);
                                reportsDeleted++;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                result.ReportsDeleted = reportsDeleted;

                // 4. Clear temporary file caches
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Clear All Application Data",
                    StageStatus = "Purging temporary cache files...",
                    DetailMessage = "Removing cached DOM trees and temp images...",
                    ProgressPercentage = 92.0,
                    ElapsedTime = totalTimer.Elapsed
                });

                // Both flags are passed as false because the guards at the top already returned
                // when either was set. The returned report is discarded, so temporary-file
                // failures affect neither Success nor the message.
                await ClearTemporaryFilesSafelyAsync(isCrawlActive: false, isExportActive: false);

                // 5. Reset API credentials & GSC OAuth tokens if requested
                if (options.ResetApiCredentials)
                {
                    progress?.Report(new OperationProgressReport
                    {
                        OperationName = "Clear All Application Data",
                        StageStatus = "Resetting credentials...",
                        DetailMessage = "Clearing API keys and Search Console OAuth tokens...",
                        ProgressPercentage = 97.0,
                        ElapsedTime = totalTimer.Elapsed
                    });

                    try
                    {
                        // Blanks the stored keys, passwords and OAuth values on the shared
                        // settings instance and persists them with Save; any exception here is
                        // swallowed and does not change Success.
                        var settings = ApiSettings.Instance;
                        settings.DataForSeoLogin = "";
                        settings.DataForSeoPassword = "";
                        settings.ValueSerpKey = "";
                        settings.SerpApiKey = "";
                        settings.OpenPrEmail = "";
                        settings.BingApiKey = "";
                        settings.OpenPageRankApiKey = "";
                        settings.GoogleApiKey = "";

                        // Wipe GSC tokens
                        settings.GscClientId = "";
                        settings.GscClientSecret = "";
                        settings.GscAccessToken = "";
                        settings.GscRefreshToken = "";
                        settings.GscUserEmail = "";
                        settings.GscSelectedSite = "";

                        settings.Save();
                    }
                    catch
                    {
                    }
                }

                // Measure final storage usage
                var finalUsage = await GetStorageUsageAsync();
                // Freed bytes are the drop in the three measured areas between before and after,
                // clamped at zero. For example 10 MB of database, 2 MB of reports and 1 MB of
                // temporary files shrinking to 3 MB, 0 and 0 give 10 MB freed.
                long actualFreed = Math.Max(0, (initialUsage.DatabaseSizeBytes + initialUsage.ReportsSizeBytes + initialUsage.TemporaryFilesSizeBytes) - (finalUsage.DatabaseSizeBytes + finalUsage.ReportsSizeBytes + finalUsage.TemporaryFilesSizeBytes));
                result.BytesFreed = actualFreed;

                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Clear All Application Data",
                    StageStatus = "Reset Complete",
                    DetailMessage = "Local application data has been successfully cleared.",
                    ProgressPercentage = 100.0,
                    ElapsedTime = totalTimer.Elapsed
                });

                // Success is false if the database purge failed, but stays true even if any file
                // deletion failed.
                result.Success = dbPurgeError == null;
                // With 4 projects, 7 reports, 10,485,760 bytes freed and credentials kept, the
                // message reads "Cleared 4 projects, 7 stored reports, and purged crawl history.
                // Freed 10.00 MB. API credentials were preserved."
                result.Message = (dbPurgeError == null
                                    ? $"Cleared {result.ProjectsCleared} projects, {reportsDeleted} stored reports, and purged crawl history. "
                                    : $"Database purge failed ({dbPurgeError}); database records may remain. Deleted {reportsDeleted} stored reports. ") +
                                 $"Freed {actualFreed / 1024.0 / 1024.0:F2} MB." +
                                 (options.ResetApiCredentials ? " API credentials were also reset." : " API credentials were preserved.");

                return result;
            });
        }
    }
}
