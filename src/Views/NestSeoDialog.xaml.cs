using System.Windows;

namespace SEOTool.Views
{
    /// <summary>
    /// The buttons a NestSeoDialog shows.
    /// </summary>
    public enum NestSeoDialogButtons
    {
        Ok,
        OkCancel
    }

    /// <summary>
    /// The program's themed message dialog: information, warnings and confirmations. A destructive
    /// dialog also offers the reset options (safety backup, credential reset).
    /// </summary>
    public partial class NestSeoDialog : Window
    {
        /// <summary>
        /// True when confirmed, false when cancelled, null when the window was closed otherwise.
        /// </summary>
        public bool? Result { get; private set; }

        public bool CreateSafetyBackupSelected => ChkSafetyBackup.IsChecked == true;
        public bool ResetCredentialsSelected => ChkResetCredentials.IsChecked == true;

        public NestSeoDialog(string title, string message, string header, NestSeoDialogButtons buttons,
            bool isDestructive = false, string? confirmButtonText = null, Window? owner = null)
        {
            InitializeComponent();
            Title = title;
            HeaderText.Text = header;
            MessageText.Text = message;

            // The owner must be another window that has been shown.
            var ownerWindow = owner ?? Application.Current?.MainWindow;
            if (ownerWindow != null && ownerWindow != this && ownerWindow.IsLoaded)
                Owner = ownerWindow;

            BtnCancel.Visibility = buttons == NestSeoDialogButtons.OkCancel ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(confirmButtonText))
                BtnConfirm.Content = confirmButtonText;

            if (isDestructive)
            {
                OptionsPanel.Visibility = Visibility.Visible;
                BtnConfirm.SetResourceReference(BackgroundProperty, "AccentRed");
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            DialogResult = false;
        }

        public static void ShowInfo(string title, string message, Window? owner = null)
        {
            new NestSeoDialog(title, message, title, NestSeoDialogButtons.Ok, owner: owner).ShowDialog();
        }

        public static void ShowWarning(string title, string message, Window? owner = null)
        {
            new NestSeoDialog(title, message, "⚠️ " + title, NestSeoDialogButtons.Ok, owner: owner).ShowDialog();
        }

        /// <summary>
        /// True only when the confirm button was pressed.
        /// </summary>
        public static bool ShowConfirmation(string title, string message, string confirmText, Window? owner)
        {
            var dialog = new NestSeoDialog(title, message, title, NestSeoDialogButtons.OkCancel,
                confirmButtonText: confirmText, owner: owner);
            return dialog.ShowDialog() == true && dialog.Result == true;
        }
    }
}
