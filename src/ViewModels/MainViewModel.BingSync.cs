/*
 * Pulls a site's data from the Bing Webmaster service and loads it into the view model's bound
 * collections and display properties. SyncBingDataAsync first checks for a saved key, fills the
 * site list when it is empty and resolves one target site. It then fetches query stats, daily rank
 * and traffic, crawl stats, crawl issues and page stats, awaiting each before the next starts.
 * Query rows are merged per query, daily rows become scaled polyline points and date labels, and
 * crawl data feeds the indexed and not-indexed lists and the summary. Any exception in the fetch
 * stage sets an error status and shows a message instead of propagating to the caller.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SEOTool.Models;
using SEOTool.Services;
using System.Windows;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns early without touching any Bing data when the key is blank or no target URL can
        /// be resolved.
        /// </summary>
        public async Task SyncBingDataAsync()
        {
            string apiKey = ApiSettings.BingApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                SEOTool.Views.NestSeoDialog.ShowWarning("API Key Required", "Please enter and save your Bing API Key in Settings first.");
                // Switches the selected tab to index 22 before returning, right after the warning
                // that sends the user to Settings.
                SelectedTabIndex = 22;
                return;
            }

            // Populate the site selector from the user's sites list when it is still empty
            if (BingSites.Count == 0)
            {
                // A failure listing the account's sites is swallowed so the project URL and audit
                // input below can still seed the list. Blank and duplicate entries are skipped in
                // every case.
                try
                {
                    var sites = await SEOTool.Services.BingWebmasterService.GetUserSitesAsync(apiKey);
                    foreach (var s in sites)
                    {
                        if (!string.IsNullOrWhiteSpace(s) && !BingSites.Contains(s))
                        {
                            BingSites.Add(s);
                        }
                    }
                }
                catch { }

                string proj = SelectedProject?.BaseUrl ?? "";
                if (!string.IsNullOrWhiteSpace(proj) && !BingSites.Contains(proj))
                {
                    BingSites.Add(proj);
                }
                string active = AuditInput?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(active) && !BingSites.Contains(active))
                {
                    BingSites.Add(active);
                }
            }

            // Target order: the selected site, else the typed input, else the project base URL,
            // else the audit input, else the first known site. The selected site, the typed input
            // and the audit input are trimmed.
            string siteUrl = string.IsNullOrWhiteSpace(SelectedBingSite) 
                ? (string.IsNullOrWhiteSpace(BingSiteInput) ? (SelectedProject?.BaseUrl ?? AuditInput?.Trim() ?? (BingSites.Count > 0 ? BingSites[0] : "")) : BingSiteInput.Trim())
                : SelectedBingSite.Trim();

            // If a new site is entered in the combobox, store and sync it
            if (string.IsNullOrWhiteSpace(siteUrl))
            {
                MessageBox.Show("Please specify or select a site URL to sync.", "Target Missing", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The resolved target is added if new and then selected. The backing field is written
            // with a manual change notification rather than through the SelectedBingSite setter.
            // The typed input is then set to the same value so both stay in step.
            if (!BingSites.Contains(siteUrl))
            {
                BingSites.Add(siteUrl);
            }
            if (_selectedBingSite != siteUrl)
            {
                _selectedBingSite = siteUrl;
                OnPropertyChanged(nameof(SelectedBingSite));
            }
            BingSiteInput = siteUrl;

            try
            {
                // The cutoff is today's UTC midnight minus the range, so "28d" reaches back 28
                // whole days. Any other range value gives null, which skips the query date filter
                // and passes null to the rank and page calls.
                BingConnectionStatusText = "Syncing with Bing Webmaster API...";
                
                // Parse time range
                DateTime? cutoff = BingDateRange switch
                {
                    "7d" => DateTime.UtcNow.Date.AddDays(-7),
                    "28d" => DateTime.UtcNow.Date.AddDays(-28),
                    "90d" => DateTime.UtcNow.Date.AddDays(-90),
                    "180d" => DateTime.UtcNow.Date.AddDays(-180),
                    _ => null
                };

                // 1. Fetch Query Stats
                var queries = await BingWebmasterService.GetQueryStatsAsync(siteUrl, apiKey);

                // Filter by date if available
                var filteredQueries = cutoff.HasValue
                    ? queries.Where(q => q.Date >= cutoff.Value).ToList()
                    : queries;

                // Aggregate by query string to avoid duplication and clean numbers
                var aggregatedQueries = filteredQueries
                    .Where(q => !string.IsNullOrWhiteSpace(q.Query))
                    .GroupBy(q => q.Query.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => new BingQueryRecord
                    {
                        Query = g.Key,
                        Clicks = g.Sum(x => x.Clicks),
                        Impressions = g.Sum(x => x.Impressions),
                        AvgPosition = Math.Round(g.Sum(x => x.Impressions) > 0 
                            ? g.Sum(x => x.AvgPosition * Math.Max(x.Impressions, 1)) / g.Sum(x => Math.Max(x.Impressions, 1))
                            : (g.Any() ? g.Average(x => x.AvgPosition) : 0), 1)
                    })
                    .OrderByDescending(x => x.Clicks)
                    .ThenByDescending(x => x.Impressions)
                    .ToList();

                // The merged rows above group queries by trimmed text, ignoring case, and sum
                // clicks and impressions. AvgPosition is impressions-weighted, with each row
                // weighing at least 1. For example, rows at position 2 with 1000 impressions and
                // position 10 with 0 give (2000 + 10) / 1001, which rounds to 2.0. Rows are sorted
                // by clicks, then impressions.
                BingQueriesList.Clear();
                // These totals come from the merged query rows, but they are overwritten below by
                // the daily sums whenever the rank and traffic list has any rows.
                int totalClicks = 0;
                int totalImpressions = 0;

                foreach (var q in aggregatedQueries)
                {
                    BingQueriesList.Add(q);
                    totalClicks += q.Clicks;
                    totalImpressions += q.Impressions;
                }

                // 2. Fetch Rank and Traffic Chart statistics
                BingDailyChartPoints.Clear();
                // The date cutoff goes to the service here instead of being applied locally, as it
                // was for query rows.
                var rankTraffic = await BingWebmasterService.GetRankAndTrafficStatsAsync(siteUrl, apiKey, cutoff);
                
                // Recalculate queries totals if rankTraffic exists
                if (rankTraffic != null && rankTraffic.Count > 0)
                {
                    totalClicks = rankTraffic.Sum(d => d.Clicks);
                    totalImpressions = rankTraffic.Sum(d => d.Impressions);
                }

                // Drawing needs at least two days because x divides by Count - 1. With a single
                // day the chart is hidden, although the totals above still used that day.
                if (rankTraffic != null && rankTraffic.Count > 1)
                {
                    foreach (var d in rankTraffic)
                    {
                        BingDailyChartPoints.Add(d);
                    }

                    // Normalize for polyline drawing
                    int maxClicks = Math.Max(rankTraffic.Max(d => d.Clicks), 1);
                    int maxImp = Math.Max(rankTraffic.Max(d => d.Impressions), 1);

                    // The scale adds 10% headroom and rounds up to a multiple of 20. For example,
                    // max clicks of 45 gives 49.5 / 20 = 2.475, which rounds up to 3, so the scale
                    // is 60. The result is never below 20.
                    int normalizedScaleClicks = (int)(Math.Ceiling(maxClicks * 1.1 / 20.0) * 20);
                    if (normalizedScaleClicks < 20) normalizedScaleClicks = 20;

                    // Same rule in steps of 1000. For example, max impressions of 4200 gives 4620,
                    // which rounds up to 5000. The floor is 1000.
                    int normalizedScaleImp = (int)(Math.Ceiling(maxImp * 1.1 / 1000.0) * 1000);
                    if (normalizedScaleImp < 1000) normalizedScaleImp = 1000;

                    var pointsClicks = new System.Windows.Media.PointCollection();
                    var pointsImp = new System.Windows.Media.PointCollection();

                    // Points use a fixed 1000 by 175 space with the top 15 units left as margin. A
                    // value equal to the scale maps to y = 15, and zero maps to y = 175.
                    double chartW = 1000.0;
                    double chartH = 175.0;
                    double topOffsetY = 15.0;
                    double drawableH = chartH - topOffsetY;

                    for (int i = 0; i < rankTraffic.Count; i++)
                    {
                        // Days spread evenly from x = 0 to x = 1000. For example, with a scale of
                        // 60 and 30 clicks, y = 175 - 0.5 * 160 = 95.
                        double x = (double)i / (rankTraffic.Count - 1) * chartW;
                        double yClicks = chartH - (double)rankTraffic[i].Clicks / normalizedScaleClicks * drawableH;
                        double yImp = chartH - (double)rankTraffic[i].Impressions / normalizedScaleImp * drawableH;

                        // Clamping keeps every point inside the drawable band. Rounding to one
                        // decimal keeps the coordinates compact.
                        pointsClicks.Add(new System.Windows.Point(Math.Round(x, 1), Math.Round(Math.Clamp(yClicks, topOffsetY, chartH), 1)));
                        pointsImp.Add(new System.Windows.Point(Math.Round(x, 1), Math.Round(Math.Clamp(yImp, topOffsetY, chartH), 1)));
                    }

                    BingClicksPoints = pointsClicks;
                    BingImpressionsPoints = pointsImp;
                    BingClicksMaxLabel = normalizedScaleClicks.ToString("N0");
                    // The impressions label is in thousands: 5000 shows as "5.0K", and 12000 shows
                    // as "12K". The clicks label uses the current culture's grouping.
                    BingImpressionsMaxLabel = normalizedScaleImp >= 10000 ? $"{(normalizedScaleImp / 1000.0):F0}K" : $"{(normalizedScaleImp / 1000.0):F1}K";

                    BingChartDateLabels.Clear();
                    // This aims for about eight date labels. For example, 30 days gives (29 / 7) =
                    // 4, so indices 0, 4, …, 28 are shown. Fewer than eight days gives a step of
                    // 1.
                    int skipStep = Math.Max(1, (rankTraffic.Count - 1) / 7);
                    for (int i = 0; i < rankTraffic.Count; i += skipStep)
                    {
                        BingChartDateLabels.Add(rankTraffic[i].DateLabel);
                    }
                    // The last day's label is appended when the stepping skipped it, so the axis
                    // always ends on the final date.
                    if (rankTraffic.Count > 0 && !BingChartDateLabels.Contains(rankTraffic.Last().DateLabel))
                    {
                        BingChartDateLabels.Add(rankTraffic.Last().DateLabel);
                    }

                    HasBingChartData = true;
                }
                else
                {
                    HasBingChartData = false;
                }

                // 3. Fetch Crawl Stats & Backlink count and Crawl Issues
                var crawlStatsList = await BingWebmasterService.GetCrawlStatsAsync(siteUrl, apiKey);
                // Among crawl rows inside the range, this takes the one with the highest in-index
                // count. When none fall in range, it falls back to the most recent row overall, or
                // to null when the list is empty.
                var activeCrawl = crawlStatsList
                    .Where(x => cutoff == null || x.Date >= cutoff.Value)
                    .OrderByDescending(x => x.InIndex)
                    .FirstOrDefault()
                    ?? crawlStatsList.OrderByDescending(x => x.Date).FirstOrDefault();

                // With no crawl row, every crawl figure below defaults to 0.
                int bingCrawlPagesIndexed = activeCrawl?.InIndex ?? 0;
                int backlinksCount = activeCrawl?.InLinks ?? 0;
                int code4xx = activeCrawl?.Code4xx ?? 0;
                int code301 = activeCrawl?.Code301 ?? 0;
                int code5xx = activeCrawl?.Code5xx ?? 0;
                int codeBlocked = activeCrawl?.BlockedByRobotsTxt ?? 0;

                BingReportedBacklinksCount = backlinksCount;
                var crawlIssues = await BingWebmasterService.GetCrawlIssuesAsync(siteUrl, apiKey);

                // 4. Fetch Indexed Pages list
                var indexedPages = await BingWebmasterService.GetPageStatsAsync(siteUrl, apiKey, cutoff);
                // Both lists are cleared before refilling, so a later exception leaves whatever
                // was added before it.
                BingIndexedPages.Clear();
                BingNotIndexedPages.Clear();
                
                foreach (var p in indexedPages)
                {
                    BingIndexedPages.Add(p);
                }

                // Excluded from index URLs from Bing Crawl Issues
                if (crawlIssues != null && crawlIssues.Count > 0)
                {
                    // Each Bing crawl issue becomes a not-indexed entry. Its status falls back to
                    // "HTTP <code>" when no issue text is given, and the issue text also selects
                    // the remediation advice.
                    foreach (var issue in crawlIssues)
                    {
                        BingNotIndexedPages.Add(new IndexationItem
                        {
                            Url = issue.Url,
                            IsIndexed = false,
                            Status = !string.IsNullOrWhiteSpace(issue.Issues) ? issue.Issues : $"HTTP {issue.HttpCode}",
                            Reason = $"Bingbot reported issue (HTTP {issue.HttpCode}, {issue.InLinks} in-links)",
                            RecommendedAction = GscCoverageImportService.GetRemediationForReason(issue.Issues)
                        });
                    }
                }
                else if (AuditResults != null && AuditResults.Count > 0)
                {
                    // Use local audit crawl statuses as discovery data
                    var exactExcluded = AuditResults.Where(x => x.StatusCode >= 400 || x.IsNoIndex).ToList();
                    // Only when Bing reports no crawl issues are local audit rows with status 400
                    // or above, or marked noindex, listed. A 404 page shows "HTTP 404", while a
                    // noindex page with a lower status shows the noindex text.
                    foreach (var x in exactExcluded)
                    {
                        BingNotIndexedPages.Add(new IndexationItem
                        {
                            Url = x.Url ?? "",
                            IsIndexed = false,
                            Status = x.StatusCode >= 400 ? $"HTTP {x.StatusCode}" : "Excluded by 'noindex'",
                            Reason = "Discovered during site audit crawl",
                            RecommendedAction = "Inspect page and fix links or robots directive"
                        });
                    }
                }

                // Indexed takes the larger of the crawl count and the page list, and not-indexed
                // adds the crawl status counts to the listed entries. For example, 120 indexed
                // with 80 pages gives 120; 3 + 2 + 1 + 0 codes plus 5 entries gives 11; so 131 are
                // discovered.
                int totalIndexedCount = Math.Max(bingCrawlPagesIndexed, BingIndexedPages.Count);
                int totalNonIndexedCount = code4xx + code301 + codeBlocked + code5xx + BingNotIndexedPages.Count;
                BingIndexSummary = new IndexationSummary
                {
                    TotalIndexed = totalIndexedCount,
                    TotalNotIndexed = totalNonIndexedCount,
                    TotalDiscovered = totalIndexedCount + totalNonIndexedCount
                };

                // The two flags are raised by hand after both lists are refilled, so bindings on
                // them re-evaluate.
                OnPropertyChanged(nameof(HasBingIndexedPages));
                OnPropertyChanged(nameof(HasBingNotIndexedPages));

                // Update UI numbers
                BingTotalClicksDisplay = totalClicks.ToString("N0");
                // Totals use N0 with the current culture, so 12345 shows as "12,345" under an
                // English culture.
                BingTotalImpressionsDisplay = totalImpressions.ToString("N0");

                BingConnectionStatusText = "Connected & Synced";
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                // The sync time is local time, not UTC like the cutoff.
                BingLastSyncText = $"Synced {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                // Any exception from the fetch stage lands here. Lists and chart values already
                // updated in this run keep their new contents.
                BingConnectionStatusText = "Sync Error";
                BingStatusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                MessageBox.Show($"Bing Webmaster sync failed: {ex.Message}", "Sync Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
