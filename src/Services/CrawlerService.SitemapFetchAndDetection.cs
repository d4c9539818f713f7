/*
 * Collects a site's page URLs from its sitemaps and provides the checks that run over a finished
 * list of SiteAuditResult records. URLs are gathered by trying sitemap paths listed in robots.txt,
 * then a fixed list of common paths, and parsing each response recursively through sitemap index
 * files. Every URL is stored through NormalizeUrl in www and non-www forms. The detection passes
 * use the same NormalizeUrl to match pages, links and canonicals. They record findings through
 * AddIssue, which uses NormalizeIssue to merge wording variants into a newline-separated Issues
 * string without repeats.
 */
using HtmlAgilityPack;
using SEOTool.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.IO.Compression;

namespace SEOTool.Services;

public partial class CrawlerService
{
    // -----------------------------------------------------------------------
    // SITEMAP FETCH — discovers ALL sitemap types
    // -----------------------------------------------------------------------
    public async Task<(HashSet<string> Urls, string RawXml, string TempFile)> FetchSitemapFullAsync(string baseUrl)
    {
        // Case-insensitive, although NormalizeUrl already lowercases everything, so duplicates
        // from several sitemaps or URL variants collapse to one entry.
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var xmlSb = new System.Text.StringBuilder();
        var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");

        var candidates = new[] {
            "/sitemap.xml", "/sitemap_index.xml", "/sitemap/sitemap.xml", "/sitemap/index.xml", 
            "/sitemaps/sitemap.xml", "/sitemap-index.xml", "/sitemap1.xml", "/post-sitemap.xml", "/page-sitemap.xml"
        };

        // Check robots.txt for sitemap definitions
        try
        {
            // robots.txt is always read from the host root. Any failure here, whether network,
            // parsing or a missing file, lands in the empty catch and leaves only the default
            // candidates.
            var resp = await _httpClient.GetAsync(new Uri(baseUri, "/robots.txt").ToString());
            var robotsTxt = await ReadResponseStringAsync(resp);
            var foundSitemaps = robotsTxt.Split('\n')
                .Where(l => l.Trim().StartsWith("Sitemap:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Trim().Substring("Sitemap:".Length).Trim())
                .Where(u => !string.IsNullOrEmpty(u))
                .Select(u => {
                    Uri.TryCreate(u, UriKind.Absolute, out var uri);
                    return uri?.PathAndQuery;
                })
                .Where(p => p != null)
                .ToList();

            // robots.txt entries go first so they are tried before the guesses. Distinct removes a
            // robots path that repeats a default.
            candidates = foundSitemaps.Concat(candidates).Distinct().ToArray();
        }
        catch { }

        string tempFile = "";
        bool found = false;
        // Candidates are tried in order until one yields at least one page URL, counting pages
        // found in its child sitemaps. A candidate that answers 200 but yields no pages does not
        // stop the loop.
        foreach (var path in candidates)
        {
            if (found) break; // FIRST WIN: If we found a valid sitemap, don't go around in circles fetching duplicates of others
            try
            {
                // Entries starting with "http" are fetched as given. Everything else is resolved
                // against baseUri.
                var url = path.StartsWith("http") ? path : new Uri(baseUri, path).ToString();
                var r = await _httpClient.GetAsync(url);
                // Non-success responses and thrown exceptions both just move on to the next
                // candidate.
                if (!r.IsSuccessStatusCode) continue;
                var xml = await ReadResponseStringAsync(r);
                
                // The body is appended before parsing, so the raw text includes every successful
                // response in loop order, including ones that produced no URLs.
                xmlSb.AppendLine(xml);
                // The return value counts page loc entries, including those in nested sitemaps,
                // not new set members.
                int total = await ParseSitemapXmlAsync(xml, baseUri, urls, 0);
                if (total > 0) found = true;
            }
            catch {}
        }

        string rawXml = xmlSb.ToString();
        if (!string.IsNullOrEmpty(rawXml)) {
            // The file name is built from the host with dots replaced, so a later run for the same
            // host overwrites it. When no body was read, nothing is written and tempFile stays
            // empty.
            tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "seotool_sitemap_" + baseUri.Host.Replace('.', '_') + ".xml");
            try { System.IO.File.WriteAllText(tempFile, rawXml, System.Text.Encoding.UTF8); } catch { }
        }

        return (urls, rawXml, tempFile);
    }

    // -----------------------------------------------------------------------
    // SITEMAP PARSER — recursive, handles sitemap indexes
    // -----------------------------------------------------------------------
    private async Task<int> ParseSitemapXmlAsync(string xml, Uri baseUri, HashSet<string> urls, int depth)
    {
        // The guard stops recursion once depth passes 4, so the top file plus at most four nested
        // index levels are read. Empty text counts as zero URLs.
        if (depth > 4 || string.IsNullOrWhiteSpace(xml)) return 0;
        int count = 0;

        var sitemapLocs = new List<string>(); // child sitemap <loc>s

        try
        {
            // With DTDs prohibited, a document containing a DOCTYPE throws, and parsing falls
            // through to the regex fallback below.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true, IgnoreWhitespace = true, Async = true };
            using var reader = XmlReader.Create(new System.IO.StringReader(xml), settings);
            // While true, the reader is inside a sitemap element of an index file, and any loc
            // read there is treated as a child sitemap rather than a page.
            bool inSitemapTag = false;
            string rootNs = null;

            while (await reader.ReadAsync())
            {
                if (reader.NodeType != XmlNodeType.Element) 
                {
                    if (reader.NodeType == XmlNodeType.EndElement && string.Equals(reader.LocalName, "sitemap", StringComparison.OrdinalIgnoreCase))
                        inSitemapTag = false;
                    continue;
                }

                // The namespace of the first element, the root, becomes the reference. A loc
                // element from a different namespace, as used by sitemap extensions, is skipped by
                // the check below.
                rootNs ??= reader.NamespaceURI;
                var ln = reader.LocalName;
                if (string.Equals(ln, "sitemap", StringComparison.OrdinalIgnoreCase))
                {
                    inSitemapTag = true;
                    continue;
                }

                if (string.Equals(ln, "loc", StringComparison.OrdinalIgnoreCase) && reader.NamespaceURI == rootNs)
                {
                    // Reading the element content moves the reader past the loc end tag, so the
                    // next ReadAsync continues after it.
                    var val = (await reader.ReadElementContentAsStringAsync())?.Trim();
                    if (string.IsNullOrEmpty(val)) continue;

                    if (inSitemapTag || val.EndsWith(".xml",StringComparison.OrdinalIgnoreCase) || val.EndsWith(".xml.gz",StringComparison.OrdinalIgnoreCase))
                    {
                        sitemapLocs.Add(val); // it's a child sitemap pointer
                    }
                    else
                    {
                        // It's a direct URL! Immediately store it so we don't rely on fragile XML tree mapping for clean URLs.
                        AddUrlVariants(urls, val);
                        // The count grows once per page entry even when all its variants were
                        // already in the set.
                        count++;
                    }
                }
            }
        }
        catch 
        {
            // FALLBACK TO RAW REGEX IF RAW XML IS BROKEN/MALFORMED (e.g. missing closing tags)
            try {
                // The regex matches only unprefixed loc tags. With no element context,
                // classification relies on the file extension alone. Entries the XML reader
                // handled before it failed stay in the set and sitemapLocs, and this pass scans
                // the whole text again.
                foreach (Match lm in Regex.Matches(xml, @"<loc>(.*?)</loc>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    var loc = lm.Groups[1].Value.Trim();
                    if (string.IsNullOrEmpty(loc)) continue;
                    
                    if (loc.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || loc.EndsWith(".xml.gz", StringComparison.OrdinalIgnoreCase))
                    {
                        sitemapLocs.Add(loc);
                    }
                    else
                    {
                        AddUrlVariants(urls, loc);
                        count++;
                    }
                }
            } catch {}
        }

        if (sitemapLocs.Count > 0)
        {
            // Child sitemaps are fetched one after another, after the whole parent is read. Each
            // address is taken as written, without resolving against baseUri, and case-insensitive
            // duplicates are fetched once.
            foreach (var childLoc in sitemapLocs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var r = await _httpClient.GetAsync(childLoc);
                    if (!r.IsSuccessStatusCode) continue;
                    var childXml = await ReadResponseStringAsync(r);
                    // Child page counts add to this level's total, which is how the caller's
                    // "found" test sees pages that appear only in nested files.
                    count += await ParseSitemapXmlAsync(childXml, baseUri, urls, depth + 1);
                }
                catch { }
            }
        }

        return count;
    }

    private static void AddUrlVariants(HashSet<string> set, string raw)
    {
        set.Add(NormalizeUrl(raw));
        set.Add(NormalizeUrl(raw.Replace("://www.", "://"))); // strip www variant
        if (!raw.Contains("://www."))
            set.Add(NormalizeUrl(raw.Replace("://", "://www.")));  // add www variant
    }

    /// <summary>
    /// Same discovery as FetchSitemapFullAsync, so it also writes the temp file, but returns only
    /// the URL set.
    /// </summary>
    public async Task<HashSet<string>> FetchSitemapUrlsAsync(string baseUrl)
    {
        var result = await FetchSitemapFullAsync(baseUrl);
        return result.Urls;
    }
    // -----------------------------------------------------------------------
    // NORMALIZE — strip fragment, force https
    // -----------------------------------------------------------------------
    public static string NormalizeUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        // The whole URL is lowercased, path and query included, so "/Page" and "/page" become one
        // key. Trailing slashes are not touched, so "/a" and "/a/" stay distinct.
        url = url.Trim().ToLowerInvariant();
        // Never normalize localhost to https — that's for local auditing only
        // Remove fragment
        int hashIdx = url.IndexOf('#');
        if (hashIdx >= 0) url = url[..hashIdx];
        // Normalize http → https
        if (url.StartsWith("http://"))
        {
            // Loopback hosts keep plain http. Every other http URL is rewritten to https so scheme
            // differences do not split matches.
            var rest = url["http://".Length..];
            // Don't convert localhost or 127.0.0.1 to https
            if (!rest.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) &&
                !rest.StartsWith("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                !rest.StartsWith("[::1]", StringComparison.OrdinalIgnoreCase))
                url = "https://" + rest;
        }
        return url;
    }

    // -----------------------------------------------------------------------
    // NORMALIZE ISSUE STRING — merge duplicate variants
    // -----------------------------------------------------------------------
    public static string NormalizeIssue(string raw)
    {
        // The checks run in order, and the first match wins. Sitemap wording is tested before the
        // performance keywords, and the pipe-suffix trim runs only when nothing above matched.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var issue = raw.Trim();
        var lower = issue.ToLowerInvariant();

        // Unify sitemap variants — exact issue names, NEVER append URL
        if (lower.StartsWith("url not found in sitemap") || (lower.Contains("missing from sitemap") && !issue.Equals("Missing from Sitemap", StringComparison.OrdinalIgnoreCase)))
            return "Missing from Sitemap";
        // Any text mentioning "orphan in sitemap" collapses to the fixed label. An exact match
        // falls through and is returned trimmed.
        if (lower.Contains("orphan in sitemap") && !issue.Equals("Orphan in Sitemap", StringComparison.OrdinalIgnoreCase))
            return "Orphan in Sitemap";
        // Unify performance variants
        if (lower.Contains("ttfb"))
            return "High Server Response Time (TTFB > 800ms)";
        // Performance texts map to fixed labels regardless of the measured value. For example,
        // "LCP: 3.1s on mobile" becomes "Poor Largest Contentful Paint (LCP > 2.5s)".
        if (lower.Contains("largest contentful paint") || lower.Contains("lcp >") || lower.Contains("lcp:"))
            return "Poor Largest Contentful Paint (LCP > 2.5s)";
        if (lower.Contains("cumulative layout shift") || lower.Contains("cls >") || lower.Contains("cls:"))
            return "Cumulative Layout Shift detected (CLS > 0.10)";
        if (lower.Contains("payload") && lower.Contains("2mb"))
            return "Total page payload exceeds 2MB budget";
        // Strip common URL suffixes for other issues (never touch sitemap ones above)
        int pipeIdx = issue.IndexOf('|');
        // A pipe at index 0 is ignored. The suffix includes the pipe itself. "Broken anchor | link
        // to /x" becomes "Broken anchor" because the suffix mentions "link".
        if (pipeIdx > 0)
        {
            var suffix = issue[pipeIdx..].ToLowerInvariant();
            if (suffix.Contains("orphan") || suffix.Contains("sitemap") || suffix.Contains("link"))
                issue = issue[..pipeIdx].Trim();
        }
        return issue;
    }

    public static void AddIssue(SiteAuditResult r, string issue)
    {
        if (r == null || string.IsNullOrWhiteSpace(issue)) return;
        var normalized = NormalizeIssue(issue);
        if (string.IsNullOrEmpty(normalized)) return;

        // The "No issues" placeholder is replaced rather than appended to.
        if (string.IsNullOrEmpty(r.Issues) || r.Issues == "No issues")
        {
            r.Issues = normalized;
        }
        else
        {
            // Existing lines are normalized again before comparing, so older entries stored in
            // another wording still block a duplicate. The comparison ignores case, so "duplicate
            // title detected" is not added next to "Duplicate title detected".
            var existing = r.Issues.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                   .Select(NormalizeIssue)
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(normalized))
                r.Issues = r.Issues.TrimEnd() + "\n" + normalized;
        }
    }

    // -----------------------------------------------------------------------
    // Duplicate detection via GROUP BY
    // -----------------------------------------------------------------------
    public void DetectDuplicates(System.Collections.Generic.IList<SiteAuditResult> results)
    {
        // Only count real content pages (200 status, not error pages)
        var realPages = results.Where(r => r.AuditEligible && r.StatusCode == 200).ToList();

        // Duplicate titles — exact same title on 2+ pages
        foreach (var g in realPages
            .Where(r => !string.IsNullOrEmpty(r.Title))
            .GroupBy(r => r.Title.ToLower().Trim())
            .Where(g => g.Count() > 1))
        {
            // Every page in a group is flagged, including the first one seen. Titles are matched
            // after lowercasing and trimming, and only 200-status, audit-eligible pages take part.
            foreach (var r in g) { r.HasDuplicateTitle = true; AddIssue(r, "Duplicate title detected"); }
        }

        // Duplicate metas — same meta description on 2+ pages
        foreach (var g in realPages
            .Where(r => !string.IsNullOrEmpty(r.MetaDescription))
            .GroupBy(r => r.MetaDescription.ToLower().Trim())
            .Where(g => g.Count() > 1))
        {
            // Same grouping rule as titles, applied to meta descriptions.
            foreach (var r in g) { r.HasDuplicateMeta = true; AddIssue(r, "Duplicate meta description"); }
        }

        // Pagination duplicate titles
        var nonPaginationTitles = new HashSet<string>(
            realPages.Where(r => !r.IsPaginationPage && !string.IsNullOrEmpty(r.Title))
                     .Select(r => r.Title.ToLower().Trim()), StringComparer.OrdinalIgnoreCase);
        // A pagination page is flagged only when its title equals the title of some non-pagination
        // page. Two pagination pages sharing a title are not compared with each other here.
        foreach (var r in realPages.Where(r => r.IsPaginationPage && !string.IsNullOrEmpty(r.Title)))
        {
            // Only the pagination page gets the flag and issue; the matching normal page is left
            // unchanged.
            if (nonPaginationTitles.Contains(r.Title.ToLower().Trim()))
            { r.HasPaginationDuplicateTitle = true; AddIssue(r, "Pagination page has duplicate title (add page number to title)"); }
        }

        // Parameter duplicates — same page different params, both indexed
        foreach (var g in realPages
            .Where(r => r.HasParameters)
            .GroupBy(r => { try { return new Uri(r.Url).AbsolutePath.TrimEnd('/').ToLowerInvariant(); } catch { return r.Url.ToLowerInvariant(); } })
            .Where(g => g.Count() > 1))
        {
            // Only pages that themselves carry parameters are grouped by path, so "/shop?a=1" and
            // "/shop?b=2" are both flagged, while a plain "/shop" takes no part. This pass sets a
            // flag but adds no issue text. A URL that fails to parse is grouped by its full
            // lowercased text.
            foreach (var r in g) r.HasParameterDuplicate = true;
        }

        // TRUE duplicate pages — same title AND same H1 = literally the same page
        // (not just same SEO title template like "Product | Site")
        foreach (var g in realPages
            .Where(r => !string.IsNullOrEmpty(r.Title) && !string.IsNullOrEmpty(r.H1Texts))
            .GroupBy(r => (Title: r.Title.Trim().ToLowerInvariant(), H1: r.H1Texts.Trim().ToLowerInvariant()))
            .Where(g => g.Count() > 1))
        {
            // Only flag if the URLs are actually different paths (not just params)
            var urlPaths = g.Select(r => { try { return new Uri(r.Url).AbsolutePath.TrimEnd('/').ToLowerInvariant(); } catch { return r.Url; } }).ToList();
            // Groups whose members share one path, differing only in query, are not flagged.
            if (urlPaths.Distinct().Count() > 1) // genuinely different paths
            {
                // When at least two paths differ, every member is flagged, including ones that
                // share a path with another member. No issue text is added.
                foreach (var r in g) r.HasTrueDuplicatePage = true;
            }
        }
    }

    // -----------------------------------------------------------------------
    // Broken internal link detection (via HashSet lookup)
    // -----------------------------------------------------------------------
    public void DetectBrokenInternalLinks(System.Collections.Generic.IList<SiteAuditResult> results)
    {
        // Build lookup: normalized URL → status code
        var lookup = new System.Collections.Generic.Dictionary<string, int>(
            results.Count, StringComparer.OrdinalIgnoreCase);

        // The first result for each normalized URL decides the status used in the lookup.
        foreach (var r in results)
        {
            var norm = NormalizeUrl(r.Url);
            if (!string.IsNullOrEmpty(norm) && !lookup.ContainsKey(norm))
                lookup[norm] = r.StatusCode;
        }

        foreach (var r in results)
        {
            int brokenCount = 0;
            // Targets not present among the crawled results are ignored. Only 404 and 410 count as
            // broken, and repeated links to the same dead URL each add one.
            if (r.OutboundInternalLinkTargets != null && r.OutboundInternalLinkTargets.Count > 0)
            {
                foreach (var target in r.OutboundInternalLinkTargets)
                {
                    var norm = NormalizeUrl(target);
                    if (lookup.TryGetValue(norm, out int statusCode))
                    {
                        if (statusCode == 404 || statusCode == 410)
                            brokenCount++;
                    }
                }
            }

            // The count is overwritten on every call, so a page with no broken links is reset to
            // 0.
            r.BrokenInternalLinks = brokenCount;
            if (brokenCount > 0)
            {
                AddIssue(r, $"🔗 {brokenCount} broken internal link(s)");
                // Severity is overwritten to Critical whatever it was before.
                r.Severity = "Critical";
            }
        }
    }

    // -----------------------------------------------------------------------
    // Canonical conflict detection
    // -----------------------------------------------------------------------
    public void DetectCanonicalIssues(System.Collections.Generic.IList<SiteAuditResult> results)
    {
        // Build lookup: normalized URL → audit result
        var lookup = new System.Collections.Generic.Dictionary<string, SiteAuditResult>(
            results.Count, StringComparer.OrdinalIgnoreCase);

        // As in the broken-link pass, the first result for a normalized URL is the one canonicals
        // resolve to.
        foreach (var r in results)
        {
            var norm = NormalizeUrl(r.Url);
            if (!string.IsNullOrEmpty(norm) && !lookup.ContainsKey(norm))
                lookup[norm] = r;
        }

        foreach (var r in results)
        {
            // Pages with no canonical, or already marked self-canonical, are skipped.
            // IsSelfCanonical must therefore be set before this runs.
            if (string.IsNullOrEmpty(r.CanonicalUrl) || r.IsSelfCanonical) continue;

            var canonicalNorm = NormalizeUrl(r.CanonicalUrl);
            // A canonical pointing outside the crawled set is not judged. The dead-status test
            // comes first, so a 404 page that is also noindex reports only the dead-URL issue.
            if (lookup.TryGetValue(canonicalNorm, out var target))
            {
                if (target.StatusCode == 404 || target.StatusCode == 410)
                {
                    r.HasCanonicalConflict = true;
                    AddIssue(r, $"Canonical points to dead URL ({target.StatusCode})");
                }
                else if (target.IsNoIndex)
                {
                    r.HasCanonicalConflict = true;
                    AddIssue(r, "Canonical points to a noindex page");
                }
            }
        }
    }

    // -----------------------------------------------------------------------
    // Group duplicate titles for UI grouping
    // -----------------------------------------------------------------------
    public System.Collections.Generic.List<(string Title, System.Collections.Generic.List<string> Urls)> GetDuplicateTitles(
        System.Collections.Generic.IList<SiteAuditResult> results)
    {
        // This builds the same population as DetectDuplicates but groups with a case-insensitive
        // comparer on the trimmed title. The key keeps the case of the first page in each group.
        // Largest groups come first for display.
        return results
            .Where(r => r.AuditEligible && r.StatusCode == 200 && !string.IsNullOrEmpty(r.Title))
            .GroupBy(r => r.Title.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => (Title: g.Key, Urls: g.Select(r => r.Url).ToList()))
            .OrderByDescending(x => x.Urls.Count)
            .ToList();
    }

    /// <summary>
    /// Mirrors GetDuplicateTitles for meta descriptions, with the same filter, case-insensitive
    /// grouping and largest-first ordering.
    /// </summary>
    public System.Collections.Generic.List<(string Meta, System.Collections.Generic.List<string> Urls)> GetDuplicateMetas(
        System.Collections.Generic.IList<SiteAuditResult> results)
    {
        return results
            .Where(r => r.AuditEligible && r.StatusCode == 200 && !string.IsNullOrEmpty(r.MetaDescription))
            .GroupBy(r => r.MetaDescription.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => (Meta: g.Key, Urls: g.Select(r => r.Url).ToList()))
            .OrderByDescending(x => x.Urls.Count)
            .ToList();
    }
}
