/*
 * Scans search-console rows for four kinds of optimization target, and builds summary totals for a
 * reporting view. DetectOpportunities runs four independent passes over the same rows, each adding
 * to one shared list, and the last pass also looks up crawler results by URL; the list is then
 * deduplicated and ranked. CalculateOverview uses detection only for the opportunity count. URLs
 * from both sources are compared only after NormalizeUrl folds them to one key, so slashes, index
 * files and letter case do not split a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Mathematical Search Opportunity Engine
    /// Analyzes raw GSC search data to discover high-impact optimization targets:
    /// 1. Strike Distance: Pages ranking 11-20 (Page 2)
    /// 2. Underperforming CTR: Pages ranking Top 10 but receiving abnormally low clicks
    /// 3. Cannibalization: Different URLs competing for the exact same search query
    /// 4. High-Traffic Technical Defects: Strong GSC traffic places experiencing site crawl deficits
    /// </summary>
    public static class SearchOpportunityService
    {
        /// <summary>
        /// Null or empty rows return an empty list. Without audit pages the defect pass is skipped.
        /// Results are deduplicated, then sorted by PriorityScore and then Impressions, both
        /// descending.
        /// </summary>
        public static List<SearchOpportunity> DetectOpportunities(IEnumerable<GscSearchRow> rows, IEnumerable<SiteAuditResult>? auditPages = null)
        {
            var list = new List<SearchOpportunity>();
            var gscRows = rows?.ToList() ?? new List<GscSearchRow>();
            if (gscRows.Count == 0) return list;

            // Pre-index crawler data by normalized URL
            var auditIndex = (auditPages ?? Enumerable.Empty<SiteAuditResult>())
                .GroupBy(p => NormalizeUrl(p.Url), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // 1. STRIKE DISTANCE OPPORTUNITIES (Page 2 keywords)
            foreach (var r in gscRows.Where(r => r.Position >= 10.5 && r.Position <= 20.0 && r.Impressions >= 50))
            {
                // Gain assumes about 12% CTR after moving up, minus clicks already earned: 400
                // impressions and 10 clicks give 48 - 10 = 38. Math.Round rounds midpoints to even
                // by default. Any result below 5, negative ones included, becomes a flat 15.
                int estimatedGain = (int)Math.Round(r.Impressions * 0.12) - r.Clicks;
                if (estimatedGain < 5) estimatedGain = 15; // Projected minimum gain if moved to Top 5

                // Priority is 80 plus one point per 100 impressions, capped at 98: 400 impressions
                // give 84, and 2,000 give 98. The 50-impression filter keeps the value at 80 or
                // more, so only the cap matters.
                list.Add(new SearchOpportunity
                {
                    Type = SearchOpportunityType.StrikeDistance,
                    Title = $"Strike Distance: \"{r.Query}\" (Pos {r.Position:F1})",
                    TargetQuery = r.Query,
                    TargetUrl = r.Page,
                    Impressions = r.Impressions,
                    Clicks = r.Clicks,
                    CurrentCtr = r.Ctr,
                    CurrentPosition = r.Position,
                    EstimatedTrafficGain = estimatedGain,
                    PriorityScore = Math.Clamp((int)(80 + r.Impressions / 100.0), 60, 98),
                    Recommendation = $"Page is currently ranking on Page 2 (Pos {r.Position:F1}). Enhance keyword density in H2/H3 subheadings, expand content depth by 200+ words, and add 2–3 contextual internal links pointing to this page to break into Top 5."
                });
            }

            // 2. LOW CTR TITLE/META OPPORTUNITIES (Top 10 underperformers)
            foreach (var r in gscRows.Where(r => r.Position <= 10.0 && r.Impressions >= 100))
            {
                // Expected CTR steps down by position: 0.12 up to position 3, 0.05 up to 6, and
                // 0.025 below that. Ctr is a fraction, which the title multiplies by 100 for
                // display.
                double expectedCtr = r.Position <= 3 ? 0.12 : (r.Position <= 6 ? 0.05 : 0.025);
                if (r.Ctr < expectedCtr * 0.55) // CTR underperforms industry standard by >45%
                {
                    // Gain is the clicks the row would earn at the expected rate. For example,
                    // position 2 with 1,000 impressions and 50 clicks has a CTR of 0.05, below the
                    // 0.066 threshold, so the gain is 120 - 50 = 70.
                    int estimatedGain = (int)Math.Round(r.Impressions * expectedCtr) - r.Clicks;
                    if (estimatedGain < 5) estimatedGain = 10;

                    // The fixed priority of 75 is below the minimum of 80 for strike-distance
                    // items, so these items sort after every other type.
                    list.Add(new SearchOpportunity
                    {
                        Type = SearchOpportunityType.LowCtrTitleMeta,
                        Title = $"Underperforming CTR: \"{r.Query}\" ({r.Ctr * 100.0:F1}% vs {expectedCtr * 100.0:F0}% expected)",
                        TargetQuery = r.Query,
                        TargetUrl = r.Page,
                        Impressions = r.Impressions,
                        Clicks = r.Clicks,
                        CurrentCtr = r.Ctr,
                        CurrentPosition = r.Position,
                        EstimatedTrafficGain = estimatedGain,
                        PriorityScore = 75,
                        Recommendation = $"Rewrite Title Tag and Meta Description with compelling action words, brackets [Guide], numbers, or clear value propositions to increase SERP click-through rate."
                    });
                }
            }

            // 3. KEYWORD CANNIBALIZATION (same query matching multiple page URLs)
            var queryGroups = gscRows.Where(r => !string.IsNullOrEmpty(r.Query) && !string.IsNullOrEmpty(r.Page) && r.Impressions >= 30)
                                     .GroupBy(r => r.Query.Trim().ToLowerInvariant());

            // The key is the trimmed, lowercased query, so 'Shoes ' and 'shoes' share a group.
            // Rows under 30 impressions, or missing a query or a page, never enter a group.
            foreach (var group in queryGroups)
            {
                var distinctPages = group.Select(x => NormalizeUrl(x.Page)).Distinct().Count();
                if (distinctPages > 1)
                {
                    // At least two rows exist here because two distinct pages were found. Rows are
                    // ordered by clicks, and the first row on a different page is tested against 20%
                    // of the top row's impressions. For example, a top row with 1,000 impressions
                    // needs 200 or more on that row.
                    var rowsInGroup = group.OrderByDescending(x => x.Clicks).ToList();
                    // OrderByDescending is stable, so when clicks tie, the row that came earlier
                    // in the input becomes the top row.
                    var topPage = rowsInGroup[0];
                    var secondaryPage = rowsInGroup.First(x => NormalizeUrl(x.Page) != NormalizeUrl(topPage.Page));

                    // Only flag as cannibalization if secondary page gets noticeable share of impressions
                    if (secondaryPage.Impressions >= topPage.Impressions * 0.20)
                    {
                        // Totals cover every row in the group, extra rows for the top page
                        // included, while TargetUrl names only the two compared pages. The
                        // averages are plain per-row means, not weighted by impressions. Gain is
                        // 4% of summed impressions, so 1,500 impressions give 60.
                        list.Add(new SearchOpportunity
                        {
                            Type = SearchOpportunityType.Cannibalization,
                            Title = $"Cannibalization: Multiple URLs competing for \"{topPage.Query}\"",
                            TargetQuery = topPage.Query,
                            TargetUrl = $"{topPage.Page} vs {secondaryPage.Page}",
                            Impressions = group.Sum(x => x.Impressions),
                            Clicks = group.Sum(x => x.Clicks),
                            CurrentCtr = group.Average(x => x.Ctr),
                            CurrentPosition = Math.Round(group.Average(x => x.Position), 1),
                            EstimatedTrafficGain = (int)Math.Round(group.Sum(x => x.Impressions) * 0.04),
                            PriorityScore = 85,
                            Recommendation = $"Multiple pages are splitting rankings for '{topPage.Query}'. Consolidate overlapping content into the stronger URL, point an internal link with exact match anchor text, or apply a canonical/301 redirect."
                        });
                    }
                }
            }

            // 4. HIGH-TRAFFIC PAGES WITH TECHNICAL DEFECTS (cross-referencing GSC search clicks + crawler audit)
            if (auditIndex.Count > 0)
            {
                // A row qualifies on either 20 clicks or 250 impressions. A page seen under
                // several queries yields one item per query, because the query is part of the
                // dedup key.
                foreach (var r in gscRows.Where(r => r.Clicks >= 20 || r.Impressions >= 250))
                {
                    var key = NormalizeUrl(r.Page);
                    if (auditIndex.TryGetValue(key, out var pageAudit))
                    {
                        // Any one condition triggers an item: Severity exactly "Critical"
                        // (case-sensitive), health below 65, TTFB over 1,200 ms, or LCP over 3.5
                        // s.
                        if (pageAudit.Severity == "Critical" || pageAudit.HealthScore < 65 || pageAudit.TtfbMs > 1200 || pageAudit.LcpSec > 3.5)
                        {
                            // Gain is a quarter of current clicks plus 15, so 100 clicks give 25 +
                            // 15 = 40. Newlines in Issues become "; " to keep the recommendation
                            // on one line.
                            list.Add(new SearchOpportunity
                            {
                                Type = SearchOpportunityType.HighTrafficDefect,
                                Title = $"Revenue Risk on High-Traffic URL: {pageAudit.HealthScore}/100 Health Score",
                                TargetQuery = r.Query,
                                TargetUrl = r.Page,
                                Impressions = r.Impressions,
                                Clicks = r.Clicks,
                                CurrentCtr = r.Ctr,
                                CurrentPosition = r.Position,
                                EstimatedTrafficGain = (int)Math.Round(r.Clicks * 0.25) + 15,
                                PriorityScore = 95,
                                Recommendation = $"This top-traffic page has critical audit defects: {pageAudit.Issues.Replace("\n", "; ")}. Resolving these will safeguard existing traffic and prevent ranking degradation."
                            });
                        }
                    }
                }
            }

            // Final deduplication and sorting by priority score & impressions potential
            return list
                .GroupBy(o => (o.Type, o.TargetQuery.ToLowerInvariant(), o.TargetUrl.ToLowerInvariant()))
                .Select(g => g.First())
                .OrderByDescending(o => o.PriorityScore)
                .ThenByDescending(o => o.Impressions)
                .ToList();
        }

        /// <summary>
        /// Totals come from daily metrics when any are supplied, and from rows otherwise. Query and
        /// page counts always come from rows. Fields keep their defaults when neither source has
        /// data.
        /// </summary>
        public static GscOverviewSummary CalculateOverview(string siteUrl, string dateRange, List<GscSearchRow> rows, List<SearchOpportunity> opportunities, List<GscDailyMetric>? dailyMetrics = null)
        {
            var summary = new GscOverviewSummary
            {
                SiteUrl = siteUrl,
                DateRangeDisplay = dateRange,
                OpportunityCount = opportunities?.Count ?? 0,
                DailyMetrics = dailyMetrics ?? new List<GscDailyMetric>()
            };

            if (dailyMetrics != null && dailyMetrics.Count > 0)
            {
                summary.TotalClicks = dailyMetrics.Sum(d => d.Clicks);
                summary.TotalImpressions = dailyMetrics.Sum(d => d.Impressions);
                summary.AverageCtr = summary.TotalImpressions > 0 ? (double)summary.TotalClicks / summary.TotalImpressions : 0;
                // Position is weighted by impressions: position 4 with 100 impressions and
                // position 10 with 300 give (400 + 3000) / 400 = 8.5.
                summary.AveragePosition = summary.TotalImpressions > 0 ? Math.Round(dailyMetrics.Sum(d => d.Position * d.Impressions) / summary.TotalImpressions, 1) : 0;
            }
            else if (rows != null && rows.Count > 0)
            {
                summary.TotalClicks = rows.Sum(r => r.Clicks);
                summary.TotalImpressions = rows.Sum(r => r.Impressions);
                summary.AverageCtr = summary.TotalImpressions > 0 ? (double)summary.TotalClicks / summary.TotalImpressions : 0;
                // Without daily data, position is an unweighted mean over rows, so a row with few
                // impressions counts as much as a busy one.
                summary.AveragePosition = Math.Round(rows.Average(r => r.Position), 1);
            }

            if (rows != null && rows.Count > 0)
            {
                // Distinct compares strings exactly and case-sensitively, so unlike the
                // cannibalization grouping, "Shoes" and "shoes" count twice, and pages here are
                // not normalized.
                summary.TotalQueriesCount = rows.Select(r => r.Query).Where(q => !string.IsNullOrEmpty(q)).Distinct().Count();
                summary.TotalPagesCount = rows.Select(r => r.Page).Where(p => !string.IsNullOrEmpty(p)).Distinct().Count();
            }

            return summary;
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            string normalized = url.Trim().TrimEnd('/');
            if (normalized.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(0, normalized.Length - 11);
            if (normalized.EndsWith("/index.php", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(0, normalized.Length - 10);
            return normalized.ToLowerInvariant();
        }
    }
}
