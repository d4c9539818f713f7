/*
 * Turns the crawled page results into a site-wide AuditSummary, builds the current page of the
 * results table, runs competitor lookups one domain at a time, and writes keyword and backlink
 * rows as CSV text. RefreshSummaryLive averages the per-page category scores. It also derives
 * crawl and security scores from counts over the pages, blends six scores into one overall score,
 * and groups per-page issue lines into aggregated issues. RefreshPagedResults reads
 * SeverityFilter, the page size and the current page, and keeps PagedAuditResults and
 * FilteredAuditResults holding the same slice. It then raises change notices for the pager
 * properties, which it updates through their backing fields.
 */
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using SEOTool.Models;
using SEOTool.Services;
using HtmlAgilityPack;

namespace SEOTool.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds AuditSummary from scratch on each call. An empty list returns early, so the
    /// previous summary stays in place.
    /// </summary>
    private void RefreshSummaryLive(List<SiteAuditResult> results)
    {
        if (results.Count == 0) return;

        var duplicateTitleGroups = _crawlerService.GetDuplicateTitles(results);
        var duplicateMetaGroups = _crawlerService.GetDuplicateMetas(results);

        // Only audit-eligible pages with a non-negative health score feed the averaged scores and
        // the security counts. When none qualify, the four category scores default to 100 and the
        // health average to 0.
        var pagesToScore = results.Where(r => r.AuditEligible && r.HealthScore >= 0).ToList();
        double avgHealthScore = pagesToScore.Count > 0 ? pagesToScore.Average(r => r.HealthScore) : 0;
        int pageSeo = pagesToScore.Count > 0 ? (int)Math.Round(pagesToScore.Average(r => r.PageSeoScore)) : 100;
        int technical = pagesToScore.Count > 0 ? (int)Math.Round(pagesToScore.Average(r => r.TechnicalScore)) : 100;
        int content = pagesToScore.Count > 0 ? (int)Math.Round(pagesToScore.Average(r => r.ContentScore)) : 100;
        int urlQuality = pagesToScore.Count > 0 ? (int)Math.Round(pagesToScore.Average(r => r.UrlQualityScore)) : 100;

        // Crawl score starts at 100 and loses points in proportion to the share of all results
        // with each problem. Example: 40 of 200 pages with broken internal links cost round(0.2 *
        // 35) = 7. The penalty weights can add up to 130, so the clamp keeps the result within
        // 0..100.
        int crawlScore = 100;
        int total = results.Count;
        if (total > 0)
        {
            int brokenLinkPagesCount = results.Count(r => r.BrokenInternalLinks > 0);
            int orphanCount = results.Count(r => r.IsOrphan);
            // Pages deeper than level 3 count here, but orphans are left out because they already
            // carry their own penalty.
            int deepPagesCount = results.Count(r => r.CrawlDepth.HasValue && r.CrawlDepth.Value > 3 && !r.IsOrphan);
            // Dead URLs for the crawl score include 404, 410 and every status of 500 or more.
            int deadUrlCount = results.Count(r => r.StatusCode == 404 || r.StatusCode == 410 || r.StatusCode >= 500);
            int sitemapMissCount = results.Count(r => r.SitemapGapStatus == "Missing from Sitemap");

            crawlScore -= (int)Math.Round(((double)brokenLinkPagesCount / total) * 35.0);
            crawlScore -= (int)Math.Round(((double)orphanCount / total) * 25.0);
            crawlScore -= (int)Math.Round(((double)deepPagesCount / total) * 20.0);
            crawlScore -= (int)Math.Round(((double)deadUrlCount / total) * 35.0);
            crawlScore -= (int)Math.Round(((double)sitemapMissCount / total) * 15.0);
            crawlScore = Math.Clamp(crawlScore, 0, 100);
        }

        int auditedForSecurity = pagesToScore.Count;
        int httpsCount = pagesToScore.Count(r => r.IsHttps);
        // Missing HSTS is only counted on HTTPS pages, so an HTTP page without the header still
        // counts toward hstsRatio as present.
        int hstsMissing = pagesToScore.Count(r => r.IsHttps && string.IsNullOrEmpty(r.StrictTransportSecurity));
        int cspMissing = pagesToScore.Count(r => string.IsNullOrEmpty(r.ContentSecurityPolicy));
        int xfoMissing = pagesToScore.Count(r => string.IsNullOrEmpty(r.XFrameOptions));
        int xctoMissing = pagesToScore.Count(r => string.IsNullOrEmpty(r.XContentTypeOptions));
        int referrerPolicyMissing = pagesToScore.Count(r => string.IsNullOrEmpty(r.ReferrerPolicy));
        int permissionsPolicyGlobalMissing = pagesToScore.Count(r => string.IsNullOrEmpty(r.PermissionsPolicy));

        // The security weights add up to 100 (25+20+15+15+15+5+5), so full coverage scores 100,
        // and the score also stays 100 when no page qualifies. Example: 10 pages, all on HTTPS,
        // where 4 lack CSP and everything else is present. That gives cspRatio 0.6, worth 9 of 15,
        // for a total of 94.
        double siteSecurityScoreRaw = 100.0;
        if (auditedForSecurity > 0)
        {
            double httpsRatio = (double)httpsCount / auditedForSecurity;
            double hstsRatio = (double)(auditedForSecurity - hstsMissing) / auditedForSecurity;
            double cspRatio = (double)(auditedForSecurity - cspMissing) / auditedForSecurity;
            double xfoRatio = (double)(auditedForSecurity - xfoMissing) / auditedForSecurity;
            double xctoRatio = (double)(auditedForSecurity - xctoMissing) / auditedForSecurity;
            double referrerRatio = (double)(auditedForSecurity - referrerPolicyMissing) / auditedForSecurity;
            double permissionsRatio = (double)(auditedForSecurity - permissionsPolicyGlobalMissing) / auditedForSecurity;
            
            siteSecurityScoreRaw = (httpsRatio * 25.0) + (hstsRatio * 20.0) + (cspRatio * 15.0) + (xfoRatio * 15.0) + (xctoRatio * 15.0) + (referrerRatio * 5.0) + (permissionsRatio * 5.0);
        }
        int siteSecurityScore = Math.Clamp((int)Math.Round(siteSecurityScoreRaw), 0, 100);

        // The weights add up to 1.0. Example: page SEO 80, technical 70, crawl 90, security 60,
        // content 75 and URL 100 give 20+14+18+9+11.25+5 = 77.25, which rounds to 77.
        int finalOverallScore = (int)Math.Round(
            (pageSeo * 0.25) +
            (technical * 0.20) +
            (crawlScore * 0.20) +
            (siteSecurityScore * 0.15) +
            (content * 0.15) +
            (urlQuality * 0.05)
        );
        finalOverallScore = Math.Clamp(finalOverallScore, 0, 100);

        // One entry is added for each header that at least one scored page lacks. HTTPS coverage
        // itself produces no entry here.
        var siteWideSecIssues = new List<SiteWideIssue>();
        if (hstsMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing Strict-Transport-Security (HSTS)", Description = "Forces HTTPS and prevents SSL stripping attacks", AffectedPages = hstsMissing, TotalPages = auditedForSecurity, Severity = "Warning" });
        if (cspMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing Content-Security-Policy (CSP)", Description = "Mitigates Cross-Site Scripting (XSS) and malicious data injections", AffectedPages = cspMissing, TotalPages = auditedForSecurity, Severity = "Warning" });
        if (xfoMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing X-Frame-Options", Description = "Controls whether the site can be embedded in iframes to prevent clickjacking", AffectedPages = xfoMissing, TotalPages = auditedForSecurity, Severity = "Notice" });
        if (xctoMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing X-Content-Type-Options", Description = "Prevents MIME-type sniffing (nosniff)", AffectedPages = xctoMissing, TotalPages = auditedForSecurity, Severity = "Notice" });
        if (referrerPolicyMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing Referrer-Policy", Description = "Prevents leaking private query parameters in the Referer header", AffectedPages = referrerPolicyMissing, TotalPages = auditedForSecurity, Severity = "Notice" });
        if (permissionsPolicyGlobalMissing > 0) siteWideSecIssues.Add(new SiteWideIssue { Name = "Missing Permissions-Policy", Description = "Restricts browser feature delegations (camera, geo, microphone)", AffectedPages = permissionsPolicyGlobalMissing, TotalPages = auditedForSecurity, Severity = "Notice" });

        // Keys compare case-insensitively, so normalized issue text that differs only in case
        // merges into one entry. Each entry keeps a capped URL list for display and a set of every
        // distinct URL for counting.
        var aggregatedDict = new Dictionary<string, (List<string> Urls, HashSet<string> UniqueSet)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in results)
        {
            // A page's Issues value is newline-separated text, and the literal "No issues" marks a
            // page that contributes nothing.
            if (string.IsNullOrWhiteSpace(r.Issues) || r.Issues == "No issues") continue;
            var splitIssues = r.Issues.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var issue in splitIssues)
            {
                string normalized = CrawlerService.NormalizeIssue(issue);
                if (string.IsNullOrWhiteSpace(normalized)) continue;

                if (!aggregatedDict.TryGetValue(normalized, out var aggInfo))
                {
                    aggInfo = (new List<string>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    aggregatedDict[normalized] = aggInfo;
                }

                // The set makes a page that lists the same normalized issue twice count once. Only
                // pages new to the set are appended, and the list stops growing at 1000 while the
                // set keeps counting.
                if (aggInfo.UniqueSet.Add(r.Url))
                {
                    if (aggInfo.Urls.Count < 1000) aggInfo.Urls.Add(r.Url);
                }
            }
        }

        var aggregatedIssuesList = new List<AggregatedIssue>();
        foreach (var (issueName, (urls, urlSet)) in aggregatedDict)
        {
            // Priority is 70% of the definition's impact plus 30% of the percentage of pages
            // affected. Example: impact 80 with 60 of 200 pages affected gives 56 + 30 * 0.3 = 65.
            var def = IssueRegistry.GetDefinition(issueName);
            aggregatedIssuesList.Add(new AggregatedIssue
            {
                IssueCode = def.Code, IssueName = issueName, Category = def.Category, Severity = def.Severity, Impact = def.Impact,
                Priority = (int)Math.Round((def.Impact * 0.7) + (urlSet.Count * 100.0 / Math.Max(1, results.Count) * 0.3)),
                AffectedCount = urlSet.Count, TotalCount = results.Count, AffectedUrls = urls,
                WhyItMatters = def.WhyItMatters, Recommendation = def.Recommendation, ImplementationArea = def.ImplementationArea, VerificationRule = def.VerificationRule
            });
        }
        // Critical issues come first, then Warning, then every other severity. Ties are ordered by
        // the number of affected pages, highest first.
        aggregatedIssuesList = aggregatedIssuesList.OrderBy(x => x.Severity == "Critical" ? 0 : (x.Severity == "Warning" ? 1 : 2)).ThenByDescending(x => x.AffectedCount).ToList();

        // AuditedCount only counts eligible pages that answered 200. DeadUrlCount here covers only
        // 404 and 410, while statuses of 500 or more go to ServerErrorCount. The duplicate counts
        // add up the pages across all groups.
        AuditSummary = new AuditSummary
        {
            TotalPages = results.Count, AuditedCount = results.Count(r => r.AuditEligible && r.StatusCode == 200),
            RateLimitedCount = results.Count(r => r.StatusCode == 429), DeadUrlCount = results.Count(r => r.StatusCode == 404 || r.StatusCode == 410),
            ServerErrorCount = results.Count(r => r.StatusCode >= 500), CriticalCount = results.Count(r => r.Severity == "Critical"),
            WarningCount = results.Count(r => r.Severity == "Warning"), NoticeCount = results.Count(r => r.Severity == "Notice"),
            OkCount = results.Count(r => r.Severity == "OK"), AverageHealthScore = avgHealthScore, OverallScore = finalOverallScore,
            PageSeoScore = pageSeo, TechnicalScore = technical, CrawlHealthScore = crawlScore, SiteSecurityScore = siteSecurityScore,
            ContentQualityScore = content, UrlQualityScore = urlQuality,
            HstsMissingCount = hstsMissing, CspMissingCount = cspMissing, XfoMissingCount = xfoMissing, XctoMissingCount = xctoMissing,
            ReferrerPolicyMissingCount = referrerPolicyMissing, PermissionsPolicyMissingCount = permissionsPolicyGlobalMissing,
            SiteWideSecurityIssues = siteWideSecIssues, AllIssues = aggregatedIssuesList,
            DuplicateTitleCount = duplicateTitleGroups.Sum(g => g.Item2.Count), DuplicateMetaCount = duplicateMetaGroups.Sum(g => g.Item2.Count),
            DuplicateTitleGroups = duplicateTitleGroups.Select(g => (g.Item1, g.Item2)).ToList(), DuplicateMetaGroups = duplicateMetaGroups.Select(g => (g.Item1, g.Item2)).ToList(),
            SitemapMissingCount = results.Count(r => r.SitemapGapStatus == "Missing from Sitemap"), SitemapOrphanCount = results.Count(r => r.SitemapGapStatus == "Orphan in Sitemap"),
            DeepPagesCount = results.Count(r => r.CrawlDepth.HasValue && r.CrawlDepth.Value > 3 && !r.IsOrphan),
            LargeDomCount = results.Count(r => r.HasLargeDom),
            A11yIssuesCount = results.Count(r => r.EmptyLinksCount > 0 || r.FormsWithoutLabels > 0)
        };
    }

    /// <summary>
    /// Long URLs keep their last 52 characters behind "...", so the result is at most 55
    /// characters.
    /// </summary>
    private static string TruncUrl(string url) => url.Length > 55 ? "..." + url[^52..] : url;

    public void RefreshPagedResults()
    {
        var filtered = SeverityFilter == "All"
            ? AuditResults
            : AuditResults.Where(r => r.Severity == SeverityFilter);

        // When the source already has an indexed count, it is used directly, and the filtered
        // query is only copied into a list when needed.
        IReadOnlyList<SiteAuditResult> filteredList = filtered as IReadOnlyList<SiteAuditResult> ?? filtered.ToList();
        var totalFiltered = filteredList.Count;
        // A page size of zero or less falls back to 50. The page total is at least 1, so an empty
        // result still shows page 1 of 1.
        var pageSize = _selectedPageSize > 0 ? _selectedPageSize : 50;
        var totalPages = Math.Max(1, (int)Math.Ceiling(totalFiltered / (double)pageSize));

        TotalTablePages = totalPages;

        // The current page is clamped into 1..totalPages after the filter or the data shrinks. It
        // is written through the field, and the notices follow at the end.
        if (_currentTablePage > totalPages)
            _currentTablePage = totalPages;
        if (_currentTablePage < 1)
            _currentTablePage = 1;

        var page = filteredList
            .Skip((_currentTablePage - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        // Items are compared by reference, so an unchanged slice leaves both bound collections
        // untouched.
        var needsUpdate = PagedAuditResults.Count != page.Count;
        if (!needsUpdate)
        {
            for (var i = 0; i < page.Count; i++)
            {
                if (!ReferenceEquals(PagedAuditResults[i], page[i]))
                {
                    needsUpdate = true;
                    break;
                }
            }
        }

        if (needsUpdate)
        {
            // When the new slice only extends the current one, for example when new crawl results
            // fill the last page, just the extra items are appended to both collections.
            if (PagedAuditResults.Count < page.Count && PagedAuditResults.Count > 0)
            {
                bool isPrefix = true;
                for (int i = 0; i < PagedAuditResults.Count; i++)
                {
                    if (!ReferenceEquals(PagedAuditResults[i], page[i]))
                    {
                        isPrefix = false;
                        break;
                    }
                }

                if (isPrefix)
                {
                    for (int i = PagedAuditResults.Count; i < page.Count; i++)
                    {
                        PagedAuditResults.Add(page[i]);
                        FilteredAuditResults.Add(page[i]);
                    }
                    needsUpdate = false;
                }
            }

            // Any other change clears and refills both collections with the slice.
            if (needsUpdate)
            {
                PagedAuditResults.Clear();
                foreach (var item in page)
                    PagedAuditResults.Add(item);

                FilteredAuditResults.Clear();
                foreach (var item in page)
                    FilteredAuditResults.Add(item);
            }
        }

        // Example: page 3 with page size 50 and 120 filtered items shows 101–120.
        var displayStart = totalFiltered == 0 ? 0 : (_currentTablePage - 1) * pageSize + 1;
        var displayEnd = Math.Min(totalFiltered, _currentTablePage * pageSize);
        PaginationStatusText = totalFiltered == 0
            ? "No pages found"
            : $"Showing {displayStart:N0}–{displayEnd:N0} of {totalFiltered:N0} pages";

        // These notices are needed because the page fields were set directly rather than through
        // their properties.
        OnPropertyChanged(nameof(CurrentTablePage));
        OnPropertyChanged(nameof(TotalTablePages));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(PageNumberDisplayText));
        OnPropertyChanged(nameof(FilteredAuditResultsCount));
    }

    /// <summary>
    /// A filter change always returns to the first page before repaging.
    /// </summary>
    private void ApplySeverityFilter()
    {
        _currentTablePage = 1;
        RefreshPagedResults();
    }

    /// <summary>
    /// Domains are processed one after another with a 600 ms pause between them. An exception stops
    /// the loop, keeps the results already added and shows the message, and finally always clears
    /// the loading flag.
    /// </summary>
    private async System.Threading.Tasks.Task RunCompetitorAnalysis()
    {
        if (string.IsNullOrWhiteSpace(CompetitorInput)) return;

        IsCompetitorLoading = true;
        // The label comes from the first configured provider in this order and is only used in
        // status text here.
        string source = _apiSettings.OpenPageRankConfigured ? "OpenPageRank + Bing"
                      : _apiSettings.BingApiConfigured      ? "Bing API"
                      : _apiSettings.ValueSerpConfigured     ? "ValueSERP"
                      : "Web scraping (add API keys for better data)";
        CompetitorStatus = $"Analyzing via {source}...";
        CompetitorResults.Clear();

        try
        {
            var svc = new CompetitorService(_apiSettings);
            var domains = CompetitorInput.Split(new[] { ',', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int done = 0;
            foreach (var d in domains)
            {
                var domain = d.Trim();
                if (string.IsNullOrEmpty(domain)) continue;

                // The total shown is domains.Length. It includes entries that trim to empty, which
                // are skipped.
                CompetitorStatus = $"Scraping {domain}... ({done + 1}/{domains.Length}) via {source}";
                var result = await svc.AnalyzeDomainAsync(domain);
                CompetitorResults.Add(result);
                done++;

                await System.Threading.Tasks.Task.Delay(600);
            }

            CompetitorStatus = $"✅ Analysis complete for {CompetitorResults.Count} domain(s) via {source}";
        }
        catch (Exception ex)
        {
            CompetitorStatus = $"❌ Error: {ex.Message}";
        }
        finally
        {
            IsCompetitorLoading = false;
        }
    }

    /// <summary>
    /// Writes a header row, then one row per keyword. Invariant formatting keeps CPC at two
    /// decimals with a period whatever the current culture, and text fields pass through E.
    /// </summary>
    private string BuildKeywordCsv()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Keyword,Search Volume,KD,CPC,Competition,Intent,Trend,Clicks");
        foreach (var kw in KeywordResults)
            sb.AppendLine(FormattableString.Invariant($"{E(kw.Keyword)},{kw.SearchVolume},{kw.KeywordDifficulty},{kw.CPC:F2},{E(kw.Competition)},{E(kw.Intent)},{E(kw.Trend)},{kw.Clicks}"));
        return sb.ToString();
    }

    /// <summary>
    /// Writes a header row, then one row per backlink, with dates as day, short month name and
    /// four-digit year. This string uses the current culture's formatting.
    /// </summary>
    private string BuildBacklinkCsv()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Source URL,DR,UR,Anchor Text,Link Type,Status,First Seen,Last Seen");
        foreach (var bl in BacklinkResults)
            sb.AppendLine($"{E(bl.SourceUrl)},{bl.DomainRating},{bl.UrlRating},{E(bl.AnchorText)},{E(bl.LinkType)},{E(bl.Status)},{bl.FirstSeen:dd MMM yyyy},{bl.LastSeen:dd MMM yyyy}");
        return sb.ToString();
    }
}
