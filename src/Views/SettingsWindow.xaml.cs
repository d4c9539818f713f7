/*
 * Edits and checks the API credentials held by ApiSettings.Instance. The constructor copies the
 * stored values into the input boxes and colours a badge for each provider from the settings'
 * Has... flags. Save_Click writes the trimmed box contents back, calls Save, and refreshes the
 * badges and the summary. TestConnection_Click works from whatever is currently typed, saved or
 * not, and sends one small live request per provider, gathering one outcome line for each into the
 * StatusText banner.
 */
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Save_Click assigns new values into this object before it calls Save, so its Has... flags
    /// already reflect those values when the badges are redrawn.
    /// </summary>
    private readonly ApiSettings _settings;

    public SettingsWindow()
    {
        InitializeComponent();
        _settings = ApiSettings.Instance;
        LoadValues();
        UpdateStatusBadges();
    }

    private void LoadValues()
    {
        DfsLogin.Text = _settings.DataForSeoLogin;
        DfsPassword.Password = _settings.DataForSeoPassword;
        VsKey.Text = _settings.ValueSerpKey;
        SaKey.Text = _settings.SerpApiKey;
        UpdateStatusText();
    }

    /// <summary>
    /// Each badge shows green "Active" or slate "Not set" according to the matching Has... flag.
    /// The three blocks differ only in which control and which flag they use.
    /// </summary>
    private void UpdateStatusBadges()
    {
        DfsStatus.Text = _settings.HasDataForSeo ? "✅ Active" : "○ Not set";
        DfsStatus.Foreground = _settings.HasDataForSeo
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));

        VsStatus.Text = _settings.HasValueSerp ? "✅ Active" : "○ Not set";
        VsStatus.Foreground = _settings.HasValueSerp
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));

        SaStatus.Text = _settings.HasSerpApi ? "✅ Active" : "○ Not set";
        SaStatus.Foreground = _settings.HasSerpApi
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
    }

    /// <summary>
    /// Builds a multi-line summary with one line for Open PageRank, one for DataForSEO and one for
    /// the SERP provider. ValueSERP wins over SerpApi: if both keys are set only the ValueSERP line
    /// appears, and SerpApi is listed only when ValueSERP is absent.
    /// </summary>
    private void UpdateStatusText()
    {
        var parts = new System.Collections.Generic.List<string>();
        parts.Add("✅ Open PageRank — always active (no key needed)");
        if (_settings.HasDataForSeo) parts.Add("✅ DataForSEO — active"); else parts.Add("○ DataForSEO — not configured (add login/password above)");
        if (_settings.HasValueSerp) parts.Add("✅ ValueSERP — active");
        else if (_settings.HasSerpApi) parts.Add("✅ SerpApi — active");
        else parts.Add("○ ValueSERP / SerpApi — not configured (add key above)");
        StatusText.Text = string.Join("\n", parts);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace is trimmed before storing, so a key pasted with a trailing space or newline
        // is stored without it.
        _settings.DataForSeoLogin = DfsLogin.Text.Trim();
        _settings.DataForSeoPassword = DfsPassword.Password.Trim();
        _settings.ValueSerpKey = VsKey.Text.Trim();
        _settings.SerpApiKey = SaKey.Text.Trim();
        _settings.Save();

        // The badges and summary are rebuilt from the values just saved. The summary text is then
        // replaced by the saved confirmation below.
        UpdateStatusBadges();
        UpdateStatusText();
        StatusBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 252, 231));
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));
        StatusText.Text = "✅ Settings saved successfully!";
    }

    /// <summary>
    /// The checks run one after another, each awaited and each in its own try/catch, so an error
    /// only adds a failure line and does not end the handler. Providers whose fields are blank are
    /// skipped and get no line at all.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Testing connections...";
        StatusBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(219, 234, 254));
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 175));

        var results = new System.Collections.Generic.List<string>();

        // Test Open PageRank
        try
        {
            // Item2 of the returned tuple is read as the rank. A value of 0 or less counts as
            // connected with no data, not as a failure.
            var dr = (await OpenPageRankService.GetRankAsync("google.com")).Item2;
            results.Add(dr > 0 ? $"✅ Open PageRank — OK (google.com DR: {dr})" : "⚠️ Open PageRank — Connected but no data returned");
        }
        catch { results.Add("❌ Open PageRank — Connection failed"); }

        // Test DataForSEO
        if (!string.IsNullOrWhiteSpace(DfsLogin.Text) && !string.IsNullOrWhiteSpace(DfsPassword.Password))
        {
            try
            {
                // Built from the raw, untrimmed box text rather than the saved settings, so
                // credentials can be tried before they are saved.
                var svc = new DataForSeoService(DfsLogin.Text, DfsPassword.Password);
                // Runs a single keyword query. Zero returned keywords is reported as a warning,
                // not treated as an exception.
                var kws = await svc.GetKeywordDataAsync(new System.Collections.Generic.List<string> { "seo" }, "2840", "en");
                results.Add(kws.Count > 0 ? $"✅ DataForSEO — OK ({kws.Count} keywords returned)" : "⚠️ DataForSEO — Connected but no data (check credits)");
            }
            catch (System.Exception ex) { results.Add($"❌ DataForSEO — {ex.Message}"); }
        }

        // Test ValueSERP
        if (!string.IsNullOrWhiteSpace(VsKey.Text))
        {
            try
            {
                // SerpService takes the ValueSERP key first and the SerpApi key second. Passing
                // null for the other key isolates the provider under test.
                var svc = new SerpService(VsKey.Text, null);
                var res = await svc.SearchAsync("test", "us", "en");
                results.Add(res != null ? $"✅ ValueSERP — OK ({res.OrganicResults.Count} results)" : "⚠️ ValueSERP — No results returned");
            }
            catch (System.Exception ex) { results.Add($"❌ ValueSERP — {ex.Message}"); }
        }

        // Test SerpApi
        if (!string.IsNullOrWhiteSpace(SaKey.Text))
        {
            try
            {
                // Runs the same search as above with only the SerpApi key, so it exercises that
                // provider alone.
                var svc = new SerpService(null, SaKey.Text);
                var res = await svc.SearchAsync("test", "us", "en");
                results.Add(res != null ? $"✅ SerpApi — OK ({res.OrganicResults.Count} results)" : "⚠️ SerpApi — No results returned");
            }
            catch (System.Exception ex) { results.Add($"❌ SerpApi — {ex.Message}"); }
        }

        // The banner returns to a neutral colour after the blue "testing" state.
        StatusText.Text = string.Join("\n", results);
        StatusBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 243, 248));
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
