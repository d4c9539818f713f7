/*
 * Runs an export that starts from a save dialog: the user picks a target file, a caller-supplied
 * async action writes it on a thread-pool thread, and a progress window shows fixed stage messages
 * along with anything the action reports. A success dialog follows when the export succeeds. The
 * remembered export folder is the one shared state: it seeds the next dialog and changes whenever
 * the user confirms a path in an existing folder. When the owner window's DataContext is a
 * MainViewModel, the progress window is registered with it during the export and cleared on both
 * success and failure. The overload without progress reporting and ShowExportSuccess reuse the
 * same flow or the same dialog-showing logic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SEOTool.Models;
using SEOTool.ViewModels;
using SEOTool.Views;

namespace SEOTool.Services
{
    /// <summary>
    /// Unified service to orchestrate export actions with:
    /// 1. Remembered file directory tracking (LastExportDirectory)
    /// 2. File save-location selection dialog
    /// 3. Dynamic OperationProgressWindow showing detailed staged statuses
    /// 4. Post-export success confirmation dialog (ExportSuccessWindow)
    /// </summary>
    public static class ExportWorkflowService
    {
        /// <summary>
        /// Starts at the user's Documents folder and is shared by every call in the process, since
        /// the class is static.
        /// </summary>
        private static string _lastExportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public static string LastExportDirectory
        {
            get => _lastExportDirectory;
            // Blank values and folders that do not exist are ignored and the previous value is
            // kept, so a folder stored through this setter existed when it was stored.
            set
            {
                if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value))
                {
                    _lastExportDirectory = value;
                }
            }
        }

        /// <summary>
        /// Coordinates the full export flow for a single file format with full progress reporting support:
        /// <list type="bullet">
        /// <item>Prompts for destination file via SaveFileDialog with remembered directory</item>
        /// <item>Runs the asynchronous export action with an IProgress{OperationProgressReport} (stage labels, % progress)</item>
        /// <item>Displays OperationProgressWindow while working</item>
        /// <item>Displays ExportSuccessWindow upon success</item>
        /// </list>
        /// </summary>
        public static async Task<bool> ExecuteExportAsync(
            string defaultFileName,
            string defaultExtension,
            string filter,
            string formatDescription,
            Func<string, IProgress<OperationProgressReport>, Task> exportAction,
            Window? owner = null)
        {
            // 1. Show Save File Dialog
            var dialog = new SaveFileDialog
            {
                Title = $"Export {formatDescription}",
                FileName = defaultFileName,
                DefaultExt = defaultExtension,
                Filter = filter,
                InitialDirectory = Directory.Exists(_lastExportDirectory) ? _lastExportDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true
            };

            // Falls back to the application's main window; owner stays null when there is no
            // current Application, and the later MainViewModel checks then skip registration.
            owner ??= Application.Current?.MainWindow;
            // ShowDialog returns true only on confirmation; false or null (closing the dialog)
            // counts as a cancel and returns before any progress UI appears.
            if (dialog.ShowDialog(owner) != true)
            {
                return false;
            }

            string targetPath = dialog.FileName;
            string? dir = Path.GetDirectoryName(targetPath);
            // The folder is remembered as soon as the user confirms, before the export runs, so it
            // is kept even if the export later fails.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                _lastExportDirectory = dir;
            }

            // 2. Show Operation Progress indicator with staged execution and registers with ViewModel
            OperationProgressWindow? progressWindow = null;
            var sw = Stopwatch.StartNew();

            try
            {
                // Runs inside the try, so a failure to create the folder goes to the error dialog
                // instead of being thrown to the caller.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                progressWindow = new OperationProgressWindow($"Exporting {formatDescription}", owner);
                // Registration here and the ClearActiveBackgroundOperation calls below rely on the
                // same DataContext test, so they pair up only while the owner's DataContext stays
                // the same during the export.
                if (owner?.DataContext is MainViewModel vm)
                {
                    vm.RegisterActiveBackgroundOperation($"Exporting {formatDescription}", "Preparing document...", progressWindow);
                }
                progressWindow.Show();

                // Stage 1: Collect data records / collections (represents data querying)
                progressWindow.Report(new OperationProgressReport
                {
                    OperationName = $"Exporting {formatDescription}",
                    StageStatus = "Collecting report dataset...",
                    DetailMessage = "Querying data records and preparing model collections...",
                    ProgressPercentage = 15.0,
                    ElapsedTime = sw.Elapsed
                });

                // Execute the actual export action on background thread
                await Task.Run(async () =>
                {
                    // Stage 2: Compiling document contents
                    progressWindow.Report(new OperationProgressReport
                    {
                        OperationName = $"Exporting {formatDescription}",
                        StageStatus = "Compiling document content...",
                        DetailMessage = $"Formatting {formatDescription} layout and tables...",
                        ProgressPercentage = 45.0,
                        ElapsedTime = sw.Elapsed
                    });

                    // The window itself is the IProgress handed to the action, so the action's own
                    // reports land between the fixed 45% and 95% stages; they, like the two stage
                    // reports around them, are made off the UI thread.
                    await exportAction(targetPath, progressWindow).ConfigureAwait(false);

                    // Stage 3: Finalizing and flushing file to disk
                    progressWindow.Report(new OperationProgressReport
                    {
                        OperationName = $"Exporting {formatDescription}",
                        StageStatus = "Flushing and verifying file...",
                        DetailMessage = $"Verifying {Path.GetFileName(targetPath)} on disk...",
                        ProgressPercentage = 95.0,
                        ElapsedTime = sw.Elapsed
                    });
                }).ConfigureAwait(true);

                sw.Stop();
                // Local time captured right after the export finishes and before the file check
                // and dialog, so the success window shows when writing ended, not when the window
                // opened.
                var completionTime = DateTime.Now;

                // Finalize and close the progress window
                progressWindow.Complete();
                progressWindow = null; // Prevent double-closing in catch

                if (owner?.DataContext is MainViewModel vmComplete)
                {
                    vmComplete.ClearActiveBackgroundOperation();
                }

                // 3. Export completed successfully
                if (!File.Exists(targetPath))
                {
                    // By this point the progress window is closed and the view model cleared, so
                    // only the warning is shown; the caller gets false, as on a cancel.
                    NestSeoDialog.ShowWarning("Export Warning", "The export task finished, but the output file was not found on disk.", owner);
                    return false;
                }

                // 4. Show Success Confirmation Dialog (passes completion time)
                var dispatcher = Application.Current?.Dispatcher;
                // After ConfigureAwait(true) this usually already runs on the UI thread; Invoke
                // covers a caller that started the export on another thread and blocks that thread
                // until the dialog closes.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() =>
                    {
                        var successWindow = new ExportSuccessWindow(targetPath, formatDescription, completionTime)
                        {
                            Owner = owner
                        };
                        successWindow.ShowDialog();
                    });
                }
                else
                {
                    var successWindow = new ExportSuccessWindow(targetPath, formatDescription, completionTime)
                    {
                        Owner = owner
                    };
                    // ShowDialog is modal, so the returned task completes only after the user
                    // dismisses the success window.
                    successWindow.ShowDialog();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reached for any exception from folder creation, window setup, the export action
                // or the success dialog; Complete runs only if the window was not already
                // completed above.
                progressWindow?.Complete();
                if (owner?.DataContext is MainViewModel vmErr)
                {
                    vmErr.ClearActiveBackgroundOperation();
                }
                // Only the exception message is shown, and false is returned rather than
                // rethrowing, so callers see failures and cancels the same way.
                NestSeoDialog.ShowWarning("Export Error", $"An error occurred during export:\n\n{ex.Message}", owner);
                return false;
            }
        }

        /// <summary>
        /// Overload for export actions that do not report progress.
        /// </summary>
        public static Task<bool> ExecuteExportAsync(
            string defaultFileName,
            string defaultExtension,
            string filter,
            string formatDescription,
            Func<string, Task> exportAction,
            Window? owner = null)
        {
            // The fixed 15%, 45% and 95% stage reports still appear; only the action's own
            // progress reporting is dropped.
            return ExecuteExportAsync(
                defaultFileName,
                defaultExtension,
                filter,
                formatDescription,
                (path, _) => exportAction(path),
                owner);
        }

        /// <summary>
        /// Shows the standalone Export Success window with file details.
        /// </summary>
        public static void ShowExportSuccess(string filePath, string formatDescription, Window? owner = null)
        {
            // Unlike the full flow, this neither checks that the file exists nor updates the
            // remembered folder.
            owner ??= Application.Current?.MainWindow;
            // The timestamp is the time of this call, not the time any export finished.
            var completionTime = DateTime.Now;
            var dispatcher = Application.Current?.Dispatcher;
            // Same marshaling as the export flow: when called off the dispatcher thread, the
            // dialog is shown through a blocking Invoke.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() =>
                {
                    var successWindow = new ExportSuccessWindow(filePath, formatDescription, completionTime)
                    {
                        Owner = owner
                    };
                    successWindow.ShowDialog();
                });
            }
            else
            {
                var successWindow = new ExportSuccessWindow(filePath, formatDescription, completionTime)
                {
                    Owner = owner
                };
                successWindow.ShowDialog();
            }
        }
    }
}
