/*
 * Runs a full site audit and several smaller tools (image export, keyword and backlink lookups,
 * licence badge, account profile and logout) for the main window. An audit checks the licence,
 * adds a scheme to the entered address, and reads robots.txt and the sitemap. It then crawls
 * either the sitemap URLs or a spider crawl, streaming each page through a LiveAuditSession while
 * a CrawlDatabaseWriter persists it. After the crawl it runs the link and duplicate analysis,
 * saves the session and sets the final state. TogglePause and StopAudit act on the running audit
 * through the shared _crawlerService.IsPaused flag and the _auditCts token. Both do nothing unless
 * RunSiteAudit has set CanPauseResume and CanStop, which its finally block clears.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Services.Licensing;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Runs one image export at a time: a second call while IsImageZipExporting is set returns
        /// at once. Progress is shown both in the view-model fields and in a separate progress
        /// window.
        /// </summary>
        private async Task ExportOptimizedImagesAsync()
        {
            if (IsImageZipExporting) return;
            IsImageZipExporting = true;
            ImageZipExportProgress = 0;
            ImageZipExportStatus = "Preparing image export...";

            // Declared before the Progress callback so the callback can reach the window once it
            // exists; updates that arrive before the window is created only change the view-model
            // fields.
            SEOTool.Views.ImageExportProgressWindow? progressWindow = null;
            // Progress<T> runs its callback on the synchronization context captured here, so
            // updates are marshalled to the thread that started the export when that thread has
            // one.
            var progress = new Progress<ImageExportProgress>(update =>
            {
                ImageZipExportProgress = update.Percent;
                var itemText = string.IsNullOrWhiteSpace(update.CurrentItem) ? "" : $" - {update.CurrentItem}";
                ImageZipExportStatus = $"{update.StatusText}{itemText}";
                // The window gets a new object holding only the counts, current item and status
                // text taken from the update.
                progressWindow?.Apply(new ImageExportProgress
                {
                    ProcessedCount = update.ProcessedCount,
                    TotalCount = update.TotalCount,
                    CurrentItem = update.CurrentItem,
                    StatusText = update.StatusText
                });
            });

            try
            {
                // The window is created and shown on the UI thread and owned by whichever window
                // is active at that moment; if none is active, it is shown without an owner.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    progressWindow = new SEOTool.Views.ImageExportProgressWindow();
                    var ownerWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                    if (ownerWindow != null)
                    {
                        progressWindow.Owner = ownerWindow;
                    }
                    progressWindow.Show();
                });
                // A null AuditInput is passed as an empty string; otherwise the trimmed text is
                // passed.
                await ImageOptimizationExportService.ExportWithDialogAsync(AuditResults, AuditInput?.Trim() ?? "", progress);
            }
            finally
            {
                // Runs even when the export throws, so the progress window is always closed and
                // the busy flag always released.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    progressWindow?.Close();
                });
                // Holds the last status text for 1.2 seconds before the progress fields are
                // cleared.
                await Task.Delay(1200);
                IsImageZipExporting = false;
                ImageZipExportProgress = 0;
                ImageZipExportStatus = "";
            }
        }

        /// <summary>
        /// Replaces both service fields with new instances built from the current _apiSettings, so
        /// later calls through these fields use the settings as they stand now.
        /// </summary>
        public void RebuildServices()
        {
            _keywordService = new KeywordService(_apiSettings);
            _competitorService = new CompetitorService(_apiSettings);
        }

        public event EventHandler? ApiSettingsRequested;
        /// <summary>
        /// Raises the request to the subscribed listener; with no subscriber, nothing happens.
        /// </summary>
        private void OpenApiSettings() => ApiSettingsRequested?.Invoke(this, EventArgs.Empty);

        // ── Keyword Research ───────────────────────────────────────────────────
        private async Task RunKeywordSearch()
        {
            // Blank input returns without clearing earlier results or changing the status.
            if (string.IsNullOrWhiteSpace(KeywordInput)) return;
            IsKeywordLoading = true;
            // The label names the first configured source in this order. For example, with the
            // second and third sources both configured, the status reads "Fetching via ValueSERP
            // API...".
            var source = _apiSettings.DataForSeoConfigured ? "DataForSEO API"
                       : _apiSettings.ValueSerpConfigured ? "ValueSERP API"
                       : _apiSettings.BingApiConfigured ? "Bing API"
                       : "Web scraping (add API keys for better data)";
            KeywordStatus = $"Fetching via {source}...";
            // Results are cleared before the request, so a failed search leaves the list empty
            // with the error shown in the status.
            KeywordResults.Clear();
            try
            {
                // A fresh service is built from the current settings for each search instead of
                // the cached _keywordService field.
                var activeKeywordService = new KeywordService(_apiSettings);
                var results = await activeKeywordService.ResearchKeywordsAsync(KeywordInput.Trim());
                foreach (var r in results) KeywordResults.Add(r);
                KeywordStatus = $"✅ Found {results.Count} keywords via {source}";
            }
            catch (Exception ex) { KeywordStatus = $"❌ Error: {ex.Message}"; }
            finally { IsKeywordLoading = false; }
        }

        // ── Backlink Checker ───────────────────────────────────────────
        private async Task RunBacklinkCheck()
        {
            // Same pattern as the keyword search: blank input is ignored, the list is cleared
            // first, and the loading flag is released in finally even on error.
            if (string.IsNullOrWhiteSpace(BacklinkInput)) return;
            IsBacklinkLoading = true; 
            BacklinkStatus = "Searching for backlinks...";
            BacklinkResults.Clear();
            try
            {
                var results = await _crawlerService.FindBacklinksAsync(BacklinkInput.Trim());
                foreach (var r in results) BacklinkResults.Add(r);
                // The status repeats the input as typed, untrimmed, while the lookup itself used
                // the trimmed text.
                BacklinkStatus = $"Found {results.Count} backlinks for '{BacklinkInput}'";
            }
            catch (Exception ex) { BacklinkStatus = $"Error: {ex.Message}"; }
            finally { IsBacklinkLoading = false; }
        }

        // ── Pause / Resume / Stop ────────────────────────────────────────────
        private void TogglePause()
        {
            // CanPauseResume is true only while RunSiteAudit is running, so outside an audit this
            // does nothing.
            if (!CanPauseResume) return;
            // The view-model flag and the crawler's IsPaused are always flipped together, so the
            // button text and the crawler agree.
            if (_isAuditPaused)
            {
                _isAuditPaused = false;
                _crawlerService.IsPaused = false;
                PauseButtonText = "⏸  Pause";
                AuditStatus = "▶️ Resumed...";
                CrawlStateText = UseSitemapMode ? "Auditing Sitemap" : "Auditing";
                CrawlEtaText = "Recalculating...";
            }
            else
            {
                _isAuditPaused = true;
                _crawlerService.IsPaused = true;
                PauseButtonText = "▶️ Resume";
                AuditStatus = "⏸  Paused — click Resume to continue";
                CrawlStateText = "Paused";
                CrawlEtaText = "Paused";
                // Do NOT cancel _auditCts, so pause doesn't break the tasks.
            }
        }
        private void StopAudit()
        {
            // Only acts while an audit is running. CanStop stays true until RunSiteAudit's finally
            // block runs, so further clicks just call Cancel again on a token that is already
            // cancelled.
            if (!CanStop) return;
            _crawlerService.IsPaused = false; // unblock pauses
            _isAuditPaused = false;
            // Cancelling ends the crawl through the token handed to the crawler. RunSiteAudit's
            // catch or finally blocks then set the final state text.
            _auditCts?.Cancel();
            AuditStatus = "🛑 Stopping...";
            CrawlStateText = "Stopping...";
            CrawlEtaText = "--";
            PauseButtonText = "⏸  Pause";
        }

        /// <summary>
        /// When ShowUpgradeButton is false, the badge reads Active whatever the licence state is.
        /// Otherwise the checks run in priority order.
        /// </summary>
        private void UpdateLicenseBadge(LicensingState state)
        {
            if (!ShowUpgradeButton)
            {
                LicenseBadgeText = "🟢  Active";
                IsLicenseExpired = false;
                IsProActive = false;
                LicenseExpirationNotice = string.Empty;
                return;
            }

            // Clock rollback wins over every other state. For example, a paid state that also
            // reports a rollback shows the rollback badge and counts as expired.
            if (state.ClockRollbackDetected)
            {
                LicenseBadgeText = "⚠️ Clock Rollback";
                IsLicenseExpired = true;
                IsProActive = false;
                LicenseExpirationNotice = "System clock rollback detected. Please synchronize your Windows clock.";
            }
            else if (state.IsPaid)
            {
                LicenseBadgeText = "🟢  NestSEO Pro";
                IsLicenseExpired = false;
                IsProActive = true;
                LicenseExpirationNotice = string.Empty;
            }
            else
            {
                IsProActive = false;
                // A trial counts as active only while the state is also valid; an expired trial
                // falls into the inactive branch.
                if (state.IsTrial && state.IsValid)
                {
                    LicenseBadgeText = "⏱️ Free Trial";
                    IsLicenseExpired = false;
                    LicenseExpirationNotice = string.Empty;
                }
                else
                {
                    LicenseBadgeText = "🔴 Inactive — Upgrade";
                    IsLicenseExpired = true;
                    // The server's status message is shown when present; otherwise a fixed text is
                    // used.
                    LicenseExpirationNotice = !string.IsNullOrWhiteSpace(state.StatusMessage) 
                        ? state.StatusMessage 
                        : "Your NestSEO Pro access is currently inactive. Please contact support.";
                }
            }
        }


        /// <summary>
        /// Fills the profile from the current session before starting the country load and the
        /// broadcast poll.
        /// </summary>
        private async Task InitializeCustomerFeaturesAsync()
        {
            LoadAccountProfile(CustomerAuthService.Instance.CurrentSession);
            LoadAccountCountriesAsync();
            await PollBroadcastsLiveAsync();
        }

        /// <summary>
        /// A null session leaves every account field unchanged.
        /// </summary>
        public void LoadAccountProfile(CustomerSession? session)
        {
            if (session == null) return;
            AccountFullName = session.Name ?? "";
            AccountEmail = session.Email ?? "";
            AccountPhone = session.Phone ?? "";
            // When the session carries no device id, the locally computed fingerprint is shown
            // instead.
            AccountHwid = !string.IsNullOrWhiteSpace(session.Hwid)
                ? session.Hwid
                : DeviceFingerprintService.GetDeviceFingerprint();
            // The new-password field and the status message are cleared on each load, so a stale
            // entry is not carried into the next save.
            AccountNewPassword = "";
            AccountStatusMessage = null;
            SyncSelectedAccountCountry(session.CountryId, session.Country);
        }

        /// <summary>
        /// Does nothing until the country list is loaded. It first matches a positive id, then
        /// falls back to a case-insensitive name; for example, id 0 with name "france" selects the
        /// entry named "France".
        /// </summary>
        private void SyncSelectedAccountCountry(int? countryId, string? countryName)
        {
            if (AccountCountries.Count == 0) return;
            if (countryId.HasValue && countryId.Value > 0)
            {
                var match = AccountCountries.FirstOrDefault(c => c.Id == countryId.Value);
                if (match != null) { SelectedAccountCountry = match; return; }
            }
            if (!string.IsNullOrWhiteSpace(countryName))
            {
                var match = AccountCountries.FirstOrDefault(c => string.Equals(c.Name, countryName, StringComparison.OrdinalIgnoreCase));
                // When neither the id nor the name matches, the current selection is left
                // unchanged.
                if (match != null) SelectedAccountCountry = match;
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public bool IsUpdatingAccount
        {
            get => _isUpdatingAccount;
            set
            {
                _isUpdatingAccount = value;
                OnPropertyChanged(nameof(IsUpdatingAccount));
            }
        }

        public async Task UpdateAccountProfileAsync()
        {
            // Guards against a second save while one is in flight.
            if (IsUpdatingAccount) return;

            // Name validation happens before the busy flag is set, so a rejected form never shows
            // the saving message.
            if (string.IsNullOrWhiteSpace(AccountFullName))
            {
                AccountIsStatusError = true;
                AccountStatusMessage = "Please enter your full name.";
                return;
            }

            try
            {
                IsUpdatingAccount = true;
                AccountStatusMessage = "Saving profile changes...";
                AccountIsStatusError = false;

                // Both country values are null when no country is selected.
                var countryName = SelectedAccountCountry?.Name;
                var countryId = SelectedAccountCountry?.Id;

                // Phone is trimmed, with null sent as an empty string; a blank new-password field
                // is sent as null.
                var res = await SEOTool.Services.Licensing.CustomerAuthService.Instance.UpdateProfileAsync(
                    AccountFullName.Trim(),
                    AccountPhone?.Trim() ?? "",
                    countryName,
                    countryId,
                    string.IsNullOrWhiteSpace(AccountNewPassword) ? null : AccountNewPassword.Trim());

                // The service's result decides the status colour and text. The password field is
                // cleared only on success, so a failed save keeps it for another try.
                AccountIsStatusError = !res.Success;
                AccountStatusMessage = res.Message;

                if (res.Success)
                {
                    AccountNewPassword = "";
                }
            }
            catch (Exception ex)
            {
                AccountIsStatusError = true;
                AccountStatusMessage = $"Update failed: {ex.Message}";
            }
            finally
            {
                IsUpdatingAccount = false;
            }
        }

        /// <summary>
        /// Acts only on a Yes answer: it logs out, starts a new instance of the current executable,
        /// and shuts this one down.
        /// </summary>
        public void HandleAccountLogout()
        {
            if (MessageBox.Show("Are you sure you want to log out of your NestSEO account?\n\nThe application will close and return to the login screen.", "Confirm Logout", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                SEOTool.Services.Licensing.CustomerAuthService.Instance.Logout();
                // A failure to start the new process is swallowed, so the shutdown below still
                // runs.
                try
                {
                    string? exePath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        Process.Start(exePath);
                    }
                }
                catch {}
                Application.Current?.Shutdown();
            }
        }

        // ── Site Audit ───────────────────────────────────────────────
        private async Task RunSiteAudit()
        {
            // Blank input or an audit already in progress returns silently.
            if (string.IsNullOrWhiteSpace(AuditInput)) return;
            if (IsAuditLoading) return;

            // Check license server credentials up front
            var licService = LicenseClientService.Instance;
            // An invalid licence opens the activation dialog modally, then reads the state again.
            // If it is still invalid, the method returns before any audit state is reset.
            if (!licService.CurrentState.IsValid)
            {
                var activationWindow = new SEOTool.Views.ActivationWindow();
                activationWindow.Owner = Application.Current?.MainWindow;
                activationWindow.ShowDialog();
                if (!licService.CurrentState.IsValid)
                {
                    AuditStatus = "⚠️ Valid license or active 30-day trial required to start audit.";
                    return;
                }
            }

            // Only a spider crawl in Fast mode asks for confirmation; any answer other than Yes
            // cancels the start. Sitemap mode skips this prompt.
            if (!UseSitemapMode && SelectedCrawlMode == CrawlMode.Fast)
            {
                var fastResult = MessageBox.Show(
                    "You have selected Fast concurrency mode for a recursive Spider crawl.\n\n" +
                    "Recursive spider crawls with fast concurrency can cause elevated memory and CPU utilization on larger sites.\n\n" +
                    "Balanced mode is recommended for responsive multitasking.\n\n" +
                    "Do you want to proceed with Fast mode?",
                    "Crawl Concurrency Advisory", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (fastResult != MessageBoxResult.Yes) return;
            }
            // All counters, banners and flags are reset before any network work, so the UI shows a
            // fresh run even if the steps below fail.
            IsAuditLoading = true;
            CanPauseResume = true;
            CanStop = true;
            AuditPageCount = 0;
            AuditProgress = 0;
            _isAuditPaused = false;
            PauseButtonText = "⏸  Pause";
            CrawlDiscoveredCount = 0;
            CrawlAuditedCount = 0;
            CrawlPendingCount = 0;
            CrawlFailedCount = 0;
            CrawlElapsedTimeText = "00:00";
            CrawlEtaText = "Calculating...";
            CrawlCompletionEstimateText = "--:--";
            CrawlCurrentRateText = "-- /s";
            CrawlStateText = "Initializing";
            ShowResourceWarning = false;
            ResourceWarningText = "";
            ShowAuditCompleteBanner = false;
            AuditCompleteNotificationText = "";
            // The previous token source is disposed and replaced, so StopAudit cancels only this
            // run.
            _auditCts?.Dispose();
            _auditCts = new CancellationTokenSource();
            // All three result views are emptied and paging returns to page 1.
            AuditResults.Clear();
            FilteredAuditResults.Clear();
            PagedAuditResults.Clear();
            _currentTablePage = 1;
            TotalTablePages = 1;
            PaginationStatusText = "Showing 0 pages";
            // Declared outside the try blocks because the catch and finally blocks report its
            // count.
            var rawResults = new List<SiteAuditResult>();
            // Kept outside the try so the outer finally can always stop the resource monitor.
            CancellationTokenSource? resourceMonitorCts = null;

            try
            {
                var baseUrl = AuditInput.Trim();
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefer http:// for localhost and loopback hosts
                    if (SitemapGeneratorService.IsLocalhostOrLoopback(baseUrl))
                        baseUrl = "http://" + baseUrl;
                    else
                        baseUrl = "https://" + baseUrl;
                }

                // Fetch robots.txt
                AuditStatus = "🤖 Fetching robots.txt...";
                // SiteInfo is replaced by the fetched result, and the sitemap fields below are set
                // on that new object.
                SiteInfo = await _crawlerService.FetchSiteInfoAsync(baseUrl);

                // Fetch sitemap
                AuditStatus = "🗺️ Fetching sitemap (full recursive)...";
                // The sitemap is fetched even in spider mode, because the spider and the gap
                // analysis also receive sitemapUrls.
                var (sitemapUrls, rawSitemapXml, sitemapTempFile) = await _crawlerService.FetchSitemapFullAsync(baseUrl);
                SiteInfo.SitemapTempFile = sitemapTempFile;
                // Keep only the first 5000 characters of XML for the summary display (full data is in temp file)
                SiteInfo.SitemapRawContent = rawSitemapXml.Length > 5000
                    ? rawSitemapXml[..5000] + "\n\n... [truncated — full data loaded from temp file]"
                    : rawSitemapXml;
                // The mode choice is offered only when the sitemap yielded URLs.
                SitemapModeAvailable = sitemapUrls.Count > 0;
                // The set holds each sitemap URL with and without www; the count is of the URLs.
                int sitemapUrlCount = sitemapUrls.Count(u => !u.Contains("://www."));

                // With no sitemap URLs, UseSitemapMode is switched off, so the run falls back to
                // the spider crawl.
                if (sitemapUrls.Count > 0)
                    AuditStatus = $"✅ Sitemap: {sitemapUrlCount} URLs loaded → Mode: {(UseSitemapMode ? "📋 Sitemap" : "🕷️ Spider")}";
                else
                {
                    AuditStatus = "⚠️ No sitemap found — falling back to spider crawl";
                    UseSitemapMode = false;
                }

                // Leaves the sitemap status visible for 0.6 seconds before the crawl status
                // replaces it.
                await Task.Delay(600);

                var auditStartTime = DateTime.Now;
                // Sitemap mode runs only when it is selected and URLs were found; otherwise a
                // spider crawl runs.
                var isSitemapAudit = UseSitemapMode && sitemapUrls.Count > 0;

                CrawlStateText = isSitemapAudit ? "Auditing Sitemap" : "Discovering & Auditing";
                // The spider starts with one discovered page, the base URL. The sitemap audit
                // starts with the www-free URL count.
                CrawlDiscoveredCount = isSitemapAudit ? sitemapUrlCount : 1;
                CrawlPendingCount = CrawlDiscoveredCount;

                // Seeded with the start time and zero audited pages, so the live session has a
                // first sample to measure the rate from.
                var rateSampleQueue = new Queue<(DateTime Time, int Audited)>();
                rateSampleQueue.Enqueue((auditStartTime, 0));

                // Samples CPU every 5 seconds until cancelled. After six samples in a row above 85
                // percent, about 30 seconds, it shows the warning and restarts the count.
                resourceMonitorCts = new CancellationTokenSource();
                var monToken = resourceMonitorCts.Token;
                int highUsageStreak = 0;

                _ = Task.Run(async () =>
                {
                    // For example, samples of 90, 92, 88, 86, 91 and 87 raise the warning on the
                    // sixth. A single sample at 80 in between resets the streak to zero.
                    while (!monToken.IsCancellationRequested)
                    {
                        try
                        {
                            GetSystemMemoryMB();
                            var cpu = await GetSystemCpuUsageAsync();

                            // Sampling errors are swallowed by the catch below, so the monitor
                            // keeps running.
                            if (cpu > 85f)
                                highUsageStreak++;
                            else
                                highUsageStreak = 0;

                            // The streak counter is shared only by this loop, and the warning
                            // fields are set on the UI thread.
                            if (highUsageStreak >= 6)
                            {
                                Application.Current?.Dispatcher.InvokeAsync(() =>
                                {
                                    ShowResourceWarning = true;
                                    ResourceWarningText = "⚠️ High system resource utilization detected (CPU > 85% for 30s)! Consider switching to Balanced concurrency or pausing the crawl to ensure system stability.";
                                });
                                highUsageStreak = 0;
                            }
                        }
                        catch { }

                        // Cancelling monToken interrupts the wait and ends the loop right away
                        // instead of after the next sample.
                        try
                        {
                            await Task.Delay(5000, monToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                }, monToken);

                // The status here only announces the chosen mode; the live session takes over the
                // updates once pages arrive.
                if (!isSitemapAudit)
                {
                    AuditStatus = "🕷️ Spidering... (pages appear live as they are audited)";
                }
                else
                {
                    AuditStatus = $"📋 Auditing {sitemapUrlCount} sitemap URLs directly...";
                }

                // Create or retrieve Project & start SQLite Crawl Session
                var project = await DatabaseService.GetOrCreateProjectAsync(baseUrl);
                // Each run gets the project for its base URL and a new crawl session whose id ties
                // every stored page to this run.
                SelectedProject = project;
                var sessionId = await DatabaseService.CreateCrawlSessionAsync(project.Id, baseUrl);
                CurrentSessionId = sessionId;

                // The writer is passed to the crawler so pages are persisted during the crawl; the
                // inner finally disposes it even when the crawl fails.
                var dbWriter = new CrawlDatabaseWriter(sessionId);
                try
                {
                    // The flush timestamps use UTC, unlike auditStartTime, which uses local time.
                    var flushQueue = new ConcurrentQueue<SiteAuditResult>();
                    var lastFlushTime = DateTime.UtcNow;
                    var lastSummaryRefresh = DateTime.UtcNow;

                    // Each audited page goes through the live-audit session, which batches the
                    // results onto the UI thread (into rawResults and AuditResults) and watches
                    // the program's memory until the resource monitor is cancelled.
                    var live = new LiveAuditSession
                    {
                        owner = this, rawResults = rawResults, monToken = monToken,
                        pendingQueue = flushQueue, lastFlushTime = lastFlushTime, lastSummaryRefresh = lastSummaryRefresh,
                        rateSampleQueue = rateSampleQueue, auditStartTime = auditStartTime, isSitemapAudit = isSitemapAudit
                    };
                    // Started without awaiting; it ends when monToken is cancelled in the outer
                    // finally.
                    _ = live.MonitorMemoryAsync();
                    // Both crawl variants call this for each audited page, so every page passes
                    // through the same live session.
                    Task ProcessNewPage(SiteAuditResult result) => live.OnResultAsync(result);
                    // Flushes the results still pending, so the post-crawl analysis sees every page.
                    void refreshSummaryAndPerf()
                    {
                        // The order matters: the flush fills rawResults before the summary and the
                        // performance figures are computed from it.
                        live.FlushPendingResults();
                        RefreshSummaryLive(rawResults);
                        SitePerformance = PerformanceEngineService.AnalyzeSitePerformance(rawResults);
                    }

                // Both variants take the same token, crawl mode and writer; only the spider also
                // takes the pause semaphore. If a stop makes the crawler throw
                // OperationCanceledException, the outer catch handles it; if the crawler returns
                // normally, wasCancelled below records the stop.
                if (isSitemapAudit)
                    await _crawlerService.AuditSitemapUrlsAsync(
                        baseUrl, sitemapUrls, async result => await ProcessNewPage(result),
                        _auditCts!.Token, SelectedCrawlMode, dbWriter);
                else
                    await _crawlerService.SpiderAndAuditAsync(
                        baseUrl, sitemapUrls, async result => await ProcessNewPage(result),
                        _pauseSemaphore, _auditCts!.Token, SelectedCrawlMode, dbWriter);

                // Final summary refresh
                refreshSummaryAndPerf();

                // Drain dbWriter and flush remaining queue to database before calculating link graphs and scores
                AuditStatus = "💾 Finalizing database persistence...";
                // The writer is drained before the analysis, so post-analysis updates apply to
                // pages already stored.
                await dbWriter.CompleteAndDrainAsync();

                // Link graph & duplicate analysis
                if (rawResults.Count > 0)
                {
                    // Runs only when at least one page was audited; the four passes all work on
                    // the same result list in this order.
                    CrawlStateText = "Analyzing Links & Schemas";
                    CrawlEtaText = "Finalizing";
                    AuditStatus = "🔗 Running link graph and sitemap gap analysis...";
                    _crawlerService.DetectDuplicates(rawResults);
                    _crawlerService.DetectBrokenInternalLinks(rawResults);
                    _crawlerService.DetectCanonicalIssues(rawResults);
                    _crawlerService.AnalyseLinkGraphAndSitemapGaps(rawResults, baseUrl, sitemapUrls);

                    // The filter, summary, report and performance figures are all recomputed after
                    // the detection passes.
                    ApplySeverityFilter();

                    RefreshSummaryLive(rawResults);

                    LighthouseReport = LighthouseService.Generate(rawResults, SiteInfo);
                    SitePerformance = PerformanceEngineService.AnalyzeSitePerformance(rawResults);

                    // ── Finalize Audit & Statistics ──
                    bool wasCancelled;
                    string formattedElapsed;
                    TimeSpan elapsedTimeSpan;

                    // Any failure in the database steps below falls back to an in-memory history
                    // entry and to tasks generated from the summary.
                    try
                    {
                        elapsedTimeSpan = DateTime.Now - auditStartTime;
                        double elapsedSecs = elapsedTimeSpan.TotalSeconds;

                        // Stores the analysis results, then the session summary with the elapsed
                        // seconds, before the history is reloaded from the database.
                        await DatabaseService.UpdateCrawlPagesPostAnalysisAsync(sessionId, rawResults);
                        await DatabaseService.UpdateCrawlSessionSummaryAsync(project.Id, sessionId, AuditSummary, SiteInfo, elapsedSecs, "");
                        DashboardSummary = AuditSummary;
                        await LoadHistoryFromDatabaseAsync();

                        // The stored tasks keep their ids for saving and verifying; as when a
                        // snapshot is loaded, tasks are generated only when none are stored.
                        var newTasks = await DatabaseService.GetIssueTasksForSessionAsync(sessionId);
                        if (newTasks.Count == 0) newTasks = FixCenterService.CreateTasksFromAggregatedIssues(AuditSummary.AllIssues, sessionId);
                        FixTasks.Clear();
                        foreach (var t in newTasks) FixTasks.Add(t);
                        ApplyFixTasksFilter();

                        await RefreshModuleDataAfterCrawlAsync(baseUrl, project.Id, sessionId);

                        // Each result's link targets and image assets are cleared last in this
                        // block, after the database writes and the module refresh.
                        foreach (var r in rawResults)
                        {
                            r.OutboundInternalLinkTargets?.Clear();
                            r.ImageAssets?.Clear();
                        }
                    }
                    catch (Exception)
                    {
                        // The fallback history entry is built from the in-memory summary and puts
                        // this run at the top of the list.
                        CrawlHistory.Insert(0, new CrawlHistoryEntry
                        {
                            Date = DateTime.Now,
                            Url = baseUrl,
                            TotalPages = rawResults.Count,
                            OverallScore = AuditSummary.OverallScore,
                            CriticalIssues = AuditSummary.CriticalCount
                        });
                        var newTasks = FixCenterService.CreateTasksFromAggregatedIssues(AuditSummary.AllIssues, sessionId);
                        FixTasks.Clear();
                        foreach (var t in newTasks) FixTasks.Add(t);
                        ApplyFixTasksFilter();
                    }

                    // Read after the analysis, so a stop pressed during the analysis also marks
                    // the run as stopped.
                    wasCancelled = _auditCts!.IsCancellationRequested;
                    AuditProgress = 100;

                    // Measured again after the database work, so the shown time includes the
                    // analysis.
                    elapsedTimeSpan = DateTime.Now - auditStartTime;
                    // The elapsed time is formatted as minutes and seconds, with hours once it
                    // reaches an hour, as in the live count; for example, 125 s shows as "02:05".
                    formattedElapsed = elapsedTimeSpan.ToString(elapsedTimeSpan.TotalHours >= 1d ? @"hh\:mm\:ss" : @"mm\:ss");
                    CrawlElapsedTimeText = formattedElapsed;
                    // The final counts are set to the number of pages audited, with nothing
                    // pending.
                    CrawlStateText = wasCancelled ? "Stopped" : "Complete";
                    CrawlEtaText = "--";
                    CrawlCompletionEstimateText = "--";
                    CrawlPendingCount = 0;
                    CrawlDiscoveredCount = rawResults.Count;
                    CrawlAuditedCount = rawResults.Count;
                    // The status text differs only in its prefix; both forms show the page count,
                    // time and score.
                    AuditStatus = wasCancelled
                        ? $"🛑 Stopped at {rawResults.Count} pages | ⏱ {formattedElapsed} | Score: {AuditSummary.OverallScore}/100"
                        : $"✅ Complete — {rawResults.Count} pages | ⏱ {formattedElapsed} | Score: {AuditSummary.OverallScore}/100";

                    // Auto-export & Automation Hook (skip if cancelled)
                    if (!wasCancelled)
                    {
                        // Auto-export, the reporting update, the banner, the sound and the history
                        // reload run only for runs that were not stopped.
                        HtmlExportService.AutoExport(AuditResults, AuditSummary, AuditInput?.Trim() ?? "");
                        UpdateReportingHub();

                        // The automated reporting suite runs in the background without being
                        // awaited, so the finish steps below are not delayed.
                        if (AutoExportOnAuditFinish)
                        {
                            _ = RunAutomatedReportingSuiteBackgroundAsync();
                        }

                        ShowAuditCompleteBanner = true;
                        AuditCompleteNotificationText = $"Audited {rawResults.Count} pages in {formattedElapsed} | Overall Health Score: {AuditSummary.OverallScore}/100";

                        if (PlayAuditCompleteSound)
                        {
                            AudioNotificationService.PlayAuditCompleteAlert(AuditInput?.Trim(), rawResults.Count, AuditSummary.OverallScore);
                        }
                        // A second history reload started without awaiting, after the one already
                        // awaited in the block above.
                        _ = LoadHistoryFromDatabaseAsync();
                    }
                }
                else
                {
                    // A crawl with no pages still ends as Complete, with its own status message.
                    CrawlStateText = "Complete";
                    CrawlEtaText = "--";
                    AuditStatus = "⚠️ No pages audited";
                }
                } // end try { crawl loops }
                finally
                {
                    // Disposes the writer before the outer catch or finally blocks run, whichever
                    // way the crawl ended.
                    if (dbWriter != null) await dbWriter.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // A stop that surfaces as an exception still reports how many pages were collected
                // before it.
                CrawlStateText = "Stopped";
                CrawlEtaText = "--";
                AuditStatus = $"🛑 Stopped — {rawResults.Count} pages shown";
            }
            catch (Exception ex)
            {
                // Other errors show their message and leave the collected results in place.
                CrawlStateText = "Error";
                CrawlEtaText = "--";
                AuditStatus = $"❌ Error: {ex.Message}";
            }
            finally
            {
                // Cancelling the resource monitor also ends the memory watch, which shares
                // monToken.
                resourceMonitorCts?.Cancel();
                _crawlerService.IsPaused = false;
                _isAuditPaused = false;
                // HasCompletedAudit is set only when the run produced pages, and it is never
                // cleared here.
                if (rawResults.Count > 0) HasCompletedAudit = true;
                IsAuditLoading = false;
                CanPauseResume = false;
                CanStop = false;
                PauseButtonText = "⏸  Pause";
                // Raised by hand because CanAuditAgain has no setter of its own that fires on
                // these flag changes.
                OnPropertyChanged(nameof(CanAuditAgain));
            }
        }
    }
}
