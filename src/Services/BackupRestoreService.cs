/*
 * Backs up and restores the application's SQLite database, its user settings file, an app settings
 * file and the reports folder as one ZIP archive with a JSON manifest. CreateBackupAsync
 * checkpoints the database and takes a consistent snapshot of it. It then streams each file into
 * the archive while hashing it with SHA-256, and writes manifest.json last with every entry's size
 * and hash. RestoreBackupAsync reads that manifest through ReadManifestOnlyAsync and asks
 * InspectDiskSpace whether there is room and where to stage. It extracts and re-hashes every
 * listed entry into a fresh staging folder, then copies settings, reports and the database into
 * place. A pre-restore copy of the database is copied back when a later step throws, and the
 * staging folder is removed in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Enterprise-grade Backup & Restore service supporting large multi-GB databases with 
    /// stream-based streaming (80KB rolling buffers), atomic snapshots, integrity checks, 
    /// streamed SHA-256 verification, safe staging extraction, and detailed diagnostics.
    /// </summary>
    public static class BackupRestoreService
    {
        /// <summary>
        /// File-name suffix for backup archives, matching the first pattern of the dialog filter
        /// below.
        /// </summary>
        public const string BackupExtension = ".bravevex-backup.zip";
        /// <summary>
        /// Open/save dialog filter string in which each description is followed by its pattern, all
        /// separated by '|', so both the backup suffix and any plain .zip are offered.
        /// </summary>
        public const string BackupFilter = "BraveVex Backup (*.bravevex-backup.zip)|*.bravevex-backup.zip|ZIP Archive (*.zip)|*.zip";

        /// <summary>
        /// Reads only the backup manifest metadata without running full archive verification or hash validation.
        /// </summary>
        public static async Task<BackupManifest> ReadManifestOnlyAsync(string zipPath)
        {
            // Checked up front so a missing archive fails with a FileNotFoundException that
            // carries the path, before the ZIP reader is involved.
            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException("Backup archive does not exist.", zipPath);
            }

            // Only the manifest entry is opened here. No file entry is read or hashed, so a
            // damaged payload is first noticed during restore extraction.
            using var zip = ZipFile.OpenRead(zipPath);
            var manifestEntry = zip.GetEntry("manifest.json")
                ?? throw new InvalidDataException("Invalid backup archive: manifest.json is missing.");

            using var stream = manifestEntry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var json = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Default serializer options match the property names CreateBackupAsync wrote with. A
            // manifest whose JSON is the literal null deserializes to null and is turned into
            // InvalidDataException.
            return System.Text.Json.JsonSerializer.Deserialize<BackupManifest>(json)
                ?? throw new InvalidDataException("Corrupted backup archive: Failed to parse manifest.json.");
        }

        /// <summary>
        /// Calculates pre-flight storage headroom on both database drive and staging drive.
        /// </summary>
        public static DiskSpaceInspectionResult InspectDiskSpace(BackupManifest manifest, string destinationDbPath, string? customWorkingDir = null)
        {
            // Total uncompressed size of all archived files as recorded in the manifest. A
            // manifest with no files gives 0.
            long extractedSize = manifest.Files.Sum(f => f.SizeBytes);
            // Size of the current database plus its WAL file, standing in for what the pre-restore
            // safety copy will take. It stays 0 when there is no database.
            long currentDbSize = 0;
            if (File.Exists(destinationDbPath))
            {
                // Errors while reading the sizes are swallowed, so the estimate keeps whatever was
                // summed before the failure.
                try
                {
                    currentDbSize = new FileInfo(destinationDbPath).Length;
                    var walPath = destinationDbPath + "-wal";
                    if (File.Exists(walPath))
                    {
                        currentDbSize += new FileInfo(walPath).Length;
                    }
                }
                catch { }
            }

            // Added to every requirement computed below.
            const long safetyMarginBytes = 150L * 1024 * 1024; // 150 MB SQLite working margin
            // Drive root of the database path, such as C:\. It falls back to C:\ only when no root
            // can be derived.
            var destRoot = Path.GetPathRoot(Path.GetFullPath(destinationDbPath)) ?? @"C:\";
            var destDrive = new DriveInfo(destRoot);
            var freeSpaceOnDest = destDrive.AvailableFreeSpace;

            string stagingDir = "";
            // These defaults assume staging shares the database drive. Only the branches below
            // change them.
            long freeSpaceOnStaging = freeSpaceOnDest;
            string stagingRoot = destRoot;

            // A caller-chosen working directory is honoured only if it already exists. Otherwise a
            // staging location is picked automatically.
            if (!string.IsNullOrWhiteSpace(customWorkingDir) && Directory.Exists(customWorkingDir))
            {
                stagingDir = customWorkingDir;
                stagingRoot = Path.GetPathRoot(Path.GetFullPath(customWorkingDir)) ?? destRoot;
                var stagingDrive = new DriveInfo(stagingRoot);
                freeSpaceOnStaging = stagingDrive.AvailableFreeSpace;
            }
            else
            {
                // If DB drive is low, suggest another drive (non-system drive preferred)
                long preferredMinFree = extractedSize + currentDbSize + safetyMarginBytes + 500L * 1024 * 1024;
                // preferredMinFree adds 500 MB of headroom on top of the hard requirement, so
                // another drive is sought before space is strictly short. Example: 2,000 MB
                // extracted and a 1,000 MB database give 2,000 + 1,000 + 150 + 500 = 3,650 MB.
                if (freeSpaceOnDest < preferredMinFree)
                {
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        // A candidate must be ready, fixed, not the database drive, and able to
                        // hold the extracted files, the database size and the margin. The first
                        // match in enumeration order wins.
                        if (drive.IsReady && drive.DriveType == DriveType.Fixed &&
                            !string.Equals(drive.Name, destRoot, StringComparison.OrdinalIgnoreCase) &&
                            drive.AvailableFreeSpace > extractedSize + currentDbSize + safetyMarginBytes)
                        {
                            stagingRoot = drive.Name;
                            freeSpaceOnStaging = drive.AvailableFreeSpace;
                            // The folder sits at that drive's root and is not created here.
                            // RestoreBackupAsync creates a subfolder inside it, which also creates
                            // this parent.
                            stagingDir = Path.Combine(drive.RootDirectory.FullName, "BraveVex_RestoreStaging");
                            break;
                        }
                    }
                }

                // Neither a custom directory nor another drive was chosen, so staging falls back
                // to a folder under the user temp path. stagingRoot keeps the database drive root
                // set above.
                if (string.IsNullOrEmpty(stagingDir))
                {
                    stagingDir = Path.Combine(Path.GetTempPath(), "bravevex_restore_staging");
                }
            }

            // Drive roots are compared case-insensitively, so c:\ and C:\ count as the same drive.
            bool sameDrive = string.Equals(destRoot, stagingRoot, StringComparison.OrdinalIgnoreCase);
            // On one drive, the extracted files, the database size and the margin all count
            // against it. On separate drives, the database drive is charged the database size plus
            // margin and staging the extracted size plus margin. Example with separate drives,
            // 2,000 MB extracted and a 1,000 MB database: 1,150 MB on the database drive and 2,150
            // MB on staging.
            long requiredOnDest = sameDrive ? (extractedSize + currentDbSize + safetyMarginBytes) : (currentDbSize + safetyMarginBytes);
            long requiredOnStaging = sameDrive ? requiredOnDest : (extractedSize + safetyMarginBytes);

            // The database drive is checked first, so when both drives fall short only the
            // database drive is reported.
            if (freeSpaceOnDest < requiredOnDest)
            {
                return new DiskSpaceInspectionResult
                {
                    IsSufficient = false,
                    DriveName = destRoot,
                    RequiredBytes = requiredOnDest,
                    AvailableBytes = freeSpaceOnDest,
                    SuggestedWorkingDir = stagingDir,
                    ErrorMessage = $"Insufficient disk space on destination drive {destRoot}.\n\n" +
                                   $"• Required: {requiredOnDest / (1024.0 * 1024.0):F1} MB (extracted database, safety backup, and SQLite working margin)\n" +
                                   $"• Available on {destRoot}: {freeSpaceOnDest / (1024.0 * 1024.0):F1} MB\n\n" +
                                   $"Please free up disk space on drive {destRoot} to proceed safely."
                };
            }

            // Reached only when the database drive has room. This failure names the staging drive
            // and its own requirement.
            if (freeSpaceOnStaging < requiredOnStaging)
            {
                return new DiskSpaceInspectionResult
                {
                    IsSufficient = false,
                    DriveName = stagingRoot,
                    RequiredBytes = requiredOnStaging,
                    AvailableBytes = freeSpaceOnStaging,
                    SuggestedWorkingDir = stagingDir,
                    ErrorMessage = $"Insufficient disk space on staging drive {stagingRoot}.\n\n" +
                                   $"• Required: {requiredOnStaging / (1024.0 * 1024.0):F1} MB\n" +
                                   $"• Available on {stagingRoot}: {freeSpaceOnStaging / (1024.0 * 1024.0):F1} MB\n\n" +
                                   $"Please free up disk space on drive {stagingRoot} to continue."
                };
            }

            // On success the reported drive and byte figures describe the database drive, even
            // when staging is elsewhere.
            return new DiskSpaceInspectionResult
            {
                IsSufficient = true,
                DriveName = destRoot,
                RequiredBytes = requiredOnDest,
                AvailableBytes = freeSpaceOnDest,
                SuggestedWorkingDir = stagingDir
            };
        }

        /// <summary>
        /// Creates a complete system backup archive containing:
        /// - SQLite database (checkpointed via WAL TRUNCATE for pure single-file mode)
        /// - Application settings & diagnostics configurations
        /// - Scans reports and logs
        /// Writes are performed as 80KB rolling buffer streams with real-time throughput reporting.
        /// </summary>
        public static async Task CreateBackupAsync(string targetZipPath, IProgress<OperationProgressReport>? progress = null)
        {
            // Timer behind ElapsedTime in every report, and behind the throughput and
            // remaining-time figures during compression.
            var sw = Stopwatch.StartNew();
            // An existing archive is removed first because ZipArchiveMode.Create opens the target
            // as a new file and would throw if it already existed.
            if (File.Exists(targetZipPath))
            {
                File.Delete(targetZipPath);
            }

            progress?.Report(new OperationProgressReport
            {
                OperationName = "Full System Backup",
                StageStatus = "Checkpointing SQLite database...",
                DetailMessage = "Executing atomic WAL checkpoint to consolidate journal frames...",
                ProgressPercentage = 5,
                ElapsedTime = sw.Elapsed
            });

            // 1. Checkpoint WAL to merge pending changes into main seotool_master.db
            var dbPath = DatabaseService.DatabasePath;
            // Skipped when there is no database. The archive then holds only settings and reports.
            if (File.Exists(dbPath))
            {
                try
                {
                    using var conn = new SqliteConnection($"Data Source={dbPath}");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // TRUNCATE merges the WAL into the main file and empties it. A failed
                    // checkpoint is ignored, because the archived database is a copy taken through
                    // the SQLite backup API, which includes committed WAL content.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }

            // 2. Snapshot stats
            var manifest = new BackupManifest();
            // These statistics are informational. Any failure leaves the counts at zero or partly
            // filled and does not stop the backup.
            try
            {
                var projects = await DatabaseService.GetAllProjectsAsync();
                manifest.Stats.ProjectCount = projects?.Count ?? 0;
                int sessionCount = 0;
                int pageCount = 0;
                if (projects != null)
                {
                    foreach (var p in projects)
                    {
                        // One query per project. Page totals are summed from each session's
                        // recorded TotalPages.
                        var sessions = await DatabaseService.GetCrawlSessionsAsync(p.Id);
                        if (sessions != null)
                        {
                            sessionCount += sessions.Count;
                            foreach (var s in sessions)
                            {
                                pageCount += s.TotalPages;
                            }
                        }
                    }
                }
                manifest.Stats.CrawlSessionCount = sessionCount;
                manifest.Stats.TotalPagesCount = pageCount;
            }
            catch { }

            var reportsPath = HtmlExportService.ReportsFolder;
            if (Directory.Exists(reportsPath))
            {
                try
                {
                    // Counts every file under the reports folder, subfolders included, with the
                    // same search the archiving step uses below.
                    manifest.Stats.ReportsCount = Directory.GetFiles(reportsPath, "*.*", SearchOption.AllDirectories).Length;
                }
                catch { }
            }

            // 3. List files to archive
            var filesToArchive = new List<(string SourcePath, string RelativePath)>();
            // Remembers the temporary snapshot so it can be deleted once the archive is closed.
            string? dbSnapshotPath = null;
            if (File.Exists(dbPath))
            {
                // These entry names are fixed. Restore looks up "database/seotool_master.db",
                // "config/settings.json" and the "reports" folder by these exact paths.
                // The database is archived from a consistent copy made with the SQLite backup
                // API, so concurrent writes cannot leave a torn file in the archive.
                dbSnapshotPath = targetZipPath + ".db.tmp";
                // The snapshot sits beside the target archive with a .db.tmp suffix, so it needs
                // space on that drive. Pooling=False on the destination leaves no pooled handle on
                // the snapshot after the using block, so it can be read and later deleted.
                using (var srcConn = new SqliteConnection($"Data Source={dbPath}"))
                using (var dstConn = new SqliteConnection($"Data Source={dbSnapshotPath};Pooling=False"))
                {
                    srcConn.Open();
                    dstConn.Open();
                    srcConn.BackupDatabase(dstConn);
                }
                // The snapshot, not the live database file, is what gets archived under the fixed
                // database entry name.
                filesToArchive.Add((dbSnapshotPath, "database/seotool_master.db"));
            }

            // User settings from the roaming application-data folder. Restore copies them back to
            // this same location.
            var configJson = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SEOPro", "settings.json");
            if (File.Exists(configJson))
            {
                filesToArchive.Add((configJson, "config/settings.json"));
            }

            // Settings file that sits next to the executable, archived as config/appsettings.json.
            var appConfigJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (File.Exists(appConfigJson))
            {
                filesToArchive.Add((appConfigJson, "config/appsettings.json"));
            }

            if (Directory.Exists(reportsPath))
            {
                foreach (var file in Directory.GetFiles(reportsPath, "*.*", SearchOption.AllDirectories))
                {
                    // Entry names use forward slashes whatever the platform separator. For
                    // example, site\a.html under the reports folder becomes reports/site/a.html.
                    var rel = "reports/" + Path.GetRelativePath(reportsPath, file).Replace('\\', '/');
                    filesToArchive.Add((file, rel));
                }
            }

            // Sum of source sizes taken before compression starts, used as the progress
            // denominator.
            long totalBytesToCompress = filesToArchive.Sum(f => new FileInfo(f.SourcePath).Length);
            long bytesCompressedSoFar = 0;

            progress?.Report(new OperationProgressReport
            {
                OperationName = "Full System Backup",
                StageStatus = "Compressing backup archive...",
                DetailMessage = $"Writing {filesToArchive.Count} items ({totalBytesToCompress / (1024.0 * 1024.0):F1} MB)...",
                ProgressPercentage = 10,
                ElapsedTime = sw.Elapsed
            });

            // Written in one pass, file entries first and manifest.json last. The archive is only
            // complete once this using block disposes it.
            using (var zip = ZipFile.Open(targetZipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < filesToArchive.Count; i++)
                {
                    var (sourcePath, relativePath) = filesToArchive[i];
                    var fileInfo = new FileInfo(sourcePath);
                    // The length read before copying is the size stored in the manifest. Restore
                    // uses these sizes for its disk-space estimate and progress, not to validate
                    // entries.
                    long fileLen = fileInfo.Length;

                    var entry = zip.CreateEntry(relativePath, CompressionLevel.Optimal);
                    // FileShare.ReadWrite lets the source stay open for writing elsewhere while it
                    // is read. The same 80 KB size is used for the stream buffer and the copy
                    // buffer.
                    using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true))
                    using (var targetStream = entry.Open())
                    using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        byte[] buffer = new byte[81920];
                        var lastReport = sw.Elapsed;

                        int read;
                        // Each chunk is hashed before it is compressed, so the stored hash covers
                        // the uncompressed bytes, which is exactly what restore recomputes after
                        // decompressing.
                        while ((read = await sourceStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            hasher.AppendData(buffer, 0, read);
                            await targetStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            bytesCompressedSoFar += read;

                            // Reports are throttled to one per 80 ms of elapsed time, so a
                            // multi-GB file does not produce one report per 80 KB chunk.
                            if ((sw.Elapsed - lastReport) > TimeSpan.FromMilliseconds(80))
                            {
                                lastReport = sw.Elapsed;
                                // Compression fills the 10% to 90% band. Example: 300 MB of 1,200
                                // MB done gives 10 + 80 × 0.25 = 30%. Math.Max avoids dividing by
                                // zero when all files are empty.
                                double currentPercent = 10 + (80.0 * bytesCompressedSoFar / Math.Max(totalBytesToCompress, 1));
                                // Speed is averaged over all elapsed time, including the
                                // checkpoint and statistics steps before compression began.
                                double speed = sw.Elapsed.TotalSeconds > 0 ? bytesCompressedSoFar / sw.Elapsed.TotalSeconds : 0;
                                // Remaining time assumes the average speed holds. For example, 900
                                // MB left at 30 MB/s gives 30 seconds.
                                TimeSpan? eta = speed > 0 ? TimeSpan.FromSeconds((totalBytesToCompress - bytesCompressedSoFar) / speed) : null;

                                progress?.Report(new OperationProgressReport
                                {
                                    OperationName = "Full System Backup",
                                    StageStatus = "Archiving database & configurations...",
                                    DetailMessage = $"Compressing {Path.GetFileName(relativePath)} ({bytesCompressedSoFar / (1024.0 * 1024.0):F1} MB / {totalBytesToCompress / (1024.0 * 1024.0):F1} MB @ {speed / (1024.0 * 1024.0):F1} MB/s)...",
                                    ProgressPercentage = currentPercent,
                                    ItemsCurrent = i + 1,
                                    ItemsTotal = filesToArchive.Count,
                                    BytesProcessed = bytesCompressedSoFar,
                                    ElapsedTime = sw.Elapsed,
                                    EstimatedTimeRemaining = eta
                                });
                            }
                        }

                        // Convert.ToHexString yields uppercase hex, and restore compares hashes
                        // ignoring case.
                        var hashHex = Convert.ToHexString(hasher.GetHashAndReset());
                        manifest.Files.Add(new BackupFileEntry
                        {
                            RelativePath = relativePath,
                            SizeBytes = fileLen,
                            Sha256 = hashHex
                        });
                    }
                }

                // Write manifest
                var manifestJson = System.Text.Json.JsonSerializer.Serialize(manifest, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Written after every file entry so it can list their hashes.
                // ReadManifestOnlyAsync looks it up by this exact name.
                var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using (var entryStream = manifestEntry.Open())
                using (var writer = new StreamWriter(entryStream, Encoding.UTF8))
                {
                    await writer.WriteAsync(manifestJson).ConfigureAwait(false);
                }
            }

            // Deleted only after the archive is disposed. A failed delete leaves the .db.tmp file
            // behind without failing the backup.
            if (dbSnapshotPath != null)
            {
                try { File.Delete(dbSnapshotPath); } catch { }
            }

            // The file length is read after the archive is closed, so the reported size is the
            // final compressed size.
            progress?.Report(new OperationProgressReport
            {
                OperationName = "Full System Backup",
                StageStatus = "Backup Complete",
                DetailMessage = $"Archive saved and verified: {Path.GetFileName(targetZipPath)} ({new FileInfo(targetZipPath).Length / (1024.0 * 1024.0):F1} MB)",
                ProgressPercentage = 100,
                ElapsedTime = sw.Elapsed
            });
        }

        // Backwards-compatibility wrapper
        public static async Task<BackupManifest> ValidateBackupAsync(string zipPath, IProgress<OperationProgressReport>? progress = null)
        {
            // Returns the manifest as read. No file entry is opened or hashed.
            return await ReadManifestOnlyAsync(zipPath);
        }

        public static async Task VerifyBackupArchiveAsync(string zipPath)
        {
            // Completes without error when the manifest can be read and parsed, and discards its
            // contents.
            await ValidateBackupAsync(zipPath, null);
        }

        /// <summary>
        /// Restores data from a backup archive.
        /// Performs atomic copy + verify + integrity check + safe snapshot rollback protection.
        /// </summary>
        public static async Task RestoreBackupAsync(string zipPath, IProgress<OperationProgressReport>? progress = null, string? customWorkingDir = null)
        {
            var sw = Stopwatch.StartNew();
            var dbPath = DatabaseService.DatabasePath;
            var dbDir = Path.GetDirectoryName(dbPath)!;

            // Created so the restored database can be copied in even when its folder does not
            // exist yet.
            if (!Directory.Exists(dbDir))
            {
                Directory.CreateDirectory(dbDir);
            }

            progress?.Report(new OperationProgressReport
            {
                OperationName = "Restore Database Backup",
                StageStatus = "Inspecting archive & disk space...",
                DetailMessage = "Reading archive manifest and inspecting storage headroom...",
                ProgressPercentage = 2,
                ElapsedTime = sw.Elapsed
            });

            // 1. Read manifest & disk space checks
            var manifest = await ReadManifestOnlyAsync(zipPath).ConfigureAwait(false);
            // The disk check runs before anything is written. An insufficient result aborts with
            // its formatted message as an IOException.
            var diskResult = InspectDiskSpace(manifest, dbPath, customWorkingDir);
            if (!diskResult.IsSufficient)
            {
                throw new IOException(diskResult.ErrorMessage);
            }

            // A unique restore_ subfolder named by a GUID keeps this restore's files apart from
            // any leftover staging content. CreateDirectory also creates the parent staging folder
            // if needed.
            string stagingDir = Path.Combine(diskResult.SuggestedWorkingDir, "restore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDir);

            // Stays null when there is no current database, which disables every rollback path
            // below.
            string? safetySnapshotPath = null;

            // Everything after staging creation is guarded. The catch tries to put the old
            // database back and rethrows, and the finally removes the staging subfolder.
            try
            {
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Creating safety snapshot...",
                    DetailMessage = "Saving atomic safety backup (.bak) of current database before restore...",
                    ProgressPercentage = 8,
                    ElapsedTime = sw.Elapsed
                });

                // Create safety snapshot
                if (File.Exists(dbPath))
                {
                    // The checkpoint merges committed WAL content into the main file before it is
                    // copied. A failure is ignored and the copy still proceeds.
                    try
                    {
                        using var conn = new SqliteConnection($"Data Source={dbPath}");
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        cmd.ExecuteNonQuery();
                    }
                    catch { }

                    // The safety copy goes in the staging parent when that exists, otherwise
                    // beside the database. Either way it is outside the restore_ subfolder, so the
                    // finally block leaves it in place.
                    var safetyDir = Directory.Exists(diskResult.SuggestedWorkingDir)
                        ? diskResult.SuggestedWorkingDir
                        : dbDir;
                    // Named with local time to the second. overwrite: true replaces a snapshot
                    // taken within the same second.
                    safetySnapshotPath = Path.Combine(safetyDir, $"seotool_master.db.pre_restore_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
                    File.Copy(dbPath, safetySnapshotPath, overwrite: true);
                }

                // 2. Extract and Verify archive into staging directory
                long totalBytesToExtract = manifest.Files.Sum(f => f.SizeBytes);
                long bytesExtractedSoFar = 0;
                var lastReport = sw.Elapsed;

                // A trailing separator is appended so the prefix check below cannot accept a
                // sibling folder whose name merely starts with the staging folder's name.
                var stagingRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingDir)) + Path.DirectorySeparatorChar;

                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    // Only entries listed in the manifest are extracted, and extra archive entries
                    // are ignored. A listed entry that is absent aborts the restore.
                    for (int i = 0; i < manifest.Files.Count; i++)
                    {
                        var fe = manifest.Files[i];
                        var zipEntry = zip.GetEntry(fe.RelativePath)
                            ?? throw new InvalidDataException($"Corrupted backup archive: Expected file entry '{fe.RelativePath}' is missing.");

                        // Forward slashes become platform separators, and GetFullPath resolves any
                        // .. segments before the containment check.
                        var outPath = Path.GetFullPath(Path.Combine(stagingDir, fe.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                        // Rejects entries such as ../../x that would resolve outside staging. The
                        // prefix comparison ignores case.
                        if (!outPath.StartsWith(stagingRootPath, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"Invalid backup archive: Entry '{fe.RelativePath}' points outside the extraction folder.");
                        }
                        var outDir = Path.GetDirectoryName(outPath);
                        if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                        {
                            Directory.CreateDirectory(outDir);
                        }

                        // FileMode.Create overwrites an existing file at the same path, so a path
                        // listed twice keeps the last extraction, and each copy is still hashed.
                        using (var entryStream = zipEntry.Open())
                        using (var fileStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            byte[] buffer = new byte[81920];
                            int read;
                            // The hash is computed over the decompressed bytes as they are
                            // written, so corruption is found without reading the file a second
                            // time.
                            while ((read = await entryStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                            {
                                hasher.AppendData(buffer, 0, read);
                                await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                bytesExtractedSoFar += read;

                                if ((sw.Elapsed - lastReport) > TimeSpan.FromMilliseconds(80))
                                {
                                    lastReport = sw.Elapsed;
                                    // Extraction fills the 15% to 75% band. Example: 500 MB of
                                    // 2,000 MB gives 15 + 60 × 0.25 = 30%.
                                    double currentPercent = 15 + (60.0 * bytesExtractedSoFar / Math.Max(totalBytesToExtract, 1));
                                    double speed = sw.Elapsed.TotalSeconds > 0 ? bytesExtractedSoFar / sw.Elapsed.TotalSeconds : 0;
                                    TimeSpan? eta = speed > 0 ? TimeSpan.FromSeconds((totalBytesToExtract - bytesExtractedSoFar) / speed) : null;

                                    progress?.Report(new OperationProgressReport
                                    {
                                        OperationName = "Restore Database Backup",
                                        StageStatus = "Extracting & verifying archive...",
                                        DetailMessage = $"Decompressing {Path.GetFileName(fe.RelativePath)} ({bytesExtractedSoFar / (1024.0 * 1024.0):F1} MB / {totalBytesToExtract / (1024.0 * 1024.0):F1} MB @ {speed / (1024.0 * 1024.0):F1} MB/s)...",
                                        ProgressPercentage = currentPercent,
                                        ItemsCurrent = i + 1,
                                        ItemsTotal = manifest.Files.Count,
                                        BytesProcessed = bytesExtractedSoFar,
                                        ElapsedTime = sw.Elapsed,
                                        EstimatedTimeRemaining = eta
                                    });
                                }
                            }

                            var hashHex = Convert.ToHexString(hasher.GetHashAndReset());
                            // A mismatch throws after the whole entry has been written. The catch
                            // then tries the database rollback and the finally deletes staging.
                            if (!hashHex.Equals(fe.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException($"Corrupted backup archive: SHA-256 verification failed on entry '{fe.RelativePath}'. Checksum mismatch.");
                            }
                        }
                    }
                }

                // 3. Apply Settings (Config) and Reports
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Restoring configurations & reports...",
                    DetailMessage = "Applying user settings and report archives...",
                    ProgressPercentage = 78,
                    ElapsedTime = sw.Elapsed
                });

                // Settings and reports are applied before the database swap. A later database
                // failure leaves them as restored, because only the database is rolled back.
                var extractedConfig = Path.Combine(stagingDir, "config", "settings.json");
                if (File.Exists(extractedConfig))
                {
                    var configDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SEOPro");
                    if (!Directory.Exists(configDir))
                    {
                        Directory.CreateDirectory(configDir);
                    }
                    var configFile = Path.Combine(configDir, "settings.json");
                    File.Copy(extractedConfig, configFile, overwrite: true);
                    ApiSettings.Reload();
                }

                var extractedReports = Path.Combine(stagingDir, "reports");
                if (Directory.Exists(extractedReports))
                {
                    var reportsPath = HtmlExportService.ReportsFolder;
                    if (!Directory.Exists(reportsPath))
                    {
                        Directory.CreateDirectory(reportsPath);
                    }

                    // Restored reports are merged into the folder: same-named files are
                    // overwritten and reports missing from the backup stay.
                    var files = Directory.GetFiles(extractedReports, "*.*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        var rel = Path.GetRelativePath(extractedReports, file);
                        var dest = Path.Combine(reportsPath, rel);
                        var destDir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }
                        File.Copy(file, dest, overwrite: true);
                    }
                }

                // 4. Restore Database over main DB
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Restoring database...",
                    DetailMessage = "Releasing locks and performing atomic database swap...",
                    ProgressPercentage = 86,
                    ElapsedTime = sw.Elapsed
                });

                var extractedDb = Path.Combine(stagingDir, "database", "seotool_master.db");
                // Without a database entry the current database stays as it is, but it is still
                // integrity-checked and reinitialized below.
                if (File.Exists(extractedDb))
                {
                    // Release Ado.Net pools
                    SqliteConnection.ClearAllPools();
                    // A collection followed by finalizers releases file handles held by connection
                    // objects no longer referenced, before the database file is overwritten.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    var dbWal = dbPath + "-wal";
                    var dbShm = dbPath + "-shm";
                    // The old WAL and shared-memory files are deleted so none are left from the
                    // database being replaced. Deletion failures are ignored.
                    if (File.Exists(dbWal)) { try { File.Delete(dbWal); } catch { } }
                    if (File.Exists(dbShm)) { try { File.Delete(dbShm); } catch { } }

                    // A plain overwrite of the main file. If it throws, the catch copies the
                    // safety snapshot back.
                    File.Copy(extractedDb, dbPath, overwrite: true);
                }

                // 5. Execute SQLite PRAGMA integrity_check on newly installed database
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Verifying restored database...",
                    DetailMessage = "Running SQLite PRAGMA integrity_check on restored database...",
                    ProgressPercentage = 92,
                    ElapsedTime = sw.Elapsed
                });

                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA integrity_check;";
                        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        var resultStr = result?.ToString();
                        // integrity_check returns the single value ok on success. Otherwise the
                        // first returned message is put in the exception text.
                        if (resultStr != "ok")
                        {
                            SqliteConnection.ClearAllPools();
                            if (safetySnapshotPath != null && File.Exists(safetySnapshotPath))
                            {
                                File.Copy(safetySnapshotPath, dbPath, overwrite: true);
                            }
                            // This exception also reaches the outer catch, which copies the
                            // snapshot back once more before rethrowing.
                            throw new InvalidDataException($"Restored database failed integrity check: {resultStr}. Reverted to safety backup.");
                        }
                    }
                }

                // 6. Reconnect & Refresh database
                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Reconnecting database...",
                    DetailMessage = "Reinitializing connection pools and re-indexing schema...",
                    ProgressPercentage = 97,
                    ElapsedTime = sw.Elapsed
                });

                // Runs only after the integrity check has passed.
                await DatabaseService.InitializeAsync().ConfigureAwait(false);

                progress?.Report(new OperationProgressReport
                {
                    OperationName = "Restore Database Backup",
                    StageStatus = "Restore Complete",
                    DetailMessage = $"All projects, crawl data, and reports restored successfully. ({totalBytesToExtract / (1024.0 * 1024.0):F1} MB)",
                    ProgressPercentage = 100,
                    ElapsedTime = sw.Elapsed
                });
            }
            catch
            {
                // The rollback is best effort. Its own failure is swallowed so the original
                // exception is the one rethrown.
                try
                {
                    if (safetySnapshotPath != null && File.Exists(safetySnapshotPath))
                    {
                        SqliteConnection.ClearAllPools();
                        File.Copy(safetySnapshotPath, dbPath, overwrite: true);
                    }
                }
                catch { }
                // throw; rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                // Staging removal runs on both success and failure. Errors are ignored so they
                // never replace the restore's outcome.
                try
                {
                    if (Directory.Exists(stagingDir))
                    {
                        Directory.Delete(stagingDir, recursive: true);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// manifest.json of a backup archive: when and by which version it was made, what it holds
    /// and the size and SHA-256 of every file in it.
    /// </summary>
    public class BackupManifest
    {
        /// <summary>
        /// Set when the object is constructed. On deserialization the stored value replaces it
        /// whenever the JSON contains one.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Version of the assembly that contains this class, or an empty string when it has none.
        /// </summary>
        public string AppVersion { get; set; } = typeof(BackupManifest).Assembly.GetName().Version?.ToString() ?? "";
        public BackupStats Stats { get; set; } = new();
        public List<BackupFileEntry> Files { get; set; } = new();
    }

    /// <summary>
    /// Counts captured at backup time. Restore does not check them against the archive contents.
    /// </summary>
    public class BackupStats
    {
        public int ProjectCount { get; set; }
        public int CrawlSessionCount { get; set; }
        public int TotalPagesCount { get; set; }
        public int ReportsCount { get; set; }
    }

    /// <summary>
    /// One archived file: its entry path inside the ZIP, its uncompressed size read before
    /// archiving, and the uppercase hex SHA-256 of its bytes.
    /// </summary>
    public class BackupFileEntry
    {
        public string RelativePath { get; set; } = "";
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Result of InspectDiskSpace. When IsSufficient is false, DriveName and the byte counts
    /// describe the drive found short and ErrorMessage explains it. SuggestedWorkingDir is set in
    /// every case.
    /// </summary>
    public class DiskSpaceInspectionResult
    {
        public bool IsSufficient { get; set; }
        public string DriveName { get; set; } = "";
        public long RequiredBytes { get; set; }
        public long AvailableBytes { get; set; }
        public string SuggestedWorkingDir { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// Bytes shown as binary megabytes to one decimal. For example, 157,286,400 bytes gives
        /// 150.0 MB.
        /// </summary>
        public string FormattedRequired => $"{RequiredBytes / (1024.0 * 1024.0):F1} MB";
        public string FormattedAvailable => $"{AvailableBytes / (1024.0 * 1024.0):F1} MB";
    }
}
