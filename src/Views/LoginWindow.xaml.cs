/*
 * Runs a modal sign-in and registration dialog. The sign-in and sign-up panels share one status
 * banner, and each submit path goes the same way: local field checks, SetLoading(true), an awaited
 * CustomerAuthService call, then SetLoading(false). A successful call sets DialogResult to true
 * and closes the window, and a failed one shows the service message or exception text in the
 * banner. The _isSubmitting flag, set only through SetLoading, stops clicks and Enter presses from
 * starting a second request while one is pending. On load the window also shows a device
 * fingerprint preview, loads the country list and applies theme labels.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SEOTool.Services;
using SEOTool.Services.Licensing;

namespace SEOTool.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True from the start of an auth request until its finally block runs, and both submit
        /// handlers return early while it is set.
        /// </summary>
        private bool _isSubmitting = false;

        public LoginWindow()
        {
            InitializeComponent();
            
            // The theme, fingerprint, country and focus work is deferred until the window has
            // loaded, after InitializeComponent has created the named elements.
            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateThemeToggleText();

            // Load device hardware ID preview
            try
            {
                // If fingerprinting throws, the preview shows fixed text instead, so the dialog
                // still opens.
                string fingerprint = Services.Licensing.DeviceFingerprintService.GetDeviceFingerprint();
                TxtHwidPreview.Text = $"HWID: {fingerprint}";
            }
            catch
            {
                TxtHwidPreview.Text = "HWID: Auto-Hardware Protection";
            }

            // Load countries for registration
            LoadCountriesAsync();

            // Focus sign in email input
            TxtSignInEmail.Focus();
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeService.ToggleTheme();
            // Refreshes the icon and label after the toggle so they match the new
            // ThemeService.IsDarkTheme value.
            UpdateThemeToggleText();
        }

        private void UpdateThemeToggleText()
        {
            if (ThemeService.IsDarkTheme)
            {
                TxtThemeIcon.Text = "🌙";
                TxtThemeLabel.Text = "Dark";
            }
            else
            {
                TxtThemeIcon.Text = "☀️";
                TxtThemeLabel.Text = "Light";
            }
        }

        private async void LoadCountriesAsync()
        {
            try
            {
                // This method is not awaited by the Loaded handler, so focus is set before the
                // countries arrive.
                var countries = await CustomerAuthService.Instance.GetCountriesAsync();
                CmbSignUpCountry.ItemsSource = countries;
                
                // Select India by default
                var india = countries.FirstOrDefault(c => c.Iso2 == "IN" || c.Name.Equals("India", StringComparison.OrdinalIgnoreCase)) 
                            ?? countries.FirstOrDefault();
                // Chooses the entry with Iso2 "IN" or the name "India" in any case, otherwise the
                // first entry, or null when the list is empty.
                CmbSignUpCountry.SelectedItem = india;
            }
            catch
            {
                // When the service call fails, the built-in default list is used and its first
                // entry is selected.
                CmbSignUpCountry.ItemsSource = CustomerAuthService.GetDefaultCountries();
                CmbSignUpCountry.SelectedIndex = 0;
            }
        }

        // ==========================================
        // TAB SWITCHING NAVIGATION
        // ==========================================
        private void BtnTabSignIn_Click(object sender, RoutedEventArgs e)
        {
            PanelSignIn.Visibility = Visibility.Visible;
            PanelSignUp.Visibility = Visibility.Collapsed;
            
            // The selected tab gets the primary style and the other gets the outline style, so the
            // styles always follow the visible panel.
            BtnTabSignIn.Style = (Style)FindResource("PrimaryButton");
            BtnTabSignUp.Style = (Style)FindResource("OutlineButton");
            
            HideError();
            TxtSignInEmail.Focus();
        }

        private void BtnTabSignUp_Click(object sender, RoutedEventArgs e)
        {
            PanelSignIn.Visibility = Visibility.Collapsed;
            PanelSignUp.Visibility = Visibility.Visible;
            
            BtnTabSignIn.Style = (Style)FindResource("OutlineButton");
            BtnTabSignUp.Style = (Style)FindResource("PrimaryButton");
            
            HideError();
            TxtSignUpName.Focus();
        }

        // ==========================================
        // KEYBOARD SUBMIT HANDLERS
        // ==========================================
        private void TxtSignInPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Pressing Enter reuses the click handler, so it gets the same checks and the same
                // _isSubmitting guard.
                BtnSubmitSignIn_Click(sender, e);
            }
        }

        private void TxtSignUpPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                BtnSubmitSignUp_Click(sender, e);
            }
        }

        // ==========================================
        // SIGN IN HANDLER
        // ==========================================
        private async void BtnSubmitSignIn_Click(object sender, RoutedEventArgs e)
        {
            // Drops a second submit, for example an Enter press while a request is still pending.
            if (_isSubmitting) return;

            string email = TxtSignInEmail.Text.Trim();
            string password = TxtSignInPassword.Password;

            // The email check is minimal: any non-blank text containing "@" passes, so "a@b" is
            // accepted.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                ShowError("Please enter a valid email address.");
                TxtSignInEmail.Focus();
                return;
            }

            // Sign-in only needs a non-empty password; the length rule applies only to sign-up.
            if (string.IsNullOrEmpty(password))
            {
                ShowError("Please enter your account password.");
                TxtSignInPassword.Focus();
                return;
            }

            SetLoading(true, "Signing In...");

            try
            {
                var response = await CustomerAuthService.Instance.LoginAsync(email, password);
                if (response.Success)
                {
                    // Gives the code that called ShowDialog a true result before the window
                    // closes.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(response.Message);
                }
            }
            catch (Exception ex)
            {
                ShowError($"Connection failed: {ex.Message}");
            }
            finally
            {
                // Runs on success, failure and exception alike, re-enabling the buttons and
                // restoring the label.
                SetLoading(false, "Sign In & Launch NestSEO");
            }
        }

        // ==========================================
        // SIGN UP HANDLER
        // ==========================================
        private async void BtnSubmitSignUp_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;

            string name = TxtSignUpName.Text.Trim();
            string email = TxtSignUpEmail.Text.Trim();
            string phone = TxtSignUpPhone.Text.Trim();
            
            string countryName = "India";
            int? countryId = null;
            
            // If nothing is selected, the request is sent with country name "India" and a null
            // countryId.
            if (CmbSignUpCountry.SelectedItem is CountryOption selectedCountry)
            {
                countryName = selectedCountry.Name ?? "India";
                countryId = selectedCountry.Id;
            }
            
            string password = TxtSignUpPassword.Password;

            if (string.IsNullOrWhiteSpace(name))
            {
                ShowError("Please enter your full name.");
                TxtSignUpName.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                ShowError("Please enter a valid email address.");
                TxtSignUpEmail.Focus();
                return;
            }

            // A five-character password such as "abcde" is rejected here, while "abcdef" passes.
            if (string.IsNullOrEmpty(password) || password.Length < 6)
            {
                ShowError("Password must be at least 6 characters long.");
                TxtSignUpPassword.Focus();
                return;
            }

            SetLoading(true, "Creating Account...");

            try
            {
                var response = await CustomerAuthService.Instance.RegisterAsync(name, email, phone, countryName, password, countryId);
                if (response.Success)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(response.Message);
                }
            }
            catch (Exception ex)
            {
                ShowError($"Registration failed: {ex.Message}");
            }
            finally
            {
                SetLoading(false, "Create Account & Start Pro Access");
            }
        }

        /// <summary>
        /// Disables both submit buttons and both tabs while loading, so the visible panel cannot
        /// change between the true and false calls.
        /// </summary>
        private void SetLoading(bool loading, string buttonText)
        {
            _isSubmitting = loading;
            BtnSubmitSignIn.IsEnabled = !loading;
            BtnSubmitSignUp.IsEnabled = !loading;
            BtnTabSignIn.IsEnabled = !loading;
            BtnTabSignUp.IsEnabled = !loading;

            // Only the submit button of the visible panel gets the new label; the hidden panel's
            // button keeps its own text.
            if (PanelSignIn.Visibility == Visibility.Visible)
            {
                BtnSubmitSignIn.Content = buttonText;
            }
            else
            {
                BtnSubmitSignUp.Content = buttonText;
            }

            // An old error is cleared when a request starts, but one shown during the request
            // stays visible after loading ends.
            if (loading)
            {
                HideError();
            }
        }

        /// <summary>
        /// Both panels share this one banner, so a message from one tab stays up until HideError
        /// runs on a tab switch or at the next request.
        /// </summary>
        private void ShowError(string msg)
        {
            TxtStatusMessage.Text = msg;
            BannerStatus.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            BannerStatus.Visibility = Visibility.Collapsed;
        }
    }
}
