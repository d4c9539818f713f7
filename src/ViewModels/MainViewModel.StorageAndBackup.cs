/*
 * Runs the main view model's Bing export and URL submission, site ownership checks, storage
 * figures, temporary-file cleanup, full data reset, backup and restore, plus the module refresh
 * after a crawl. The storage, reset, backup and restore commands start with the same
 * IsAuditLoading guard and ask for confirmation through modal dialogs. Reset, backup and restore
 * then register a background operation with an OperationProgressWindow, call a service, and call
 * Complete and ClearActiveBackgroundOperation in that order on both the success and the failure
 * path. Afterwards they rebuild in-memory state and call RefreshStorageMetricsAsync so the storage
 * dashboard matches the disk.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.ViewModels;
using SEOTool.Views;

#nullable enable

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Exports the Bing figures now held in the view model. A format of "Excel" or "PDF" picks
        /// that writer, and any other string falls through to CSV for the extension, the filter and
        /// the export call alike.
        /// </summary>
        private async Task ExportBingAsync(string format)
        {
            // Both conditions must hold to stop the export, so an empty query list with a nonzero
            // click total still exports.
            if (BingQueriesList.Count == 0 && BingTotalClicksDisplay == "0")
            {
                MessageBox.Show("No Bing Webmaster Tools data available to export. Click 'Fetch Data' or 'Sync Now' first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The site label is SelectedBingSite, then BingSiteInput, then the literal "BingSite".
            // The unsanitized value is what the export services receive, and the sanitized form is
            // used only in the file name.
            string site = !string.IsNullOrWhiteSpace(SelectedBingSite) ? SelectedBingSite! : (!string.IsNullOrWhiteSpace(BingSiteInput) ? BingSiteInput : "BingSite");
            string sanitizedSite = string.Concat(site.Split(Path.GetInvalidFileNameChars())).Replace(":", "_").Replace("/", "_").Trim('_');
            // Catches a label made up only of invalid characters or underscores, which would
            // otherwise leave an empty name segment.
            if (string.IsNullOrWhiteSpace(sanitizedSite)) sanitizedSite = "BingSite";

            // Local time to the minute, so two exports in the same minute get the same suggested
            // name.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            string defaultExt = format == "Excel" ? ".xlsx" : format == "PDF" ? ".pdf" : ".csv";
            string filter = format == "Excel" ? "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*" :
                            format == "PDF" ? "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*" :
                            "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
            // The extension is left off here because defaultExt is passed separately.
            string baseName = $"NestSEO_Bing_{sanitizedSite}_{timestamp}";

            // The lambdas read the Bing display properties when they run, not when they are built,
            // so they export whatever values are current at that moment. Only site is a captured
            // local.
            Func<string, Task> exportFunc = format switch
            {
                "Excel" => (path) => BingExportService.ExportExcelAsync(path, site, BingTotalClicksDisplay, BingTotalImpressionsDisplay, BingReportedBacklinksCount, BingQueriesList),
                "PDF" => (path) => BingExportService.ExportPdfAsync(path, site, BingTotalClicksDisplay, BingTotalImpressionsDisplay, BingReportedBacklinksCount, BingQueriesList),
                _ => (path) => BingExportService.ExportCsvAsync(path, site, BingTotalClicksDisplay, BingTotalImpressionsDisplay, BingReportedBacklinksCount, BingQueriesList)
            };

            // This method only builds the inputs. The destination path reaches exportFunc through
            // ExecuteExportAsync.
            await SEOTool.Services.ExportWorkflowService.ExecuteExportAsync(
                baseName,
                defaultExt,
                filter,
                $"Bing Webmaster Tools ({format})",
                exportFunc);
        }

        /// <summary>
        /// Submits the project's base URL to Bing. A missing API key is reported, but a missing URL
        /// returns silently.
        /// </summary>
        private async Task SubmitBingUrlAsync()
        {
            string? apiKey = ApiSettings.BingApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                MessageBox.Show("Configure your Bing Webmaster API Key in Settings first.", "API Key Needed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The ?? chain skips only nulls. A selected project whose BaseUrl is "" therefore
            // hides AuditInput, and the empty check below then ends the method.
            string siteUrl = SelectedProject?.BaseUrl ?? AuditInput?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(siteUrl)) return;

            // The same string is passed as both the site and the URL, so the submitted URL is
            // always the site root.
            bool success = await BingWebmasterService.SubmitUrlAsync(siteUrl, siteUrl, apiKey);
            if (success)
                MessageBox.Show($"URL {siteUrl} submitted to Bing Webmaster indexing queue.", "Submission Sent", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Failed to submit URL to Bing.", "Submission Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checks site ownership by meta tag and saves a positive result to the selected project.
        /// </summary>
        private async Task VerifyWebsiteOwnershipAsync()
        {
            string rawInput = SelectedProject?.BaseUrl ?? AuditInput?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                MessageBox.Show("Enter a project domain or website URL first.", "Missing URL", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no selected project, project id 1 is passed. The method requested is always
            // VerificationMethod.MetaTag, whatever method the result reports back.
            var status = await WebsiteOwnershipService.VerifyOwnershipAsync(SelectedProject?.Id ?? 1, rawInput, VerificationMethod.MetaTag, ProjectVerificationToken);
            
            if (status.IsVerified)
            {
                MessageBox.Show($"Website ownership verified successfully!\nVerified via: {status.Method}", "Ownership Verified", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // Without a selected project, the success message still appears but nothing is
                // written to the database.
                if (SelectedProject != null)
                {
                    // The method is saved as the enum member's name from ToString.
                    await DatabaseService.UpdateProjectVerificationAsync(SelectedProject.Id, true, status.Method.ToString(), ProjectVerificationToken);
                }
            }
            else
            {
                MessageBox.Show($"Verification failed: {status.FailureReason}\nEnsure the meta tag or verification file is present on the live site.", "Verification Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reloads StorageUsage. Any exception is swallowed and the old value stays, so a failed
        /// measurement at the end of a cleanup, reset or restore never turns it into an error.
        /// </summary>
        private async Task RefreshStorageMetricsAsync()
        {
            try
            {
                StorageUsage = await StorageCleanupService.GetStorageUsageAsync();
            }
            catch (Exception)
            {
            }
        }

        private async Task ClearTemporaryStorageAsync()
        {
            // Checked before any dialog appears. The same flag is read again at each service call
            // below.
            if (IsAuditLoading)
            {
                NestSeoDialog.ShowWarning("Audit In Progress",
                    "Cannot safely clear temporary files while a site crawl is currently active.\nPlease wait for the audit to finish or stop it first.");
                return;
            }

            try
            {
                // Nothing is awaited between the guard and this call, so the flag passed here is
                // false. The cleanup call below reads it again after the scan and the modal
                // confirmation.
                var scanResult = await StorageCleanupService.ScanTemporaryDataAsync(isCrawlActive: IsAuditLoading);
                // An empty scan still refreshes the metrics, so the dashboard matches the "already
                // clean" message.
                if (scanResult.FileCount == 0)
                {
                    NestSeoDialog.ShowInfo("Storage Clean",
                        "No temporary cache files found to clear. Storage is already clean.");
                    await RefreshStorageMetricsAsync();
                    return;
                }

                // These counts come from the scan. The report after cleanup uses the cleanup
                // result's own counts, which come from a separate pass.
                string confirmationMessage = $"Scan identified {scanResult.FileCount} temporary cache files occupying {scanResult.TotalBytesFormatted}.\n\n" +
                                             "Included in safe cleanup:\n" +
                                             "• Transient crawler buffers and temporary HTML files\n" +
                                             "• Image processing cache\n" +
                                             "• Disposable HTTP/API caches\n\n" +
                                             "Preservation guarantee:\n" +
                                             "• Master database & crawl history are NOT touched\n" +
                                             "• User settings & API configurations are NOT touched\n" +
                                             "• Saved reports are NOT touched\n\n" +
                                             "Do you wish to proceed with clearing temporary files?";

                bool confirmed = NestSeoDialog.ShowConfirmation("Confirm Cache Cleanup",
                    confirmationMessage,
                    "Clear Temporary Files",
                    Application.Current?.MainWindow);

                if (!confirmed) 
                    return;

                // Metrics are refreshed right after deletion and before the report is built.
                var cleanup = await StorageCleanupService.ClearTemporaryFilesSafelyAsync(isCrawlActive: IsAuditLoading);
                await RefreshStorageMetricsAsync();

                // The skipped-files line is added only when SkippedFileCount is above zero.
                string successMessage = $"Temporary storage cleared successfully!\n\n" +
                                        $"• Files deleted: {cleanup.DeletedFileCount}\n" +
                                        $"• Disk space freed: {cleanup.BytesFreedFormatted}\n" +
                                        (cleanup.SkippedFileCount > 0 ? $"• Files in active use (safely preserved): {cleanup.SkippedFileCount}\n" : "");

                NestSeoDialog.ShowInfo("Cleanup Report", successMessage, System.Windows.Application.Current?.MainWindow);
            }
            catch (Exception ex)
            {
                // Any failure in the scan, the confirmation or the cleanup ends here. The metrics
                // refresh after cleanup may then not have run.
                NestSeoDialog.ShowWarning("Cleanup Notice", "Storage cleanup notice: " + ex.Message, System.Windows.Application.Current?.MainWindow);
            }
        }

        /// <summary>
        /// Clears all application data after two confirmations: an options dialog that also gathers
        /// the backup and credential choices, then a final yes or no.
        /// </summary>
        private async Task ClearAllDataAsync()
        {
            if (IsAuditLoading)
            {
                NestSeoDialog.ShowWarning("Audit In Progress",
                    "Cannot clear application data while a site crawl is actively running.\nPlease wait for the audit to finish or stop it first.");
                return;
            }

            try
            {
                string warningText = "You are about to reset NestSEO's locally stored application data.\n\n" +
                                     "The following persistent data will be permanently cleared:\n" +
                                     "• All saved crawl sessions and audit history\n" +
                                     "• All discovered URLs, page metrics, and detected SEO issues\n" +
                                     "• All saved user projects and project configurations\n" +
                                     "• All generated HTML, PDF, Excel, and CSV reports\n" +
                                     "• All cached Search Console and Bing data\n\n" +
                                     "Application executable, core resources, and external backup archives will NOT be deleted.\n\n" +
                                     "Please choose your reset preferences below:";

                var optionsDialog = new NestSeoDialog(
                    "Clear All Application Data",
                    warningText,
                    "Factory Reset & Data Purge",
                    NestSeoDialogButtons.OkCancel,
                    isDestructive: true,
                    confirmButtonText: "Proceed to Confirmation",
                    owner: System.Windows.Application.Current?.MainWindow);

                // Continuing needs both ShowDialog to return true and the dialog's own Result to
                // be true. Closing the window or choosing cancel ends the reset.
                if (optionsDialog.ShowDialog() != true || optionsDialog.Result != true) 
                    return;

                // The checkbox choices are read after the options dialog has closed, and they
                // drive both the final warning text and the service options.
                bool createSafetyBackup = optionsDialog.CreateSafetyBackupSelected;
                bool resetCredentials = optionsDialog.ResetCredentialsSelected;

                // The final text names the backup archive only when createSafetyBackup is set, so
                // the user sees the real choice before the last click.
                string finalConfirmation = "⚠️ FINAL CONFIRMATION REQUIRED\n\n" +
                                           "This action is permanent and cannot be undone.\n" +
                                           "All crawl databases, project profiles, and reports will be wiped clean.\n\n" +
                                           (createSafetyBackup ? "A pre-reset safety backup archive (.nestseo-backup.zip) will be automatically created before deletion.\n\n" :
                                            "WARNING: Safety backup is DISABLED. Data will be deleted without an automated backup archive.\n\n") +
                                           "Are you absolutely certain you want to permanently clear all data now?";

                bool confirmed = NestSeoDialog.ShowConfirmation("Confirm Irreversible Data Reset",
                    finalConfirmation,
                    "Yes, Permanently Clear All Data",
                    System.Windows.Application.Current?.MainWindow);

                if (!confirmed) 
                    return;

                // The progress window is created, registered and shown before the service starts,
                // so it can receive progress from the first step.
                var progressWindow = new SEOTool.Views.OperationProgressWindow("Clear All Application Data", System.Windows.Application.Current?.MainWindow);
                RegisterActiveBackgroundOperation("Clear All Application Data", "Resetting database and reports...", progressWindow);
                progressWindow.Show();

                // The flag is read again here, after both modal dialogs, instead of trusting the
                // earlier guard.
                var result = await StorageCleanupService.ClearAllDataAsync(new ClearAllDataOptions
                {
                    CreateSafetyBackup = createSafetyBackup,
                    ResetApiCredentials = resetCredentials
                }, isCrawlActive: IsAuditLoading, progress: progressWindow);

                // The window is closed and the operation unregistered before the result is
                // checked, so an aborted reset also cleans them up.
                progressWindow.Complete();
                ClearActiveBackgroundOperation();

                // A failed reset returns before any in-memory collection is touched, so the UI
                // keeps showing the data the service did not remove.
                if (!result.Success)
                {
                    NestSeoDialog.ShowWarning("Data Reset Aborted", result.Message, System.Windows.Application.Current?.MainWindow);
                    return;
                }

                // Clear In-Memory Collections
                Projects.Clear();
                // Each bound collection is emptied in place and not replaced, so any binding that
                // holds a collection sees it become empty.
                CrawlHistory.Clear();
                AuditResults.Clear();
                FilteredAuditResults.Clear();
                PagedAuditResults.Clear();
                FixTasks.Clear();
                FilteredFixTasks.Clear();
                TrackedKeywordsList.Clear();
                GeneratedReports.Clear();

                // Reset ViewModel State
                SelectedProject = null;
                // Fresh AuditSummary and SiteInfo objects replace the old ones, so no figures from
                // before the reset remain on screen.
                AuditInput = "";
                AuditSummary = new AuditSummary();
                SiteInfo = new SiteInfo();

                // Credentials are reloaded only when the user asked to reset them. The explicit
                // notification makes bindings re-read ApiSettings whether or not the setter raised
                // one.
                if (resetCredentials)
                {
                    ApiSettings = ApiSettings.Instance;
                    OnPropertyChanged(nameof(ApiSettings));
                }

                // Refresh Storage Dashboard Metrics to clean-slate
                await RefreshStorageMetricsAsync();

                // The backup path is added only when the service returned a non-empty one.
                string finalMessage = result.Message + (!string.IsNullOrEmpty(result.SafetyBackupPath) ? 
                    $"\n\nPre-reset safety backup archive saved to:\n{result.SafetyBackupPath}" : "");

                NestSeoDialog.ShowInfo("Application Data Reset Complete", finalMessage, System.Windows.Application.Current?.MainWindow);
            }
            catch (Exception ex)
            {
                // Closes the window and unregisters the operation so a failed reset does not leave
                // it marked as active.
                CurrentProgressWindow?.Complete();
                ClearActiveBackgroundOperation();
                NestSeoDialog.ShowWarning("Reset Error", "An error occurred during data reset: " + ex.Message, System.Windows.Application.Current?.MainWindow);
            }
        }

        /// <summary>
        /// Writes a full backup archive to a path the user picks, running the service off the UI
        /// thread behind a progress window.
        /// </summary>
        private async Task CreateBackupAsync()
        {
            if (IsAuditLoading)
            {
                NestSeoDialog.ShowWarning("Audit In Progress",
                    "Cannot create a system backup while a site crawl is currently active.\nPlease wait for the audit to complete or stop it first.");
                return;
            }

            try
            {
                // The default name carries the time to the second and the double extension
                // ".nestseo-backup.zip", which the dialog filter matches first.
                string defaultFileName = $"NestSEO_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.nestseo-backup.zip";
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Create Full System Backup Archive",
                    FileName = defaultFileName,
                    DefaultExt = ".zip",
                    Filter = "NestSEO Backup Archive (*.nestseo-backup.zip;*.zip)|*.nestseo-backup.zip;*.zip|All Files (*.*)|*.*",
                    InitialDirectory = Directory.Exists(ExportWorkflowService.LastExportDirectory) ? ExportWorkflowService.LastExportDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (saveDialog.ShowDialog() != true) 
                    return;

                string targetZip = saveDialog.FileName;
                string? dir = Path.GetDirectoryName(targetZip);
                // The chosen folder is shared with exports and with the restore dialog, so later
                // dialogs open where this backup was saved.
                if (!string.IsNullOrEmpty(dir)) 
                    ExportWorkflowService.LastExportDirectory = dir;

                var progressWindow = new SEOTool.Views.OperationProgressWindow("Creating Full System Backup", System.Windows.Application.Current?.MainWindow);
                RegisterActiveBackgroundOperation("Creating Full System Backup", "Compressing database & configurations...", progressWindow);
                progressWindow.Show();

                var sw = Stopwatch.StartNew();
                // Task.Run keeps the backup work off the UI thread. The progress window is handed
                // to the service as its progress target.
                await Task.Run(async () =>
                {
                    await BackupRestoreService.CreateBackupAsync(targetZip, progressWindow);
                });
                sw.Stop();

                progressWindow.Complete();
                ClearActiveBackgroundOperation();

                // Success is shown through the same helper that exports use, with "Backup Archive"
                // as the label.
                ExportWorkflowService.ShowExportSuccess(targetZip, "Backup Archive");
            }
            catch (Exception ex)
            {
                // Closes the window and unregisters the operation so a failed backup does not leave
                // it marked as active.
                CurrentProgressWindow?.Complete();
                ClearActiveBackgroundOperation();
                NestSeoDialog.ShowWarning("Backup Error", "Backup failed with error: " + ex.Message, System.Windows.Application.Current?.MainWindow);
            }
        }

        /// <summary>
        /// Restores a backup after reading its manifest, checking disk space and confirming with
        /// the user, then reloads history and storage figures.
        /// </summary>
        private async Task RestoreBackupAsync()
        {
            if (IsAuditLoading)
            {
                NestSeoDialog.ShowWarning("Audit In Progress",
                    "Cannot restore a backup while a site crawl is currently active.\nPlease wait for the audit to finish or stop it first.");
                return;
            }

            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Backup Archive to Restore",
                    DefaultExt = ".zip",
                    Filter = "NestSEO Backup Archive (*.nestseo-backup.zip;*.zip)|*.nestseo-backup.zip;*.zip|All Files (*.*)|*.*",
                    InitialDirectory = Directory.Exists(ExportWorkflowService.LastExportDirectory) ? ExportWorkflowService.LastExportDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (openDialog.ShowDialog() != true) 
                    return;

                string backupPath = openDialog.FileName;

                // The manifest is read on its own first, so an unreadable or foreign archive gets
                // its own message and returns before any progress window is shown.
                BackupManifest manifest;
                try
                {
                    manifest = await BackupRestoreService.ReadManifestOnlyAsync(backupPath);
                }
                catch (Exception ex)
                {
                    NestSeoDialog.ShowWarning("Invalid Backup Archive", "The selected file is not a valid NestSEO backup archive:\n\n" + ex.Message, System.Windows.Application.Current?.MainWindow);
                    return;
                }

                // Free space is checked against the database path before the user is asked, and a
                // shortfall ends the restore with the service's message.
                var diskCheck = BackupRestoreService.InspectDiskSpace(manifest, DatabaseService.DatabasePath);
                if (!diskCheck.IsSufficient)
                {
                    NestSeoDialog.ShowWarning("Insufficient Disk Space", diskCheck.ErrorMessage, System.Windows.Application.Current?.MainWindow);
                    return;
                }

                // The sum of the manifest's file sizes, shown in MB. For example, 5,242,880 bytes
                // / 1,048,576 gives "5.00".
                long totalUncompressed = manifest.Files.Sum(f => f.SizeBytes);
                string details = $"Backup Archive Details:\n" +
                                 $"• Created: {manifest.CreatedAtUtc:yyyy-MM-dd HH:mm:ss} UTC\n" +
                                 $"• App Version: {manifest.AppVersion}\n" +
                                 $"• Projects: {manifest.Stats.ProjectCount}\n" +
                                 $"• Crawl Sessions: {manifest.Stats.CrawlSessionCount}\n" +
                                 $"• Audited Pages: {manifest.Stats.TotalPagesCount}\n" +
                                 $"• Total Files: {manifest.Files.Count} ({totalUncompressed / (1024.0 * 1024):F2} MB uncompressed)\n\n" +
                                 $"STORAGE PRE-FLIGHT CHECK:\n" +
                                 $"• Destination Drive: {diskCheck.DriveName} ({diskCheck.FormattedAvailable} available)\n" +
                                 $"• Required Space: ~{diskCheck.FormattedRequired}\n\n" +
                                 $"SAFETY GUARANTEE:\n" +
                                 $"An automated safety snapshot (.bak) of your current database will be saved before restoring.\n\n" +
                                 $"Do you wish to proceed with restoring this archive?";

                bool confirmed = NestSeoDialog.ShowConfirmation("Confirm Archive Restore",
                    details,
                    "Restore Archive",
                    System.Windows.Application.Current?.MainWindow);

                if (!confirmed) 
                    return;

                var progressWindow = new SEOTool.Views.OperationProgressWindow("Restoring Database Backup", System.Windows.Application.Current?.MainWindow);
                RegisterActiveBackgroundOperation("Restoring Database Backup", "Extracting verified snapshot...", progressWindow);
                progressWindow.Show();

                // The restore runs on a worker thread. Success is reported only if this await
                // finishes without throwing.
                await Task.Run(async () =>
                {
                    await BackupRestoreService.RestoreBackupAsync(backupPath, progressWindow);
                });

                progressWindow.Complete();
                ClearActiveBackgroundOperation();
                // Reassigned from the shared instance so the view model picks up settings as they
                // stand after the files are replaced.
                ApiSettings = ApiSettings.Instance;

                string successMsg = $"Backup Restored Successfully!\n\n" +
                                    $"• Files Restored: {manifest.Files.Count}\n" +
                                    $"• Pre-restore database safety snapshot (.bak) was created.\n\n" +
                                    $"Crawl history and database have been reloaded.";

                // The success dialog comes before the history reload and metrics refresh, so those
                // run only after ShowInfo returns. If the reload throws, the catch shows a restore
                // error after the success message.
                NestSeoDialog.ShowInfo("Restore Complete", successMsg, System.Windows.Application.Current?.MainWindow);

                await LoadHistoryFromDatabaseAsync();
                await RefreshStorageMetricsAsync();
            }
            catch (Exception ex)
            {
                // Closes the window and unregisters the operation so a failed restore does not
                // leave it marked as active.
                CurrentProgressWindow?.Complete();
                ClearActiveBackgroundOperation();
                NestSeoDialog.ShowWarning("Restore Error", "Restore operation failed: " + ex.Message, System.Windows.Application.Current?.MainWindow);
            }
        }

        /// <summary>
        /// Updates the modules that depend on a finished crawl. Each loader is awaited in turn, so
        /// they run one after another in the order written.
        /// </summary>
        public async Task RefreshModuleDataAfterCrawlAsync(string baseUrl, int projectId, int sessionId)
        {
            // The new session id is set before the loaders run, so any of them that reads
            // CurrentSessionId sees the finished session.
            CurrentSessionId = sessionId;
            await FetchRobotsTxtAsync();
            await LoadSchemasAsync();
            await LoadInternalLinksAsync();
            await LoadImagesAsync();
            await RefreshStorageMetricsAsync();

            // These are notified by name, so bindings re-read the health, indexable-page and
            // Search Console totals after the loads.
            OnPropertyChanged(nameof(OverallHealthText));
            OnPropertyChanged(nameof(IndexablePagesRatioText));
            OnPropertyChanged(nameof(GscTotalClicksDisplay));
            OnPropertyChanged(nameof(GscTotalImpressionsDisplay));
        }
    }
}
