/*
 * Handles the Bing Webmaster API key on the settings screen and loads the account section. On
 * Loaded it shows the stored key in decrypted form and asks the MainViewModel to load the session
 * profile and the country list. Test sends the entered key to the connection-test service and
 * shows a colored result. Save stores the key through ProtectApiKey, or clears it when the box is
 * blank. Each handler writes its own result to BingStatusLabel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.ViewModels;
using SEOTool.Services.Licensing;

namespace SEOTool.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            // Loaded fires each time the control enters the visual tree, so the key box and the
            // account data are refreshed on every visit.
            this.Loaded += SettingsView_Loaded;
        }

        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = ApiSettings.Instance;
                
                // Bing
                if (!string.IsNullOrWhiteSpace(settings.BingApiKey))
                {
                    // The setting holds the protected form, so it is passed through
                    // UnprotectApiKey, the counterpart of ProtectApiKey used in SaveBingKey_Click.
                    BingApiKeyBox.Password = BingWebmasterService.UnprotectApiKey(settings.BingApiKey);
                }
            }
            catch { }

            try
            {
                // Populate Account Settings From Local Session
                var vm = this.DataContext as MainViewModel;
                // Without a MainViewModel as DataContext the account section is simply not filled
                // in.
                if (vm != null)
                {
                    vm.LoadAccountProfile(CustomerAuthService.Instance.CurrentSession);
                    vm.LoadAccountCountriesAsync();
                }
            }
            catch { }
        }

        private async void TestBingKey_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed, so a box that holds only spaces counts as empty and is never
            // tested.
            var key = BingApiKeyBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                BingStatusLabel.Text = "⚠️ Please enter an API key to test.";
                BingStatusLabel.Foreground = ((Brush)Application.Current.FindResource("AccentAmber"));
                BingStatusLabel.Visibility = Visibility.Visible;
                return;
            }

            BingStatusLabel.Text = "⏳ Testing Bing Webmaster connection...";
            BingStatusLabel.Foreground = ((Brush)Application.Current.FindResource("AccentBlue"));
            BingStatusLabel.Visibility = Visibility.Visible;

            // The handler is async void; after the await it resumes on the UI thread, so the label
            // can be set directly.
            var res = await ApiConnectionTestService.TestBingWebmasterAsync(key);
            
            if (res.Success)
            {
                // Shows the account details when the service returns them, and otherwise falls
                // back to the message.
                BingStatusLabel.Text = $"✅ {res.StatusTitle}: {res.AccountDetails ?? res.Message}";
                BingStatusLabel.Foreground = ((Brush)Application.Current.FindResource("AccentGreen"));
            }
            else
            {
                BingStatusLabel.Text = $"❌ {res.StatusTitle}: {res.Message}";
                BingStatusLabel.Foreground = ((Brush)Application.Current.FindResource("AccentRed"));
            }
            BingStatusLabel.Visibility = Visibility.Visible;
        }

        private void SaveBingKey_Click(object sender, RoutedEventArgs e)
        {
            var key = BingApiKeyBox.Password.Trim();
            // A blank box means removing the key, not an input error.
            if (!string.IsNullOrWhiteSpace(key))
            {
                // What gets saved is the output of ProtectApiKey, which SettingsView_Loaded
                // reverses when the view is shown again.
                ApiSettings.Instance.BingApiKey = BingWebmasterService.ProtectApiKey(key);
                ApiSettings.Instance.Save();
                BingStatusLabel.Text = "🔒 Key encrypted via Windows DPAPI and saved successfully.";
                BingStatusLabel.Foreground = (Brush)Application.Current.FindResource("AccentGreen");
                BingStatusLabel.Visibility = Visibility.Visible;
                NestSeoDialog.ShowInfo("Credentials Saved", "Bing Webmaster API key was securely encrypted via Windows DPAPI and saved.", Window.GetWindow(this));
            }
            else
            {
                // An empty string is stored, so the blank check in SettingsView_Loaded skips the
                // decryption next time.
                ApiSettings.Instance.BingApiKey = "";
                ApiSettings.Instance.Save();
                BingStatusLabel.Text = "Key removed.";
                BingStatusLabel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
