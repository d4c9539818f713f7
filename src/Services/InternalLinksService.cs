/*
 * Extracts anchor links from a crawled page's HTML into link records, then summarizes such
 * records: how anchor texts are distributed, and which known pages lack inbound or outbound
 * internal links. The caller gathers ExtractLinksFromHtml results across pages and passes the
 * combined set to the other two methods; the class holds no state. Orphan and dead-end detection
 * compares URL strings case-insensitively, so known URLs must match the trimmed TargetUrl form
 * (scheme, host, port and path only).
 */
using System.Collections.Generic;
using System.Linq;
using System;
using SEOTool.Models;
using HtmlAgilityPack;

namespace SEOTool.Services
{
    public static class InternalLinksService
    {
        /// <summary>
        /// Parses HTML content of a single crawled page to extract all outbound link references coordinates.
        /// </summary>
        public static List<InternalLinkItem> ExtractLinksFromHtml(string sourceUrl, string html, Uri baseSiteUri)
        {
            var links = new List<InternalLinkItem>();
            if (string.IsNullOrWhiteSpace(html)) return links;

            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);

            var nodes = doc.DocumentNode.SelectNodes("//a[@href]");
            if (nodes == null) return links;

            foreach (var node in nodes)
            {
                string rawHref = node.GetAttributeValue("href", "").Trim();
                // Fragment-only, script, mail and phone links are dropped before resolution; these
                // prefix checks match exact case only.
                if (string.IsNullOrWhiteSpace(rawHref) || rawHref.StartsWith("#") || rawHref.StartsWith("javascript:") || 
                    rawHref.StartsWith("mailto:") || rawHref.StartsWith("tel:")) continue;

                if (Uri.TryCreate(Uri.TryCreate(sourceUrl, UriKind.Absolute, out var pageUri) ? pageUri : baseSiteUri, rawHref, out var resolvedUri))
                {
                    // Query and fragment are cut off, so /p?x=1#top and /p count as the same
                    // target.
                    string normalizedTarget = resolvedUri.GetLeftPart(UriPartial.Path);
                    bool isInternal = string.Equals(resolvedUri.Host, baseSiteUri.Host, StringComparison.OrdinalIgnoreCase);
                    
                    string rel = node.GetAttributeValue("rel", "").ToLowerInvariant();
                    bool isNofollow = rel.Contains("nofollow");
                    bool isSponsored = rel.Contains("sponsored");
                    bool isUgc = rel.Contains("ugc");
                    // Only nofollow or sponsored clear IsFollow; ugc alone leaves a link followed.
                    // The rel checks are substring matches on the whole lowercased value.
                    bool isFollow = !isNofollow && !isSponsored;

                    string anchor = node.InnerText?.Trim() ?? "";
                    // Image-only and empty links share this placeholder, so they form one group in
                    // the anchor distribution.
                    if (string.IsNullOrWhiteSpace(anchor)) anchor = "[No Text / Image Anchor]";

                    links.Add(new InternalLinkItem
                    {
                        SourceUrl = sourceUrl,
                        TargetUrl = normalizedTarget,
                        AnchorText = anchor,
                        IsInternal = isInternal,
                        IsFollow = isFollow,
                        IsNofollow = isNofollow,
                        IsSponsored = isSponsored,
                        IsUgc = isUgc,
                        StatusCode = 200, // assume 200 by default as visited node
                        ClickDepth = 1
                    });
                }
            }

            return links;
        }

        /// <summary>
        /// Analyzes aggregate anchor text distribution: occurrences, unique targets and share of all links.
        /// </summary>
        public static List<LinkAnchorStat> ComputeAnchorDistribution(IEnumerable<InternalLinkItem> links)
        {
            var stats = new List<LinkAnchorStat>();
            // Grouping is case-sensitive after trimming, so "Home" and "home" are separate
            // anchors.
            var anchorGroups = links
                .GroupBy(l => l.AnchorText.Trim())
                .Select(g => new
                {
                    Anchor = g.Key,
                    Count = g.Count(),
                    Targets = g.Select(l => l.TargetUrl).Distinct().Count()
                })
                .OrderByDescending(x => x.Count)
                .ToList();

            int total = links.Count();
            if (total == 0) return stats;

            // Only the 100 most frequent anchors are kept, so percentages may sum to less than
            // 100; 3 of 40 links gives 7.5.
            foreach (var group in anchorGroups.Take(100))
            {
                stats.Add(new LinkAnchorStat
                {
                    AnchorText = group.Anchor,
                    Occurrences = group.Count,
                    UniqueTargets = group.Targets,
                    Percentage = Math.Round((double)group.Count / total * 100.0, 1)
                });
            }

            return stats;
        }

        /// <summary>
        /// Splits sites into orphaned targets (pages with zero inbound link references)
        /// and dead-end leaf nodes (pages with zero outbound link directives).
        /// </summary>
        public static (List<string> orphanPages, List<string> deadEndPages) IdentifyOrphanAndDeadEndPages(
            IEnumerable<string> allKnownUrls, IEnumerable<InternalLinkItem> allLinks)
        {
            // Only internal links count, on both the inbound and outbound side.
            var targetedUrls = new HashSet<string>(allLinks.Where(l => l.IsInternal).Select(l => l.TargetUrl), StringComparer.OrdinalIgnoreCase);
            var sourcedUrls = new HashSet<string>(allLinks.Where(l => l.IsInternal).Select(l => l.SourceUrl), StringComparer.OrdinalIgnoreCase);

            var orphans = new List<string>();
            var deadEnds = new List<string>();

            foreach (var url in allKnownUrls)
            {
                if (!targetedUrls.Contains(url)) orphans.Add(url);
                // A page can appear in both lists when no internal link points to it or leaves it.
                if (!sourcedUrls.Contains(url)) deadEnds.Add(url);
            }

            return (orphans, deadEnds);
        }
    }
}
