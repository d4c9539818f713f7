/*
 * Shows the progress of a long-running operation in a window that callers feed through IProgress.
 * Report drops updates that arrive too close together and passes the rest to the UI thread. There,
 * ApplyReport fills in the labels, the progress bar, the timing fields and the cancel button, then
 * forwards the report to the owner's main view model. Until Complete is called, closing the window
 * only hides it and raises MinimizeRequested. Complete sets IsCompleted, which stops further
 * reports and lets the close go through.
 */
using System;
using System.Windows;
using SEOTool.Models;

namespace SEOTool.Views
{
    public partial class OperationProgressWindow : Window, System.IProgress<OperationProgressReport>
    {
        /// <summary>
        /// Starts at MinValue, so the first report always gets past the throttle.
        /// </summary>
        private DateTime _lastUiUpdate = DateTime.MinValue;
        /// <summary>
        /// Guards the read-and-update of _lastUiUpdate, since Report can be called from several
        /// worker threads at once.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Becomes true in Complete and is never reset, so later calls to Report do nothing.
        /// </summary>
        public bool IsCompleted { get; private set; }

        // Events raised when user chooses Cancel or Background
        public event Action? CancelRequested;
        public event Action? MinimizeRequested;

        public OperationProgressWindow(string operationTitle, System.Windows.Window? owner = null)
        {
            InitializeComponent();
            // Falls back to the application's main window when no owner is given, and ApplyReport
            // reads DataContext from that owner.
            Owner = owner ?? System.Windows.Application.Current?.MainWindow;
            TxtOperationTitle.Text = operationTitle;
            Title = $"{operationTitle} — BraveVex Progress";
        }

        /// <summary>
        /// Can run on any thread; the UI is only touched through ApplyReport on the dispatcher
        /// thread.
        /// </summary>
        public void Report(OperationProgressReport value)
        {
            if (IsCompleted) return;

            // Throttling & Concurrency protection
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                var elapsedMs = (now - _lastUiUpdate).TotalMilliseconds;

                // Allow updates max every ~90ms UNLESS it is 100% completion or carries no percentage
                if (elapsedMs < 90 && value.ProgressPercentage < 100)
                {
                    return;
                }
                // The timestamp is only updated for reports that go through, so dropped reports
                // don't push the next window back.
                _lastUiUpdate = now;
            }

            if (Dispatcher.CheckAccess())
            {
                ApplyReport(value);
            }
            else
            {
                // BeginInvoke does not wait, so the worker thread is never blocked by the UI.
                Dispatcher.BeginInvoke(() => ApplyReport(value));
            }
        }

        private void ApplyReport(OperationProgressReport report)
        {
            // Update Title if provided
            if (!string.IsNullOrEmpty(report.OperationName))
            {
                TxtOperationTitle.Text = report.OperationName;
                Title = $"{report.OperationName} — BraveVex Progress";
            }

            // Status
            TxtStageStatus.Text = report.StageStatus;
            TxtDetailMessage.Text = report.DetailMessage;

            // Progress bar (Determinate vs Indeterminate animation)
            if (report.IsDeterminate)
            {
                ProgressBarControl.IsIndeterminate = false;
                // Values outside the range are clamped, so a report of 120 shows the bar at 100.
                ProgressBarControl.Value = Math.Clamp(report.ProgressPercentage!.Value, 0, 100);
                TxtPercentage.Text = report.ProgressPercentText;
            }
            else
            {
                ProgressBarControl.IsIndeterminate = true;
                TxtPercentage.Text = "";
            }

            // Timing
            TxtElapsedTime.Text = report.ElapsedTimeFormatted;

            // ETA with explicit fallback for idle/calculating states
            TxtEta.Text = !string.IsNullOrEmpty(report.EtaFormatted)
                          ? report.EtaFormatted
                          : "Calculating...";

            // Cancel button visibility
            BtnCancel.Visibility = report.CanCancel ? Visibility.Visible : Visibility.Collapsed;

            // Notify the owner's MainViewModel
            if (Owner?.DataContext is SEOTool.ViewModels.MainViewModel mainVm)
            {
                // Keeps the main view's background indicator in step with this window, including
                // while the window is hidden.
                mainVm.UpdateBackgroundOperationProgress(report);
            }
        }

        // Called when the task finishes
        public void Complete()
        {
            // This is set before closing, so OnClosing sees it and allows the close.
            IsCompleted = true;
            if (Dispatcher.CheckAccess())
            {
                Close();
            }
            else
            {
                // Invoke waits, so the window has closed by the time Complete returns.
                Dispatcher.Invoke(() => Close());
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            // The operation keeps running; subscribers decide what "background" means.
            MinimizeRequested?.Invoke();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (NestSeoDialog.ShowConfirmation(
                "Cancel Operation",
                "Are you sure you want to cancel this operation?\nAny partial progress may be rolled back.",
                "Yes, Cancel",
                this))
            {
                // Only raises the event; stopping the work is up to the subscriber.
                CancelRequested?.Invoke();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing with the title-bar X or Alt+F4 before completion becomes the same as
            // minimizing to background.
            if (!IsCompleted)
            {
                // Block standard close while task is running; hide and treat as background request
                e.Cancel = true;
                this.Hide();
                MinimizeRequested?.Invoke();
            }
            else
            {
                base.OnClosing(e);
            }
        }
    }
}
