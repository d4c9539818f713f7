/*
 * Handles exporting and copying the developer fix plan, opening links, and the whole Search
 * Console workflow: sign-in, disconnect, saving OAuth credentials, listing verified sites,
 * fetching analytics and importing coverage reports. Sign-in leads to LoadGscSitesAsync. That
 * method either replays cached rows and daily metrics through ApplyGscData or starts
 * RunGscFetchDataAsync, which saves fresh results to DatabaseService and then calls ApplyGscData.
 * ApplyGscData turns raw rows into paged top queries and pages, opportunities, an overview,
 * indexed and not-indexed lists, summary counts and chart geometry. IsGscLoading is the shared
 * busy flag between sign-in and fetching. The coverage import later replaces only the not-indexed
 * half of what ApplyGscData built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SEOTool.Models;
using SEOTool.Services;
using Microsoft.Win32;
using HtmlAgilityPack;
using System.Diagnostics.CodeAnalysis;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Commands & Helpers

        /// <summary>
        /// Exports only the currently filtered fix tasks. A null or empty list stops with a message
        /// before any save dialog is shown.
        /// </summary>
        private void ExportFixPlanMarkdown()
        {
            if (FilteredFixTasks == null || FilteredFixTasks.Count == 0)
            {
                MessageBox.Show("No fix plan tasks available to export. Run an audit first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Timestamped to the minute, so two exports in the same minute suggest the same file
            // name.
            var fileName = $"Developer_Fix_Plan_{DateTime.Now:yyyyMMdd_HHmm}.md";

            // The export workflow supplies the chosen path; the progress argument is not used
            // here.
            ExportWorkflowService.ExecuteExportAsync(fileName, ".md", "Markdown Files (*.md)|*.md|All Files (*.*)|*.*", "Developer Fix Plan (Markdown)", async (path, progress) =>
            {
                // Generation runs on a thread-pool thread so a large plan does not block the UI.
                // FilteredFixTasks and AuditInput are read when the lambda runs, not when the
                // export was requested.
                var md = await Task.Run(() => FixCenterService.GenerateDeveloperFixPlanMarkdown(FilteredFixTasks, AuditInput));
                // Written as UTF-8 so the emoji and non-ASCII text in the plan survive.
                await File.WriteAllTextAsync(path, md, Encoding.UTF8);
                AuditStatus = $"📄 Fix plan exported: {path}";
            });
        }

        /// <summary>
        /// HTML counterpart of the Markdown export, with the same empty-list guard and the same
        /// generate-then-write order.
        /// </summary>
        private void ExportFixPlanHtml()
        {
            if (FilteredFixTasks == null || FilteredFixTasks.Count == 0)
            {
                MessageBox.Show("No fix plan tasks available to export. Run an audit first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var fileName = $"Developer_Fix_Plan_{DateTime.Now:yyyyMMdd_HHmm}.html";

            ExportWorkflowService.ExecuteExportAsync(fileName, ".html", "HTML Files (*.html)|*.html|All Files (*.*)|*.*", "Developer Fix Plan (HTML)", async (path, progress) =>
            {
                var html = await Task.Run(() => FixCenterService.GenerateDeveloperFixPlanHtml(FilteredFixTasks, AuditInput));
                await File.WriteAllTextAsync(path, html, Encoding.UTF8);
                AuditStatus = $"🌐 HTML checklist exported: {path}";
            });
        }

        /// <summary>
        /// Has no empty-list guard. Any exception from generating the plan or from clipboard access
        /// is shown in AuditStatus instead of propagating to the command.
        /// </summary>
        private void CopyFixPlanToClipboard()
        {
            try
            {
                var content = FixCenterService.GenerateDeveloperFixPlanMarkdown(FilteredFixTasks, AuditInput);
                Clipboard.SetText(content);
                AuditStatus = "📋 Developer Fix Plan copied to clipboard!";
            }
            catch (Exception ex)
            {
                AuditStatus = $"❌ Clipboard error: {ex.Message}";
            }
        }

        /// <summary>
        /// Blank input is ignored silently. Any failure to launch is reported through AuditStatus.
        /// </summary>
        private void OpenUrlInBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute = true makes the OS open the URL with its registered handler
                // (the default browser). Without it, modern .NET treats the string as an
                // executable path and fails.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AuditStatus = $"❌ Could not open URL: {ex.Message}";
            }
        }

        private async Task RunGscLoginAsync()
        {
            // Ignores repeated clicks. The flag is released before the verified sites load after a
            // successful sign-in, so the automatic fetch they start can take it.
            if (IsGscLoading) return;
            IsGscLoading = true;
            GscStatusText = "Opening browser for Google Search Console sign-in...";
            // Declared outside the try so the success result is still available after the finally
            // block has run.
            bool signedIn = false;

            try
            {
                // Passes the bound custom client values as typed. Only the stored copies are
                // trimmed, in SaveGscCustomSettings.
                var res = await GoogleAuthService.LoginWithGoogleAsync(CustomGscClientId, CustomGscClientSecret);
                if (res.Success)
                {
                    IsGscConnected = true;
                    GscUserEmail = res.Email;
                    GscStatusText = $"✅ Connected as {res.Email}. Loading verified properties...";
                    signedIn = true;
                }
                else
                {
                    // A failed login leaves IsGscConnected and GscUserEmail as they were.
                    GscStatusText = $"❌ Login failed: {res.Error}";
                }
            }
            catch (Exception ex)
            {
                GscStatusText = $"❌ Sign-in error: {ex.Message}";
            }
            finally
            {
                IsGscLoading = false;
            }
            if (signedIn) await LoadGscSitesAsync();
        }

        /// <summary>
        /// Clears authentication first, then every piece of Search Console state the view shows, so
        /// stale data from the old account is not left on screen.
        /// </summary>
        private void RunGscDisconnect()
        {
            GoogleAuthService.Disconnect();
            IsGscConnected = false;
            GscUserEmail = "";
            SelectedGscProperty = null;
            GscProperties.Clear();
            GscSearchRows.Clear();
            // The backing lists are emptied and both pagers reset to page 1. The paged views are
            // then recomputed so the visible pages become empty too.
            _allGscTopQueries.Clear();
            _allGscTopPages.Clear();
            _gscQueriesPage = 1;
            _gscPagesPage = 1;
            UpdateGscQueriesPagedView();
            UpdateGscPagesPagedView();
            SearchOpportunities.Clear();
            // Replaced with a fresh default instance rather than left holding the old account's
            // totals.
            GscOverview = new();
            GscStatusText = "Disconnected from Google Search Console.";
        }

        /// <summary>
        /// Trims the values and turns null into an empty string before persisting. It closes the
        /// settings panel but does not reconnect with the new credentials.
        /// </summary>
        private void SaveGscCustomSettings()
        {
            var s = ApiSettings.Instance;
            s.GscClientId = CustomGscClientId?.Trim() ?? "";
            s.GscClientSecret = CustomGscClientSecret?.Trim() ?? "";
            s.Save();
            IsGscSettingsOpen = false;
            GscStatusText = "OAuth Client credentials saved.";
        }

        #endregion

        #region GSC Data Fetching

        /// <summary>
        /// Returns silently when not authenticated. Otherwise it reloads the property list,
        /// restores the previously chosen site and prefers cached data over a live query.
        /// </summary>
        public async Task LoadGscSitesAsync()
        {
            if (!GoogleAuthService.IsAuthenticated) return;
            try
            {
                var props = await SearchConsoleService.GetVerifiedSitesAsync();
                GscProperties.Clear();
                foreach (var p in props) GscProperties.Add(p);
                
                if (GscProperties.Count > 0)
                {
                    var savedSite = ApiSettings.Instance.GscSelectedSite;
                    // Case-insensitive match against the persisted site URL. If nothing matches,
                    // the next line falls back to the first property.
                    var savedProp = GscProperties.FirstOrDefault(p => p.SiteUrl.Equals(savedSite, StringComparison.OrdinalIgnoreCase));
                    SelectedGscProperty = savedProp ?? GscProperties[0];
                    GscStatusText = $"Loaded {GscProperties.Count} verified site(s). Ready to fetch search analytics.";
                    
                    if (SelectedGscProperty != null)
                    {
                        // Both caches are keyed by site URL and the current date-range string.
                        var cachedRows = await DatabaseService.GetCachedGscDataAsync(SelectedGscProperty.SiteUrl, GscDateRange);
                        var cachedDaily = await DatabaseService.GetCachedGscDailyDataAsync(SelectedGscProperty.SiteUrl, GscDateRange);
                        // A hit in either cache counts, so data is applied even when only the rows
                        // or only the daily series were cached.
                        if (cachedRows.Count > 0 || cachedDaily.Count > 0)
                        {
                            await ApplyGscData(cachedRows, SelectedGscProperty.SiteUrl, GscDateRange, cachedDaily);
                        }
                        else
                        {
                            // Fire-and-forget. RunGscFetchDataAsync catches its own errors, and
                            // because sign-in has already released IsGscLoading, this fetch is not
                            // blocked by it.
                            _ = RunGscFetchDataAsync();
                        }
                    }
                }
                else
                {
                    GscStatusText = "No verified sites found in this Google account. Please verify your domain in Google Search Console.";
                }
            }
            catch (Exception ex)
            {
                GscStatusText = $"Failed to load sites: {ex.Message}";
            }
        }

        /// <summary>
        /// Checks the property before the busy flag. A missing selection always shows a message,
        /// while a fetch already in progress is skipped silently.
        /// </summary>
        private async Task RunGscFetchDataAsync()
        {
            if (SelectedGscProperty == null)
            {
                GscStatusText = "Please select a verified Search Console property first.";
                return;
            }
            if (IsGscLoading) return;
            IsGscLoading = true;
            // The site URL is captured once, so changing the selection mid-fetch does not change
            // which site the results are saved and applied under.
            var siteUrl = SelectedGscProperty.SiteUrl;

            GscStatusText = $"Querying Google Search Console for {siteUrl}...";

            try
            {
                var end = DateTime.UtcNow.AddDays(-2); // GSC is delayed by ~48-72 hours
                // For example, "90d" queries the 90 days ending at end, and any unrecognised value
                // queries 28 days. The original GscDateRange string is still used as the cache
                // key.
                var days = GscDateRange switch { "7d" => 7, "28d" => 28, "90d" => 90, _ => 28 };
                var start = end.AddDays(-days);

                // Both requests start before either is awaited, so they run concurrently. If
                // either throws, WhenAll rethrows into the catch and nothing is saved.
                var dailyTask = SearchConsoleService.QueryDailyTimeSeriesAsync(siteUrl, start, end);
                // Caps the analytics query at 2500 rows.
                var rowsTask = SearchConsoleService.QuerySearchAnalyticsAsync(siteUrl, start, end, 2500);
                await Task.WhenAll(dailyTask, rowsTask);

                // Both tasks have already completed here, so these awaits only unwrap their
                // results.
                var daily = await dailyTask;
                var rows = await rowsTask;

                // Proceeds if either half has data. Each half is saved only when it is non-empty.
                if (daily.Count > 0 || rows.Count > 0)
                {
                    if (rows.Count > 0)
                        await DatabaseService.SaveGscSearchDataAsync(siteUrl, GscDateRange, rows);
                    if (daily.Count > 0)
                        await DatabaseService.SaveGscDailyDataAsync(siteUrl, GscDateRange, daily);

                    // Rows may be empty while daily data is not. ApplyGscData then produces empty
                    // top lists but still draws the chart.
                    await ApplyGscData(rows, siteUrl, GscDateRange, daily);
                    GscStatusText = $"✅ Retrieved {daily.Count} days of live performance data ({rows.Count} search records) for {GscDateRange}.";
                }
                else
                {
                    GscStatusText = "Google Search Console returned 0 records for this date range.";
                }
            }
            catch (Exception ex)
            {
                GscStatusText = $"Error fetching search data: {ex.Message}";
            }
            finally
            {
                IsGscLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds every Search Console view from one set of rows and an optional daily series.
        /// Live and cached data pass through the same steps, so both render identically.
        /// </summary>
        private async Task ApplyGscData(List<GscSearchRow> rows, string siteUrl, string dateRange, List<GscDailyMetric>? daily = null)
        {
            // Kept even when null, so a later reader sees that no daily series came with this
            // data.
            _latestGscDaily = daily;
            GscSearchRows.Clear();
            foreach (var r in rows) GscSearchRows.Add(r);

            // Build top queries aggregated
            var topQueries = rows
                .Where(r => !string.IsNullOrEmpty(r.Query))
                .GroupBy(r => r.Query!)
                .Select(g => new GscSearchRow
                {
                    Query = g.Key,
                    Clicks = g.Sum(x => x.Clicks),
                    Impressions = g.Sum(x => x.Impressions),
                    Ctr = g.Sum(x => x.Impressions) > 0 ? (double)g.Sum(x => x.Clicks) / g.Sum(x => x.Impressions) : 0,
                    Position = Math.Round(g.Average(x => x.Position), 1)
                })
                .OrderByDescending(x => x.Clicks)
                .ThenByDescending(x => x.Impressions)
                .Take(250)
                .ToList();

            // The query aggregation above skips rows with no query. CTR is recomputed from summed
            // values, not averaged: rows of 10/100 and 30/200 give 40/300, about 0.133. Position
            // is an unweighted mean rounded to one decimal, so positions 3 and 8 give 5.5. Results
            // are ordered by clicks, then impressions, and capped at 250.
            _allGscTopQueries.Clear();
            _allGscTopQueries.AddRange(topQueries);
            // The list has been replaced, so the pager restarts at page 1 before the visible slice
            // is rebuilt.
            _gscQueriesPage = 1;
            UpdateGscQueriesPagedView();

            // Build top pages aggregated
            var topPages = rows
                .Where(r => !string.IsNullOrEmpty(r.Page))
                .GroupBy(r => r.Page!)
                .Select(g => new GscSearchRow
                {
                    Page = g.Key,
                    Clicks = g.Sum(x => x.Clicks),
                    Impressions = g.Sum(x => x.Impressions),
                    Ctr = g.Sum(x => x.Impressions) > 0 ? (double)g.Sum(x => x.Clicks) / g.Sum(x => x.Impressions) : 0,
                    Position = Math.Round(g.Average(x => x.Position), 1)
                })
                .OrderByDescending(x => x.Clicks)
                .ThenByDescending(x => x.Impressions)
                .Take(250)
                .ToList();

            // Built the same way as the queries, but keyed by page URL. Rows without a page are
            // skipped.
            _allGscTopPages.Clear();
            _allGscTopPages.AddRange(topPages);
            _gscPagesPage = 1;
            UpdateGscPagesPagedView();

            // Detect opportunities
            var opps = SearchOpportunityService.DetectOpportunities(rows, AuditResults);
            // Opportunities are detected from the raw rows, not the aggregated lists, together
            // with the current audit results.
            SearchOpportunities.Clear();
            foreach (var o in opps) SearchOpportunities.Add(o);

            var timeframe = dateRange switch { "7d" => "Last 7 Days", "90d" => "Last 3 Months", _ => "Last 28 Days" };
            // Any range other than "7d" or "90d" is labelled "Last 28 Days", matching the 28-day
            // fallback used when querying. The daily series may be null here.
            GscOverview = SearchOpportunityService.CalculateOverview(siteUrl, timeframe, rows, opps, daily);

            // Build Page Indexation & Coverage Reporting
            GscIndexedPages.Clear();
            // Both lists are rebuilt from scratch. The indexed list comes only from topPages, so
            // it holds at most 250 entries.
            GscNotIndexedPages.Clear();

            // 1. Indexed pages (pages with impressions/clicks in Google Search)
            foreach (var p in topPages)
            {
                // Every page with search traffic is treated as indexed. The status, reason and
                // last-seen text are fixed strings.
                GscIndexedPages.Add(new IndexationItem
                {
                    Url = p.Page!,
                    IsIndexed = true,
                    Status = "Indexed",
                    Reason = "Submitted and indexed in Google",
                    Clicks = p.Clicks,
                    Impressions = p.Impressions,
                    LastSeenDisplay = "Recently",
                    RecommendedAction = "Maintain content freshness and monitor CTR"
                });
            }

            // 2. Not indexed/Discovered but not indexed pages (discovered during audit but have zero search traffic)
            if (AuditResults != null && AuditResults.Count > 0)
            {
                // Trailing slashes are removed and matching ignores case, so /about/ and /About
                // count as the same page.
                var indexedUrlSet = new HashSet<string>(
                    topPages.Select(x => x.Page!.TrimEnd('/')),
                    StringComparer.OrdinalIgnoreCase
                );

                // Each audited URL missing from the search data is classified in priority order:
                // HTTP 400 or above, then noindex, then redirect, then discovered. For example, a
                // 404 page that also carries noindex is listed as HTTP 404.
                foreach (var audit in AuditResults)
                {
                    // A null audit URL becomes an empty string for the lookup and is classified
                    // like any other URL.
                    var cleanUrl = audit.Url?.TrimEnd('/') ?? "";
                    if (!indexedUrlSet.Contains(cleanUrl))
                    {
                        if (audit.StatusCode >= 400)
                        {
                            GscNotIndexedPages.Add(new IndexationItem
                            {
                                Url = audit.Url ?? "",
                                IsIndexed = false,
                                Status = $"HTTP {audit.StatusCode}",
                                Reason = "Client or server error encountered during crawl",
                                RecommendedAction = "Fix broken links or restore missing content"
                            });
                        }
                        else if (audit.IsNoIndex)
                        {
                            GscNotIndexedPages.Add(new IndexationItem
                            {
                                Url = audit.Url ?? "",
                                IsIndexed = false,
                                Status = "Excluded by 'noindex' tag",
                                Reason = "Page contains noindex directive",
                                RecommendedAction = "Remove noindex tag if page should be indexed"
                            });
                        }
                        else if (audit.RedirectCount > 0 || (audit.StatusCode >= 300 && audit.StatusCode < 400))
                        {
                            // Counts as a redirect if any redirect was followed, even when the
                            // final status is 200, or if the status itself is 3xx.
                            GscNotIndexedPages.Add(new IndexationItem
                            {
                                Url = audit.Url ?? "",
                                IsIndexed = false,
                                Status = "Page with redirect",
                                Reason = !string.IsNullOrWhiteSpace(audit.RedirectChain) ? $"Redirect chain: {audit.RedirectChain}" : "HTTP 3xx redirect",
                                RecommendedAction = "Verify canonical redirect destination"
                            });
                        }
                        else
                        {
                            // Only add discovered entries while the list holds fewer than 50 items
                            if (GscNotIndexedPages.Count < 50)
                            {
                                // The cap counts everything already in the list, including error,
                                // noindex and redirect entries. If 50 of those come first, no
                                // discovered entries are added at all.
                                GscNotIndexedPages.Add(new IndexationItem
                                {
                                    Url = audit.Url ?? "",
                                    IsIndexed = false,
                                    Status = "Discovered - currently not indexed",
                                    Reason = "Discovered during crawl; 0 search impressions in timeframe",
                                    RecommendedAction = "Improve internal linking and content depth"
                                });
                            }
                        }
                    }
                }
            }

            // 3. Fetch sitemap indexation counts from GSC API for accurate summary statistics
            long sitemapSubmitted = 0;
            long sitemapIndexed = 0;
            // Sitemap totals are summed across all sitemaps. Any exception is swallowed, which
            // leaves both totals at zero so the list counts are used instead.
            try
            {
                var sitemapDetails = await SearchConsoleService.GetSitemapDetailsAsync(siteUrl);
                if (sitemapDetails != null && sitemapDetails.Count > 0)
                {
                    sitemapSubmitted = sitemapDetails.Sum(s => s.Submitted);
                    sitemapIndexed = sitemapDetails.Sum(s => s.Indexed);
                }
            }
            catch { /* fallback */ }

            // 4. Compute summary statistics
            int totalIndexed = (int)Math.Max(sitemapIndexed > 0 ? sitemapIndexed : GscIndexedPages.Count, GscIndexedPages.Count);
            // Indexed is the larger of the sitemap figure (or the list count when that figure is
            // 0) and the list count. For example, sitemap 120 with 250 listed gives 250, and
            // sitemap 900 gives 900. Not-indexed uses submitted minus indexed when that is
            // positive, so 1000 submitted and 900 indexed gives 100 whatever the list holds.
            // Otherwise it uses the list count.
            int totalNotIndexed = sitemapSubmitted > sitemapIndexed ? (int)(sitemapSubmitted - sitemapIndexed) : GscNotIndexedPages.Count;

            GscIndexSummary = new IndexationSummary
            {
                TotalIndexed = totalIndexed,
                TotalNotIndexed = totalNotIndexed,
                TotalDiscovered = totalIndexed + totalNotIndexed
            };

            // These flags are derived from the collections, so they need explicit change
            // notifications after the rebuild.
            OnPropertyChanged(nameof(HasGscIndexedPages));
            OnPropertyChanged(nameof(HasGscNotIndexedPages));

            // Build the daily performance charts
            GscDailyChartPoints.Clear();
            // Horizontal spacing divides by daily.Count - 1, so at least two days are needed. With
            // fewer, the chart is hidden and its point list stays empty.
            if (daily != null && daily.Count > 1)
            {
                foreach (var d in daily)
                {
                    GscDailyChartPoints.Add(new DailyPerformancePoint
                    {
                        Date = d.Date,
                        Clicks = d.Clicks,
                        Impressions = d.Impressions,
                        AvgPosition = d.Position
                    });
                }

                // Floored at 1 so the ceilings below are always positive and the divisions are
                // well defined.
                int maxClicks = Math.Max(daily.Max(d => d.Clicks), 1);
                int maxImps = Math.Max(daily.Max(d => d.Impressions), 1);

                // Adds 10% headroom, then rounds up to a multiple of 20 with a minimum of 20. For
                // example, maxClicks 137 gives 150.7, which becomes 160. Impressions round to
                // multiples of 1000 in the same way: 4321 gives 5000.
                int clicksCeiling = (int)Math.Ceiling((maxClicks * 1.1) / 20.0) * 20;
                if (clicksCeiling < 20) clicksCeiling = 20;

                int impsCeiling = (int)Math.Ceiling((maxImps * 1.1) / 1000.0) * 1000;
                if (impsCeiling < 1000) impsCeiling = 1000;

                var clicksPoints = new PointCollection();
                var impsPoints = new PointCollection();

                // A fixed 1000-wide coordinate space whose y axis grows downward, so larger values
                // get smaller y between the top (15) and the bottom (175).
                double chartWidth = 1000;
                double chartBottom = 175;
                double chartTop = 15;
                double heightAvailable = chartBottom - chartTop;

                for (int i = 0; i < daily.Count; i++)
                {
                    // With 28 days, i=0 maps to x=0 and i=27 to x=1000. With 80 clicks under a 160
                    // ceiling, y = 175 - 0.5 × 160 = 95.
                    double x = (double)i / (daily.Count - 1) * chartWidth;
                    double yClicks = chartBottom - ((double)daily[i].Clicks / clicksCeiling) * heightAvailable;
                    double yImps = chartBottom - ((double)daily[i].Impressions / impsCeiling) * heightAvailable;

                    // Clamped into the plot band and rounded to one decimal place.
                    clicksPoints.Add(new Point(Math.Round(x, 1), Math.Round(Math.Clamp(yClicks, chartTop, chartBottom), 1)));
                    impsPoints.Add(new Point(Math.Round(x, 1), Math.Round(Math.Clamp(yImps, chartTop, chartBottom), 1)));
                }

                GscClicksPoints = clicksPoints;
                GscImpressionsPoints = impsPoints;
                GscClicksMaxLabel = clicksCeiling.ToString("N0");
                // Ceilings below 10000 keep one decimal (5000 becomes "5.0K"); larger ones drop it
                // (20000 becomes "20K").
                GscImpressionsMaxLabel = impsCeiling >= 10000 ? $"{impsCeiling / 1000.0:F0}K" : $"{impsCeiling / 1000.0:F1}K";

                GscChartDateLabels.Clear();
                // Aims for about eight date labels. 28 days gives step 3 and indices 0 to 27 (ten
                // labels). 90 days gives step 12, stopping at index 84, so the final day is
                // appended below. 7 days gives step 1, labelling every day.
                int step = Math.Max(1, (daily.Count - 1) / 7);
                for (int di = 0; di < daily.Count; di += step)
                {
                    GscChartDateLabels.Add(daily[di].DateDisplay);
                }
                if (daily.Count > 0 && !GscChartDateLabels.Contains(daily.Last().DateDisplay))
                {
                    GscChartDateLabels.Add(daily.Last().DateDisplay);
                }

                HasGscChartData = true;
            }
            else
            {
                HasGscChartData = false;
            }
        }

        /// <summary>
        /// Uses its own IsGscInspecting flag instead of IsGscLoading, so an inspection can run
        /// while analytics are being fetched. The URL is trimmed for both the request and the
        /// status text.
        /// </summary>
        private async Task RunGscUrlInspectionAsync()
        {
            if (SelectedGscProperty == null || string.IsNullOrWhiteSpace(GscInspectUrlInput))
            {
                GscStatusText = "Please select a property and enter a full URL to inspect.";
                return;
            }

            IsGscInspecting = true;
            try
            {
                GscStatusText = $"Inspecting URL with Google Search Console API: {GscInspectUrlInput.Trim()}...";
                var result = await SearchConsoleService.InspectUrlAsync(SelectedGscProperty.SiteUrl, GscInspectUrlInput.Trim());
                // A null result leaves the previous inspection result displayed.
                if (result != null)
                {
                    GscInspectionResult = result;
                    GscStatusText = $"✅ URL Inspection complete: Verdict={result.Verdict}, Coverage={result.CoverageState}";
                }
                else
                {
                    GscStatusText = "URL inspection returned no data. Check property permissions or URL domain match.";
                }
            }
            catch (Exception ex)
            {
                GscStatusText = $"URL inspection error: {ex.Message}";
            }
            finally
            {
                IsGscInspecting = false;
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. It replaces only the not-indexed list and the
        /// summary; the indexed list from the last ApplyGscData is kept.
        /// </summary>
        private void ImportGscCoverageReport()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Google Search Console Coverage / Page Indexing Report",
                Filter = "GSC Export Files (*.zip;*.csv)|*.zip;*.csv|ZIP Archives (*.zip)|*.zip|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                var res = SEOTool.Services.GscCoverageImportService.ImportFromFile(dialog.FileName);
                if (res.Success)
                {
                    GscNotIndexedPages.Clear();
                    foreach (var item in res.NotIndexedPages)
                    {
                        GscNotIndexedPages.Add(item);
                    }

                    // Uses the same indexed rule as ApplyGscData, with the report total in place
                    // of the sitemap figure. The not-indexed total comes straight from the report,
                    // not from the list count.
                    int totalIndexed = (int)Math.Max(res.TotalIndexed > 0 ? res.TotalIndexed : GscIndexedPages.Count, GscIndexedPages.Count);
                    int totalNotIndexed = res.TotalNotIndexed;

                    GscIndexSummary = new IndexationSummary
                    {
                        TotalIndexed = totalIndexed,
                        TotalNotIndexed = totalNotIndexed,
                        TotalDiscovered = totalIndexed + totalNotIndexed
                    };

                    // Only the not-indexed flag is raised, since the indexed list was not touched.
                    OnPropertyChanged(nameof(HasGscNotIndexedPages));
                    MessageBox.Show(res.Message, "GSC Report Imported", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // A failed import leaves the lists and the summary unchanged.
                    MessageBox.Show(res.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Rejects whitespace-only input. Otherwise it persists the value returned by ProtectApiKey
        /// rather than the raw text; the input is not trimmed first.
        /// </summary>
        private async Task SaveBingApiKeyAsync()
        {
            if (string.IsNullOrWhiteSpace(BingApiKeyInput))
            {
                MessageBox.Show("Please enter a valid Bing Webmaster API Key.", "Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var s = ApiSettings.Instance;
            s.BingApiKey = BingWebmasterService.ProtectApiKey(BingApiKeyInput);
            s.Save();
            IsBingKeyEditorOpen = false;
            
            // These displayed values depend on the saved settings, so they are refreshed only
            // after Save.
            OnPropertyChanged(nameof(HasBingApiKeyConfigured));
            OnPropertyChanged(nameof(BingMaskedApiKeyDisplay));
            OnPropertyChanged(nameof(BingKeyButtonLabel));
            
            // If initialization throws, the success message is not shown and the exception
            // propagates to the caller.
            await InitializeBingAsync(true);
            MessageBox.Show("Bing Webmaster API Key encrypted with Windows DPAPI and connected successfully!", "Bing API Connected", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
    }
}
