/*
 * A modal dialog that edits the credentials for five SEO data services, held in one ApiSettings
 * instance. The constructor copies the settings into the input controls, unprotecting the stored
 * Bing key so the box shows it in plain form. Each Test button trims its own field, shows a blue
 * pending status, awaits ApiConnectionTestService, then shows a green or red outcome and refreshes
 * the summary label. Testing never writes to the settings. Only Save copies the trimmed fields
 * back, re-protects the Bing key and persists them. Cancel and the close button shut the window
 * without saving.
 */
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.Views;

public partial class ApiSettingsWindow : Window
{
    /// <summary>
    /// The instance that Save_Click writes into; SavedSettings exposes it however the dialog ends,
    /// so after a failed save it already holds the edited values.
    /// </summary>
    private ApiSettings _settings;

    /// <summary>
    /// Assigned only after _settings.Save() succeeds; after Cancel or Close it keeps its null!
    /// initial value even though the type is non-nullable.
    /// </summary>
    public ApiSettings Result { get; private set; } = null!;
    public ApiSettings SavedSettings => _settings;

    public ApiSettingsWindow(ApiSettings current)
    {
        InitializeComponent();
        _settings = current;

        // Load current values into controls
        DfsLogin.Text = current.DataForSeoLogin;
        // The password control exposes its value through Password, not Text, so it is read and
        // written separately from the text boxes.
        DfsPassword.Password = current.DataForSeoPassword;
        ValueSerpKey.Text = current.ValueSerpKey;
        OprKey.Text = current.OpenPageRankApiKey;
        // The Bing key is stored in protected form and unprotected here for editing; Save_Click
        // protects it again before it is persisted.
        BingKey.Text = BingWebmasterService.UnprotectApiKey(current.BingApiKey);
        GoogleApiKey.Text = current.GoogleApiKey;

        // Runs once at construction so the summary is visible as soon as the dialog opens, before
        // any test or edit.
        UpdateActiveLabel();
    }

    /// <summary>
    /// Builds the summary from what the controls hold now, not from the saved settings; DataForSEO
    /// counts when its login is filled, whatever the password. Example: only the ValueSERP and Bing
    /// boxes filled gives "✅ Configured: ValueSERP, Bing API", and all five empty gives the
    /// fallback warning.
    /// </summary>
    private void UpdateActiveLabel()
    {
        var active = new List<string>();
        if (!string.IsNullOrWhiteSpace(DfsLogin.Text)) active.Add("DataForSEO");
        if (!string.IsNullOrWhiteSpace(ValueSerpKey.Text)) active.Add("ValueSERP");
        if (!string.IsNullOrWhiteSpace(OprKey.Text)) active.Add("OpenPageRank");
        if (!string.IsNullOrWhiteSpace(BingKey.Text)) active.Add("Bing API");
        if (!string.IsNullOrWhiteSpace(GoogleApiKey.Text)) active.Add("Google PageSpeed");

        if (active.Count > 0)
        {
            SaveStatus.Text = $"✅ Configured: {string.Join(", ", active)}";
            SaveStatus.Visibility = Visibility.Visible;
        }
        else
        {
            SaveStatus.Text = "⚠️ No API keys configured — fallbacks active";
            SaveStatus.Visibility = Visibility.Visible;
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts DragMove, so other buttons on the title bar do nothing
        // here.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Tests the login and password exactly as trimmed now, without saving them. Being async void,
    /// any exception from the test call is not caught in this handler.
    /// </summary>
    private async void TestDfs_Click(object sender, RoutedEventArgs e)
    {
        var login = DfsLogin.Text.Trim();
        var password = DfsPassword.Password.Trim();

        DfsStatus.Text = "⏳ Testing DataForSEO connection...";
        // FindResource throws if the application has no resource with this key, so the three
        // accent brushes must exist.
        DfsStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBlue");
        DfsStatus.Visibility = Visibility.Visible;

        var result = await ApiConnectionTestService.TestDataForSeoAsync(login, password);

        // On success the account details are shown when the service returned them; otherwise the
        // message is shown.
        DfsStatus.Text = result.Success
            ? $"✅ {result.StatusTitle}: {result.AccountDetails ?? result.Message}"
            : $"❌ {result.StatusTitle}: {result.Message}";
        DfsStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
            result.Success ? "AccentGreen" : "AccentRed");
        // The summary is refreshed after each test, so edits made before clicking Test show up in
        // the label.
        UpdateActiveLabel();
    }

    private async void TestValueSerp_Click(object sender, RoutedEventArgs e)
    {
        var key = ValueSerpKey.Text.Trim();

        ValueSerpStatus.Text = "⏳ Testing ValueSERP connection...";
        ValueSerpStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBlue");
        ValueSerpStatus.Visibility = Visibility.Visible;

        var result = await ApiConnectionTestService.TestValueSerpAsync(key);

        ValueSerpStatus.Text = result.Success
            ? $"✅ {result.StatusTitle}: {result.AccountDetails ?? result.Message}"
            : $"❌ {result.StatusTitle}: {result.Message}";
        ValueSerpStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
            result.Success ? "AccentGreen" : "AccentRed");
        UpdateActiveLabel();
    }

    private async void TestOpr_Click(object sender, RoutedEventArgs e)
    {
        var key = OprKey.Text.Trim();

        OprStatus.Text = "⏳ Testing OpenPageRank connection...";
        OprStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBlue");
        OprStatus.Visibility = Visibility.Visible;

        var result = await ApiConnectionTestService.TestOpenPageRankAsync(key);

        // Unlike the DataForSEO, ValueSERP and Bing handlers, this handler shows only the message
        // on success, never AccountDetails.
        OprStatus.Text = result.Success
            ? $"✅ {result.StatusTitle}: {result.Message}"
            : $"❌ {result.StatusTitle}: {result.Message}";
        OprStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
            result.Success ? "AccentGreen" : "AccentRed");
        UpdateActiveLabel();
    }

    private async void TestBing_Click(object sender, RoutedEventArgs e)
    {
        var key = BingKey.Text.Trim();

        BingStatus.Text = "⏳ Testing Bing Webmaster connection...";
        BingStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBlue");
        BingStatus.Visibility = Visibility.Visible;

        var result = await ApiConnectionTestService.TestBingWebmasterAsync(key);

        BingStatus.Text = result.Success
            ? $"✅ {result.StatusTitle}: {result.AccountDetails ?? result.Message}"
            : $"❌ {result.StatusTitle}: {result.Message}";
        BingStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
            result.Success ? "AccentGreen" : "AccentRed");
        UpdateActiveLabel();
    }

    private async void TestGoogle_Click(object sender, RoutedEventArgs e)
    {
        var key = GoogleApiKey.Text.Trim();

        GoogleStatus.Text = "⏳ Testing Google PageSpeed connection...";
        GoogleStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBlue");
        GoogleStatus.Visibility = Visibility.Visible;

        var result = await ApiConnectionTestService.TestGooglePageSpeedKeyAsync(key);

        // As with OpenPageRank, success shows the message only.
        GoogleStatus.Text = result.Success
            ? $"✅ {result.StatusTitle}: {result.Message}"
            : $"❌ {result.StatusTitle}: {result.Message}";
        GoogleStatus.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
            result.Success ? "AccentGreen" : "AccentRed");
        UpdateActiveLabel();
    }

    /// <summary>
    /// Copies every field back trimmed, so a key typed with surrounding spaces is saved without
    /// them.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.DataForSeoLogin = DfsLogin.Text.Trim();
        _settings.DataForSeoPassword = DfsPassword.Password.Trim();
        _settings.ValueSerpKey = ValueSerpKey.Text.Trim();
        _settings.OpenPageRankApiKey = OprKey.Text.Trim();
        _settings.GoogleApiKey = GoogleApiKey.Text.Trim();
        // An empty or whitespace Bing box is stored as an empty string instead of a protected
        // blank value.
        _settings.BingApiKey = !string.IsNullOrWhiteSpace(BingKey.Text)
            ? BingWebmasterService.ProtectApiKey(BingKey.Text.Trim())
            : string.Empty;

        // Result and DialogResult are set only if persisting succeeds. On an exception the window
        // stays open and shows the error, but _settings already holds the new values.
        try
        {
            _settings.Save();
            Result = _settings;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            SaveStatus.Text = $"❌ Save failed: {ex.Message}";
            SaveStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, and Result stays unset.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Behaves the same as Cancel.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
