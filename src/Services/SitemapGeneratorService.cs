/*
 * Produces sitemaps in three formats, either from a live crawl or from stored audit results, and
 * both routes end in Build. CrawlAndGenerateAsync runs a breadth-first crawl without automatic
 * redirects. It may first load robots.txt, then fetches pages through FetchAsync, records
 * redirects and exclusions, and queues same-origin links, with a set of normalised URLs preventing
 * repeats. GenerateFromAuditResultsAsync applies the same ExclusionReason rules to SiteAuditResult
 * rows and merges in image URLs saved for the session. Build turns the included entries into XML
 * with the image extension, a plain URL list and a simple HTML page, together with counts and the
 * elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Builds XML, TXT and HTML sitemaps of a site's indexable pages, either by crawling the live
    /// site (or a local development server) itself, or from a finished audit's results. Pages that
    /// answer other than 200, carry noindex, point their canonical elsewhere or are disallowed by
    /// robots.txt are left out with their reason.
    /// </summary>
    public class SitemapGeneratorService
    {
        /// <summary>
        /// The sitemap namespace and the image-sitemap namespace. The image one is declared on
        /// urlset with the image prefix.
        /// </summary>
        private static readonly XNamespace SitemapNs = "http://www.sitemaps.org/schemas/sitemap/0.9";
        private static readonly XNamespace ImageNs = "http://www.google.com/schemas/sitemap-image/1.1";

        /// <summary>
        /// Automatic redirects are off, so the crawl sees each 3xx answer, records the redirecting
        /// URL as excluded and follows the Location itself.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// True for localhost, loopback and private-network (LAN) addresses; the URL may lack a
        /// scheme (localhost:3000, 127.0.0.1, 192.168.1.20:8080).
        /// </summary>
        public static bool IsLocalhostOrLoopback(string url)
        {
            // Null or blank input is never local.
            if (string.IsNullOrWhiteSpace(url)) return false;
            string candidate = url.Trim();
            if (!candidate.Contains("://")) candidate = "http://" + candidate;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return false;

            // Uri.Host keeps IPv6 literals in brackets, as in [::1]; they are stripped so
            // IPAddress.TryParse accepts them.
            string host = uri.Host.Trim('[', ']');
            // Names ending in .localhost or .local count as local without any lookup.
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            // Other names are not resolved, so a host name is never treated as local even if it
            // points to a LAN address.
            if (!IPAddress.TryParse(host, out var ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            // IPv6 loopback was caught just above; link-local, site-local and unique-local
            // addresses also count as local.
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;

            byte[] b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// Crawls the site from <paramref name="url"/> by its internal links (same host and port),
        /// reporting each page as (current url, included, excluded). Throws
        /// OperationCanceledException when <paramref name="ct"/> is cancelled.
        /// </summary>
        public async Task<SitemapGenResult> CrawlAndGenerateAsync(string url, SitemapGenOptions options, Action<string, int, int> progress, CancellationToken ct)
        {
            // Timed for the result's DurationSeconds.
            var sw = Stopwatch.StartNew();
            bool isLocal = IsLocalhostOrLoopback(url);
            string start = url.Trim();
            if (!start.Contains("://")) start = (isLocal ? "http://" : "https://") + start;
            // Input that still cannot be parsed throws UriFormatException to the caller.
            var startUri = new Uri(start);

            // Starts as a fresh rule set, which is replaced only when robots.txt answers 200.
            RobotsTxtRules robots = new RobotsTxtRules();
            if (options.RespectRobotsTxt)
            {
                // Resolving "/robots.txt" against the start URI keeps its scheme and authority but
                // drops its path.
                var robotsText = await FetchAsync(new Uri(startUri, "/robots.txt"), ct).ConfigureAwait(false);
                if (robotsText.Status == 200) robots = RobotsTxtRules.Parse(robotsText.Body);
            }

            var included = new List<SitemapUrlEntry>();
            var excluded = new List<SitemapExcludedEntry>();
            // Seeded with the start page so that links back to it are not queued again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Normalize(startUri.AbsoluteUri) };
            var queue = new Queue<Uri>();
            queue.Enqueue(startUri);
            int fetched = 0;

            // MaxPages caps fetches, not queue entries. URLs blocked by robots are dequeued
            // without counting, so more entries than MaxPages can be reported.
            while (queue.Count > 0 && fetched < options.MaxPages)
            {
                // Cancellation is checked once per page here, and FetchAsync also passes the token
                // to each request.
                ct.ThrowIfCancellationRequested();
                var pageUri = queue.Dequeue();
                string pageUrl = pageUri.AbsoluteUri;
                progress?.Invoke(pageUrl, included.Count, excluded.Count);

                // Checked before fetching, so disallowed pages cost no request. PathAndQuery
                // includes the query string.
                if (robots.IsDisallowed(pageUri.PathAndQuery))
                {
                    excluded.Add(new SitemapExcludedEntry { Url = pageUrl, Reason = "Blocked by robots.txt" });
                    continue;
                }

                var page = await FetchAsync(pageUri, ct).ConfigureAwait(false);
                // Every fetch counts, including network failures that come back as status 0.
                fetched++;

                // Location is resolved against the page, so relative redirects work. The target
                // goes through Follow, which drops other origins and URLs already seen.
                if (page.Status >= 300 && page.Status < 400 && Uri.TryCreate(pageUri, page.Location, out var target))
                {
                    excluded.Add(new SitemapExcludedEntry { Url = pageUrl, Reason = $"Redirect ({page.Status}) to {target.AbsoluteUri}" });
                    Follow(target);
                    continue;
                }
                // A 200 answer that is not HTML is left out unparsed. Other non-200 answers fall
                // through to ExclusionReason as "HTTP n".
                if (page.Status == 200 && !page.IsHtml)
                {
                    excluded.Add(new SitemapExcludedEntry { Url = pageUrl, Reason = "Not an HTML page" });
                    continue;
                }

                var doc = new HtmlDocument();
                doc.LoadHtml(page.Body ?? "");
                // The first meta tag with name exactly 'robots' is joined with the X-Robots-Tag
                // header, so one Contains test covers both. For example, content "index" plus the
                // header "noindex" counts as noindex.
                string metaRobots = (doc.DocumentNode.SelectSingleNode("//meta[@name='robots']")?.GetAttributeValue("content", "") ?? "") + "," + page.RobotsHeader;
                bool noindex = metaRobots.Contains("noindex", StringComparison.OrdinalIgnoreCase);
                string canonical = doc.DocumentNode.SelectSingleNode("//link[@rel='canonical']")?.GetAttributeValue("href", "") ?? "";
                // A relative canonical is made absolute against the page; one that cannot be
                // resolved stays as written.
                if (canonical != "" && Uri.TryCreate(pageUri, canonical, out var canonicalUri)) canonical = canonicalUri.AbsoluteUri;
                // A page with no canonical counts as self-canonical. The comparison ignores
                // fragment, trailing slash and case, so /Page/ matches /page.
                bool selfCanonical = canonical == "" || Normalize(canonical) == Normalize(pageUrl);

                // robotsBlocked is passed as false because blocked URLs were already excluded
                // before the fetch.
                string? reason = ExclusionReason(page.Status, noindex, false, canonical, selfCanonical);
                if (reason != null) excluded.Add(new SitemapExcludedEntry { Url = pageUrl, Reason = reason });
                else
                {
                    // The title is HTML-decoded and trimmed. Image sources are made absolute and
                    // de-duplicated, and any that cannot be resolved are dropped.
                    included.Add(new SitemapUrlEntry
                    {
                        Url = pageUrl,
                        Title = WebUtility.HtmlDecode(doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "").Trim(),
                        LastModified = page.LastModified,
                        ImageUrls = (doc.DocumentNode.SelectNodes("//img[@src]") ?? Enumerable.Empty<HtmlNode>())
                            .Select(n => Uri.TryCreate(pageUri, n.GetAttributeValue("src", ""), out var img) ? img.AbsoluteUri : "")
                            .Where(s => s != "").Distinct().ToList()
                    });
                }

                // Links are taken only from 200 pages without nofollow, including pages excluded
                // for noindex or for a canonical pointing elsewhere.
                if (page.Status != 200 || metaRobots.Contains("nofollow", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var link in InternalLinksService.ExtractLinksFromHtml(pageUrl, page.Body, startUri))
                {
                    // Links marked nofollow, and targets that are not absolute URLs, never reach
                    // Follow.
                    if (!link.IsNofollow && Uri.TryCreate(link.TargetUrl, UriKind.Absolute, out var linkUri)) Follow(linkUri);
                }
            }

            // A final report with an empty URL carries the finished counts.
            progress?.Invoke("", included.Count, excluded.Count);
            return Build(included, excluded, options, isLocal, sw);

            void Follow(Uri target)
            {
                if (target.Scheme != startUri.Scheme || !string.Equals(target.Authority, startUri.Authority, StringComparison.OrdinalIgnoreCase)) return;
                // The seen key is normalised, but the queued URI keeps its case and trailing
                // slash, with only the fragment removed.
                if (seen.Add(Normalize(target.AbsoluteUri))) queue.Enqueue(new Uri(target.GetLeftPart(UriPartial.Query)));
            }
        }

        /// <summary>
        /// Builds the sitemap from an audit's results, with the same inclusion rules and without
        /// any request. The images stored for <paramref name="sessionId"/> are added to the
        /// results' own (RunSiteAudit clears those after the crawl).
        /// </summary>
        public async Task<SitemapGenResult> GenerateFromAuditResultsAsync(IEnumerable<SiteAuditResult> results, string siteUrl, SitemapGenOptions options, int? sessionId = null)
        {
            var sw = Stopwatch.StartNew();
            // Stored images are looked up by exact page URL. A lookup returns an empty sequence
            // for pages with none, so the Concat below needs no check.
            var storedImages = (sessionId is int sid ? await DatabaseService.GetImageAssetsForSessionAsync(sid).ConfigureAwait(false) : new List<ImageSeoItem>()).ToLookup(i => i.PageUrl, i => i.ImageUrl);
            var included = new List<SitemapUrlEntry>();
            var excluded = new List<SitemapExcludedEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rows with a blank URL are skipped.
            foreach (var r in results.Where(r => !string.IsNullOrWhiteSpace(r.Url)))
            {
                // Among duplicates by normalised URL, the first row wins.
                if (!seen.Add(Normalize(r.Url))) continue;
                // Self-canonical when the row has no canonical, when the audit marked it so, or
                // when both URLs match after Normalize.
                bool selfCanonical = string.IsNullOrEmpty(r.CanonicalUrl) || r.IsSelfCanonical || Normalize(r.CanonicalUrl) == Normalize(r.Url);
                // The crawl follows redirects and keeps only the chain, so a redirect counts as 301.
                string? reason = r.RedirectCount > 0 ? $"Redirect (301) to {r.RedirectChain.Split(" → ")[^1]}" : ExclusionReason(r.StatusCode, r.IsNoIndex, r.IsBlockedByRobotsTxt, r.CanonicalUrl, selfCanonical);
                // A redirect takes precedence over every other rule, and the named target is the
                // last element of the chain split on " → ". Included rows keep their stored title
                // and Last-Modified; their images are the row's assets plus the stored ones, with
                // blanks and duplicates removed.
                if (reason != null) excluded.Add(new SitemapExcludedEntry { Url = r.Url, Reason = reason });
                else included.Add(new SitemapUrlEntry
                {
                    Url = r.Url,
                    Title = r.Title ?? "",
                    LastModified = r.LastModifiedHeader ?? "",
                    ImageUrls = (r.ImageAssets ?? new List<ImageAssetInfo>()).Select(i => i.SourceUrl).Concat(storedImages[r.Url]).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList()
                });
            }

            // The local flag comes from siteUrl, since no request is made.
            return Build(included, excluded, options, IsLocalhostOrLoopback(siteUrl), sw);
        }

        /// <summary>
        /// Null when the page belongs in the sitemap, else why it is left out.
        /// </summary>
        private static string? ExclusionReason(int status, bool noindex, bool robotsBlocked, string canonical, bool selfCanonical)
        {
            // The order decides which single reason is reported. For example, a 404 page that also
            // has noindex is reported as "HTTP 404".
            if (robotsBlocked) return "Blocked by robots.txt";
            if (status != 200) return $"HTTP {status}";
            if (noindex) return "Noindex";
            // The canonical is shown as stored, whether absolute or not.
            if (!selfCanonical) return "Canonicalised to " + canonical;
            return null;
        }

        private static SitemapGenResult Build(List<SitemapUrlEntry> included, List<SitemapExcludedEntry> excluded, SitemapGenOptions options, bool isLocal, Stopwatch sw)
        {
            var urlset = new XElement(SitemapNs + "urlset", new XAttribute(XNamespace.Xmlns + "image", ImageNs));
            foreach (var entry in included)
            {
                var url = new XElement(SitemapNs + "url", new XElement(SitemapNs + "loc", entry.Url));
                // A Last-Modified value that DateTime.TryParse accepts becomes a UTC date only. An
                // empty or unparseable value omits lastmod.
                if (DateTime.TryParse(entry.LastModified, out var lastMod)) url.Add(new XElement(SitemapNs + "lastmod", lastMod.ToUniversalTime().ToString("yyyy-MM-dd")));
                // The change frequency is written as given; a blank value omits the element.
                if (!string.IsNullOrWhiteSpace(options.ChangeFrequency)) url.Add(new XElement(SitemapNs + "changefreq", options.ChangeFrequency));
                // Image elements are written only when IncludeImages is set, and TotalImages
                // follows the same flag.
                if (options.IncludeImages)
                    foreach (var img in entry.ImageUrls) url.Add(new XElement(ImageNs + "image", new XElement(ImageNs + "loc", img)));
                urlset.Add(url);
            }
            var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), urlset);

            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Sitemap</title></head><body>\n<h1>Sitemap</h1>\n<ul>\n");
            // URLs and titles are HTML-encoded, and a blank title shows the URL instead.
            foreach (var entry in included)
                html.Append($"<li><a href=\"{WebUtility.HtmlEncode(entry.Url)}\">{WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title)}</a></li>\n");
            html.Append("</ul>\n</body></html>\n");

            // XDocument.ToString leaves out the declaration, so it is joined to the root by hand.
            // The text list ends with a newline only when it has entries.
            return new SitemapGenResult
            {
                XmlContent = xml.Declaration + "\n" + xml.Root,
                TxtContent = string.Join("\n", included.Select(e => e.Url)) + (included.Count > 0 ? "\n" : ""),
                HtmlContent = html.ToString(),
                IncludedEntries = included,
                ExcludedEntries = excluded,
                TotalImages = options.IncludeImages ? included.Sum(e => e.ImageUrls.Count) : 0,
                DurationSeconds = sw.Elapsed.TotalSeconds,
                IsLocalhost = isLocal
            };
        }

        private static string Normalize(string url) => url.Split('#')[0].TrimEnd('/').ToLowerInvariant();

        /// <summary>
        /// Status 0 marks a transport failure, with the error message in Body.
        /// </summary>
        private record Fetched(int Status, string Body, bool IsHtml, string Location, string RobotsHeader, string LastModified);

        private static async Task<Fetched> FetchAsync(Uri uri, CancellationToken ct)
        {
            try
            {
                // The handler does not follow redirects, so a 3xx response is returned here as it
                // is.
                using var response = await _httpClient.GetAsync(uri, ct).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                string type = response.Content.Headers.ContentType?.MediaType ?? "";
                // Both text/html and application/xhtml+xml contain "html". Location is kept as
                // sent, possibly relative. Several X-Robots-Tag values are joined by commas, and
                // Last-Modified is written in round-trip "o" form for Build to parse.
                return new Fetched((int)response.StatusCode, body, type.Contains("html", StringComparison.OrdinalIgnoreCase),
                    response.Headers.Location?.OriginalString ?? "",
                    response.Headers.TryGetValues("X-Robots-Tag", out var tags) ? string.Join(",", tags) : "",
                    response.Content.Headers.LastModified?.ToString("o") ?? "");
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // Network errors and timeouts that are not cancellations become status 0, which
                // the crawl records as "HTTP 0" before moving on. A real cancellation is not
                // caught and propagates.
                return new Fetched(0, ex.Message, false, "", "", "");
            }
        }
    }
}
