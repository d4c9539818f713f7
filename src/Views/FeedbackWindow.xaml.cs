/*
 * Collects a feedback category, subject and message, shows the signed-in customer's details and a
 * device fingerprint when loaded, and sends the feedback through the shared customer auth service.
 * The submit handler validates the input and locks the buttons through SetLoading. It then reports
 * the outcome in a status banner and closes the window shortly after a success.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SEOTool.Services.Licensing;

namespace SEOTool.Views
{
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Set only by SetLoading; stops a second submit from starting while one is still awaiting
        /// the service, for example on a double click.
        /// </summary>
        private bool _isSubmitting;

        public FeedbackWindow()
        {
            InitializeComponent();
            Loaded += FeedbackWindow_Loaded;
        }

        private void FeedbackWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var session = CustomerAuthService.Instance.CurrentSession;
            // With no session, each field falls back on its own: the name to the OS user name, the
            // email to "Anonymous" and the country to a fixed default.
            var name = session?.Name ?? Environment.UserName;
            var email = session?.Email ?? "Anonymous";
            var country = session?.Country ?? "India";

            TxtUserInfo.Text = $"Customer: {name} ({email}) — {country}";

            try
            {
                // A failing fingerprint lookup is caught below and replaced with placeholder text,
                // so loading the window does not fail because of it.
                var hwid = DeviceFingerprintService.GetDeviceFingerprint();
                TxtHwidInfo.Text = $"Hardware HWID: {hwid}";
            }
            catch
            {
                TxtHwidInfo.Text = "Hardware HWID: Auto-detected";
            }

            TxtSubject.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;

            var subject = TxtSubject.Text.Trim();
            var msg = TxtMessage.Text.Trim();
            // The selected item's Tag, not its displayed text, is sent as the category; no
            // selection or a missing Tag gives "general".
            var category = (CmbCategory.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "general";

            if (string.IsNullOrWhiteSpace(subject))
            {
                ShowError("Please provide a subject summary.");
                TxtSubject.Focus();
                return;
            }

            // Length is checked after Trim, so "  abcd  " (4 characters) is rejected while "abcde"
            // passes.
            if (string.IsNullOrWhiteSpace(msg) || msg.Length < 5)
            {
                ShowError("Please write a detailed description (at least 5 characters).");
                TxtMessage.Focus();
                return;
            }

            // Locking comes only after validation, so validation errors leave both buttons usable.
            SetLoading(true);

            try
            {
                var result = await CustomerAuthService.Instance.SubmitFeedbackAsync(category, subject, msg);

                if (result.Success)
                {
                    ShowSuccess(result.Message);
                    // Keeps the success banner visible for 1.8 seconds before closing; Cancel
                    // stays disabled during this wait because SetLoading(false) runs only in
                    // finally.
                    await Task.Delay(1800);
                    Close();
                }
                else
                {
                    ShowError(result.Message);
                }
            }
            catch (Exception ex)
            {
                // Service exceptions are shown in the banner instead of escaping this async void
                // handler.
                ShowError("Failed to send feedback: " + ex.Message);
            }
            finally
            {
                // On failure this re-enables the buttons and clears the flag so the user can edit
                // and retry.
                SetLoading(false);
            }
        }

        private void SetLoading(bool loading)
        {
            _isSubmitting = loading;
            BtnSubmit.IsEnabled = !loading;
            BtnCancel.IsEnabled = !loading;
            BtnSubmit.Content = loading ? "Sending..." : "Send Feedback";
        }

        private void ShowError(string msg)
        {
            // An alpha of 38 out of 255 makes the background a faint tint of the colour used for
            // the border and text.
            BannerStatus.Background = new SolidColorBrush(Color.FromArgb(38, 239, 68, 68));
            BannerStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TxtStatusMessage.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TxtStatusMessage.Text = msg;
            BannerStatus.Visibility = Visibility.Visible;
        }

        private void ShowSuccess(string msg)
        {
            // Same layout as ShowError with a different colour; the banner stays visible until the
            // next message replaces it.
            BannerStatus.Background = new SolidColorBrush(Color.FromArgb(38, 16, 185, 129));
            BannerStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            TxtStatusMessage.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            TxtStatusMessage.Text = msg;
            BannerStatus.Visibility = Visibility.Visible;
        }
    }
}
