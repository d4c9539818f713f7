/*
 * Holds the app's service credentials, report and release-gate options, and UI preferences as one
 * bindable object, saved as indented JSON in the user's roaming application-data folder. Each
 * setter raises PropertyChanged for itself. Where a Has… flag depends on the value, the setter
 * also raises it for that flag, so views bound to either refresh together. Instance loads lazily
 * on first read, and Reload replaces it. Load tries the JSON file first, then a legacy
 * appsettings.json beside the executable, then plain defaults. Save writes the current object
 * back, and both Load and the AllowLocalhostDevMode setter copy the dev-mode flag into
 * SecurityGovernor.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.IO;

namespace SEOTool.Models
{
    public class ApiSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved once per process; the containing folder is created by Save, not here, so Load
        /// on a fresh machine simply finds no file.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SEOPro", "settings.json");
        /// <summary>
        /// Null until the first read of Instance. Reload overwrites it without touching objects
        /// already handed out, so code still holding an old reference keeps reading the old values.
        /// </summary>
        private static ApiSettings _instance;

        private bool _isDarkTheme;
        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set { _isDarkTheme = value; OnPropertyChanged(nameof(IsDarkTheme)); }
        }
        /// <summary>
        /// Licensing server URL — hardcoded, never configurable by user.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string LicensingApiUrl => SEOTool.Services.Licensing.LicenseClientService.GetDefaultEndpoint();

        // DataForSEO (Primary Provider)
        private string _dataForSeoLogin = "";
        /// <summary>
        /// Also raises HasDataForSeo, because that flag needs both the login and the password to be
        /// non-blank.
        /// </summary>
        public string DataForSeoLogin
        {
            get => _dataForSeoLogin;
            set { _dataForSeoLogin = value; OnPropertyChanged(nameof(DataForSeoLogin)); OnPropertyChanged(nameof(HasDataForSeo)); }
        }
        private string _dataForSeoPassword = "";
        /// <summary>
        /// Same pairing as the login: either half changing can flip HasDataForSeo.
        /// </summary>
        public string DataForSeoPassword
        {
            get => _dataForSeoPassword;
            set { _dataForSeoPassword = value; OnPropertyChanged(nameof(DataForSeoPassword)); OnPropertyChanged(nameof(HasDataForSeo)); }
        }

        // ValueSERP (Primary Real-Time SERP Engine)
        private string _valueSerpKey = "";
        /// <summary>
        /// Also raises HasValueSerp, which feeds ValueSerpConfigured together with HasSerpApi.
        /// </summary>
        public string ValueSerpKey
        {
            get => _valueSerpKey;
            set { _valueSerpKey = value; OnPropertyChanged(nameof(ValueSerpKey)); OnPropertyChanged(nameof(HasValueSerp)); }
        }

        // SerpApi (Secondary Real-Time SERP Engine)
        private string _serpApiKey = "";
        /// <summary>
        /// Also raises HasSerpApi; this key alone is enough to make ValueSerpConfigured true.
        /// </summary>
        public string SerpApiKey
        {
            get => _serpApiKey;
            set { _serpApiKey = value; OnPropertyChanged(nameof(SerpApiKey)); OnPropertyChanged(nameof(HasSerpApi)); }
        }

        // OpenPR — anonymous, no key needed (email optional for identification)
        private string _openPrEmail = "";
        public string OpenPrEmail
        {
            get => _openPrEmail;
            set { _openPrEmail = value; OnPropertyChanged(nameof(OpenPrEmail)); }
        }

        // Bing Webmaster Tools API Key
        private string _bingApiKey = "";
        /// <summary>
        /// Holds the value that GetDecryptedBingApiKey hands to
        /// BingWebmasterService.UnprotectApiKey, so code needing the usable key should call that
        /// method rather than read this property.
        /// </summary>
        public string BingApiKey
        {
            get => _bingApiKey;
            set { _bingApiKey = value; OnPropertyChanged(nameof(BingApiKey)); }
        }

        // OpenPageRank (Tertiary DR/PR Estimation)
        private string _openPageRankApiKey = "";
        public string OpenPageRankApiKey
        {
            get => _openPageRankApiKey;
            set { _openPageRankApiKey = value; OnPropertyChanged(nameof(OpenPageRankApiKey)); }
        }

        // Google Search API (additional backup)
        private string _googleApiKey = "";
        public string GoogleApiKey
        {
            get => _googleApiKey;
            set { _googleApiKey = value; OnPropertyChanged(nameof(GoogleApiKey)); }
        }



        // Google Search Console API (OAuth2)
        private string _gscClientId = "";
        public string GscClientId
        {
            get => _gscClientId;
            set { _gscClientId = value; OnPropertyChanged(nameof(GscClientId)); }
        }
        private string _gscClientSecret = "";
        public string GscClientSecret
        {
            get => _gscClientSecret;
            set { _gscClientSecret = value; OnPropertyChanged(nameof(GscClientSecret)); }
        }
        private string _gscAccessToken = "";
        /// <summary>
        /// Also raises HasGscAuth, since an unexpired access token counts as authorization even
        /// without a refresh token.
        /// </summary>
        public string GscAccessToken
        {
            get => _gscAccessToken;
            set { _gscAccessToken = value; OnPropertyChanged(nameof(GscAccessToken)); OnPropertyChanged(nameof(HasGscAuth)); }
        }
        private string _gscRefreshToken = "";
        /// <summary>
        /// A non-blank refresh token alone makes HasGscAuth true, whatever the access token's
        /// expiry.
        /// </summary>
        public string GscRefreshToken
        {
            get => _gscRefreshToken;
            set { _gscRefreshToken = value; OnPropertyChanged(nameof(GscRefreshToken)); OnPropertyChanged(nameof(HasGscAuth)); }
        }
        private string _gscUserEmail = "";
        public string GscUserEmail
        {
            get => _gscUserEmail;
            set { _gscUserEmail = value; OnPropertyChanged(nameof(GscUserEmail)); }
        }
        private string _gscSelectedSite = "";
        public string GscSelectedSite
        {
            get => _gscSelectedSite;
            set { _gscSelectedSite = value; OnPropertyChanged(nameof(GscSelectedSite)); }
        }
        /// <summary>
        /// MinValue means no known expiry, so an access token on its own never counts in HasGscAuth
        /// until this holds a future UTC time.
        /// </summary>
        private System.DateTime _gscTokenExpiresUtc = System.DateTime.MinValue;
        public System.DateTime GscTokenExpiresUtc
        {
            get => _gscTokenExpiresUtc;
            set { _gscTokenExpiresUtc = value; OnPropertyChanged(nameof(GscTokenExpiresUtc)); OnPropertyChanged(nameof(HasGscAuth)); }
        }

        // ── Report Presets ────────────────────────────────────────────
        private bool _autoExportOnAuditFinish = false;
        public bool AutoExportOnAuditFinish
        {
            get => _autoExportOnAuditFinish;
            set { _autoExportOnAuditFinish = value; OnPropertyChanged(nameof(AutoExportOnAuditFinish)); }
        }
        private string _reportsExportDirectory = "";
        public string ReportsExportDirectory
        {
            get => _reportsExportDirectory;
            set { _reportsExportDirectory = value; OnPropertyChanged(nameof(ReportsExportDirectory)); }
        }

        // ── CI/CD Release Gate ───────────────────────────────
        private int    _ciCdScoreThreshold = 80;
        /// <summary>
        /// Default 80 applies when the key is absent from settings.json, because deserialization
        /// keeps the field initializer.
        /// </summary>
        public  int    CiCdScoreThreshold { get => _ciCdScoreThreshold; set { _ciCdScoreThreshold = value; OnPropertyChanged(nameof(CiCdScoreThreshold)); } }
        private bool   _ciCdZeroCritical   = true;
        /// <summary>
        /// Defaults to true, which also survives for older settings files that lack this key.
        /// </summary>
        public  bool   CiCdZeroCritical    { get => _ciCdZeroCritical;   set { _ciCdZeroCritical   = value; OnPropertyChanged(nameof(CiCdZeroCritical));    } }

        // ── Developer Mode ────────────────────────────────────────────
        private bool _allowLocalhostDevMode = false;
        /// <summary>
        /// The setter is also hit during JSON deserialization, so any loaded or constructed
        /// instance pushes its value into SecurityGovernor's static flag immediately, before Save
        /// is ever called.
        /// </summary>
        public bool AllowLocalhostDevMode
        {
            get => _allowLocalhostDevMode;
            set 
            { 
                _allowLocalhostDevMode = value;
                // Writes the static SecurityGovernor flag directly, so it takes effect at once and
                // is shared process-wide, not per instance.
                Services.SecurityGovernor.AllowLocalhostDevMode = value;
                OnPropertyChanged(nameof(AllowLocalhostDevMode)); 
            }
        }
        // JavaScript rendering: a Chromium executable to launch instead of the downloaded browser
        // (empty means the one InstallChromiumAsync downloads).
        private string _chromiumExecutablePath = "";
        public string ChromiumExecutablePath
        {
            get => _chromiumExecutablePath;
            set { _chromiumExecutablePath = value; OnPropertyChanged(nameof(ChromiumExecutablePath)); }
        }
        // Play sound on audit completion
        private bool _playAuditCompleteSound = true;
        /// <summary>
        /// Defaults to true, and missing keys in older files keep that default.
        /// </summary>
        public bool PlayAuditCompleteSound { get => _playAuditCompleteSound; set { _playAuditCompleteSound = value; OnPropertyChanged(nameof(PlayAuditCompleteSound)); } }

        /// <summary>
        /// Decrypts the Bing Webmaster API key for use by the service layer.
        /// </summary>
        public string GetDecryptedBingApiKey()
        {
            // Blank or whitespace returns an empty string at once, so the unprotect routine is
            // only ever given a non-blank stored value.
            if (string.IsNullOrWhiteSpace(_bingApiKey)) return "";
            return Services.BingWebmasterService.UnprotectApiKey(_bingApiKey);
        }

        // Computed properties
        [System.Text.Json.Serialization.JsonIgnore]
        public string ValueSerpApiKey
        {
            // An alias with no storage of its own; JsonIgnore keeps the key from being written
            // twice. Setting through it goes through ValueSerpKey's setter and raises the same
            // notifications.
            get => ValueSerpKey;
            set => ValueSerpKey = value;
        }

        /// <summary>
        /// Every computed flag below is JsonIgnore, so it is recalculated from the stored fields
        /// instead of being saved.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasDataForSeo => !string.IsNullOrWhiteSpace(DataForSeoLogin) && !string.IsNullOrWhiteSpace(DataForSeoPassword);

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasValueSerp => !string.IsNullOrWhiteSpace(ValueSerpKey);

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasSerpApi => !string.IsNullOrWhiteSpace(SerpApiKey);

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasBingApi => !string.IsNullOrWhiteSpace(BingApiKey);

        /// <summary>
        /// True with any non-blank refresh token. Otherwise it needs a non-blank access token whose
        /// expiry is still ahead. Example: no refresh token, access token set, expiry 10:00 UTC,
        /// now 10:01 UTC → false. Because it reads the clock, it can turn false without any setter
        /// raising PropertyChanged.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasGscAuth => !string.IsNullOrWhiteSpace(GscRefreshToken) || (!string.IsNullOrWhiteSpace(GscAccessToken) && GscTokenExpiresUtc > DateTime.UtcNow);

        [System.Text.Json.Serialization.JsonIgnore]
        public bool DataForSeoConfigured => HasDataForSeo;

        /// <summary>
        /// Either real-time SERP key counts, so a SerpApiKey alone makes this true even when
        /// ValueSerpKey is blank.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ValueSerpConfigured => HasValueSerp || HasSerpApi;

        [System.Text.Json.Serialization.JsonIgnore]
        public bool BingApiConfigured => HasBingApi;

        [System.Text.Json.Serialization.JsonIgnore]
        public bool OpenPageRankConfigured => !string.IsNullOrWhiteSpace(OpenPageRankApiKey);

        [System.Text.Json.Serialization.JsonIgnore]
        public bool GscConfigured => HasGscAuth;

        /// <summary>
        /// The first read runs Load; later reads return the same object until Reload assigns a new
        /// one.
        /// </summary>
        public static ApiSettings Instance => _instance ??= Load();

        /// <summary>
        /// Reads settings.json again into Instance, as after a backup restore replaced the file.
        /// </summary>
        public static void Reload() => _instance = Load();

        /// <summary>
        /// Errors in either source are swallowed. A corrupt or unreadable settings.json falls
        /// through to the legacy file, and then to a default object, without reporting anything.
        /// </summary>
        public static ApiSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var settings = JsonSerializer.Deserialize<ApiSettings>(File.ReadAllText(SettingsPath));
                    if (settings != null)
                    {
                        // Pushes the persisted dev-mode flag into SecurityGovernor, so the process
                        // honours it from load onward without the settings page being opened.
                        SEOTool.Services.SecurityGovernor.AllowLocalhostDevMode = settings.AllowLocalhostDevMode;
                        return settings;
                    }
                }
            }
            catch { }

            // Try legacy settings
            try
            {
                // Only reached when settings.json is missing, unreadable or deserializes to null.
                // Nothing here saves the result, so the legacy file is read again on every Load
                // until Save writes settings.json.
                var legacyPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                if (File.Exists(legacyPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(legacyPath));
                    if (doc.RootElement.TryGetProperty("ApiKeys", out var keys))
                    {
                        // Only these seven keys under ApiKeys are migrated, and a missing or
                        // JSON-null entry becomes an empty string. A non-string value makes
                        // GetString throw, which abandons the whole legacy import and returns
                        // defaults instead.
                        return new ApiSettings
                        {
                            DataForSeoLogin = keys.TryGetProperty("DataForSeoLogin", out var a) ? a.GetString() ?? "" : "",
                            DataForSeoPassword = keys.TryGetProperty("DataForSeoPassword", out var b) ? b.GetString() ?? "" : "",
                            ValueSerpKey = keys.TryGetProperty("ValueSerpKey", out var c) ? c.GetString() ?? "" : "",
                            SerpApiKey = keys.TryGetProperty("SerpApiKey", out var d) ? d.GetString() ?? "" : "",
                            BingApiKey = keys.TryGetProperty("BingApiKey", out var e) ? e.GetString() ?? "" : "",
                            OpenPageRankApiKey = keys.TryGetProperty("OpenPageRankApiKey", out var f) ? f.GetString() ?? "" : "",
                            OpenPrEmail = keys.TryGetProperty("OpenPrEmail", out var g) ? g.GetString() ?? "" : "",
                        };
                    }
                }
            }
            catch { }

            // Fallback of built-in defaults. Its AllowLocalhostDevMode is false, and the
            // initializer's setter has already pushed that false into SecurityGovernor.
            return new ApiSettings();
        }

        public void Save()
        {
            try
            {
                // Creates the settings folder on first save. GetDirectoryName cannot be null here
                // because SettingsPath always has a parent folder.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // Serializes every public property without JsonIgnore. Write failures such as a
                // locked file or a denied folder are swallowed, so callers get no sign that the
                // save failed.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every setter in this class passes its name explicitly, so CallerMemberName only applies
        /// to a call made without an argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
