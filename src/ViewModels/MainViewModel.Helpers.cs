/*
 * Supplies the small predicates and key selectors that the view model uses to filter, sort and
 * group audit results, Bing query data and crawl sessions, plus the handlers that move fetched
 * account, broadcast, project, history and report data into the bound collections. Fetch methods
 * await their services and then hand the results to an Apply method; the broadcast poll does this
 * through the dispatcher. Rank keywords are added to the tracked list, and reports are built on a
 * pool thread. The nested LiveAuditSession takes crawl results into a concurrent queue and applies
 * them in batches on the UI dispatcher. Each batch updates the summary counters, crawl rate, ETA
 * and status line, while a separate loop watches memory use and can raise a resource warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Services.Licensing;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // Security header checks
        private static bool IsMissingXContentTypeOptions(SiteAuditResult r) => string.IsNullOrEmpty(r.XContentTypeOptions);
        /// <summary>
        /// A header counts as missing only when its value is null or empty, so a value made only of
        /// whitespace counts as present.
        /// </summary>
        private static bool IsMissingReferrerPolicy(SiteAuditResult r) => string.IsNullOrEmpty(r.ReferrerPolicy);
        private static bool IsMissingPermissionsPolicy(SiteAuditResult r) => string.IsNullOrEmpty(r.PermissionsPolicy);

        // Aggregated issue ordering
        private static int IssueSeverityRank(AggregatedIssue x) => x.Severity == "Critical" ? 0 : x.Severity == "Warning" ? 1 : 2;
        private static int IssueAffectedCount(AggregatedIssue x) => x.AffectedCount;

        // Page status and severity filters
        private static bool IsAuditedOk(SiteAuditResult r) => r.AuditEligible && r.StatusCode == 200;
        private static bool IsRateLimited(SiteAuditResult r) => r.StatusCode == 429;
        /// <summary>
        /// 410 Gone is grouped with 404, so either one counts as a missing page.
        /// </summary>
        private static bool IsNotFoundOrGone(SiteAuditResult r) => r.StatusCode == 404 || r.StatusCode == 410;
        /// <summary>
        /// Matches every code from 500 upward. Status 0, which ApplyBatch counts as failed, is not
        /// matched.
        /// </summary>
        private static bool IsServerError(SiteAuditResult r) => r.StatusCode >= 500;
        /// <summary>
        /// The four severity tests are exact and case-sensitive. A severity outside these four
        /// matches none of them, while ApplyBatch counts it under OkCount.
        /// </summary>
        private static bool IsCritical(SiteAuditResult r) => r.Severity == "Critical";
        private static bool IsWarning(SiteAuditResult r) => r.Severity == "Warning";
        private static bool IsNotice(SiteAuditResult r) => r.Severity == "Notice";
        private static bool IsOk(SiteAuditResult r) => r.Severity == "OK";
        /// <summary>
        /// Group size is the number of entries in the tuple's list. The string item plays no part.
        /// </summary>
        private static int GroupSize((string, List<string>) g) => g.Item2.Count;

        // Structure checks
        private static bool IsMissingFromSitemap(SiteAuditResult r) => r.SitemapGapStatus == "Missing from Sitemap";
        private static bool IsOrphanInSitemap(SiteAuditResult r) => r.SitemapGapStatus == "Orphan in Sitemap";
        /// <summary>
        /// Deep means a known depth of 4 or more. A null depth never matches, and orphan pages are
        /// left out even when they sit deep.
        /// </summary>
        private static bool IsDeepPage(SiteAuditResult r) => r.CrawlDepth.HasValue && r.CrawlDepth.Value > 3 && !r.IsOrphan;
        private static bool HasLargeDom(SiteAuditResult r) => r.HasLargeDom;
        /// <summary>
        /// One empty link or one unlabelled form is enough to flag the page.
        /// </summary>
        private static bool HasAccessibilityGaps(SiteAuditResult r) => r.EmptyLinksCount > 0 || r.FormsWithoutLabels > 0;
        private static DateTime SessionCrawledAt(CrawlSessionRecord s) => s.CrawledAt;
        /// <summary>
        /// Any 4xx or 5xx status, or a noindex page, matches. Status 0 matches only if the page is
        /// also noindex.
        /// </summary>
        private static bool IsErrorOrNoIndex(SiteAuditResult x) => x.StatusCode >= 400 || x.IsNoIndex;

        // Bing query and performance aggregation
        private static bool HasQueryText(BingQueryRecord q) => !string.IsNullOrWhiteSpace(q.Query);
        /// <summary>
        /// Trimming lets " seo" and "seo" fall in one group. Case is kept, so "SEO" still forms a
        /// separate group.
        /// </summary>
        private static string QueryKey(BingQueryRecord q) => q.Query.Trim();
        private static int QueryClicks(BingQueryRecord x) => x.Clicks;
        private static int QueryImpressions(BingQueryRecord x) => x.Impressions;
        private static int DailyClicks(DailyPerformancePoint d) => d.Clicks;
        private static int DailyImpressions(DailyPerformancePoint d) => d.Impressions;
        private static int CrawlInIndex(BingCrawlSummary x) => x.InIndex;
        private static DateTime CrawlSummaryDate(BingCrawlSummary x) => x.Date;

        /// <summary>
        /// Folds one group of rows for the same query into a single record. Clicks and impressions
        /// are summed, and the position is averaged.
        /// </summary>
        private static BingQueryRecord MergeBingQueryGroup(IGrouping<string, BingQueryRecord> g)
        {
            int clicks = g.Sum(x => x.Clicks);
            int impressions = g.Sum(x => x.Impressions);
            double avgPosition;
            if (impressions > 0)
            {
                // Impression-weighted average position
                avgPosition = g.Sum(x => x.AvgPosition * Math.Max(x.Impressions, 1)) / g.Sum(x => Math.Max(x.Impressions, 1));
            }
            else
            {
                // When total impressions are not positive, a plain mean of positions is used. An
                // empty group yields 0.
                avgPosition = g.Any() ? g.Average(x => x.AvgPosition) : 0d;
            }

            // Math.Round here rounds a midpoint to the even digit, so 2.25 becomes 2.2.
            return new BingQueryRecord
            {
                Query = g.Key,
                Clicks = clicks,
                Impressions = impressions,
                AvgPosition = Math.Round(avgPosition, 1)
            };
        }

        private static bool IsQueryWithinCutoff(BingQueryRecord q, DateTime cutoff)
        {
            // An undated query is kept whatever the cutoff is.
            if (!q.Date.HasValue)
            {
                return true;
            }
            // The cutoff is inclusive: a query dated exactly at the cutoff is kept.
            return q.Date.Value >= cutoff;
        }

        /// <summary>
        /// The cutoff is inclusive here too. Crawl summaries always carry a date, so no undated
        /// case exists.
        /// </summary>
        private static bool IsCrawlSummaryWithinCutoff(BingCrawlSummary c, DateTime cutoff) => c.Date >= cutoff;

        // Chromium installation feedback
        private void ReportChromiumInstallProgress(string msg)
        {
            // Invoke runs the update on the UI thread and waits for it. With no application or
            // dispatcher, the message is dropped.
            Application.Current?.Dispatcher?.Invoke(() => BrowserStatusText = msg);
        }

        private void ShowChromiumInstallResult(bool success, string callbackMsg)
        {
            // The state and status text are set before the modal box opens, so the bound UI
            // already shows the outcome while the box blocks.
            IsChromiumInstalled = success;
            BrowserStatusText = success ? "Chromium Engine Ready" : "Chromium Installation Failed";
            if (success)
            {
                MessageBox.Show("Headless Chromium browser installed successfully! JavaScript rendering is active.", "Chromium Installed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The failure box adds the callback's message on a new line.
            MessageBox.Show("Chromium installation failed:\n" + callbackMsg, "Install Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowChromiumInstallError(Exception ex)
        {
            // The status text and the dialog both carry the exception message.
            BrowserStatusText = "Install failed: " + ex.Message;
            MessageBox.Show("Failed to install Chromium: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Account and license state
        /// <summary>
        /// Loads the countries the account form offers. A failed load leaves the list as it was.
        /// </summary>
        public async Task LoadAccountCountriesAsync()
        {
            // Any failure in the fetch is swallowed. ApplyAccountCountries runs only after a
            // successful fetch, so the list stays as it was.
            try
            {
                var auth = CustomerAuthService.Instance;
                var countries = await auth.GetCountriesAsync();
                ApplyAccountCountries(countries, auth);
            }
            catch { }
        }

        /// <summary>
        /// Fetches the upgrade-button setting and the active broadcasts. It runs from the
        /// broadcast timer on a pool thread, so it applies them on the dispatcher and swallows its
        /// own errors; a failed poll leaves the banner as it was until the next one.
        /// </summary>
        private async Task PollBroadcastsLiveAsync()
        {
            try
            {
                var auth = CustomerAuthService.Instance;
                // The two calls run one after the other. If either throws, neither result is
                // applied, so the button and the banner always change together.
                var showBtn = await auth.CheckUpgradeButtonConfigAsync();
                var broadcasts = await auth.GetActiveBroadcastsAsync();
                Application.Current?.Dispatcher?.Invoke(() => ApplyLicenseBroadcasts(showBtn, broadcasts));
            }
            catch { }
        }

        private void ApplyAccountCountries(List<CountryOption> countries, CustomerAuthService auth)
        {
            // The list is cleared and refilled so that it matches the fetched set exactly.
            AccountCountries.Clear();
            foreach (var country in countries)
            {
                AccountCountries.Add(country);
            }

            var session = auth.CurrentSession;
            if (session != null)
            {
                // A signed-in session's country wins over any default choice.
                SyncSelectedAccountCountry(session.CountryId, session.Country);
                return;
            }

            // The first country becomes the default only when nothing is selected. An existing
            // selection is kept even if the new list lacks it.
            if (AccountCountries.Count > 0 && SelectedAccountCountry == null)
            {
                SelectedAccountCountry = AccountCountries[0];
            }
        }

        private void ApplyLicenseBroadcasts(bool showBtn, List<BroadcastItem> broadcasts)
        {
            ShowUpgradeButton = showBtn;
            // The license badge is refreshed on every poll from the license client's current
            // state.
            UpdateLicenseBadge(LicenseClientService.Instance.CurrentState);

            if (broadcasts.Count > 0)
            {
                // The first entry is taken as the latest, so this relies on the order the service
                // returns.
                var latest = broadcasts[0];
                // A dismissed broadcast is not shown again, but a broadcast with a different id
                // is. If the first entry is the dismissed one, nothing changes and
                // HasActiveBroadcast keeps its value.
                if (latest.Id != _lastDismissedBroadcastId)
                {
                    BroadcastId = latest.Id;
                    BroadcastTitle = latest.Title;
                    BroadcastMessage = latest.Message;
                    // The type is upper-cased so the banner style can match it. A blank type falls
                    // back to ANNOUNCEMENT.
                    BroadcastType = string.IsNullOrWhiteSpace(latest.Type) ? "ANNOUNCEMENT" : latest.Type.ToUpperInvariant();
                    BroadcastImageUrl = latest.ImageUrl;
                    BroadcastActionUrl = latest.ActionUrl;
                    BroadcastActionLabel = string.IsNullOrWhiteSpace(latest.ActionLabel) ? "Learn More →" : latest.ActionLabel;
                    HasActiveBroadcast = true;
                }
            }
            else
            {
                // An empty list hides the banner, even one the user has not dismissed.
                HasActiveBroadcast = false;
            }
        }

        // Dashboard projects and history
        /// <summary>
        /// Registers projects for crawl sessions that have none, then loads every project and all
        /// their crawl sessions, newest first, into Projects and CrawlHistory.
        /// </summary>
        public async Task LoadHistoryFromDatabaseAsync()
        {
            try
            {
                // Syncing runs first so that sessions without a project get one before projects
                // are listed. Otherwise those sessions would be missing from the history.
                await DatabaseService.SyncProjectsFromCrawlSessionsAsync();
                var projects = await DatabaseService.GetAllProjectsAsync();
                var allSessions = new List<CrawlSessionRecord>();
                foreach (var p in projects)
                {
                    // Projects are queried one at a time, each awaited in turn.
                    allSessions.AddRange(await DatabaseService.GetCrawlSessionsAsync(p.Id));
                }
                ApplyProjects(projects);
                // Sessions from all projects are merged and then sorted newest first. Projects are
                // applied before history.
                ApplyCrawlHistory(allSessions.OrderByDescending(SessionCrawledAt).ToList());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Compares the project's latest crawl session with the one before it for the dashboard.
        /// </summary>
        private async Task LoadDashboardProjectComparisonAsync(ProjectRecord project)
        {
            try
            {
                // Newest first, so the first session is the latest and the second the previous.
                var sessions = await DatabaseService.GetCrawlSessionsForDomainAsync(project.Domain, project.Id);
                // The latest session is null when the project has no sessions. The previous one is
                // null when there is at most one.
                var latest = sessions.FirstOrDefault();
                var comp = new CrawlComparisonModel { LatestSession = latest, PreviousSession = sessions.Skip(1).FirstOrDefault() };
                ApplyDashboardComparison(comp, latest);
            }
            catch (Exception) { }
        }

        private void ApplyProjects(List<ProjectRecord> projects)
        {
            Projects.Clear();
            foreach (var project in projects)
            {
                Projects.Add(project);
            }

            // The first project becomes the selection when nothing is selected yet.
            if (SelectedDashboardProject == null && Projects.Count > 0)
            {
                SelectedDashboardProject = Projects[0];
                return;
            }

            if (SelectedDashboardProject != null)
            {
                // A match by Id or by case-insensitive domain swaps the selection for the reloaded
                // instance, so SelectedDashboardProject refers to an object that is in Projects.
                var match = Projects.FirstOrDefault(p =>
                    p.Id == SelectedDashboardProject.Id ||
                    p.Domain.Equals(SelectedDashboardProject.Domain, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SelectedDashboardProject = match;
                }
            }
        }

        private void ApplyCrawlHistory(List<CrawlSessionRecord> allSessions)
        {
            CrawlHistory.Clear();
            foreach (var session in allSessions)
            {
                CrawlHistory.Add(new CrawlHistoryEntry
                {
                    SessionId = session.Id,
                    ProjectId = session.ProjectId,
                    Date = session.CrawledAt.ToLocalTime(),
                    Url = session.BaseUrl,
                    TotalPages = session.TotalPages,
                    OverallScore = session.HealthScore,
                    CriticalIssues = session.CriticalCount,
                    WarningIssues = session.WarningCount,
                    DurationSeconds = session.DurationSeconds
                });
            }
        }

        private void ApplyDashboardComparison(CrawlComparisonModel comp, CrawlSessionRecord latest)
        {
            // The comparison is set even when there is no session, so the view shows its empty
            // state.
            CrawlComparison = comp;

            if (latest == null)
            {
                // With no session, a zeroed summary replaces any earlier project's figures.
                DashboardSummary = new AuditSummary { OverallScore = 0, TotalPages = 0 };
                return;
            }

            bool loaded = false;
            // The text "{}" is treated the same as no saved summary.
            if (!string.IsNullOrWhiteSpace(latest.SummaryJson) && latest.SummaryJson != "{}")
            {
                try
                {
                    var summary = JsonSerializer.Deserialize<AuditSummary>(latest.SummaryJson);
                    // A summary that parses but has zero pages is rejected, so the stored columns
                    // are used instead.
                    if (summary != null && summary.TotalPages > 0)
                    {
                        DashboardSummary = summary;
                        loaded = true;
                    }
                }
                catch
                {
                    // Fall back to the session's stored scores
                }
            }

            if (!loaded)
            {
                // This fallback is built from the session's columns. AuditedCount takes
                // TotalPages.
                DashboardSummary = new AuditSummary
                {
                    OverallScore = latest.HealthScore,
                    TotalPages = latest.TotalPages,
                    AuditedCount = latest.TotalPages,
                    CriticalCount = latest.CriticalCount,
                    WarningCount = latest.WarningCount,
                    NoticeCount = latest.NoticeCount,
                    OkCount = latest.OkCount,
                    TechnicalScore = latest.TechnicalScore,
                    PageSeoScore = latest.PageSeoScore,
                    ContentQualityScore = latest.ContentScore,
                    SiteSecurityScore = latest.SiteSecurityScore,
                    UrlQualityScore = latest.UrlQualityScore,
                    CrawlHealthScore = latest.CrawlHealthScore
                };
            }

            // These derived texts are read from DashboardSummary, so they are raised by name after
            // it changes.
            OnPropertyChanged("OverallHealthText");
            OnPropertyChanged("IndexablePagesRatioText");
        }

        // Reporting
        /// <summary>
        /// The reporting suite run after an audit when auto-export is on. Its errors go to the
        /// reporting status instead of a dialog.
        /// </summary>
        private async Task RunAutomatedReportingSuiteBackgroundAsync()
        {
            try
            {
                string targetDir = ReportsDirectory;
                // CreateDirectory does nothing when the folder already exists, and it creates any
                // missing parent folders.
                System.IO.Directory.CreateDirectory(targetDir);
                // A null audit input gives an empty base URL rather than an exception.
                string baseUrl = AuditInput?.Trim() ?? "";
                // The suite is built on a pool thread. The continuation resumes on the captured
                // context before ApplyGeneratedReports runs.
                var generated = await Task.Run(() => BuildReportingSuite(baseUrl, targetDir));
                ApplyGeneratedReports(generated, targetDir);
            }
            catch (Exception ex)
            {
                ReportingStatusMessage = "Auto-report suite error: " + ex.Message;
            }
        }

        private List<GeneratedReportRecord> BuildReportingSuite(string baseUrl, string targetDir)
        {
            // The suite reads AuditSummary, AuditResults and FixTasks from the pool thread while
            // they are in this state.
            return ReportingHubService.RunFullReportingSuite(AuditSummary, AuditResults, FixTasks, baseUrl, targetDir, null, null, GscOverview, SearchOpportunities);
        }

        private void ApplyGeneratedReports(List<GeneratedReportRecord> generated, string targetDir)
        {
            foreach (var report in generated)
            {
                // Inserting each report at index 0 reverses their order: reports A, B and C end up
                // listed C, B, A at the top.
                GeneratedReports.Insert(0, report);
            }
            ReportingStatusMessage = $"⚡ Auto-Report Suite generated {generated.Count} files in {targetDir}";
        }

        // Rank tracking
        private async Task AddRankKeywordAsync()
        {
            // A blank keyword is ignored, and no project is looked up for it.
            if (string.IsNullOrWhiteSpace(NewRankKeywordText))
            {
                return;
            }

            // Without a selected project, the keyword goes to the project of AuditInput's domain,
            // which becomes the selected project, so Refresh lists that project's keywords.
            SelectedProject ??= await RankTrackingService.GetProjectForInputAsync(string.IsNullOrWhiteSpace(AuditInput) ? "example.com" : AuditInput);

            // The keyword is trimmed before it is saved. The new item goes to the top of the list,
            // and the input is cleared only after the add succeeds.
            var item = await RankTrackingService.AddKeywordAsync(SelectedProject.Id, NewRankKeywordText.Trim(), SelectedProject.Domain, NewRankSearchEngine, NewRankCountry);
            TrackedKeywordsList.Insert(0, item);
            NewRankKeywordText = "";
        }

        // Live audit state: batches incoming results onto the UI thread and watches memory usage
        private sealed class LiveAuditSession
        {
            public MainViewModel owner;
            public List<SiteAuditResult> rawResults;
            public CancellationToken monToken;
            /// <summary>
            /// Counts consecutive memory samples above the threshold. One low sample resets it to
            /// zero.
            /// </summary>
            public int highUsageStreak;
            /// <summary>
            /// Crawl callbacks fill this queue through OnResultAsync, and FlushPendingResults
            /// drains it.
            /// </summary>
            public ConcurrentQueue<SiteAuditResult> pendingQueue;
            /// <summary>
            /// Limits the full summary recompute to once every 3 seconds.
            /// </summary>
            public DateTime lastSummaryRefresh;
            /// <summary>
            /// Pairs of sample time and total result count, used for the sliding-window crawl rate.
            /// </summary>
            public Queue<(DateTime, int)> rateSampleQueue;
            /// <summary>
            /// Local time, because the elapsed time is measured against DateTime.Now.
            /// </summary>
            public DateTime auditStartTime;
            public bool isSitemapAudit;
            /// <summary>
            /// UTC time of the last applied batch, checked against the 250 ms flush interval.
            /// </summary>
            public DateTime lastFlushTime;

            /// <summary>
            /// Samples the working set every 3 seconds until the token is cancelled.
            /// </summary>
            public async Task MonitorMemoryAsync()
            {
                while (!monToken.IsCancellationRequested)
                {
                    try
                    {
                        // Cancelling during the delay throws, and the catch below ends the loop.
                        await Task.Delay(3000, monToken);
                        if (monToken.IsCancellationRequested)
                        {
                            break;
                        }

                        using (var process = Process.GetCurrentProcess())
                        {
                            // Integer division converts bytes to MiB and drops any fraction.
                            long workingSetMb = process.WorkingSet64 / 1048576L;
                            if (workingSetMb > 1400L)
                            {
                                highUsageStreak++;
                                // The warning needs two high samples in a row, about 6 seconds
                                // above 1400 MB. It is set only once, and this loop never clears
                                // it.
                                if (highUsageStreak >= 2)
                                {
                                    var dispatcher = Application.Current?.Dispatcher;
                                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                                    {
                                        dispatcher.Invoke(() =>
                                        {
                                            if (!owner.ShowResourceWarning)
                                            {
                                                owner.ShowResourceWarning = true;
                                                owner.ResourceWarningText = $"High memory usage detected ({workingSetMb} MB RAM). Adaptive throttling is active to keep NestSEO responsive.";
                                            }
                                        });
                                    }
                                }
                            }
                            else
                            {
                                highUsageStreak = 0;
                            }
                        }
                    }
                    catch
                    {
                        // Any exception, cancellation included, ends the monitor for good.
                        break;
                    }
                }
            }

            public void FlushPendingResults()
            {
                var batch = new List<SiteAuditResult>();
                // Drains everything queued up to now, including items added by other threads
                // during the loop.
                while (pendingQueue.TryDequeue(out var item))
                {
                    batch.Add(item);
                }

                if (batch.Count == 0)
                {
                    return;
                }

                var dispatcher = Application.Current?.Dispatcher;
                // During shutdown the drained items are dropped and lastFlushTime is left
                // unchanged.
                if (dispatcher == null || dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Invoke waits until the batch is applied, so lastFlushTime is updated only after
                // the UI holds the results.
                dispatcher.Invoke(() => ApplyBatch(batch));
                lastFlushTime = DateTime.UtcNow;
            }

            public Task OnResultAsync(SiteAuditResult result)
            {
                pendingQueue.Enqueue(result);
                // A flush happens at 20 queued results or 250 ms after the last flush. Example: a
                // lone result 300 ms after a flush is flushed by itself.
                if (pendingQueue.Count >= 20 || (DateTime.UtcNow - lastFlushTime).TotalMilliseconds >= 250d)
                {
                    FlushPendingResults();
                }
                // The work finishes synchronously, so a completed task is returned.
                return Task.CompletedTask;
            }

            private void ApplyBatch(List<SiteAuditResult> batch)
            {
                // The counters are incremented in place on the live summary object.
                var summary = owner.AuditSummary;
                foreach (var result in batch)
                {
                    rawResults.Add(result);
                    owner.AuditResults.Add(result);
                    owner.AuditPageCount++;
                    summary.TotalPages++;

                    if (result.AuditEligible && result.StatusCode == 200)
                    {
                        summary.AuditedCount++;
                    }

                    if (result.Severity == "Critical")
                    {
                        summary.CriticalCount++;
                    }
                    else if (result.Severity == "Warning")
                    {
                        summary.WarningCount++;
                    }
                    else if (result.Severity == "Notice")
                    {
                        summary.NoticeCount++;
                    }
                    else
                    {
                        // Any other severity, null included, is counted as OK.
                        summary.OkCount++;
                    }
                }

                owner.RefreshPagedResults();

                // A full recompute runs at most every 3 seconds. In between, only a change notice
                // is raised so the incremented counters show.
                if ((DateTime.UtcNow - lastSummaryRefresh).TotalSeconds >= 3d)
                {
                    owner.RefreshSummaryLive(rawResults);
                    lastSummaryRefresh = DateTime.UtcNow;
                }
                else
                {
                    owner.OnPropertyChanged("AuditSummary");
                }

                // Crawl rate over a sliding 30-second window
                var now = DateTime.UtcNow;
                // Each sample records the cumulative count, so the rate is the difference between
                // the newest and oldest samples.
                rateSampleQueue.Enqueue((now, rawResults.Count));
                // Samples older than 30 seconds are dropped, but at least one is always kept so
                // Peek has a value.
                while (rateSampleQueue.Count > 1 && (now - rateSampleQueue.Peek().Item1).TotalSeconds > 30d)
                {
                    rateSampleQueue.Dequeue();
                }

                var oldest = rateSampleQueue.Peek();
                double windowSeconds = (now - oldest.Item1).TotalSeconds;
                int pagesInWindow = rawResults.Count - oldest.Item2;
                // Windows under 1 second give a rate of 0, which avoids spikes. Example: oldest
                // sample 20 s ago at 100 pages with 160 now gives 60/20 = 3.0 pages/s.
                double rate = windowSeconds >= 1d && pagesInWindow >= 0 ? pagesInWindow / windowSeconds : 0d;

                owner.CrawlAuditedCount = rawResults.Count;
                // The discovered count is never lower than the audited count, so the pending count
                // cannot go negative.
                owner.CrawlDiscoveredCount = Math.Max(owner._crawlerService.DiscoveredUrlsCount, rawResults.Count);
                owner.CrawlPendingCount = Math.Max(0, owner.CrawlDiscoveredCount - owner.CrawlAuditedCount);
                // The failed count is recounted over all results on every batch. Status 0 counts
                // as a failure.
                owner.CrawlFailedCount = rawResults.Count(r => r.StatusCode == 0 || r.StatusCode >= 400);

                var elapsed = DateTime.Now - auditStartTime;
                // The format switches to hours once the elapsed time reaches one hour.
                owner.CrawlElapsedTimeText = elapsed.TotalHours >= 1d ? elapsed.ToString("hh\\:mm\\:ss") : elapsed.ToString("mm\\:ss");

                if (owner._isAuditPaused)
                {
                    owner.CrawlStateText = "Paused";
                    owner.CrawlEtaText = "Paused";
                }
                else
                {
                    owner.CrawlStateText = isSitemapAudit ? "Auditing Sitemap" : "Auditing";

                    // Example: 300 pending pages at 2.5 pages/s give 120 s, shown as "02:00", and
                    // the completion time is now plus 2 minutes.
                    if (rate >= 0.1 && owner.CrawlPendingCount > 0)
                    {
                        owner.CrawlCurrentRateText = $"{rate:F1} pages/s";
                        var eta = TimeSpan.FromSeconds(owner.CrawlPendingCount / rate);
                        owner.CrawlEtaText = eta.TotalHours >= 1d ? eta.ToString("hh\\:mm\\:ss") : eta.ToString("mm\\:ss");
                        owner.CrawlCompletionEstimateText = DateTime.Now.Add(eta).ToString("HH:mm");
                    }
                    else if (owner.CrawlPendingCount == 0 && rawResults.Count > 0)
                    {
                        owner.CrawlCurrentRateText = rate > 0d ? $"{rate:F1} pages/s" : "-- /s";
                        owner.CrawlEtaText = "Finishing...";
                        owner.CrawlCompletionEstimateText = DateTime.Now.ToString("HH:mm");
                    }
                    else
                    {
                        owner.CrawlCurrentRateText = rate > 0d ? $"{rate:F1} pages/s" : "-- /s";
                        // A rate below 0.1 pages/s is too slow to base an ETA on.
                        owner.CrawlEtaText = "Calculating...";
                        owner.CrawlCompletionEstimateText = "--:--";
                    }
                }

                // The batch cannot be empty here, because FlushPendingResults returns early on an
                // empty one. The status line shows the last URL in the batch.
                var last = batch.Last();
                owner.AuditStatus = $"{(isSitemapAudit ? "📋" : "🔍")} [{owner.AuditPageCount} pages | ⏱ {owner.CrawlElapsedTimeText}] "
                    + $"C:{owner.AuditSummary.CriticalCount} "
                    + $"W:{owner.AuditSummary.WarningCount} — {TruncUrl(last.Url)}";
            }
        }
    }
}
