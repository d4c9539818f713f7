/*
 * Turns crawl results into internal link-graph findings, gathers backlinks for a domain, and turns
 * each audited page's collected signals into scores, an issue list and a severity.
 * AnalyseLinkGraphAndSitemapGaps counts distinct inbound internal links per normalized URL. It
 * then writes orphan, weak-link, dead-end, score and sitemap-gap values onto the same result
 * objects. FinalizeResult reads IsOrphan, which the graph pass writes. FindBacklinksAsync prefers
 * a configured backlink API; otherwise it merges three search-page scrapes, deduplicated by source
 * URL, and then attaches domain ratings from a page-rank lookup or from local estimates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
    public partial class CrawlerService
    {
        /// <summary>Perform global graph-based analysis (inbound counts, orphan, dead-end, sitemap audit, crawl depth).</summary>
        public void AnalyseLinkGraphAndSitemapGaps(IList<SiteAuditResult> results, string baseUrl, HashSet<string> sitemapUrls)
        {
            // Build inbound map
            var inboundCounts = new Dictionary<string, int>(results.Count, StringComparer.OrdinalIgnoreCase);
            // The set is reused for every source page and cleared per page, so a page that links
            // to the same target several times adds only one inbound count: three links from A to
            // B give B a count of 1, not 3.
            var seenOutbound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var res in results)
            {
                // Pages with no outbound internal targets add nothing to the map, but they are
                // still scored in the second loop.
                if (res.OutboundInternalLinkTargets == null || res.OutboundInternalLinkTargets.Count == 0)
                    continue;

                seenOutbound.Clear();
                foreach (var targetUrl in res.OutboundInternalLinkTargets)
                {
                    // Targets are normalized the same way as r.Url in the second loop so the
                    // dictionary keys match. Empty normalized values are dropped.
                    var normTarget = NormalizeUrl(targetUrl);
                    if (!string.IsNullOrEmpty(normTarget) && seenOutbound.Add(normTarget))
                    {
                        inboundCounts[normTarget] = inboundCounts.TryGetValue(normTarget, out var c) ? c + 1 : 1;
                    }
                }
            }

            // Determine max inbound count for logarithmic link scoring
            int maxInbound = 0;
            // Stays 0 when no page has any inbound internal link, and that selects the neutral
            // score below.
            foreach (var val in inboundCounts.Values)
            {
                if (val > maxInbound) maxInbound = val;
            }

            // Normalized once so it compares equal to each page's normalized URL. The homepage is
            // exempt from the orphan and weak-link flags.
            var baseNorm = NormalizeUrl(baseUrl);

            foreach (var r in results)
            {
                var normUrl = NormalizeUrl(r.Url);
                // Pages nobody links to are absent from the map and count as 0.
                int inbound = inboundCounts.TryGetValue(normUrl, out var val) ? val : 0;
                r.InboundInternalLinks = inbound;

                // 1. Internal Link Strength Score (0-100)
                if (maxInbound > 0)
                {
                    // Log scaling relative to the best-linked page. With maxInbound 8, a page with
                    // 2 inbound links scores round(log 3 / log 9 × 100) = 50, a page with 8 scores
                    // 100 and a page with 0 scores 0. The log keeps one heavily linked page from
                    // pushing every other page near zero.
                    r.InternalLinkScore = (int)Math.Round(Math.Log(1 + inbound) / Math.Log(1 + maxInbound) * 100);
                }
                else
                {
                    // With no internal links anywhere there is no scale, so every page gets the
                    // midpoint.
                    r.InternalLinkScore = 50;
                }

                // 2. Orphan Page Detection
                if (normUrl != baseNorm && inbound == 0)
                {
                    // Clearing CrawlDepth means the deep-URL check below never fires for orphans.
                    // FinalizeResult treats a missing depth like a top-level page in its
                    // trust-link check.
                    r.IsOrphan = true;
                    r.CrawlDepth = null;
                    r.CrawlState = "ORPHAN";
                }
                else
                {
                    // Set explicitly so that a result passed through this method again does not
                    // keep an earlier orphan flag.
                    r.IsOrphan = false;
                }

                // 3. Weak Internal Linking Warning
                if (inbound == 1 && normUrl != baseNorm && !r.IsOrphan && r.AuditEligible)
                {
                    // Only exactly one inbound link triggers this. Orphans (0 links), the homepage
                    // and pages that are not audit-eligible are excluded.
                    r.HasWeakInternalLinking = true;
                    AddIssue(r, "Weak internal linking (only 1 inbound internal link)");
                }

                // 4. Deep URL Warning (>3 clicks from homepage)
                if (r.CrawlDepth.HasValue && r.CrawlDepth.Value > 3 && r.AuditEligible && !r.IsOrphan)
                {
                    // Fires from depth 4 upward; depth 3 passes. Orphans have no depth after the
                    // step above.
                    AddIssue(r, $"Deep URL (Crawl depth {r.CrawlDepth.Value} > 3 clicks from homepage)");
                }

                // 5. Dead-End Detection (no outbound links)
                if ((r.OutboundInternalLinkTargets == null || r.OutboundInternalLinkTargets.Count == 0) && r.AuditEligible && r.StatusCode == 200)
                {
                    // An orphan without outbound links is reported only as an orphan, not also as
                    // a dead end. Only pages that answered 200 qualify, so redirects and error
                    // pages without links are not flagged.
                    if (!r.IsOrphan)
                    {
                        r.IsDeadEnd = true;
                        AddIssue(r, "Dead-end page (no outbound links)");
                    }
                }

                // 6. Sitemap Gap Analysis
                if (sitemapUrls != null && sitemapUrls.Count > 0)
                {
                    // A page counts as listed if the crawl flagged it, or if the set holds its
                    // normalized URL (with or without a trailing slash) or its raw URL without a
                    // trailing slash, since the set may hold any of these forms.
                    bool inSitemap = r.InSitemap || sitemapUrls.Contains(normUrl) || sitemapUrls.Contains(normUrl + "/") || sitemapUrls.Contains(r.Url.TrimEnd('/'));
                    // Four outcomes come from the (listed, orphan) pair. Listed orphans and
                    // unlisted linked pages add issues, listed linked pages are healthy, and an
                    // unlisted orphan gets a status but no issue here.
                    if (inSitemap && r.IsOrphan)
                    {
                        r.SitemapGapStatus = "Orphan in Sitemap";
                        AddIssue(r, "Orphan in Sitemap");
                    }
                    else if (!inSitemap && !r.IsOrphan)
                    {
                        r.SitemapGapStatus = "Missing from Sitemap";
                        AddIssue(r, "Missing from Sitemap");
                    }
                    else if (inSitemap)
                    {
                        r.SitemapGapStatus = "Indexed & Linked";
                    }
                    else
                    {
                        r.SitemapGapStatus = "Unlinked & Missing";
                    }
                }
                else
                {
                    // Without sitemap data the status reflects only the orphan flag.
                    r.SitemapGapStatus = r.IsOrphan ? "Orphan Page" : "Linked Page";
                }
            }
        }

        /// <summary>Detect orphan pages from inbound link graph — delegates to AnalyseLinkGraphAndSitemapGaps.</summary>
        public HashSet<string> DetectOrphanPages(IEnumerable<SiteAuditResult> results, string baseUrl)
        {
            // The list holds the same result objects, so the caller's results carry the new
            // orphan, score and status values afterwards. The null sitemap set gives every page an
            // "Orphan Page" or "Linked Page" status.
            var list = results.ToList();
            AnalyseLinkGraphAndSitemapGaps(list, baseUrl, null);

            // Keys are the raw URLs with trailing slashes trimmed, not the normalized form, and
            // they compare case-insensitively.
            return list
                .Where(r => r.IsOrphan)
                .Select(r => r.Url.TrimEnd('/'))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // ==========================================
        // BACKLINK CHECKER (Public Web Search Scraper)
        // ==========================================
        public async Task<List<BacklinkResult>> FindBacklinksAsync(string targetDomain)
        {
            // Accepts either a bare domain or a full URL. A value starting with "http://" or
            // "https://" must parse as an absolute URI, or the Uri constructor throws.
            targetDomain = targetDomain.Trim().TrimEnd('/');
            if (targetDomain.StartsWith("http://") || targetDomain.StartsWith("https://")) targetDomain = new Uri(targetDomain).Host;

            var results = new List<BacklinkResult>();

            // Try DataForSEO backlink API first if credentials are configured
            var settings = ApiSettings.Instance;
            // When the API returns at least one backlink, those results come back sorted by domain
            // rating, and no scraping or page-rank lookup happens. An empty API result falls
            // through to scraping.
            if (settings.HasDataForSeo)
            {
                var dfs = new DataForSeoService(settings.DataForSeoLogin, settings.DataForSeoPassword);
                var dfsResults = await dfs.GetBacklinksAsync(targetDomain);
                if (dfsResults.Count > 0)
                    return dfsResults.OrderByDescending(r => r.DomainRating).ToList();
            }

            // Scrape Bing linkfromdomain + link: operators
            var bingResults = await ScrapeBingBacklinksAsync(targetDomain);
            // Bing results are added without deduplication among themselves; only the later
            // sources are checked against the list.
            results.AddRange(bingResults);

            // Scrape Google backlinks via link: operator (HTML-only)
            var googleResults = await ScrapeGoogleBacklinksAsync(targetDomain);
            // Deduplication compares exact, case-sensitive source URL strings. The first source to
            // report a URL keeps its entry, link type and anchor.
            foreach (var r in googleResults)
                if (!results.Any(x => x.SourceUrl == r.SourceUrl)) results.Add(r);

            // Spaces the mention search 600 ms after the Google request.
            await Task.Delay(600);

            // Scrape mention backlinks (site name mentions without links)
            var mentionResults = await ScrapeMentionBacklinksAsync(targetDomain);
            foreach (var r in mentionResults)
                if (!results.Any(x => x.SourceUrl == r.SourceUrl)) results.Add(r);

            // --- OpenPageRank for referring domain metrics ---
            var referringDomains = results
                .Select(r => Uri.TryCreate(r.SourceUrl, UriKind.Absolute, out var u) ? u.Host : "")
                .Where(d => !string.IsNullOrEmpty(d))
                .Distinct()
                .ToList();

            // If at least one source URL parses, all ratings come from the page-rank lookup, and
            // results whose host it does not return keep their existing ratings. The estimate
            // branch runs only when no source URL is absolute, so there every result falls into
            // the estimator's no-host case of 20 and 15.
            if (referringDomains.Count > 0)
            {
                var opr = await OpenPageRankService.GetRanksAsync(referringDomains, null);
                foreach (var r in results)
                {
                    if (Uri.TryCreate(r.SourceUrl, UriKind.Absolute, out var u) && opr.TryGetValue(u.Host, out var rank))
                    {
                        r.DomainRating = (int)rank.Item2;
                        // The URL rating is three quarters of the domain rating, rounded: a rank
                        // of 60 gives 45.
                        r.UrlRating = (int)Math.Round(rank.Item2 * 0.75);
                    }
                }
            }
            else
            {
                EnrichWithDREstimates(results);
            }

            // Highest domain rating first. Ties keep insertion order because OrderByDescending is
            // a stable sort.
            return results.OrderByDescending(r => r.DomainRating).ToList();
        }

        /// <summary>
        /// Tries the two query forms in order and stops after the first one that yields any result,
        /// pausing 500 ms before the second. A failed request or parse ends the loop silently and
        /// returns the results collected so far.
        /// </summary>
        private async Task<List<BacklinkResult>> ScrapeBingBacklinksAsync(string domain)
        {
            var results = new List<BacklinkResult>();
            try
            {
                // linkfromdomain: operator is Bing's exact syntax for outbound linking domains
                var queries = new[] { $"linkfromdomain:{domain}", $"link:{domain}" };

                foreach (var q in queries)
                {
                    var url = ServiceEndpoints.Resolve("https://www.bing.com/search?q=" + Uri.EscapeDataString(q) + "&count=50&setlang=en-US");
                    var resp = await _httpClient.GetAsync(url);
                    var html = await ReadResponseStringAsync(resp);
                    var doc = new HtmlDocument();
                    doc.LoadHtml(html);

                    // Organic results are list items whose class contains b_algo. A page without
                    // them moves on to the next query.
                    var nodes = doc.DocumentNode.SelectNodes("//li[contains(@class,'b_algo')]");
                    if (nodes == null) continue;

                    foreach (var node in nodes)
                    {
                        var linkNode = node.SelectSingleNode(".//h2/a");
                        if (linkNode == null) continue;

                        var href = linkNode.GetAttributeValue("href", "").Trim();
                        var title = linkNode.InnerText.Trim();
                        var capNode = node.SelectSingleNode(".//*[contains(@class,'b_caption')]//p");
                        var snippet = capNode?.InnerText?.Trim() ?? "";

                        // The substring match on the domain drops results on the target site
                        // itself, which includes its subdomains and any URL that merely contains
                        // the domain text.
                        if (string.IsNullOrEmpty(href) || href == "#" || href.Contains(domain)) continue;

                        // Extract anchor text from snippet if it contains our domain
                        var anchor = ExtractAnchorFromSnippet(snippet, domain, title);

                        // The link type is inferred from snippet text only: any snippet containing
                        // "nofollow" marks the entry nofollow.
                        var isNofollow = snippet.Contains("nofollow");

                        results.Add(new BacklinkResult
                        {
                            SourceUrl = href,
                            TargetUrl = "https://" + domain,
                            AnchorText = anchor,
                            LinkType = isNofollow ? "nofollow" : "dofollow",
                            FirstSeen = EstimateFirstSeen(snippet),
                            LastSeen = DateTime.Now,
                            Status = "Active"
                        });
                    }
                    if (results.Count > 0) break; // got results, no need for second query
                    await Task.Delay(500);
                }
            }
            catch (Exception) { }
            return results;
        }

        /// <summary>
        /// Scrapes a single Google results page for the link: query. Each block's first link
        /// becomes the source, and relative hrefs and links containing the target domain are
        /// skipped. Every entry is labelled dofollow, and any exception returns what was collected.
        /// </summary>
        private async Task<List<BacklinkResult>> ScrapeGoogleBacklinksAsync(string domain)
        {
            var results = new List<BacklinkResult>();
            try
            {
                var query = $"link:{domain}";
                var url = ServiceEndpoints.Resolve($"https://www.google.com/search?q={query}&hl=en&num=20");
                var resp = await _httpClient.GetAsync(url);
                var html = await ReadResponseStringAsync(resp);
                var doc = new HtmlDocument();
                doc.LoadHtml(html);

                // The two selectors are joined with an XPath union, so blocks of either class form
                // are matched, and a block matching both appears once.
                var blocks = doc.DocumentNode.SelectNodes("//div[@class='g'] | //div[contains(@class,'tF2Cxc')]");
                if (blocks == null) return results;

                foreach (var b in blocks)
                {
                    var linkNode = b.SelectSingleNode(".//a[@href]");
                    if (linkNode == null) continue;

                    var href = linkNode.GetAttributeValue("href", "").Trim();
                    if (string.IsNullOrEmpty(href) || href.StartsWith("/") || href.Contains(domain)) continue;

                    var titleNode = b.SelectSingleNode(".//h3");
                    // The snippet comes from the first element with any of these classes and only
                    // feeds the first-seen year estimate.
                    var snippetNode = b.SelectSingleNode(".//*[@class='VwiC3b' or @class='yXK7lf' or contains(@class,'s3v9rd')]");

                    var title = titleNode?.InnerText?.Trim() ?? "";
                    var snippet = snippetNode?.InnerText?.Trim() ?? "";

                    results.Add(new BacklinkResult
                    {
                        SourceUrl = href,
                        TargetUrl = "https://" + domain,
                        AnchorText = string.IsNullOrWhiteSpace(title) ? domain : title,
                        LinkType = "dofollow",
                        FirstSeen = EstimateFirstSeen(snippet),
                        LastSeen = DateTime.Now,
                        Status = "Active"
                    });
                }
            }
            catch (Exception) { }
            return results;
        }

        /// <summary>
        /// Searches for the quoted brand while excluding pages that quote the full domain, and
        /// types every hit as a mention. The brand is the first dot-separated label, so
        /// "shop.example.com" searches for "shop". Any exception yields the list collected so far.
        /// </summary>
        private async Task<List<BacklinkResult>> ScrapeMentionBacklinksAsync(string domain)
        {
            var results = new List<BacklinkResult>();
            try
            {
                // A domain without dots is used whole as the brand.
                var nameParts = domain.Split('.');
                var brand = nameParts[0];
                var url = ServiceEndpoints.Resolve($"https://www.bing.com/search?q=%22{Uri.EscapeDataString(brand)}%22+-%22{Uri.EscapeDataString(domain)}%22&count=20");
                var resp = await _httpClient.GetAsync(url);
                var html = await ReadResponseStringAsync(resp);
                var doc = new HtmlDocument();
                doc.LoadHtml(html);

                var cards = doc.DocumentNode.SelectNodes("//li[contains(@class,'b_algo')]");
                if (cards == null) return results;

                foreach (var card in cards)
                {
                    var linkNode = card.SelectSingleNode(".//h2/a");
                    if (linkNode == null) continue;

                    var href = linkNode.GetAttributeValue("href", "").Trim();
                    var title = linkNode.InnerText.Trim();
                    var snippet = card.SelectSingleNode(".//*[contains(@class,'b_caption')]//p")?.InnerText ?? "";

                    // As in the Bing scraper, results whose URL contains the target domain are
                    // dropped by substring match.
                    if (string.IsNullOrEmpty(href) || href.Contains(domain)) continue;

                    results.Add(new BacklinkResult
                    {
                        SourceUrl = href,
                        TargetUrl = "https://" + domain,
                        AnchorText = title,
                        LinkType = "mention",
                        FirstSeen = EstimateFirstSeen(snippet),
                        LastSeen = DateTime.Now,
                        Status = "Active"
                    });
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Returns up to 60 characters around the first case-insensitive occurrence of the domain,
        /// starting at most 30 characters before it. With the domain at index 50 in a 70-character
        /// snippet, start is 20 and length is min(50, 60) = 50. Without an occurrence it returns
        /// the title, or the domain when the title is blank.
        /// </summary>
        private static string ExtractAnchorFromSnippet(string snippet, string domain, string fallback)
        {
            // Anchor text is often embedded in snippet as surrounding text around the domain link
            var idx = snippet.IndexOf(domain, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var start = Math.Max(0, idx - 30);
                var length = Math.Min(snippet.Length - start, 60);
                return snippet.Substring(start, length).Trim();
            }
            return string.IsNullOrWhiteSpace(fallback) ? domain : fallback;
        }

        /// <summary>
        /// Takes the first standalone four-digit year from 2010 to 2029 in the text and returns
        /// January 1 of that year. Text without such a year yields today's UTC date.
        /// </summary>
        private static DateTime EstimateFirstSeen(string text)
        {
            var yearMatch = Regex.Match(text, @"\b(20[12]\d)\b");
            if (yearMatch.Success && int.TryParse(yearMatch.Value, out var year))
                return new DateTime(year, 1, 1);
            return DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Assigns ratings without any lookup. A source without a parsable host gets 20 and 15. A
        /// host ending with a key in the fixed table takes that table value, and any other host
        /// gets the heuristic rating. The URL rating is then 75% of the domain rating, rounded: 92
        /// gives 69.
        /// </summary>
        private static void EnrichWithDREstimates(List<BacklinkResult> results)
        {
            foreach (var r in results)
            {
                var host = "";
                if (Uri.TryCreate(r.SourceUrl, UriKind.Absolute, out var u)) host = u.Host;

                if (string.IsNullOrEmpty(host)) { r.DomainRating = 20; r.UrlRating = 15; continue; }

                var knownHighDR = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    ["wikipedia.org"] = 98, ["youtube.com"] = 99, ["reddit.com"] = 97,
                    ["medium.com"] = 92, ["github.com"] = 95, ["linkedin.com"] = 98,
                    ["twitter.com"] = 98, ["facebook.com"] = 98, ["amazon.com"] = 98,
                    ["forbes.com"] = 93, ["techcrunch.com"] = 90, ["wordpress.com"] = 92,
                    ["quora.com"] = 91, ["stackexchange.com"] = 93, ["stackoverflow.com"] = 95
                };

                // Suffix matching lets subdomains of a listed host match too. When nothing
                // matches, FirstOrDefault returns a default pair with a null Key, which the next
                // line tests.
                var kvp = knownHighDR.FirstOrDefault(kv => host.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase));
                r.DomainRating = kvp.Key != null ? kvp.Value : EstimateDRFromDomain(host);
                r.UrlRating = (int)Math.Round(r.DomainRating * 0.75);
            }
        }

        private static int EstimateDRFromDomain(string host)
        {
            // .gov/.edu = high DR
            if (host.EndsWith(".gov") || host.EndsWith(".edu")) return 85;
            if (host.EndsWith(".org")) return 55;
            var tld = host.Split('.');
            // Short domain = possibly aged/authoritative
            if ((tld.Length > 0 ? tld[0].Length : 10) > 6) return 30;
            return 45;
        }


        /// <summary>
        /// Scores one audit-eligible page from flags and measurements set earlier. Four sub-scores
        /// start at 100, and each finding appends an issue and subtracts points from one of them.
        /// The sub-scores are then clamped to 0–100 and weighted into HealthScore. Ineligible pages
        /// return at once and keep whatever scores, issues and severity they already had.
        /// </summary>
        private void FinalizeResult(SiteAuditResult r)
        {
            if (!r.AuditEligible) return;

            var issues = new List<string>();
            int seoScore = 100;
            int techScore = 100;
            int contentScore = 100;
            int urlQualityScore = 100;

            // === SEO PENALTIES ===
            if (r.TitleLength == 0)
            {
                // Each title case takes one penalty only: length 0 costs 20, 1–34 costs 8 and over
                // 65 costs 5. Titles of 35 to 65 characters pass.
                issues.Add("Missing title tag");
                seoScore -= 20;
            }
            else if (r.TitleLength < 35)
            {
                issues.Add("Title too short (<35 chars)");
                seoScore -= 8;
            }
            else if (r.TitleLength > 65)
            {
                issues.Add("Title too long (>65 chars)");
                seoScore -= 5;
            }

            if (r.H1Count == 0)
            {
                // No H1 costs 15, and two or more cost 8.
                issues.Add("Missing H1");
                seoScore -= 15;
            }
            else if (r.H1Count > 1)
            {
                issues.Add($"Multiple H1s ({r.H1Count})");
                seoScore -= 8;
            }

            if (r.MetaLength == 0)
            {
                // A meta description of any length from 1 to 160 passes; there is no minimum
                // length.
                issues.Add("Missing meta description");
                seoScore -= 12;
            }
            else if (r.MetaLength > 160)
            {
                issues.Add("Meta description too long (>160)");
                seoScore -= 4;
            }

            // ── Canonical tag analysis ──
            if (string.IsNullOrEmpty(r.CanonicalUrl))
            {
                issues.Add("Missing canonical tag (<link rel=\"canonical\">)");
                seoScore -= 8;  // missing canonical is a real problem for duplicate content
            }
            else if (!r.CanonicalUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && r.IsHttps)
            {
                issues.Add("Insecure canonical tag (HTTP canonical on HTTPS page)");
                seoScore -= 6;
            }
            else if (!Uri.TryCreate(r.CanonicalUrl, UriKind.Absolute, out _))
            {
                issues.Add("Relative canonical tag (should be absolute URL)");
                seoScore -= 4;
            }
            else if (r.HasCanonicalConflict)
            {
                issues.Add("Canonical URL conflict (points to different page)");
                seoScore -= 8;
            }

            // Open Graph
            if (!r.HasOgTags)
            {
                // og:image is checked only when Open Graph tags exist, so a page without any loses
                // 4 points, not 6.
                issues.Add("Missing Open Graph tags (og:title, og:image)");
                seoScore -= 4;
            }
            else if (string.IsNullOrEmpty(r.OgImage))
            {
                issues.Add("og:image missing");
                seoScore -= 2;
            }

            // Twitter Card
            if (!r.HasTwitterCard)
            {
                issues.Add("Missing Twitter Card tags");
                seoScore -= 2;
            }

            // === TECHNICAL PENALTIES ===
            if (!r.IsHttps)
            {
                // The technical checks are independent and add up. Their total can exceed 100,
                // which the clamp below absorbs.
                issues.Add("Not using HTTPS");
                techScore -= 20;
            }
            if (r.HasMixedContent)
            {
                issues.Add("Mixed content (HTTP on HTTPS page)");
                techScore -= 15;
            }
            if (!r.HasViewportMeta)
            {
                issues.Add("Missing viewport meta tag");
                techScore -= 10;
            }
            if (r.IsNoIndex)
            {
                issues.Add("Noindex tag present");
                techScore -= 10;
            }
            if (r.LoadTime > 3.0)
            {
                // LoadTime is in seconds. This check and the TTFB, LCP and CLS checks below use a
                // strict greater-than, so values of exactly 3.0 s, 800 ms, 2.5 s and 0.10 pass.
                issues.Add($"Slow load ({r.LoadTime:F1}s)");
                techScore -= 10;
            }

            // Compression & render-blocking
            if (!r.GzipEnabled)
            {
                issues.Add("No compression detected (gzip/br/deflate)");
                techScore -= 5;
            }
            if (r.HasRenderBlockingResources) 
            { 
                issues.Add("Render-blocking resources detected"); 
                techScore -= 5; 
            }
            if (r.TtfbMs > 800) 
            { 
                issues.Add("High Server Response Time (TTFB > 800ms)"); 
                techScore -= 8; 
            }
            if (r.LcpSec > 2.5) 
            { 
                issues.Add("Poor Largest Contentful Paint (LCP > 2.5s)"); 
                techScore -= 10; 
            }
            if (r.ClsScore > 0.10) 
            { 
                issues.Add("Cumulative Layout Shift detected (CLS > 0.10)"); 
                techScore -= 6; 
            }
            if (r.TotalPayloadBytes > 2_097_152) 
            { 
                // 2_097_152 bytes is 2 × 1024 × 1024.
                issues.Add("Total page payload exceeds 2MB budget"); 
                techScore -= 5; 
            }

            // Schema
            if (!r.HasSchema)
            {
                // Malformed JSON-LD costs more (10) than missing schema (5). It is checked only
                // when schema exists.
                issues.Add("No structured data/schema");
                techScore -= 5;
            }
            else if (r.HasMalformedSchema)
            {
                issues.Add("Malformed JSON-LD schema syntax");
                techScore -= 10;
            }

            // HTML attributes
            if (string.IsNullOrEmpty(r.HtmlLang))
            {
                issues.Add("Missing lang attribute on <html>");
                techScore -= 3;
            }
            if (string.IsNullOrEmpty(r.CharsetMeta))
            {
                issues.Add("Missing charset meta (UTF-8)");
                techScore -= 3;
            }

            // Favicon
            if (!r.HasFavicon)
            {
                issues.Add("Favicon missing");
                techScore -= 3;
            }

            // Large DOM size (performance and memory impact)
            if (r.HasLargeDom) { issues.Add($"Excessive DOM size ({r.DomNodeCount} elements > 1500; high memory/render impact)"); techScore -= 5; }

            // Empty links (keyboard focus trap / unlabeled link)
            if (r.EmptyLinksCount > 0) { issues.Add($"{r.EmptyLinksCount} empty link(s) without anchor text or accessible label"); techScore -= 5; }

            // Unlabeled form controls (WCAG 1.3.1)
            if (r.FormsWithoutLabels > 0) { issues.Add($"{r.FormsWithoutLabels} form control(s) missing <label> or aria-label"); techScore -= 5; }

            // Redirect transparency (collapsed chain / unknown)
            if (r.RedirectCount > 0)
            {
                bool httpToHttps = r.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && r.RedirectChain.Contains("https://");
                issues.Add(httpToHttps
                    ? "⚠️ HTTP→HTTPS redirect — URL should be updated to https:// (" + r.RedirectChain + ")"
                    : "Redirect detected (" + r.RedirectChain + ")");
                techScore -= 6;
            }

            // === CONTENT PENALTIES ===
            if (r.IsThinContent)
            {
                issues.Add($"Thin content ({r.WordCount} words)");
                contentScore -= 25;
            }
            if (r.HasDuplicateContent)
            {
                issues.Add("Duplicate page content detected");
                contentScore -= 20;
            }

            // === IMAGE PENALTIES ===
            if (r.ImagesMissingAlt > 0)
            {
                issues.Add($"{r.ImagesMissingAlt} images missing alt text");
                // Four points per image, capped at 20: three images cost 12, and five or more cost
                // 20.
                contentScore -= Math.Min(20, r.ImagesMissingAlt * 4);
            }
            if (r.LargeImageCount > 0)
            {
                issues.Add($"{r.LargeImageCount} potentially large images");
                contentScore -= 5;
            }
            if (r.ImagesNotWebP > 0)
            {
                issues.Add($"{r.ImagesNotWebP} images not in WebP format");
                contentScore -= 5;
            }
            if (r.ImagesWithoutDimensions > 0)
            {
                issues.Add($"{r.ImagesWithoutDimensions} images missing width/height (CLS risk)");
                contentScore -= 5;
            }

            // === TRUST & E-E-A-T PENALTIES ===
            if ((!r.CrawlDepth.HasValue || r.CrawlDepth <= 1) && !r.HasAboutPageLink && !r.HasContactPageLink && !r.HasPrivacyPolicyLink && !r.HasTermsLink)
            {
                // Only pages with no depth or a depth of 0–1 are checked; that includes orphans,
                // whose depth the graph pass clears. Any one of the four links is enough to pass.
                issues.Add("Missing E-E-A-T trust links (About, Contact, Privacy, or Terms)");
                contentScore -= 5;
            }

            // === URL QUALITY PENALTIES ===
            if (r.HasUrlIssues)
            {
                issues.Add("URL quality issue: " + r.UrlIssueDetail);
                urlQualityScore -= 15;
            }
            if (r.HasDuplicateTitle)
            {
                issues.Add("Duplicate title detected");
                urlQualityScore -= 15;
            }
            if (r.HasDuplicateMeta)
            {
                issues.Add("Duplicate meta description");
                urlQualityScore -= 10;
            }
            if (r.HasPaginationDuplicateTitle)
            {
                issues.Add("Pagination page has duplicate title (add page number to title)");
                urlQualityScore -= 15;
            }
            if (r.HasHeadingHierarchyIssue)
            {
                issues.Add("Heading hierarchy issue: " + r.HeadingHierarchyDetail);
                urlQualityScore -= 10;
            }
            if (r.UnminifiedScripts > 0)
            {
                issues.Add($"{r.UnminifiedScripts} unminified JS file(s) — minify for faster load");
                urlQualityScore -= 5;
            }
            if (r.UnminifiedStyles > 0)
            {
                issues.Add($"{r.UnminifiedStyles} unminified CSS file(s) — minify for faster load");
                urlQualityScore -= 5;
            }
            if (r.TextToHtmlRatio > 0 && r.TextToHtmlRatio < 10)
            {
                // A zero ratio is skipped. Ratios above 0 and below 10 deduct from the content
                // score, not the URL quality score.
                issues.Add($"Low text-to-HTML ratio ({r.TextToHtmlRatioDisplay}) — excessive boilerplate markup");
                contentScore -= 10;
            }
            if (r.HasSchemaValidationErrors && r.SchemaValidationIssues.Count > 0)
            {
                // Only the first validation message goes into the issue text. The penalty needs
                // both the flag and a nonempty list.
                issues.Add($"Schema/JSON-LD validation error: {r.SchemaValidationIssues[0]}");
                techScore -= 8;
            }
            if (r.DisallowedInternalResourcesCount > 0)
            {
                issues.Add($"{r.DisallowedInternalResourcesCount} internal resource(s) blocked by robots.txt");
                techScore -= 5;
            }
            if (r.HasParameterDuplicate)
            {
                issues.Add("Parameter-based duplicate URL (tracking/session parameters — canonicalize or noindex)");
                urlQualityScore -= 10;
            }
            if (r.HasCanonicalConflict && r.IsNoIndex && !r.IsSelfCanonical)
            {
                // This adds to any conflict penalty taken in the canonical chain, so a noindex
                // page with a conflicting canonical can lose 16 SEO points.
                issues.Add("Canonical conflict: noindex page points to different canonical");
                seoScore -= 8;
            }
            // Orphan and sitemap issues carry no score deduction. They only feed the issue text
            // and the severity. Without a sitemap no page is missing from it.
            if (r.IsOrphan)
                issues.Add("Orphan page (not reachable from homepage)");
            if (!r.InSitemap && sitemapUrls?.Count > 0)
                issues.Add("Missing from Sitemap");

            // === JAVASCRIPT RENDERING & ERROR PENALTIES ===
            // Only evaluated when the page ran through the headless-browser fallback (WasJsRendered = true).
            if (r.WasJsRendered)
            {
                // True SPA that returns a blank shell to plain HTTP — Googlebot one-pass indexing failure
                if (r.IsClientSideRenderedOnly)
                {
                    issues.Add("Client-Side SPA without SSR");
                    techScore -= 10;
                }

                // SEO metadata only appears after JS execution — Googlebot sees wrong title/meta/canonical
                if (!string.IsNullOrEmpty(r.HydrationDiffNotes))
                {
                    // The notes are matched case-insensitively against three fixed phrases. Any
                    // match adds one issue and one 15-point deduction, so these phrases must stay
                    // in step with whatever writes HydrationDiffNotes.
                    if (r.HydrationDiffNotes.Contains("Title injected via JS", StringComparison.OrdinalIgnoreCase) ||
                        r.HydrationDiffNotes.Contains("Meta description injected via JS", StringComparison.OrdinalIgnoreCase) ||
                        r.HydrationDiffNotes.Contains("Canonical injected via JS", StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add("SEO Metadata Injected Exclusively via JS");
                        techScore -= 15;
                    }
                }

                // JS framework rendered internal links that are invisible to crawlers without JS execution
                if (r.JsDynamicLinksDiscovered > 0)
                {
                    // The count only has to be positive; the penalty does not grow with the number
                    // of links.
                    issues.Add("Navigation Links Generated Only via JavaScript");
                    techScore -= 5;
                }

                // Runtime JS exceptions block navigation, paywalls, or dynamic links
                if (r.JsConsoleErrorsCount > 0)
                {
                    issues.Add("Fatal JavaScript Console Errors");
                    techScore -= 8;
                }
            }
            else if (!string.IsNullOrEmpty(r.HydrationDiffNotes) &&
                     r.HydrationDiffNotes.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                // Browser timed out before networkidle — content may be incomplete
                issues.Add("Headless Browser Rendering Timeout");
                // Reached only for pages not flagged as JS-rendered whose notes contain "timed
                // out".
                techScore -= 15;
            }

            // Clamping keeps stacked penalties from going below zero: technical findings totalling
            // 110 points leave TechnicalScore at 0.
            r.PageSeoScore = Math.Clamp(seoScore, 0, 100);
            r.TechnicalScore = Math.Clamp(techScore, 0, 100);
            r.ContentScore = Math.Clamp(contentScore, 0, 100);
            r.UrlQualityScore = Math.Clamp(urlQualityScore, 0, 100);

            // Weight combination of the 4 granular page scores
            int combinedScore = (int)Math.Round((r.PageSeoScore * 0.35) + (r.TechnicalScore * 0.30) + (r.ContentScore * 0.25) + (r.UrlQualityScore * 0.10));
            // The weights 0.35, 0.30, 0.25 and 0.10 sum to 1, so the result stays within 0–100.
            // Sub-scores of 80, 70, 100 and 85 give 28 + 21 + 25 + 8.5 = 82.5, which Math.Round
            // rounds to the even 82.
            r.HealthScore = Math.Clamp(combinedScore, 0, 100);

            // Issue text is normalized and deduplicated case-insensitively before the newline
            // join. The emptiness test above and the severity checks below use the raw list.
            r.Issues = issues.Count == 0 ? "No issues" : string.Join("\n", issues.Select(NormalizeIssue).Distinct(StringComparer.OrdinalIgnoreCase));



            // Severity assignment (includes broken internal links)
            if (r.StatusCode == 404 || r.StatusCode == 410 || r.StatusCode >= 500 || r.StatusCode == 0 ||
                !r.AuditEligible || r.BrokenInternalLinks > 0)
            {
                // A status of 404, 410, 500 or above, a status of 0, or any broken internal link
                // makes the page Critical whatever its issues say.
                r.Severity = "Critical";
            }
            else if (issues.Count == 0)
            {
                r.Severity = "OK";
            }
            else
            {
                // Find most severe recommendation level
                bool hasCrit = issues.Any(iss => GetIssueSeverity(iss) == "Critical");
                bool hasWarn = issues.Any(iss => GetIssueSeverity(iss) == "Warning");
                bool hasNotice = issues.Any(iss => GetIssueSeverity(iss) == "Notice");

                // The highest level GetIssueSeverity reports over all raw issues wins. If no issue
                // maps to any of the three levels, the page is OK.
                r.Severity = hasCrit ? "Critical" : hasWarn ? "Warning" : hasNotice ? "Notice" : "OK";
            }
        }
    }
}
