/*
 * Part of MainViewModel that wires the analysis, rank-tracking, Bing Webmaster and storage modules
 * to their commands and bindable state. InitializeModules creates every command here as a
 * RelayCommand over a private async or sync method, then starts the Bing connection (when a key is
 * configured), the storage metrics load and a read-only rankings load without awaiting them. The
 * robots.txt fetch stores the raw text and the site URL, and the tester later resolves typed paths
 * against that URL, so a fetch normally comes before a test. The session loaders read rows for
 * CurrentSessionId from DatabaseService, refill the observable collections and then raise change
 * notifications for the counts derived from them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns all the command properties of this part, which hold null until this runs, so it
        /// has to complete before the view uses them.
        /// </summary>
        private void InitializeModules()
        {
            OpenFixCenterCommand = new RelayCommand(_ =>
            {
                // Only switches the selected tab; nothing else changes.
                SelectedTabIndex = 5;
            });

            FetchRobotsCommand = new RelayCommand(async _ => await FetchRobotsTxtAsync());
            RunRobotsTestCommand = new RelayCommand(_ => RunRobotsTest());
            LoadSchemasCommand = new RelayCommand(async _ => await LoadSchemasAsync());
            LoadInternalLinksCommand = new RelayCommand(async _ => await LoadInternalLinksAsync());
            AddRankKeywordCommand = new RelayCommand(async _ => await AddRankKeywordAsync());
            // Acts only when the command parameter is a RankKeywordItem; any other parameter,
            // including null, does nothing.
            DeleteRankKeywordCommand = new RelayCommand(async k => { if (k is RankKeywordItem item) await DeleteRankKeywordAsync(item); });
            // Passes true so that the button first checks live positions, unlike the startup load
            // at the end of this method.
            RefreshRankingsCommand = new RelayCommand(async _ => await RefreshRankingsAsync(true));

            SyncBingDataCommand = new RelayCommand(async _ => await SyncBingDataAsync());
            SubmitBingUrlCommand = new RelayCommand(async _ => await SubmitBingUrlAsync());
            OpenSettingsCommand = new RelayCommand(_ => { SelectedTabIndex = 22; });
            ToggleBingKeyEditorCommand = new RelayCommand(_ => IsBingKeyEditorOpen = !IsBingKeyEditorOpen);

            // Each export command passes a format string; the indexation export falls back to CSV
            // for any string it does not match.
            ExportBingCsvCommand = new RelayCommand(async _ => await ExportBingAsync("CSV"));
            ExportBingExcelCommand = new RelayCommand(async _ => await ExportBingAsync("Excel"));
            ExportBingPdfCommand = new RelayCommand(async _ => await ExportBingAsync("PDF"));

            ExportBingIndexCsvCommand = new RelayCommand(async _ => await ExportBingIndexationAsync("CSV"));
            ExportBingIndexExcelCommand = new RelayCommand(async _ => await ExportBingIndexationAsync("Excel"));
            ExportBingIndexPdfCommand = new RelayCommand(async _ => await ExportBingIndexationAsync("PDF"));
            ExportBingIndexHtmlCommand = new RelayCommand(async _ => await ExportBingIndexationAsync("HTML"));
            ExportBingIndexZipCommand = new RelayCommand(async _ => await ExportBingIndexationAsync("ZIP"));

            // With a Bing key configured, the status reads Connected at once; InitializeBingAsync
            // then sets it to Connecting and afterwards to Connected or Connection failed.
            if (ApiSettings.Instance.HasBingApi)
            {
                BingConnectionStatusText = "Connected";
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                // The task is discarded so setup does not wait on the network.
                _ = InitializeBingAsync();
            }

            VerifyWebsiteOwnershipCommand = new RelayCommand(async _ => await VerifyWebsiteOwnershipAsync());

            ClearTemporaryStorageCommand = new RelayCommand(async _ => await ClearTemporaryStorageAsync());
            ClearAllDataCommand = new RelayCommand(async _ => await ClearAllDataAsync());
            RefreshStorageMetricsCommand = new RelayCommand(async _ => await RefreshStorageMetricsAsync());
            CreateBackupCommand = new RelayCommand(async _ => await CreateBackupAsync());
            RestoreBackupCommand = new RelayCommand(async _ => await RestoreBackupAsync());

            // Both loads run in the background; RefreshRankingsAsync with its default of false
            // only reads the stored keywords.
            _ = RefreshStorageMetricsAsync();
            _ = RefreshRankingsAsync();
        }

        /// <summary>The site whose robots.txt was fetched last; the tester resolves a path against it.</summary>
        private string _robotsSiteUrl = "";

        /// <summary>
        /// Picks the trimmed AuditInput, then the selected project's base URL, and shows a message
        /// instead of fetching when neither has text.
        /// </summary>
        private async Task FetchRobotsTxtAsync()
        {
            string target = string.IsNullOrWhiteSpace(AuditInput) ? SelectedProject?.BaseUrl ?? "" : AuditInput.Trim();
            if (string.IsNullOrWhiteSpace(target))
            {
                MessageBox.Show("Please enter a website URL in Site Audit first.", "No Target URL", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Content and site URL are stored only after the fetch returns, so a failed fetch
                // keeps the previous robots text and base URL.
                string content = await RobotsTxtService.GetOrFetchRobotsTxtAsync(target);
                RawRobotsContent = content;
                _robotsSiteUrl = target;
                // Only the number of parsed rules is kept; the discovered sitemap entries replace
                // the previous ones in the bound collection.
                var (rules, sitemaps) = RobotsTxtService.ParseRobotsContent(content);
                ParsedRobotsRulesCount = rules.Count;

                DiscoveredRobotsSitemaps.Clear();
                foreach (var s in sitemaps) DiscoveredRobotsSitemaps.Add(s);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to fetch robots.txt: " + ex.Message, "Fetch Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Tests one URL against the stored robots text and fills the verdict, matched rule and
        /// reason shown in the result panel.
        /// </summary>
        private void RunRobotsTest()
        {
            // Text loaded by any means is enough, including text pasted without a fetch, in which
            // case no base URL is set.
            if (string.IsNullOrWhiteSpace(RawRobotsContent))
            {
                MessageBox.Show("Please fetch or load robots.txt before testing.", "Robots.txt Missing", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Defaults to the root path. When resolved against the fetched site, a leading slash
            // replaces the site's whole path, a relative name replaces its last segment, and a
            // full URL replaces the site entirely.
            string testUrl = string.IsNullOrWhiteSpace(RobotsTestUrl) ? "/" : RobotsTestUrl.Trim();
            // Blank user agent falls back to Googlebot.
            string ua = string.IsNullOrWhiteSpace(RobotsTestUserAgent) ? "Googlebot" : RobotsTestUserAgent.Trim();

            // A path is tested against the site the robots.txt was fetched for; a full URL, or any
            // path when nothing was fetched (pasted robots text), stays as typed.
            var result = RobotsTxtService.TestUrlAccess(_robotsSiteUrl != "" && Uri.TryCreate(new Uri(_robotsSiteUrl), testUrl, out var absoluteUrl) ? absoluteUrl.AbsoluteUri : testUrl, ua, RawRobotsContent);

            // Once set, the panel stays visible and later tests overwrite its fields.
            HasRobotsTestResult = true;
            if (result.IsAllowed)
            {
                RobotsTestVerdictText = "✅ ALLOWED";
                RobotsTestVerdictBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            }
            else
            {
                RobotsTestVerdictText = "❌ BLOCKED";
                RobotsTestVerdictBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }

            // An empty matched rule is shown with the implicit-allow label, whatever the verdict.
            RobotsTestMatchedRule = !string.IsNullOrEmpty(result.MatchedRule) ? result.MatchedRule : "Default Implicit Allow";
            RobotsTestReason = result.Reason;
        }

        private async Task LoadSchemasAsync()
        {
            // No session, or an id of zero or less, leaves the list untouched.
            if (!CurrentSessionId.HasValue || CurrentSessionId.Value <= 0) return;

            try
            {
                var schemas = await DatabaseService.GetSchemasForSessionAsync(CurrentSessionId.Value);
                DetectedSchemas.Clear();
                foreach (var sch in schemas) DetectedSchemas.Add(sch);
                
                // Raised after the refill so bindings re-read both counts; any exception is
                // swallowed and the list stays as far as it got.
                OnPropertyChanged(nameof(ValidSchemasCount));
                OnPropertyChanged(nameof(InvalidSchemasCount));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Refills the link list, then derives orphan pages, dead-end pages, average depth, broken
        /// links and redirect and nofollow counts from the same rows.
        /// </summary>
        private async Task LoadInternalLinksAsync()
        {
            if (!CurrentSessionId.HasValue || CurrentSessionId.Value <= 0) return;

            try
            {
                var links = await DatabaseService.GetInternalLinksForSessionAsync(CurrentSessionId.Value);
                InternalLinksList.Clear();
                foreach (var l in links) InternalLinksList.Add(l);

                // Both keys compare case-insensitively and count only internal links. Example:
                // internal links A→B, A→C, B→C give incoming B=1, C=2 and outgoing A=2, B=1, so C
                // is a dead end and A has no incoming link.
                var linkCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var outgoingCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var l in links)
                {
                    if (l.IsInternal)
                    {
                        linkCounts[l.TargetUrl] = linkCounts.GetValueOrDefault(l.TargetUrl, 0) + 1;
                        outgoingCounts[l.SourceUrl] = outgoingCounts.GetValueOrDefault(l.SourceUrl, 0) + 1;
                    }
                }
                OrphanPagesList.Clear();
                DeadEndPagesList.Clear();
                // Only URLs in AuditResults are classified; link targets that were never audited
                // are not listed.
                foreach (var audit in AuditResults)
                {
                    if (!string.IsNullOrWhiteSpace(audit.Url))
                    {
                        // A page counts as an orphan when no internal link targets it, its URL
                        // does not end with a slash and it differs, ignoring case, from the
                        // trimmed audit input.
                        if (!linkCounts.ContainsKey(audit.Url) && !audit.Url.EndsWith("/"))
                        {
                            if (!audit.Url.Equals(AuditInput?.Trim(), StringComparison.OrdinalIgnoreCase))
                                OrphanPagesList.Add(audit.Url);
                        }
                        // A page is a dead end when no internal link has it as source.
                        if (!outgoingCounts.ContainsKey(audit.Url) || outgoingCounts[audit.Url] == 0)
                        {
                            DeadEndPagesList.Add(audit.Url);
                        }
                    }
                }

                // Averages over all links, internal and external; no links, or a non-positive
                // average, shows 1.0. Example: depths 1, 2, 2 average 1.67 and display as 1.7.
                double avgDepth = links.Count > 0 ? links.Average(l => l.ClickDepth) : 1.0;
                AvgClickDepthDisplay = avgDepth > 0 ? avgDepth.ToString("0.0") : "1.0";
                BrokenLinksList.Clear();
                int redirects = 0;
                int nofollows = 0;
                foreach (var l in links)
                {
                    // Status 0 is treated as broken along with every 4xx and 5xx code.
                    if (l.StatusCode >= 400 || l.StatusCode == 0)
                    {
                        BrokenLinksList.Add(l);
                    }
                    // Counts links whose status is 300 to 399.
                    if (l.StatusCode >= 300 && l.StatusCode < 400)
                        redirects++;
                    // Substring match ignoring case; a link carrying several of these tokens
                    // counts once.
                    if (l.RelDisplay.Contains("nofollow", StringComparison.OrdinalIgnoreCase) || 
                        l.RelDisplay.Contains("ugc", StringComparison.OrdinalIgnoreCase) || 
                        l.RelDisplay.Contains("sponsored", StringComparison.OrdinalIgnoreCase))
                        nofollows++;
                }
                LinksToRedirectsCount = redirects;
                NofollowLinksCount = nofollows;

                // The broken counts filter BrokenLinksList on read, so they are notified only
                // after it is refilled. A failure anywhere above is swallowed and leaves the lists
                // as far as they got.
                OnPropertyChanged(nameof(BrokenInternalLinksCount));
                OnPropertyChanged(nameof(BrokenExternalLinksCount));
            }
            catch { }
        }

        /// <summary>
        /// Same session guard and swallowed errors as the other loaders; after the refill the three
        /// image counts are notified.
        /// </summary>
        private async Task LoadImagesAsync()
        {
            if (!CurrentSessionId.HasValue || CurrentSessionId.Value <= 0) return;

            try
            {
                var images = await DatabaseService.GetImageAssetsForSessionAsync(CurrentSessionId.Value);
                DiscoveredImagesList.Clear();
                foreach (var img in images) DiscoveredImagesList.Add(img);

                OnPropertyChanged(nameof(ImagesMissingAltCount));
                OnPropertyChanged(nameof(ImagesOversizedCount));
                OnPropertyChanged(nameof(ImagesClsRiskCount));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// These counts scan the list on each read and are notified by LoadImagesAsync.
        /// </summary>
        public int ImagesMissingAltCount => DiscoveredImagesList.Count(i => i.IsMissingAlt);
        public int ImagesOversizedCount => DiscoveredImagesList.Count(i => i.IsOversized);
        public int ImagesClsRiskCount => DiscoveredImagesList.Count(i => i.HasClsRisk);
        /// <summary>
        /// Exposes the existing optimized-images export command under a second name.
        /// </summary>
        public ICommand ExportImagesCommand => ExportOptimizedImagesCommand;
        public int BrokenInternalLinksCount => BrokenLinksList.Count(l => !l.IsExternal);
        public int BrokenExternalLinksCount => BrokenLinksList.Count(l => l.IsExternal);

        /// <summary>
        /// Setters here raise the change notification on every set, even when the value is
        /// unchanged.
        /// </summary>
        public int LinksToRedirectsCount
        {
            get => _linksToRedirectsCount;
            set { _linksToRedirectsCount = value; OnPropertyChanged(nameof(LinksToRedirectsCount)); }
        }

        public int NofollowLinksCount
        {
            get => _nofollowLinksCount;
            set { _nofollowLinksCount = value; OnPropertyChanged(nameof(NofollowLinksCount)); }
        }

        public string NewRankKeywordText
        {
            get => _newRankKeywordText;
            set { _newRankKeywordText = value; OnPropertyChanged(nameof(NewRankKeywordText)); }
        }

        public string NewRankSearchEngine
        {
            get => _newRankSearchEngine;
            set { _newRankSearchEngine = value; OnPropertyChanged(nameof(NewRankSearchEngine)); }
        }

        public string NewRankCountry
        {
            get => _newRankCountry;
            set { _newRankCountry = value; OnPropertyChanged(nameof(NewRankCountry)); }
        }

        /// <summary>
        /// Assigned in InitializeModules.
        /// </summary>
        public ICommand AddRankKeywordCommand { get; private set; } = null!;
        public ICommand DeleteRankKeywordCommand { get; private set; } = null!;
        public ICommand RefreshRankingsCommand { get; private set; } = null!;

        /// <summary>
        /// The list entry is removed only after the store delete completes, so an exception leaves
        /// it shown.
        /// </summary>
        private async Task DeleteRankKeywordAsync(RankKeywordItem? item)
        {
            if (item == null) return;
            await RankTrackingService.DeleteKeywordAsync(item.Id);
            TrackedKeywordsList.Remove(item);
        }

        /// <summary>
        /// The Refresh button first checks the positions with the saved SERP keys; the startup
        /// load only reads them.
        /// </summary>
        private async Task RefreshRankingsAsync(bool checkPositions = false)
        {
            try
            {
                // Falls back to project id 1 when no project is selected.
                int projectId = SelectedProject?.Id ?? 1;
                // A new SerpService is built from both saved keys on each checked refresh; any
                // exception, here or while reading, is swallowed and keeps the current list.
                if (checkPositions) await RankTrackingService.CheckPositionsAsync(projectId, new SerpService(ApiSettings.Instance.ValueSerpKey, ApiSettings.Instance.SerpApiKey));
                var keywords = await RankTrackingService.GetKeywordsAsync(projectId);
                TrackedKeywordsList.Clear();
                foreach (var k in keywords) TrackedKeywordsList.Add(k);
            }
            catch (Exception) { }
        }

        public System.Windows.Media.Brush BingStatusDotBrush { get => _bingStatusDotBrush; set { _bingStatusDotBrush = value; OnPropertyChanged(nameof(BingStatusDotBrush)); } }

        public string BingConnectionStatusText { get => _bingConnectionStatusText; set { _bingConnectionStatusText = value; OnPropertyChanged(nameof(BingConnectionStatusText)); } }

        public string BingLastSyncText { get => _bingLastSyncText; set { _bingLastSyncText = value; OnPropertyChanged(nameof(BingLastSyncText)); } }

        public string BingTotalClicksDisplay { get => _bingTotalClicksDisplay; set { _bingTotalClicksDisplay = value; OnPropertyChanged(nameof(BingTotalClicksDisplay)); } }

        public string BingTotalImpressionsDisplay { get => _bingTotalImpressionsDisplay; set { _bingTotalImpressionsDisplay = value; OnPropertyChanged(nameof(BingTotalImpressionsDisplay)); } }

        public int BingReportedBacklinksCount { get => _bingReportedBacklinksCount; set { _bingReportedBacklinksCount = value; OnPropertyChanged(nameof(BingReportedBacklinksCount)); } }

        /// <summary>
        /// Acts only on a real change; a non-blank selection is copied into BingSiteInput, while
        /// clearing it leaves the input as it was.
        /// </summary>
        public string? SelectedBingSite
        {
            get => _selectedBingSite;
            set
            {
                if (_selectedBingSite != value)
                {
                    _selectedBingSite = value;
                    OnPropertyChanged(nameof(SelectedBingSite));
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        BingSiteInput = value;
                    }
                }
            }
        }

        /// <summary>
        /// Each change of range starts a sync without awaiting it; setting the same value does
        /// nothing.
        /// </summary>
        public string BingDateRange
        {
            get => _bingDateRange;
            set
            {
                if (_bingDateRange != value)
                {
                    _bingDateRange = value;
                    OnPropertyChanged(nameof(BingDateRange));
                    _ = SyncBingDataAsync();
                }
            }
        }

        public System.Windows.Media.PointCollection? BingClicksPoints { get => _bingClicksPoints; set { _bingClicksPoints = value; OnPropertyChanged(nameof(BingClicksPoints)); } }

        public System.Windows.Media.PointCollection? BingImpressionsPoints { get => _bingImpressionsPoints; set { _bingImpressionsPoints = value; OnPropertyChanged(nameof(BingImpressionsPoints)); } }

        public string BingClicksMaxLabel { get => _bingClicksMaxLabel; set { _bingClicksMaxLabel = value; OnPropertyChanged(nameof(BingClicksMaxLabel)); } }

        public string BingImpressionsMaxLabel { get => _bingImpressionsMaxLabel; set { _bingImpressionsMaxLabel = value; OnPropertyChanged(nameof(BingImpressionsMaxLabel)); } }

        public bool HasBingChartData { get => _hasBingChartData; set { _hasBingChartData = value; OnPropertyChanged(nameof(HasBingChartData)); } }

        /// <summary>
        /// Computed from the page collections on each read.
        /// </summary>
        public bool HasBingIndexedPages => BingIndexedPages.Count > 0;
        public bool HasBingNotIndexedPages => BingNotIndexedPages.Count > 0;

        public IndexationSummary BingIndexSummary { get => _bingIndexSummary; set { _bingIndexSummary = value; OnPropertyChanged(nameof(BingIndexSummary)); } }

        public bool IsBingKeyEditorOpen { get => _isBingKeyEditorOpen; set { _isBingKeyEditorOpen = value; OnPropertyChanged(nameof(IsBingKeyEditorOpen)); } }

        /// <summary>
        /// Reads the settings on each access; the masked text is fixed and shows no character of
        /// the key.
        /// </summary>
        public bool HasBingApiKeyConfigured => ApiSettings.Instance.HasBingApi;
        public string BingMaskedApiKeyDisplay => HasBingApiKeyConfigured ? "••••••••••••••••••••••••" : "(No API key configured)";
        public string BingKeyButtonLabel => HasBingApiKeyConfigured ? "Change Key" : "Configure Key";

        public ICommand ToggleBingKeyEditorCommand { get; private set; } = null!;
        public ICommand SyncBingDataCommand { get; private set; } = null!;
        public ICommand SubmitBingUrlCommand { get; private set; } = null!;
        public ICommand OpenSettingsCommand { get; private set; } = null!;
        public ICommand ExportBingCsvCommand { get; private set; } = null!;
        public ICommand ExportBingExcelCommand { get; private set; } = null!;
        public ICommand ExportBingPdfCommand { get; private set; } = null!;
        public ICommand ExportBingIndexCsvCommand { get; private set; } = null!;
        public ICommand ExportBingIndexExcelCommand { get; private set; } = null!;
        public ICommand ExportBingIndexPdfCommand { get; private set; } = null!;
        public ICommand ExportBingIndexHtmlCommand { get; private set; } = null!;
        public ICommand ExportBingIndexZipCommand { get; private set; } = null!;

        /// <summary>
        /// Returns the same Projects collection instance, not a copy.
        /// </summary>
        public ObservableCollection<ProjectRecord> AllProjects => Projects;

        /// <summary>
        /// Connects with the stored Bing key, merges the user's sites into the dropdown and loads
        /// the dashboard, reporting progress only through the status text and brush.
        /// </summary>
        public async Task InitializeBingAsync(bool forceRefresh = false)
        {
            string apiKey = ApiSettings.Instance.GetDecryptedBingApiKey();
            // Without a key it returns before touching the status.
            if (string.IsNullOrWhiteSpace(apiKey)) return;

            try
            {
                BingConnectionStatusText = "Connecting...";
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));

                // Populate site dropdown silently
                var sites = await BingWebmasterService.GetUserSitesAsync(apiKey);
                // New sites are appended; blank names and ones already in the list are skipped,
                // and existing entries are never removed.
                if (sites != null && sites.Count > 0)
                {
                    foreach (var s in sites)
                    {
                        if (!string.IsNullOrWhiteSpace(s) && !BingSites.Contains(s))
                        {
                            BingSites.Add(s);
                        }
                    }
                    // Chooses the first site only when none is selected, which also copies it into
                    // BingSiteInput through the setter.
                    if (string.IsNullOrWhiteSpace(SelectedBingSite) && BingSites.Count > 0)
                    {
                        SelectedBingSite = BingSites[0];
                    }
                }

                BingConnectionStatusText = "Connected";
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));

                // Auto-load Bing dashboard data without showing popups
                if (forceRefresh || (BingQueriesList.Count == 0 && !string.IsNullOrWhiteSpace(SelectedBingSite)))
                {
                    // Syncs when forced, or on the first load when no queries are held yet and a
                    // site is selected.
                    await SyncBingDataAsync();
                }
            }
            catch
            {
                // Silently handle Bing API errors
                BingConnectionStatusText = "Connection failed";
                // Any failure above, including one inside the sync, ends here without a message
                // box.
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
        }

        /// <summary>
        /// Requires at least one indexed or not-indexed page; otherwise it only shows a message.
        /// </summary>
        private async Task ExportBingIndexationAsync(string format)
        {
            if (BingIndexedPages.Count == 0 && BingNotIndexedPages.Count == 0)
            {
                MessageBox.Show("No Bing indexation data available to export. Fetch Bing Webmaster data first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Site name order: selected site, then typed input, then the literal BingSite.
            string site = !string.IsNullOrWhiteSpace(SelectedBingSite) ? SelectedBingSite : (!string.IsNullOrWhiteSpace(BingSiteInput) ? BingSiteInput : "BingSite");
            string safeSite = string.Concat(site.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(":", "_").Replace("/", "_").Trim('_');
            if (string.IsNullOrWhiteSpace(safeSite)) safeSite = "BingSite";
            
            // Local time as year, month, day, underscore, hour and minute, so exports within the
            // same minute share a name.
            string dateStamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            
            // Extension and dialog filter both fall back to CSV for any unmatched format.
            string ext = format switch { "Excel" => ".xlsx", "PDF" => ".pdf", "HTML" => ".html", "ZIP" => ".zip", _ => ".csv" };
            string filter = format switch { "Excel" => "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*", "PDF" => "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*", "HTML" => "HTML Webpage (*.html)|*.html|All Files (*.*)|*.*", "ZIP" => "Full Report ZIP Archive (*.zip)|*.zip|All Files (*.*)|*.*", _ => "CSV File (*.csv)|*.csv|All Files (*.*)|*.*" };
            string fileName = "NestSEO_Bing_Indexation_" + safeSite + "_" + dateStamp;

            // Every branch passes the same source label, site and data; only the report writer
            // differs.
            Func<string, Task> exportAction = format switch
            {
                "Excel" => path => IndexationReportService.ExportExcelAsync(path, "Bing Webmaster Tools", site, BingIndexSummary, BingIndexedPages, BingNotIndexedPages),
                "PDF" => path => IndexationReportService.ExportPdfAsync(path, "Bing Webmaster Tools", site, BingIndexSummary, BingIndexedPages, BingNotIndexedPages),
                "HTML" => path => IndexationReportService.ExportHtmlAsync(path, "Bing Webmaster Tools", site, BingIndexSummary, BingIndexedPages, BingNotIndexedPages),
                "ZIP" => path => IndexationReportService.ExportFullZipAsync(path, "Bing Webmaster Tools", site, BingIndexSummary, BingIndexedPages, BingNotIndexedPages),
                _ => path => IndexationReportService.ExportCsvAsync(path, "Bing Webmaster Tools", site, BingIndexSummary, BingIndexedPages, BingNotIndexedPages)
            };

            // The workflow receives the suggested name, extension, filter and chosen writer, with
            // no owner window.
            await ExportWorkflowService.ExecuteExportAsync(
                defaultFileName: fileName,
                defaultExtension: ext,
                filter: filter,
                formatDescription: "Bing Indexation Report (" + format + ")",
                exportAction: exportAction,
                owner: null
            );
        }

        public string ProjectVerificationToken { get => _projectVerificationToken; set { _projectVerificationToken = value; OnPropertyChanged(nameof(ProjectVerificationToken)); } }

        /// <summary>
        /// Shows a placeholder while no account email is known.
        /// </summary>
        public string GscAccountEmail => string.IsNullOrEmpty(GscUserEmail) ? "Not authenticated" : GscUserEmail;
        public ICommand ConnectSearchConsoleCommand => GscLoginCommand;

        public StorageUsageInfo StorageUsage { get => _storageUsage; set { _storageUsage = value; OnPropertyChanged(nameof(StorageUsage)); } }

        /// <summary>
        /// The getter reads the settings, and the setter writes the settings, copies the value to
        /// SecurityGovernor and saves, so both stay in step only through this property.
        /// </summary>
        public bool AllowLocalhostDevMode
        {
            get => ApiSettings.Instance.AllowLocalhostDevMode;
            set
            {
                ApiSettings.Instance.AllowLocalhostDevMode = value;
                SecurityGovernor.AllowLocalhostDevMode = value;
                ApiSettings.Instance.Save();
                OnPropertyChanged(nameof(AllowLocalhostDevMode));
            }
        }

        /// <summary>
        /// These storage and verification commands are also assigned in InitializeModules.
        /// </summary>
        public ICommand VerifyWebsiteOwnershipCommand { get; private set; } = null!;
        public ICommand ClearTemporaryStorageCommand { get; private set; } = null!;
        public ICommand ClearAllDataCommand { get; private set; } = null!;
        public ICommand RefreshStorageMetricsCommand { get; private set; } = null!;
        public ICommand CreateBackupCommand { get; private set; } = null!;
        public ICommand RestoreBackupCommand { get; private set; } = null!;
    }
}
