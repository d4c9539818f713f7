/*
 * Holds the state and start-up wiring of the main WPF view model. It declares observable
 * collections that the UI binds to, backing fields seeded with placeholder display text, and
 * service instances. The constructor builds the keyword and competitor services from the shared
 * settings singleton and binds every UI command to a synchronous or awaited handler. It also
 * subscribes to theme, license and customer-session events and starts a timer that polls
 * broadcasts. It then starts history, task, customer and Search Console loading without waiting
 * for them, checks for Chromium on a thread-pool thread, and finally calls InitializeModules.
 */
using System;
using System.Collections.Generic;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Services.Licensing;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using HtmlAgilityPack;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Result collections are get-only and created once, so the bound instance never changes.
        /// The UI follows them through CollectionChanged as items are added or removed, which means
        /// they should be mutated in place rather than replaced.
        /// </summary>
        public ObservableCollection<KeywordResult> KeywordResults { get; } = new ObservableCollection<KeywordResult>();
        public ObservableCollection<BacklinkResult> BacklinkResults { get; } = new ObservableCollection<BacklinkResult>();
        /// <summary>
        /// Created during field initialization, before the constructor body runs. The constructor
        /// then copies the default JavaScript render mode into it.
        /// </summary>
        private readonly CrawlerService _crawlerService = new CrawlerService();

        // --- Crawl Progress Dashboard Properties ---
        private string _crawlElapsedTimeText = "00:00";


        /// <summary>
        /// Dashes stand for "no data yet" until a crawl produces timing figures. The estimate and
        /// rate fields below use the same convention.
        /// </summary>
        private string _crawlEtaText = "--:--";


        private string _crawlCompletionEstimateText = "--:--";


        private string _crawlCurrentRateText = "-- /s";


        /// <summary>
        /// Initial crawl state shown before any audit has been started.
        /// </summary>
        private string _crawlStateText = "Ready";

        /// <summary>
        /// Empty until a resource warning is raised. DismissResourceWarningCommand hides the
        /// warning by setting ShowResourceWarning to false.
        /// </summary>
        private string _resourceWarningText = "";

        /// <summary>
        /// Both notification texts start empty, so nothing is displayed until an audit or image ZIP
        /// export reports something.
        /// </summary>
        private string _auditCompleteNotificationText = string.Empty;
        private string _imageZipExportStatus = "";

        // --- Pause/Resume Lifecycle Properties ---
        private SemaphoreSlim _pauseSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Label for the pause toggle. TogglePause, bound to PauseAuditCommand in the constructor,
        /// is the handler for this button.
        /// </summary>
        private string _pauseButtonText = "⏸  Pause";
        private bool _useSitemapMode = true;
        /// <summary>
        /// Crawl defaults: sitemap mode on and the Balanced crawl mode.
        /// </summary>
        private CrawlMode _selectedCrawlMode = CrawlMode.Balanced;
        /// <summary>
        /// These start as new empty instances rather than null, so bindings have an object to read
        /// before the first audit completes.
        /// </summary>
        private SiteInfo _siteInfo = new SiteInfo();
        private AuditSummary _auditSummary = new AuditSummary();
        private AuditSummary _dashboardSummary = new AuditSummary();
        private bool _isSidebarExpanded = true;
        /// <summary>
        /// Severity filter starts at "All", the same starting value used by the fix category,
        /// severity and status filters.
        /// </summary>
        private string _severityFilter = "All";

        /// <summary>
        /// AuditResults holds the full result set. The Excel, PDF and HTML audit exports in the
        /// constructor read this collection, not the filtered or paged copies.
        /// </summary>
        public ObservableCollection<SiteAuditResult> AuditResults { get; } = new ObservableCollection<SiteAuditResult>();
        public ObservableCollection<SiteAuditResult> FilteredAuditResults { get; } = new ObservableCollection<SiteAuditResult>();

        // --- NEW RESOURCE PAGINATION PROPERTIES ---
        public ObservableCollection<SiteAuditResult> PagedAuditResults { get; } = new ObservableCollection<SiteAuditResult>();
        /// <summary>
        /// Page-size choices offered to the user.
        /// </summary>
        public List<int> AvailablePageSizes { get; } = new List<int> { 50, 100, 250 };
        /// <summary>
        /// Starts at 50, which is the first entry of AvailablePageSizes, so a selector bound to
        /// both starts on a matching item.
        /// </summary>
        private int _selectedPageSize = 50;

        // --- JAVASCRIPT & PROJECTS DASHBOARD PROPERTIES ---
        private int _currentTablePage = 1;


















        /// <summary>
        /// With one total page, LastPageCommand (which sets CurrentTablePage to TotalTablePages)
        /// and FirstPageCommand both land on page 1.
        /// </summary>
        private int _totalTablePages = 1;


        /// <summary>
        /// Pagination text shown before any results exist.
        /// </summary>
        private string _paginationStatusText = "Showing 0 pages";
        /// <summary>
        /// HttpOnly is the starting render mode. The constructor pushes this value into
        /// _crawlerService.JsRenderMode, so crawler and view model agree from the start.
        /// </summary>
        private JsRenderMode _selectedJsRenderMode = JsRenderMode.HttpOnly;
        /// <summary>
        /// Placeholder text that is replaced once the background Chromium check in the constructor
        /// finishes.
        /// </summary>
        private string _browserStatusText = "Checking Chromium status...";
        public ObservableCollection<ProjectRecord> Projects { get; } = new ObservableCollection<ProjectRecord>();
        /// <summary>
        /// Comparison model and project-entry fields start empty.
        /// </summary>
        private CrawlComparisonModel _crawlComparison = new CrawlComparisonModel();
        private string _newProjectDomainInput = "";
        private string _addProjectStatusMessage = "";
        public ObservableCollection<CrawlHistoryEntry> CrawlHistory { get; } = new ObservableCollection<CrawlHistoryEntry>();

        /// <summary>
        /// Lighthouse report and site-performance objects start as empty instances with no status
        /// message.
        /// </summary>
        private LighthouseReport _lighthouseReport = new LighthouseReport();
        private string _lighthouseStatus = "";
        private SitePerformanceSummary _sitePerformance = new SitePerformanceSummary();
        public ObservableCollection<CompetitorResult> CompetitorResults { get; } = new ObservableCollection<CompetitorResult>();


        /// <summary>
        /// Shared settings singleton. C# runs field initializers before the constructor body, so
        /// this is already set when the constructor passes it to KeywordService and
        /// CompetitorService.
        /// </summary>
        private ApiSettings _apiSettings = ApiSettings.Instance;

        // --- Customer Account & Licensing Properties ---
        private string _licenseBadgeText = "⏱\uFE0F Checking...";
        /// <summary>
        /// Empty until a license state produces an expiration notice. UpdateLicenseBadge is called
        /// with the current license state at construction.
        /// </summary>
        private string _licenseExpirationNotice = string.Empty;

        /// <summary>
        /// Account profile fields start blank. LoadAccountProfile, called on customer session
        /// changes, is the handler that receives the session data.
        /// </summary>
        private string _accountFullName = "";


        private string _accountEmail = "";


        private string _accountPhone = "";


        private string _accountHwid = "";


        private string _accountNewPassword = "";


        /// <summary>
        /// Country options for the account form, starting empty.
        /// </summary>
        public ObservableCollection<CountryOption> AccountCountries { get; } = new ObservableCollection<CountryOption>();

        // --- Real-Time System Broadcast Properties ---
        private string _broadcastTitle = string.Empty;
        /// <summary>
        /// Broadcast fields start empty, with the type preset to "ANNOUNCEMENT".
        /// </summary>
        private string _broadcastMessage = string.Empty;
        private string _broadcastType = "ANNOUNCEMENT";
        /// <summary>
        /// Starts at -1 before any broadcast dismissal has been recorded.
        /// </summary>
        private int _lastDismissedBroadcastId = -1;

        // --- BACKGROUND OPERATION & NAVIGATION PROPERTIES ---
        private bool _isBackgroundOperationIndeterminate = true;
        private int _selectedTabIndex = 1; // Defaults to Dashboard

        // --- SITE AUDIT TOOLS (XML SITEMAP GENERATOR) PROPERTIES ---
        private readonly SitemapGeneratorService _sitemapGeneratorService = new SitemapGeneratorService();

        /// <summary>
        /// Sitemap generator input URL starts blank.
        /// </summary>
        private string _sitemapGenUrl = "";


        /// <summary>
        /// Unlike most members here, this has a public setter, so the whole options object can be
        /// swapped out. Its initializer guarantees there is an instance at start-up.
        /// </summary>
        public SitemapGenOptions SitemapGenOptions { get; set; } = new SitemapGenOptions();





        /// <summary>
        /// Raw XML, TXT and HTML sitemap outputs start empty. The copy and export commands for each
        /// format are bound in the constructor.
        /// </summary>
        private string _sitemapRawXml = "";


        private string _sitemapRawTxt = "";


        private string _sitemapRawHtml = "";


        /// <summary>
        /// Included and excluded sitemap URLs each have a full collection and a separate filtered
        /// collection, always four distinct instances.
        /// </summary>
        public ObservableCollection<SitemapUrlEntry> SitemapIncludedUrls { get; } = new ObservableCollection<SitemapUrlEntry>();
        public ObservableCollection<SitemapUrlEntry> FilteredSitemapIncludedUrls { get; } = new ObservableCollection<SitemapUrlEntry>();

        public ObservableCollection<SitemapExcludedEntry> SitemapExcludedUrls { get; } = new ObservableCollection<SitemapExcludedEntry>();
        public ObservableCollection<SitemapExcludedEntry> FilteredSitemapExcludedUrls { get; } = new ObservableCollection<SitemapExcludedEntry>();






        // --- FIX LIFECYCLE & VERIFICATION ENGINE PROPERTIES ---
        private readonly VerificationEngineService _verificationEngine = new VerificationEngineService(null);

        /// <summary>
        /// FixTasks holds every task and FilteredFixTasks is its separately held filtered view. The
        /// constructor starts LoadLatestTasksAsync.
        /// </summary>
        public ObservableCollection<IssueTaskItem> FixTasks { get; } = new ObservableCollection<IssueTaskItem>();
        public ObservableCollection<IssueTaskItem> FilteredFixTasks { get; } = new ObservableCollection<IssueTaskItem>();






















        /// <summary>
        /// Category, severity and status filters for tasks all start at "All".
        /// </summary>
        private string _fixCategoryFilter = "All";

        private string _fixSeverityFilter = "All";

        private string _fixStatusFilter = "All";




        // --- GOOGLE SEARCH CONSOLE WORKSPACE PROPERTIES ---
        public ObservableCollection<GscSiteProperty> GscProperties { get; } = new ObservableCollection<GscSiteProperty>();
        /// <summary>
        /// Search Console and Bing result collections that the workspace views bind to.
        /// </summary>
        public ObservableCollection<GscSearchRow> GscSearchRows { get; } = new ObservableCollection<GscSearchRow>();
        public ObservableCollection<GscSearchRow> GscTopQueries { get; } = new ObservableCollection<GscSearchRow>();
        public ObservableCollection<GscSearchRow> GscTopPages { get; } = new ObservableCollection<GscSearchRow>();
        public ObservableCollection<SearchOpportunity> SearchOpportunities { get; } = new ObservableCollection<SearchOpportunity>();
        public ObservableCollection<BingQueryItem> BingQueries { get; } = new ObservableCollection<BingQueryItem>();

        /// <summary>
        /// Plain lists, not observable, so filling them raises no UI notifications. They are
        /// separate instances from the observable GscTopQueries and GscTopPages.
        /// </summary>
        private readonly List<GscSearchRow> _allGscTopQueries = new List<GscSearchRow>();
        private readonly List<GscSearchRow> _allGscTopPages = new List<GscSearchRow>();

        /// <summary>
        /// Seeded from the static auth state at field initialization. When already authenticated,
        /// the constructor reads the same state again through the public properties.
        /// </summary>
        private bool _isGscConnected = GoogleAuthService.IsAuthenticated;
        private string _gscUserEmail = GoogleAuthService.CurrentUserEmail;









        /// <summary>
        /// Search Console date range starts at "28d", the same default as the Bing range, which
        /// appears in BingDateRanges.
        /// </summary>
        private string _gscDateRange = "28d";





















        /// <summary>
        /// Daily points for the Search Console performance chart.
        /// </summary>
        public ObservableCollection<DailyPerformancePoint> GscDailyChartPoints { get; } = new ObservableCollection<DailyPerformancePoint>();

        /// <summary>
        /// Indexed and not-indexed page lists for Search Console start empty.
        /// </summary>
        public ObservableCollection<IndexationItem> GscIndexedPages { get; } = new ObservableCollection<IndexationItem>();
        public ObservableCollection<IndexationItem> GscNotIndexedPages { get; } = new ObservableCollection<IndexationItem>();

        /// <summary>
        /// Client ID and secret are read directly from the settings singleton at construction. The
        /// Bing key is stored decrypted here as the editable input value.
        /// </summary>
        private string _customGscClientId = ApiSettings.Instance.GscClientId;
        private string _customGscClientSecret = ApiSettings.Instance.GscClientSecret;
        private string _bingApiKeyInput = ApiSettings.Instance.GetDecryptedBingApiKey();

        // --- ENTERPRISE REPORTING HUB PROPERTIES ---
        public ObservableCollection<GeneratedReportRecord> GeneratedReports { get; } = new ObservableCollection<GeneratedReportRecord>();

        /// <summary>
        /// A null, empty or whitespace setting falls back to Documents\SEOTool\Reports under the
        /// user's profile. Any other value is used exactly as stored.
        /// </summary>
        private string _reportsDirectory = string.IsNullOrWhiteSpace(ApiSettings.Instance.ReportsExportDirectory)
            ? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "SEOTool", "Reports")
            : ApiSettings.Instance.ReportsExportDirectory;













        // --- ROBOTS.TXT TESTER & MANAGER PROPERTIES ---
        public ObservableCollection<string> DiscoveredRobotsSitemaps { get; } = new ObservableCollection<string>();







        /// <summary>
        /// A SolidColorBrush is a WPF Freezable that is not frozen here, so it belongs to the
        /// thread that constructs the view model and should only be touched from that thread.
        /// </summary>
        private System.Windows.Media.Brush _robotsTestVerdictBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));








        /// <summary>
        /// Collections for detected schema items, internal links, orphan pages, dead-end pages,
        /// images and broken links.
        /// </summary>
        public ObservableCollection<SEOTool.Models.SchemaItem> DetectedSchemas { get; } = new ObservableCollection<SEOTool.Models.SchemaItem>();
        public ObservableCollection<SEOTool.Models.InternalLinkItem> InternalLinksList { get; } = new ObservableCollection<SEOTool.Models.InternalLinkItem>();
        public ObservableCollection<string> OrphanPagesList { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> DeadEndPagesList { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Average click depth is kept as preformatted display text, starting at "1.0".
        /// </summary>
        private string _avgClickDepthDisplay = "1.0";
        public ObservableCollection<SEOTool.Models.ImageSeoItem> DiscoveredImagesList { get; } = new ObservableCollection<SEOTool.Models.ImageSeoItem>();
        public ObservableCollection<SEOTool.Models.InternalLinkItem> BrokenLinksList { get; } = new ObservableCollection<SEOTool.Models.InternalLinkItem>();



        // --- RANK TRACKER PROPERTIES ---
        public ObservableCollection<RankKeywordItem> TrackedKeywordsList { get; } = new ObservableCollection<RankKeywordItem>();
        /// <summary>
        /// New rank-keyword form defaults: empty keyword text, Google as the engine and US as the
        /// country.
        /// </summary>
        private string _newRankKeywordText = "";




        private string _newRankSearchEngine = "Google";




        private string _newRankCountry = "US";






        // --- BING WEBMASTERS WORKSPACE PROPERTIES ---
        private System.Windows.Media.Brush _bingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
        /// <summary>
        /// Bing connection starts as not connected and never synced, with a differently coloured
        /// status-dot brush.
        /// </summary>
        private string _bingConnectionStatusText = "Not Connected";

        private string _bingLastSyncText = "(Never synced)";

        /// <summary>
        /// Bing totals are display strings that start at "0".
        /// </summary>
        private string _bingTotalClicksDisplay = "0";

        private string _bingTotalImpressionsDisplay = "0";

        public ObservableCollection<BingQueryRecord> BingQueriesList { get; } = new ObservableCollection<BingQueryRecord>();
        public ObservableCollection<string> BingSites { get; } = new ObservableCollection<string>();

        /// <summary>
        /// "28d" is one of the BingDateRanges entries, so a selector bound to both starts on a
        /// valid item.
        /// </summary>
        private string _bingDateRange = "28d";
        public List<string> BingDateRanges { get; } = new List<string> { "7d", "28d", "90d", "180d", "all" };
        public ObservableCollection<DailyPerformancePoint> BingDailyChartPoints { get; } = new ObservableCollection<DailyPerformancePoint>();




        /// <summary>
        /// PointCollection is also a Freezable and is not frozen here, so the same thread-affinity
        /// rule as the brushes applies.
        /// </summary>
        private PointCollection _bingClicksPoints = new PointCollection();
        private PointCollection _bingImpressionsPoints = new PointCollection();





        /// <summary>
        /// Axis maximum labels for the Bing clicks and impressions charts start at "0".
        /// </summary>
        private string _bingClicksMaxLabel = "0";



        private string _bingImpressionsMaxLabel = "0";
        /// <summary>
        /// Date labels for the Bing chart axis.
        /// </summary>
        public ObservableCollection<string> BingChartDateLabels { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Bing indexed and not-indexed pages, plus an empty summary object.
        /// </summary>
        public ObservableCollection<IndexationItem> BingIndexedPages { get; } = new ObservableCollection<IndexationItem>();
        public ObservableCollection<IndexationItem> BingNotIndexedPages { get; } = new ObservableCollection<IndexationItem>();
        private IndexationSummary _bingIndexSummary = new IndexationSummary();










        /// <summary>
        /// Computed once during field initialization by passing a fixed host string to
        /// GenerateVerificationToken.
        /// </summary>
        private string _projectVerificationToken = WebsiteOwnershipService.GenerateVerificationToken("bravevex.local");



        /// <summary>
        /// Storage usage starts as an empty info object.
        /// </summary>
        private StorageUsageInfo _storageUsage = new StorageUsageInfo();



        /// <summary>
        /// Wires services, commands and event handlers, then starts background loading. Several
        /// steps are fire-and-forget, so the view model is returned before that data arrives.
        /// </summary>
        public MainViewModel()
        {
            // Both services receive the same settings object held in _apiSettings.
            _keywordService = new KeywordService(_apiSettings);
            _competitorService = new CompetitorService(_apiSettings);
            // Copies the starting render mode into the crawler so a crawl started before any mode
            // change uses HttpOnly.
            _crawlerService.JsRenderMode = _selectedJsRenderMode;

            // Keyword and backlink commands await their async runners inside the command lambda.
            KeywordSearchCommand = new RelayCommand(async _ => await RunKeywordSearch());
            BacklinkCheckCommand = new RelayCommand(async _ => await RunBacklinkCheck());
            // SiteAuditCommand and AuditAgainCommand run the same RunSiteAudit handler.
            SiteAuditCommand = new RelayCommand(async _ => await RunSiteAudit());
            AuditAgainCommand = new RelayCommand(async _ => await RunSiteAudit());
            AddProjectDomainCommand = new RelayCommand(async _ => await AddProjectDomainAsync());
            OpenProjectAuditCommand = new RelayCommand(p => OpenProjectAudit(p));
            StartAuditCommand = new RelayCommand(_ =>
            {
                // Priority order is the dashboard project, then the selected project, then a
                // non-blank AuditInput, which only switches tabs. If all three are empty, the
                // command does nothing.
                if (SelectedDashboardProject != null)
                    OpenProjectAudit(SelectedDashboardProject);
                else if (SelectedProject != null)
                    OpenProjectAudit(SelectedProject);
                else if (!string.IsNullOrWhiteSpace(AuditInput))
                    SelectedTabIndex = 2; // Go to Site Audit Workspace
            });
            // The command parameter is passed straight to DeleteProjectAsync.
            DeleteProjectCommand = new RelayCommand(async p => await DeleteProjectAsync(p));

            // Pause and stop are synchronous handlers.
            PauseAuditCommand = new RelayCommand(_ => TogglePause());
            StopAuditCommand = new RelayCommand(_ => StopAudit());
            CompetitorAnalyzeCommand = new RelayCommand(async _ => await RunCompetitorAnalysis());
            ToggleSidebarCommand = new RelayCommand(_ => IsSidebarExpanded = !IsSidebarExpanded);
            OpenInspectorCommand = new RelayCommand(p =>
            {
                // The inspector opens even when the parameter is not a SiteAuditResult. In that
                // case it shows whatever SelectedAuditResult already held.
                if (p is SiteAuditResult s) SelectedAuditResult = s;
                IsInspectorOpen = true;
            });
            CloseInspectorCommand = new RelayCommand(_ => IsInspectorOpen = false);
            OpenApiSettingsCommand = new RelayCommand(_ => OpenApiSettings());
            RunLiveLighthouseCommand = new RelayCommand(async _ => await RunLiveLighthouseAsync());
            // Next and previous are guarded by HasNextPage and HasPreviousPage. First and last
            // assign directly, so with 4 total pages LastPageCommand sets the page to 4.
            NextPageCommand = new RelayCommand(_ => { if (HasNextPage) CurrentTablePage++; });
            PreviousPageCommand = new RelayCommand(_ => { if (HasPreviousPage) CurrentTablePage--; });
            FirstPageCommand = new RelayCommand(_ => { CurrentTablePage = 1; });
            LastPageCommand = new RelayCommand(_ => { CurrentTablePage = TotalTablePages; });
            // Each CSV export passes its built content plus a name label such as "Keywords" or
            // "SiteAudit".
            ExportKeywordsCommand = new RelayCommand(_ => ExportToCsv(BuildKeywordCsv(), "Keywords"));
            ExportBacklinksCommand = new RelayCommand(_ => ExportToCsv(BuildBacklinkCsv(), "Backlinks"));
            ExportAuditCommand = new RelayCommand(_ => ExportToCsv(BuildAuditCsv(), "SiteAudit"));
            // AuditInput is trimmed, and a null input becomes an empty string before being passed
            // as the site label. The PDF and HTML audit exports do the same.
            ExportExcelCommand = new RelayCommand(_ =>
                ExcelExportService.ExportWithDialog(AuditResults, AuditSummary, AuditInput?.Trim() ?? ""));
            ExportAuditPdfCommand = new RelayCommand(_ =>
                PdfExportService.ExportAuditReport(AuditResults, AuditSummary, AuditInput?.Trim() ?? ""));
            // Passes SelectedAuditResult as it is, including when nothing is selected.
            ExportPagePdfCommand = new RelayCommand(_ =>
                PdfExportService.ExportSinglePageReport(SelectedAuditResult));
            ExportHtmlCommand = new RelayCommand(_ =>
                HtmlExportService.ExportWithDialog(AuditResults, AuditSummary, AuditInput?.Trim() ?? ""));
            ExportOptimizedImagesCommand = new RelayCommand(async _ => await ExportOptimizedImagesAsync());
            ExportCompetitorsCommand = new RelayCommand(_ => ExportToCsv(BuildCompetitorCsv(), "Competitors"));

            ToggleThemeCommand = new RelayCommand(_ =>
            {
                // After toggling, three theme-dependent properties are raised so the bindings
                // re-read them.
                ThemeService.ToggleTheme();
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(IsLightTheme));
                OnPropertyChanged(nameof(ThemeToggleText));
            });
            // Raises the same three notifications whenever ThemeService reports a change, so a
            // theme switch made from elsewhere also refreshes the bindings.
            ThemeService.ThemeChanged += (isDark) =>
            {
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(IsLightTheme));
                OnPropertyChanged(nameof(ThemeToggleText));
            };

            // Sets the badge from the current state before subscribing, so it is correct even if
            // no StateChanged event ever fires.
            UpdateLicenseBadge(LicenseClientService.Instance.CurrentState);
            LicenseClientService.Instance.StateChanged += (state) =>
            {
                // Invoke runs the update synchronously on the UI thread whatever thread raised the
                // event. The null-conditional chain skips the update when there is no Application
                // or dispatcher.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => UpdateLicenseBadge(state));
            };

            // --- CUSTOMER ACCOUNT LIFECYCLE ---
            UpdateAccountProfileCommand = new RelayCommand(async _ => await UpdateAccountProfileAsync());
            // Logout is synchronous, while the profile update is awaited inside its command.
            LogoutAccountCommand = new RelayCommand(_ => HandleAccountLogout());
            // The returned task is discarded, so the constructor does not wait for it and does not
            // observe its exceptions here.
            _ = InitializeCustomerFeaturesAsync();

            // Each session change reloads the profile first and then restarts customer-feature
            // initialization, both on the UI thread.
            CustomerAuthService.Instance.SessionChanged += (session) =>
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    LoadAccountProfile(session);
                    _ = InitializeCustomerFeaturesAsync();
                });
            };


            // Start background 10-second heartbeat monitor
            _broadcastLivePollTimer = new System.Threading.Timer(async _ =>
            {
                // The timer first fires after five seconds and then every ten. It does not wait
                // for the awaited poll, so a poll lasting over ten seconds can overlap the next
                // one.
                await PollBroadcastsLiveAsync();
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));

            ReopenProgressWindowCommand = new RelayCommand(_ =>
            {
                // Does nothing when no progress window exists. Otherwise it shows the window,
                // restores it from minimized, brings it to the front and clears the
                // background-operation flag.
                if (CurrentProgressWindow != null)
                {
                    CurrentProgressWindow.Show();
                    CurrentProgressWindow.WindowState = System.Windows.WindowState.Normal;
                    CurrentProgressWindow.Activate();
                    HasActiveBackgroundOperation = false;
                }
            });

            // --- SITE AUDIT TOOLS (XML SITEMAP GENERATOR) COMMANDS ---
            StartSitemapGenerationCommand = new RelayCommand(async _ => await RunSitemapCrawlAsync());
            // Stopping sitemap generation is synchronous, while both generation paths are awaited
            // inside their commands.
            StopSitemapGenerationCommand = new RelayCommand(_ => StopSitemapGeneration());
            GenerateSitemapFromAuditCommand = new RelayCommand(async _ => await RunSitemapFromAuditAsync());
            OpenSitemapGeneratorFromAuditCommand = new RelayCommand(_ => OpenSitemapGeneratorFromAudit());
            // Copy and export handlers for the three sitemap formats are synchronous.
            CopySitemapXmlCommand = new RelayCommand(_ => CopySitemapXml());
            ExportSitemapXmlCommand = new RelayCommand(_ => ExportSitemapXml());
            ExportSitemapTxtCommand = new RelayCommand(_ => ExportSitemapTxt());
            ExportSitemapHtmlCommand = new RelayCommand(_ => ExportSitemapHtml());

            // --- FIX LIFECYCLE & VERIFICATION ENGINE COMMANDS ---
            SaveFixTaskCommand = new RelayCommand(async _ => await SaveCurrentFixTaskAsync());
            // Save, single verify, batch verify and URL verify are all awaited inside their
            // commands.
            VerifyFixTaskCommand = new RelayCommand(async _ => await VerifyCurrentFixTaskAsync());
            VerifyBatchFixedCommand = new RelayCommand(async _ => await VerifyBatchFixedTasksAsync());
            VerifySelectedUrlCommand = new RelayCommand(async _ => await VerifySelectedFixUrlAsync());
            ExportFixPlanMdCommand = new RelayCommand(_ => ExportFixPlanMarkdown());
            ExportFixPlanHtmlCommand = new RelayCommand(_ => ExportFixPlanHtml());
            CopyFixPlanCommand = new RelayCommand(_ => CopyFixPlanToClipboard());
            // Uses the parameter when it is a string. Otherwise it falls back to
            // SelectedFixAffectedUrl.
            OpenFixUrlInBrowserCommand = new RelayCommand(url => OpenUrlInBrowser(url as string ?? SelectedFixAffectedUrl));
            // Hides the resource warning banner without clearing its text.
            DismissResourceWarningCommand = new RelayCommand(_ => ShowResourceWarning = false);

            // --- AUDIT COMPLETION SOUND & BANNER COMMANDS ---
            ToggleAuditSoundCommand = new RelayCommand(_ => PlayAuditCompleteSound = !PlayAuditCompleteSound);
            DismissAuditCompleteBannerCommand = new RelayCommand(_ => ShowAuditCompleteBanner = false);

            // --- GOOGLE SEARCH CONSOLE WORKSPACE COMMANDS ---
            GscLoginCommand = new RelayCommand(async _ => await RunGscLoginAsync());
            // Disconnect is synchronous, while login and data fetch are awaited inside their
            // commands.
            GscDisconnectCommand = new RelayCommand(_ => RunGscDisconnect());
            GscFetchDataCommand = new RelayCommand(async _ => await RunGscFetchDataAsync());
            // Toggling only flips the settings panel's open state. Saving is a separate command.
            GscToggleSettingsCommand = new RelayCommand(_ => IsGscSettingsOpen = !IsGscSettingsOpen);
            GscSaveSettingsCommand = new RelayCommand(_ => SaveGscCustomSettings());
            BingFetchDataCommand = new RelayCommand(async _ => await RunBingFetchDataAsync());
            BingSubmitUrlCommand = new RelayCommand(async _ => await RunBingSubmitUrlAsync());
            // Format is chosen by a string argument: "CSV", "Excel", "PDF" or "HTML". The
            // indexation export also accepts "ZIP".
            ExportGscCsvCommand = new RelayCommand(async _ => await ExportGscAsync("CSV"));
            ExportGscExcelCommand = new RelayCommand(async _ => await ExportGscAsync("Excel"));
            ExportGscPdfCommand = new RelayCommand(async _ => await ExportGscAsync("PDF"));
            ExportGscHtmlCommand = new RelayCommand(async _ => await ExportGscAsync("HTML"));
            ExportGscIndexCsvCommand = new RelayCommand(async _ => await ExportGscIndexationAsync("CSV"));
            ExportGscIndexExcelCommand = new RelayCommand(async _ => await ExportGscIndexationAsync("Excel"));
            ExportGscIndexPdfCommand = new RelayCommand(async _ => await ExportGscIndexationAsync("PDF"));
            ExportGscIndexHtmlCommand = new RelayCommand(async _ => await ExportGscIndexationAsync("HTML"));
            ExportGscIndexZipCommand = new RelayCommand(async _ => await ExportGscIndexationAsync("ZIP"));
            // Saving the Bing key is awaited inside the command, while coverage import is
            // synchronous.
            SaveBingApiKeyCommand = new RelayCommand(async _ => await SaveBingApiKeyAsync());
            ImportGscCoverageCommand = new RelayCommand(_ => ImportGscCoverageReport());
            InspectGscUrlCommand = new RelayCommand(async _ => await RunGscUrlInspectionAsync());

            // --- GSC PAGINATION COMMANDS ---
            GscQueriesPrevPageCommand = new RelayCommand(_ => { if (GscQueriesPage > 1) GscQueriesPage--; });
            GscQueriesNextPageCommand = new RelayCommand(_ => { if (GscQueriesPage < GscQueriesTotalPages) GscQueriesPage++; });
            GscPagesPrevPageCommand = new RelayCommand(_ => { if (GscPagesPage > 1) GscPagesPage--; });
            GscPagesNextPageCommand = new RelayCommand(_ => { if (GscPagesPage < GscPagesTotalPages) GscPagesPage++; });

            // --- ENTERPRISE REPORTING HUB COMMANDS ---
            ExportExecutivePdfCommand = new RelayCommand(_ => ExportExecutivePdf());
            ExportExecutiveHtmlCommand = new RelayCommand(_ => ExportExecutiveHtml());
            ExportDeveloperPdfCommand = new RelayCommand(_ => ExportDeveloperPdf());
            ExportDeveloperMdCommand = new RelayCommand(_ => ExportDeveloperMd());
            ExportDeveloperHtmlCommand = new RelayCommand(_ => ExportDeveloperHtml());
            ExportMachineJsonCommand = new RelayCommand(_ => ExportMachineJson());
            ExportCicdCsvCommand = new RelayCommand(_ => ExportCicdCsv());
            RunFullReportingSuiteCommand = new RelayCommand(async _ => await RunFullReportingSuiteAsync());
            OpenReportsFolderCommand = new RelayCommand(_ => OpenReportsFolder());
            BrowseReportsDirectoryCommand = new RelayCommand(_ => BrowseReportsDirectory());
            // Uses the parameter when it is a GeneratedReportRecord. Otherwise it falls back to
            // SelectedGeneratedReport.
            OpenGeneratedReportCommand = new RelayCommand(r => OpenGeneratedReport(r as GeneratedReportRecord ?? SelectedGeneratedReport));
            RefreshReportingHubCommand = new RelayCommand(_ => UpdateReportingHub());

            // --- JAVASCRIPT SETTINGS COMMANDS ---
            InstallChromiumCommand = new RelayCommand(async _ => await InstallChromiumAsync(), _ => !IsInstallingBrowser);
            // Called without awaiting, so the constructor continues as soon as each method yields.
            LoadHistoryFromDatabaseAsync();
            LoadLatestTasksAsync();

            // --- GOOGLE OAUTH HANDSHAKE & AUTO-RESTORE BOOTSTRAP ---
            if (GoogleAuthService.IsAuthenticated)
            {
                // Restores the connected state from the stored Google session. Going through the
                // public properties rather than the fields used at initialization.
                IsGscConnected = true;
                GscUserEmail = GoogleAuthService.CurrentUserEmail;
                // For example, with a stored email the status reads "✅ Connected as" followed by
                // that email. With none, it shows a generic connected message.
                GscStatusText = !string.IsNullOrEmpty(GscUserEmail)
                    ? $"✅ Connected as {GscUserEmail}."
                    : "✅ Connected to Google Search Console.";

                // Fetch list of verified GSC properties
                _ = LoadGscSitesAsync();
            }

            // --- INITIAL CHECK ---
            Task.Run(() =>
            {
                // The installation check runs on a thread-pool thread so the constructor does not
                // block on it.
                bool installed = JsRenderingService.IsChromiumInstalled();
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Both properties are set inside the dispatcher invoke, so the UI-bound values
                    // only change on the UI thread.
                    IsChromiumInstalled = installed;
                    BrowserStatusText = installed ? "Chromium Engine Ready" : "Chromium Not Installed (Click to Install)";
                });
            });

            // --- INITIALIZE ADVANCED AUDIT MODULES ---
            InitializeModules();
        }
    }
}
