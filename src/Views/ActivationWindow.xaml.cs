using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SEOTool.Services.Licensing;

namespace SEOTool.Views
{
    public partial class ActivationWindow : Window
    {
        private SubscriptionPlanDto? _selectedPlan;
        /// <summary>
        /// Set while one plan combo is being changed in code, so the SelectionChanged handlers
        /// ignore that change instead of mirroring it back and forth.
        /// </summary>
        private bool _isUpdatingPlanSelection;
        
        // Contact fields, updated from the payment configuration
        private string _currentUpiId = "payments@exampleupi";
        private string _currentWhatsapp = "+91 0000000000";
        private string _currentEmail = "support@vendor.example";
        private string _currentPhone = "+91 0000000000";
        
        /// <summary>
        /// One list serves as ItemsSource for both plan combos, so the same plan object can be
        /// selected in each.
        /// </summary>
        private List<SubscriptionPlanDto> _availablePlans = new();

        public ActivationWindow()
        {
            InitializeComponent();
            Loaded += ActivationWindow_Loaded;
        }

        /// <summary>
        /// The status is drawn twice: first from the state already held, then again after the
        /// online sync. The payment config and plans load last, so the status never waits on them.
        /// </summary>
        private async void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateStatusDisplay();
            
            string fingerprint = DeviceFingerprintService.GetDeviceFingerprint();
            TxtHwid.Text = fingerprint;
            TxtOverviewHwid.Text = fingerprint;
            
            // Re-initialize/sync subscription status online
            await LicenseClientService.Instance.InitializeAsync();
            UpdateStatusDisplay();
            
            // Fetch and apply dynamic configuration + active subscription plans
            await LoadDynamicPaymentConfigAsync();
        }

        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            ViewPlanOverview.Visibility = Visibility.Collapsed;
            ViewPurchaseFlow.Visibility = Visibility.Visible;
            TabPurchaseFlow.SelectedIndex = 0; // Show checkout payment tab
        }

        private void BtnGoToActivate_Click(object sender, RoutedEventArgs e)
        {
            ViewPlanOverview.Visibility = Visibility.Collapsed;
            ViewPurchaseFlow.Visibility = Visibility.Visible;
            TabPurchaseFlow.SelectedIndex = 1; // Switch directly to activation tab
        }

        private void BtnBackToOverview_Click(object sender, RoutedEventArgs e)
        {
            ViewPurchaseFlow.Visibility = Visibility.Collapsed;
            ViewPlanOverview.Visibility = Visibility.Visible;
        }

        private async Task LoadDynamicPaymentConfigAsync()
        {
            try
            {
                string jsonStr = await LicenseClientService.Instance.GetPaymentConfigJsonAsync();
                // An empty config returns before the plans are fetched, so both plan combos stay
                // empty and _selectedPlan stays null.
                if (string.IsNullOrWhiteSpace(jsonStr)) return;

                using JsonDocument doc = JsonDocument.Parse(jsonStr);
                JsonElement root = doc.RootElement;

                // 1) Apply active payment methods configuration (UPI IDs & QRs)
                if (root.TryGetProperty("payment_methods", out JsonElement methods) && methods.ValueKind == JsonValueKind.Array)
                {
                    bool foundUpi = false;
                    foreach (JsonElement method in methods.EnumerateArray())
                    {
                        // A method without is_active counts as active. A non-boolean value throws,
                        // and the outer catch then skips the support details and plans too.
                        if (method.TryGetProperty("is_active", out JsonElement isActive) && !isActive.GetBoolean()) continue;

                        string type = method.TryGetProperty("method_type", out JsonElement t) ? t.GetString() ?? "" : "";
                        if (method.TryGetProperty("config", out JsonElement cfg) && cfg.ValueKind == JsonValueKind.Object)
                        {
                            if (type == "upi_qr" || type == "upi_id")
                            {
                                // Only the first active UPI method that has a non-empty upi_id
                                // sets foundUpi. A method without one can still set payee,
                                // instructions and QR, and a later method may overwrite them.
                                if (!foundUpi)
                                {
                                    if (cfg.TryGetProperty("upi_id", out JsonElement upi) && !string.IsNullOrWhiteSpace(upi.GetString()))
                                    {
                                        _currentUpiId = upi.GetString()!;
                                        TxtUpiId.Text = _currentUpiId;
                                        foundUpi = true;
                                    }
                                    if (cfg.TryGetProperty("payee_name", out JsonElement payee) && !string.IsNullOrWhiteSpace(payee.GetString()))
                                    {
                                        TxtUpiPayee.Text = $"Payee: {payee.GetString()}";
                                    }
                                    if (cfg.TryGetProperty("instructions", out JsonElement inst) && !string.IsNullOrWhiteSpace(inst.GetString()))
                                    {
                                        TxtUpiInstructions.Text = inst.GetString();
                                    }
                                    
                                    // Load QR image if available
                                    if (cfg.TryGetProperty("qr_image_url", out JsonElement qrUrl) && !string.IsNullOrWhiteSpace(qrUrl.GetString()))
                                    {
                                        try
                                        {
                                            // A malformed URL throws here and is swallowed, so the
                                            // QR border stays hidden and the rest of the config
                                            // still applies.
                                            var uri = new Uri(qrUrl.GetString()!);
                                            var bitmap = new BitmapImage();
                                            bitmap.BeginInit();
                                            bitmap.UriSource = uri;
                                            // OnLoad reads the whole image when the bitmap loads,
                                            // so the bitmap holds no open stream to the source
                                            // afterwards.
                                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                            bitmap.EndInit();
                                            ImgQrCode.Source = bitmap;
                                            BorderQrCode.Visibility = Visibility.Visible;
                                        }
                                        catch {}
                                    }
                                }
                            }
                        }
                    }
                }

                // 2) Apply dynamic contact support details
                if (root.TryGetProperty("support", out JsonElement supp) && supp.ValueKind == JsonValueKind.Object)
                {
                    if (supp.TryGetProperty("whatsapp", out JsonElement ws) && !string.IsNullOrWhiteSpace(ws.GetString()))
                    {
                        _currentWhatsapp = ws.GetString()!;
                        TxtSupportWhatsapp.Text = _currentWhatsapp;
                    }
                    if (supp.TryGetProperty("email", out JsonElement em) && !string.IsNullOrWhiteSpace(em.GetString()))
                    {
                        _currentEmail = em.GetString()!;
                        TxtSupportEmail.Text = _currentEmail;
                    }
                    if (supp.TryGetProperty("phone", out JsonElement ph) && !string.IsNullOrWhiteSpace(ph.GetString()))
                    {
                        _currentPhone = ph.GetString()!;
                        TxtSupportPhone.Text = _currentPhone;
                    }
                }

                // 3) Fetch and populate active subscription plans
                _availablePlans = await LicenseClientService.Instance.GetSubscriptionPlansAsync();
                // The fallback plan has Id 1, which matches the plan id that payment submission
                // sends when no plan is selected.
                if (_availablePlans.Count == 0)
                {
                    // Local fallback plan if no plans were returned
                    _availablePlans.Add(new SubscriptionPlanDto
                    {
                        Id = 1,
                        Name = "NestSEO Pro Yearly Subscription",
                        PriceRaw = 4999,
                        DurationDays = 365,
                        Description = "Full desktop SEO auditing, technical crawler, fix center, and reporting."
                    });
                }

                // Assigning ItemsSource and SelectedItem raises SelectionChanged. The flag
                // suppresses those events, and ApplySelectedPlan runs once explicitly afterwards.
                _isUpdatingPlanSelection = true;
                CmbOverviewPlans.ItemsSource = _availablePlans;
                CmbPurchasePlans.ItemsSource = _availablePlans;
                // The list is non-empty here, so this selects the first plan. A refresh also
                // resets the selection to the first plan.
                _selectedPlan = _availablePlans.FirstOrDefault();
                CmbOverviewPlans.SelectedItem = _selectedPlan;
                CmbPurchasePlans.SelectedItem = _selectedPlan;
                _isUpdatingPlanSelection = false;

                ApplySelectedPlan(_selectedPlan);
            }
            catch
            {
                // Use defaults on network/parsing failure
            }
        }

        /// <summary>
        /// Fills both the overview card and the checkout card from one plan, and records it as the
        /// plan that payment submission uses. A null plan leaves everything unchanged.
        /// </summary>
        private void ApplySelectedPlan(SubscriptionPlanDto? plan)
        {
            if (plan == null) return;
            _selectedPlan = plan;
            
            // Plan Overview Top Card
            TxtOverviewPlanTitle.Text = plan.Name;
            TxtOverviewPlanDesc.Text = !string.IsNullOrWhiteSpace(plan.Description) ? plan.Description : "Full desktop SEO auditing, technical crawler, fix center, and reporting.";
            TxtOverviewPrice.Text = plan.FormattedPrice;
            TxtOverviewBillingPeriod.Text = " / " + plan.BillingIntervalText;
            TxtOverviewDuration.Text = $"{plan.DurationDays} Days Access • 1 PC Seat";

            // Checkout Order Card
            TxtPlanPrice.Text = plan.FormattedPrice + " / " + plan.BillingIntervalText;
            TxtPlanDuration.Text = $"{plan.DurationDays} Days Access • 1 PC Seat";
            TxtPlanDescription.Text = !string.IsNullOrWhiteSpace(plan.Description) ? plan.Description : "Full desktop SEO auditing, technical crawler, fix center, and reporting.";
            TxtFlowPlanBadge.Text = $"{plan.Name} — {plan.FormattedPrice}";
        }

        private void CmbOverviewPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also true while the other combo is being synced, so only a change made by the user
            // propagates.
            if (_isUpdatingPlanSelection) return;
            if (CmbOverviewPlans.SelectedItem is SubscriptionPlanDto plan)
            {
                _isUpdatingPlanSelection = true;
                CmbPurchasePlans.SelectedItem = plan;
                _isUpdatingPlanSelection = false;
                ApplySelectedPlan(plan);
            }
        }

        private void CmbPurchasePlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard as the overview combo, in the opposite direction.
            if (_isUpdatingPlanSelection) return;
            if (CmbPurchasePlans.SelectedItem is SubscriptionPlanDto plan)
            {
                _isUpdatingPlanSelection = true;
                CmbOverviewPlans.SelectedItem = plan;
                _isUpdatingPlanSelection = false;
                ApplySelectedPlan(plan);
            }
        }

        /// <summary>
        /// The rollback check runs first and returns early. The rollback state therefore wins over
        /// paid or trial, and the license key box is not prefilled.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            var state = LicenseClientService.Instance.CurrentState;
            // The fingerprint is read again on every refresh rather than cached.
            string hwid = DeviceFingerprintService.GetDeviceFingerprint();
            TxtHwid.Text = hwid;
            TxtOverviewHwid.Text = hwid;

            // Show an alert if a system clock rollback was detected
            if (state.ClockRollbackDetected)
            {
                BorderExpiredAlert.Visibility = Visibility.Visible;
                TxtExpiredAlertMsg.Text = "System clock rollback detected. Please synchronize your system time or contact support.";
                TxtStatusBadge.Text = "⚠️ Clock Rollback Detected";
                TxtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                TxtOverviewStatusBadge.Text = "⚠️ Clock Rollback";
                TxtOverviewStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                BtnOverviewBuyNow.Content = "Contact Support to Resolve Rollback";
                return;
            }

            if (state.IsPaid)
            {
                BorderExpiredAlert.Visibility = Visibility.Collapsed;
                
                string statusStr = $"🟢 NestSEO Pro Active ({state.DaysRemaining} days remaining)";
                TxtStatusBadge.Text = statusStr;
                TxtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));

                TxtOverviewStatusBadge.Text = statusStr;
                TxtOverviewStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                BtnOverviewBuyNow.Content = "Renew / Extend Pro Subscription";
                
                // The stored key is prefilled so that Deactivate and payment submission see it
                // without the user retyping it.
                if (!string.IsNullOrEmpty(state.LicenseKey))
                {
                    TxtLicenseKey.Text = state.LicenseKey;
                }
            }
            else if (state.IsTrial && state.IsValid)
            {
                BorderExpiredAlert.Visibility = Visibility.Collapsed;
                string statusStr = $"⏱️ 30-Day Free Trial ({state.DaysRemaining} days remaining)";
                TxtStatusBadge.Text = statusStr;
                TxtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));

                TxtOverviewStatusBadge.Text = statusStr;
                TxtOverviewStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                BtnOverviewBuyNow.Content = "Buy Now — Upgrade to Pro Yearly";
            }
            else
            {
                BorderExpiredAlert.Visibility = Visibility.Visible;
                TxtExpiredAlertMsg.Text = !string.IsNullOrWhiteSpace(state.StatusMessage) ? state.StatusMessage : "Your free trial period has ended. Select a plan below and click 'Buy Now' to activate your NestSEO Pro license.";
                string statusStr = "🔴 Free Trial / License Expired";
                TxtStatusBadge.Text = statusStr;
                TxtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));

                TxtOverviewStatusBadge.Text = statusStr;
                TxtOverviewStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                BtnOverviewBuyNow.Content = "Buy Now — Activate Pro Subscription →";
            }
        }

        /// <summary>
        /// Forces an online check, then reloads the config. That replaces the plan list and drops
        /// any plan the user had picked.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            TxtStatusBadge.Text = "Verifying online...";
            TxtOverviewStatusBadge.Text = "Verifying online...";
            await LicenseClientService.Instance.VerifyDailyAsync(forceCheck: true);
            UpdateStatusDisplay();
            await LoadDynamicPaymentConfigAsync();
        }

        private void BtnCopyHwid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(DeviceFingerprintService.GetDeviceFingerprint());
                MessageBox.Show("Hardware ID copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch {}
        }

        private void BtnCopyUpi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_currentUpiId);
                MessageBox.Show($"UPI ID '{_currentUpiId}' copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch {}
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Please enter your license key.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled while the request is pending so the same key is not sent twice.
            BtnActivate.IsEnabled = false;
            TxtActivationResult.Text = "Verifying license key...";
            TxtActivationResult.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));

            var (success, msg) = await LicenseClientService.Instance.ActivateLicenseAsync(key);
            BtnActivate.IsEnabled = true;
            TxtActivationResult.Text = msg;
            TxtActivationResult.Foreground = new SolidColorBrush(success ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));

            if (success)
            {
                UpdateStatusDisplay();
                MessageBox.Show(msg, "License Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to deactivate NestSEO on this computer?\n\nThis will free up your license seat so you can activate it on another computer.", "Confirm Deactivation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            BtnDeactivate.IsEnabled = false;
            // Nothing from the key box is passed to the deactivation call.
            var (success, msg) = await LicenseClientService.Instance.DeactivateLicenseAsync("User initiated transfer");
            BtnDeactivate.IsEnabled = true;

            MessageBox.Show(msg, success ? "Deactivated" : "Notice", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            UpdateStatusDisplay();
        }

        private async void BtnSubmitPayment_Click(object sender, RoutedEventArgs e)
        {
            string utr = TxtPaymentRef.Text?.Trim() ?? "";
            string name = TxtCustomerName.Text?.Trim() ?? "";
            string email = TxtCustomerEmail.Text?.Trim() ?? "";
            // Whatever is in the Activate tab's key box goes with the payment, and it is empty
            // when no key is known.
            string license = TxtLicenseKey.Text?.Trim() ?? "";

            // Only empty references and those shorter than 4 characters are rejected here. The
            // length and digits are not checked further.
            if (string.IsNullOrWhiteSpace(utr) || utr.Length < 4)
            {
                MessageBox.Show("Please enter a valid 12-digit UTR / Transaction Reference number.", "Required Field", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPaymentRef.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter your Full Name.", "Required Field", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtCustomerName.Focus();
                return;
            }

            // Only requires an '@' and a '.' somewhere in the address, in either order.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@") || !email.Contains("."))
            {
                MessageBox.Show("Please enter a valid Email Address for payment verification and receipt.", "Required Field", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtCustomerEmail.Focus();
                return;
            }

            // Used when no tagged item is selected.
            string method = "upi_qr";
            if (CmbPaymentMethod.SelectedItem is ComboBoxItem item && item.Tag is string tagMethod)
            {
                method = tagMethod;
            }

            BtnSubmitPayment.IsEnabled = false;
            TxtSubmitResult.Text = "Submitting transaction reference...";
            TxtSubmitResult.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));

            // With no plan loaded this falls back to plan 1 and a generic name, which matches the
            // local fallback plan's Id.
            int currentPlanId = _selectedPlan?.Id ?? 1;
            string planName = _selectedPlan?.Name ?? "NestSEO Pro";

            // try/finally re-enables the button even if the submission call throws. The exception
            // itself still propagates out of this async void handler.
            try
            {
                var (success, msg) = await LicenseClientService.Instance.SubmitManualPaymentAsync(utr, name, email, "", currentPlanId, method, license);
                TxtSubmitResult.Text = msg;
                TxtSubmitResult.Foreground = new SolidColorBrush(success ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));

                if (success)
                {
                    // The reference is upper-cased only for this message. The value submitted is
                    // the trimmed text as typed.
                    MessageBox.Show($"{msg}\n\nPlan: {planName}\nTransaction Reference: {utr.ToUpperInvariant()}\nEmail: {email}", "Submission Recorded", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Only the reference is cleared. Name and email stay filled in for another
                    // submission.
                    TxtPaymentRef.Clear(); // Clear input for next customer
                }
                else
                {
                    MessageBox.Show(msg, "Submission Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                BtnSubmitPayment.IsEnabled = true;
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
                // wa.me takes digits only, e.g. "+91 0000000000" becomes "910000000000".
                string cleanPhone = new string(_currentWhatsapp.Where(char.IsDigit).ToArray());
                string url = $"https://wa.me/{cleanPhone}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            } catch {}
        }

        private void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
                // The subject is percent-encoded by hand, while the address is inserted as
                // received from the config.
                string url = $"mailto:{_currentEmail}?subject=NestSEO%20Licensing%20Support";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            } catch {}
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
