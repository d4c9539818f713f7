/*
 * Crawls one site and audits each page it reaches. SpiderAndAuditAsync resets the shared crawl
 * state (queue, queued and visited hash sets, caches, counters) and seeds the queue with the base
 * URL. It then runs the resource manager's number of CrawlWorkerAsync tasks and afterwards audits
 * each same-host sitemap URL the spider never visited as an orphan. A single page goes through
 * FetchUrlWithRetryAsync, ExtractPageFactsAsync, AuditPageFromResponseWithFactsAsync (response
 * fields and image HEAD sizes), AnalyseWithFacts (copied facts, estimated timings, URL checks,
 * recommendations) and FinalizeResult. Image assets come from img attributes, inline CSS and
 * internal stylesheets followed through @import, with per-crawl caches keyed by URL path.
 */
using SEOTool.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SEOTool.Services
{
    public partial class CrawlerService
    {
        /// <summary>
        /// The one HttpClient every piece of the crawler uses. Redirects are followed; bodies are
        /// not decompressed by the handler, so ReadResponseStringAsync and the gzip check see the
        /// Content-Encoding the server sent.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();
        /// <summary>
        /// Counts URLs accepted into the queue, not pages fetched; written with Interlocked, read
        /// through DiscoveredUrlsCount and reset to 0 when a crawl starts.
        /// </summary>
        private int _discoveredUrlsCount;
        /// <summary>
        /// Keyed by stylesheet URL without query or fragment, case-insensitively; a stylesheet that
        /// threw while loading maps to an empty list, so it is not fetched again during the crawl.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ImageAssetInfo>> _stylesheetAssetCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by image URL; 0 stands for a failed HEAD or a missing Content-Length, and it is
        /// stored as well, so the image is not asked again.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _imageSizeCache = new(StringComparer.OrdinalIgnoreCase);

        // State of the running spider crawl, shared by SpiderAndAuditAsync and its CrawlWorkerAsync workers.
        private CrawlDatabaseWriter dbWriter;
        /// <summary>
        /// Built anew from the crawl mode at the start of each crawl; it supplies the worker count
        /// and is told the queue depth. It is null before the first crawl, which is why EnqueueUrl
        /// calls it with ?. .
        /// </summary>
        private CrawlerResourceManager resourceManager;
        /// <summary>
        /// Each entry carries the URL as it was found, not normalized, together with its link
        /// depth.
        /// </summary>
        private ConcurrentQueue<(string url, int depth)> queue = new();
        /// <summary>
        /// Reset to 0 at the start of each crawl.
        /// </summary>
        private int activeWorkers;
        /// <summary>
        /// Hashes of visited pages, made with GetUrlHash64; the sitemap pass uses it to find
        /// sitemap URLs the spider never reached.
        /// </summary>
        private ConcurrentDictionary<ulong, byte> visitedHashes = new();
        /// <summary>
        /// Hashes of normalized URLs already queued, so each page enters the queue at most once per
        /// crawl; two URLs that share a 64-bit hash are treated as one.
        /// </summary>
        private ConcurrentDictionary<ulong, byte> queuedHashes = new();
        private HashSet<string> sitemapUrls;
        /// <summary>
        /// Always ends with '/'; EnqueueCandidate reads its host, so it must be set before any link
        /// is queued.
        /// </summary>
        private Uri baseUri;
        private Func<SiteAuditResult, Task> onPageAudited;

        /// <summary>Workers wait while this is set; the view model's pause and resume set it.</summary>
        public bool IsPaused { get; set; }

        /// <summary>When pages are rendered in the headless browser; the view model sets it.</summary>
        public JsRenderMode JsRenderMode { get; set; } = JsRenderMode.HttpOnly;

        /// <summary>The robots.txt rules of the site being crawled; empty until FetchSiteInfoAsync loads them.</summary>
        public RobotsTxtRules ActiveRobotsRules { get; private set; } = new RobotsTxtRules();

        /// <summary>
        /// The client is built once and shared by all pages, stylesheets and image HEAD requests.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            // Up to 10 redirect hops are followed inside a single call, so callers only see the
            // last response.
            var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 10, AutomaticDecompression = System.Net.DecompressionMethods.None };
            // Each request gives up after 30 seconds; the resulting exception is not a
            // cancellation of the caller's token, so FetchUrlWithRetryAsync retries it.
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; SEOTool/1.0)");
            // Compressed encodings are asked for here and nothing decodes them automatically, so
            // the Content-Encoding header shows whether the server compresses.
            client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
            return client;
        }

        /// <summary>Forgets what the previous crawl cached (stylesheet assets, image sizes).</summary>
        private void ClearCrawlCaches()
        {
            // Run at the start of every crawl so stylesheet assets and image sizes of an earlier
            // site are not reused.
            _stylesheetAssetCache.Clear();
            _imageSizeCache.Clear();
        }

        /// <summary>Hosts are the same site when they are equal once a leading "www." is dropped.</summary>
        private bool IsSameSiteHost(string host, string siteHost) =>
            string.Equals(NormalizeHost(host ?? ""), NormalizeHost(siteHost ?? ""), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 64-bit FNV-1a hash of the URL's characters, a trailing slash left out, so "/a/" and the
        /// "/a" that page links are queued as count as one page.
        /// </summary>
        private static ulong GetUrlHash64(string url)
        {
            // The FNV-1a 64-bit offset basis; an empty or null URL hashes to this value unchanged.
            ulong hash = 14695981039346656037UL;
            foreach (char c in (url ?? "").TrimEnd('/')) { hash ^= c; hash *= 1099511628211UL; }
            return hash;
        }

        /// <summary>Queues a URL for the spider unless it was queued before.</summary>
        private void EnqueueUrl(string url, int depth)
        {
            // The hash is taken of NormalizeUrl's form while the queue keeps the URL as given;
            // TryAdd is atomic, so two workers finding the same link queue it once.
            if (string.IsNullOrWhiteSpace(url) || !queuedHashes.TryAdd(GetUrlHash64(NormalizeUrl(url)), 0)) return;
            queue.Enqueue((url, depth));
            // Incremented only for URLs actually queued, so repeated links do not inflate the
            // count.
            Interlocked.Increment(ref _discoveredUrlsCount);
            // The queue count is a snapshot and may already be stale when the manager reads it.
            resourceManager?.UpdateQueueDepth(queue.Count);
        }

        /// <summary>Queues a link found on a page when it is an absolute URL on the crawled site.</summary>
        private void EnqueueCandidate(string url, int depth)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && IsSameSiteHost(u.Host, baseUri.Host)) EnqueueUrl(url, depth);
        }

        /// <summary>
        /// GETs the URL, retrying network errors, 429 and 5xx answers up to maxRetries times. Returns
        /// the last response (null when none came), its decoded body, the seconds the whole fetch
        /// took, the milliseconds to the response headers, the retries used and the last error.
        /// </summary>
        private async Task<(HttpResponseMessage response, string html, double elapsedSec, double ttfbMs, int retries, string error)> FetchUrlWithRetryAsync(string url, CancellationToken ct, int maxRetries)
        {
            // Holds the reason for the latest failed attempt; a successful return reports "".
            string error = "";
            // Attempts are numbered from 0, so maxRetries 3 allows up to 4 requests.
            for (int attempt = 0; ; attempt++)
            {
                // Timed per attempt, so the returned timings are those of the final attempt only.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                HttpResponseMessage response = null;
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, which lets the next
                    // line measure time to first byte before the body is read.
                    response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    double ttfbMs = sw.Elapsed.TotalMilliseconds;
                    int code = (int)response.StatusCode;
                    // A 429 or 5xx is retried only while attempts remain; on the last attempt it
                    // is returned like any other answer, body included.
                    if ((code == 429 || code >= 500) && attempt < maxRetries)
                    {
                        error = "HTTP " + code;
                        // The discarded response is disposed before the retry delay so its
                        // connection is released.
                        response.Dispose();
                    }
                    else
                    {
                        // elapsedSec therefore includes reading and decoding the body, while
                        // ttfbMs does not.
                        string html = await ReadResponseStringAsync(response).ConfigureAwait(false);
                        return (response, html, sw.Elapsed.TotalSeconds, ttfbMs, attempt, "");
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    response?.Dispose();
                    error = ex.Message;
                    // After the last failed attempt the response and body are null and the time to
                    // first byte is 0.
                    if (attempt >= maxRetries) return (null, null, sw.Elapsed.TotalSeconds, 0, attempt, error);
                }
                // Linear back-off: 300 ms after the first attempt, then 600, then 900; cancelling
                // the token ends the wait by throwing.
                await Task.Delay(300 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches and audits one page on its own (no crawl state): the spider's sitemap pass and
        /// the verification engine use it. A page that cannot be fetched gives a FetchError result.
        /// </summary>
        public async Task<SiteAuditResult> AuditPageAsync(string url, int? depth, HashSet<string> sitemapUrls = null, HashSet<string> allSiteUrls = null, JsRenderResult? jsRenderResult = null)
        {
            // No cancellation token is passed, so this fetch runs to its end: at most 4 requests
            // with 1.8 seconds of back-off.
            var (response, html, elapsedSec, ttfbMs, retries, error) = await FetchUrlWithRetryAsync(url, CancellationToken.None, 3).ConfigureAwait(false);
            // The using block disposes the response on every path, and a null response is allowed
            // here.
            using (response)
            {
                // When every attempt failed it throws HttpRequestException with the last error;
                // the sitemap pass catches it and builds its own result.
                if (response == null) throw new HttpRequestException("Fetch error: " + error);
                // Rendered HTML replaces the fetched body only when rendering succeeded and
                // produced text; otherwise the fetched body, or "" when it is null.
                string effectiveHtml = jsRenderResult != null && jsRenderResult.Success && !string.IsNullOrEmpty(jsRenderResult.RenderedHtml) ? jsRenderResult.RenderedHtml : html ?? "";
                // Facts are resolved against the requested URL, not the URL reached after
                // redirects.
                var facts = await ExtractPageFactsAsync(effectiveHtml, url, new Uri(url)).ConfigureAwait(false);
                // The length passed is the character count of the HTML in use, not a byte count; a
                // null depth is passed as 0 here and restored below.
                var result = await AuditPageFromResponseWithFactsAsync(url, depth ?? 0, response, facts, effectiveHtml.Length, sitemapUrls, allSiteUrls ?? EmptyUrlSet, elapsedSec, ttfbMs, jsRenderResult).ConfigureAwait(false);
                // Puts back the caller's depth, which may be null for pages reached only through a
                // sitemap.
                result.CrawlDepth = depth;
                // Counts extra attempts only: 0 means the first request was answered.
                result.RetryCount = retries;
                return result;
            }
        }

        /// <summary>
        /// Builds a page's result: first the fields only the response gives (status, redirects,
        /// HTTPS, compression, headers, size, timings, image sizes, JS rendering), then the facts
        /// through AnalyseWithFacts, then the scores and issues through FinalizeResult.
        /// </summary>
        private async Task<SiteAuditResult> AuditPageFromResponseWithFactsAsync(string url, int depth, HttpResponseMessage response, PageFacts facts, int htmlLength, HashSet<string> sitemapUrls, HashSet<string> allSiteUrls, double elapsedSec, double ttfbMs, JsRenderResult? jsRenderResult = null)
        {
            // With redirects followed by the handler, the request message is that of the last hop,
            // so this is the URL that actually answered.
            string finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url;
            var finalUri = new Uri(finalUrl);
            string norm = NormalizeUrl(url);
            var result = new SiteAuditResult
            {
                Url = url,
                CrawlDepth = depth,
                StatusCode = (int)response.StatusCode,
                InSitemap = sitemapUrls != null && (sitemapUrls.Contains(norm) || sitemapUrls.Contains(norm + "/") || sitemapUrls.Contains(url.TrimEnd('/'))),
                LoadTime = Math.Round(elapsedSec, 2),
                TtfbMs = Math.Round(ttfbMs),
                PageSizeBytes = htmlLength,
                IsHttps = finalUri.Scheme == Uri.UriSchemeHttps,
            };
            // Only a difference beyond a trailing slash counts, and RedirectCount is 1 however
            // many hops the handler followed, since only the first and last URLs are known here.
            if (NormalizeUrl(finalUrl).TrimEnd('/') != norm.TrimEnd('/'))
            {
                result.RedirectCount = 1;
                result.RedirectChain = url + " → " + finalUrl;
            }
            // A page that ends on https was served over a certificate the handler accepted.
            result.HttpsRedirectWorks = result.IsHttps;
            // SslValid follows the same rule as HttpsRedirectWorks: true whenever the final scheme
            // is https.
            result.SslValid = result.IsHttps;

            // Looks in the response headers first and then the content headers (Content-Type,
            // Last-Modified and the like live there); several values are joined with ", " and a
            // missing header gives "".
            string Header(string name) =>
                response.Headers.TryGetValues(name, out var v) || response.Content.Headers.TryGetValues(name, out v) ? string.Join(", ", v) : "";
            result.ContentEncodingHeader = string.Join(", ", response.Content.Headers.ContentEncoding);
            // The values are compared exactly and case-sensitively, so only lowercase "gzip", "br"
            // or "deflate" count as compression.
            result.GzipEnabled = response.Content.Headers.ContentEncoding.Any(e => e is "gzip" or "br" or "deflate");
            result.ServerHeader = Header("Server");
            result.ContentTypeHeader = Header("Content-Type");
            result.CacheControlHeader = Header("Cache-Control");
            result.XFrameOptions = Header("X-Frame-Options");
            result.XContentTypeOptions = Header("X-Content-Type-Options");
            result.StrictTransportSecurity = Header("Strict-Transport-Security");
            result.ContentSecurityPolicy = Header("Content-Security-Policy");
            result.ETagHeader = Header("ETag");
            result.LastModifiedHeader = Header("Last-Modified");
            result.VaryHeader = Header("Vary");
            result.XXssProtection = Header("X-XSS-Protection");
            result.PermissionsPolicy = Header("Permissions-Policy");
            result.ReferrerPolicy = Header("Referrer-Policy");
            result.AgeHeader = Header("Age");
            result.PragmaHeader = Header("Pragma");
            result.XDnsPrefetchControl = Header("X-DNS-Prefetch-Control");
            result.DateHeader = Header("Date");

            // Mixed content: an https page whose images load over plain http.
            result.HasMixedContent = result.IsHttps && facts.ImageAssets.Any(a => a.SourceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase));

            // Large images: over 200 KB by the Content-Length their HEAD answer gives, asked once per image.
            foreach (var asset in facts.ImageAssets)
            {
                // The cache is shared by all pages, so an image used across the site is asked
                // about once per crawl.
                if (!_imageSizeCache.TryGetValue(asset.SourceUrl, out long size))
                {
                    try
                    {
                        // Each HEAD request runs one after another without a cancellation token
                        // and may take up to the client's 30-second timeout.
                        using var head = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, asset.SourceUrl)).ConfigureAwait(false);
                        size = head.Content.Headers.ContentLength ?? 0;
                    }
                    catch { size = 0; }
                    _imageSizeCache[asset.SourceUrl] = size;
                }
                // A size of 0 leaves the asset's FileSizeBytes as it was.
                if (size > 0) asset.FileSizeBytes = size;
                // The limit is 204,800 bytes; an image of exactly that size is not counted as
                // large.
                if (size > 200 * 1024) result.LargeImageCount++;
            }

            // Failed renders are recorded too: WasJsRendered is false and HydrationDiffNotes gets
            // the renderer's error message instead of the diff summary.
            if (jsRenderResult != null)
            {
                result.WasJsRendered = jsRenderResult.Success;
                result.JsRenderTimeMs = jsRenderResult.RenderDurationMs;
                result.JsConsoleErrorsCount = jsRenderResult.ConsoleErrors.Count;
                // Only the first five console errors go into the summary, one per line, while the
                // count covers all of them.
                result.JsConsoleErrorsSummary = string.Join("\n", jsRenderResult.ConsoleErrors.Take(5));
                result.JsDynamicLinksDiscovered = jsRenderResult.DynamicLinks.Count;
                result.IsClientSideRenderedOnly = jsRenderResult.IsClientRenderedOnly;
                result.HydrationDiffNotes = jsRenderResult.Success ? jsRenderResult.HydrationDiffSummary : jsRenderResult.ErrorMessage;
            }

            // Must run after the image loop and the timing fields, because its estimates read
            // LargeImageCount, TtfbMs and LoadTime; FinalizeResult runs last so it sees every
            // field.
            AnalyseWithFacts(result, facts, finalUrl, htmlLength);
            FinalizeResult(result);
            return result;
        }

        /// <summary>
        /// Copies the extracted facts onto the result and derives estimates, URL checks and
        /// suggested title, description and canonical from them and from the fields already set on
        /// the result.
        /// </summary>
        private void AnalyseWithFacts(SiteAuditResult result, PageFacts facts, string finalUrl, long htmlBytes)
        {
            var finalUri = new Uri(finalUrl);
            // Decided from the host that finally answered, so a redirect from non-www to www
            // reports "www".
            result.WwwCanonicalization = finalUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "www" : "non-www";

            result.IsNoIndex = facts.IsNoIndex;
            result.IsNoFollow = facts.IsNoFollow;

            result.Title = facts.Title;
            result.TitleLength = facts.TitleLength;
            result.MetaDescription = facts.MetaDescription;
            result.MetaLength = facts.MetaLength;
            result.CanonicalUrl = facts.CanonicalUrl;
            result.IsSelfCanonical = facts.IsSelfCanonical;

            result.H1Count = facts.H1Count;
            result.H2Count = facts.H2Count;
            result.H3Count = facts.H3Count;
            result.H1Texts = facts.H1Texts;
            result.H2Texts = facts.H2Texts;
            result.H3Texts = facts.H3Texts;
            result.WordCount = facts.WordCount;
            result.IsThinContent = facts.IsThinContent;

            result.ImagesTotal = facts.ImagesTotal;
            result.ImagesMissingAlt = facts.ImagesMissingAlt;
            result.ImagesAltIssues = facts.ImagesAltIssues;
            result.ImageAssets = facts.ImageAssets;
            result.ImagesNotWebP = facts.ImagesNotWebP;
            result.ImagesWithoutDimensions = facts.ImagesWithoutDimensions;
            result.HasLazyLoadedImages = facts.HasLazyLoadedImages;
            result.ImagesWithoutLazyLoad = facts.ImagesWithoutLazyLoad;

            result.HasSchema = facts.HasSchema;
            result.HasMalformedSchema = facts.HasMalformedSchema;
            result.SchemaTypes = facts.SchemaTypes;
            result.SchemaJson = facts.SchemaJson;
            result.HasSchemaValidationErrors = facts.HasSchemaValidationErrors;
            result.SchemaValidationIssues = facts.SchemaValidationIssues;

            result.InternalLinks = facts.InternalLinksCount;
            result.ExternalLinks = facts.ExternalLinksCount;
            result.OutboundInternalLinkTargets = facts.OutboundInternalLinkTargets;
            result.AnchorTextSummary = facts.AnchorTextSummary;

            result.RenderBlockingScripts = facts.RenderBlockingScripts;
            result.RenderBlockingStyles = facts.RenderBlockingStyles;
            // Scripts and styles are counted together: 2 of each gives 4 and sets the flag, 3 in
            // total does not.
            result.HasRenderBlockingResources = result.RenderBlockingScripts + result.RenderBlockingStyles > 3;

            result.HttpRequestCount = facts.HttpRequestCount;
            result.HtmlSizeBytes = htmlBytes;
            // An estimate, not a measurement, held in bytes: 45 KB per blocking stylesheet, 65 KB
            // per blocking script and 400 KB per large image. Two styles, one script and one large
            // image add 555 KB, or 568,320 bytes.
            long renderBlockingKb = (result.RenderBlockingStyles * 45L * 1024L) + (result.RenderBlockingScripts * 65L * 1024L) + (result.LargeImageCount * 400L * 1024L);
            // With non-negative counts this is the HTML size plus the estimate above.
            result.TotalPayloadBytes = Math.Max(result.HtmlSizeBytes, result.HtmlSizeBytes + renderBlockingKb);

            // Uses the measured time to first byte; when it is 0 it falls back to LoadTime × 350
            // ms with a 50 ms floor, so a 0.5 s load gives 175 ms, or 0.175 s.
            double ttfbSec = (result.TtfbMs > 0 ? result.TtfbMs : Math.Max(50.0, result.LoadTime * 350.0)) / 1000.0;
            // Up to 0.4 s, reached at 160,000 bytes of HTML: 80,000 bytes add 0.2 s.
            double htmlFetchPenalty = Math.Min(0.4, result.HtmlSizeBytes / 400000.0);
            // Estimated first paint: 0.12 s per blocking style and 0.16 s per blocking script on
            // top of the TTFB and HTML penalty, never below TTFB + 0.08 s. With TTFB 0.2, penalty
            // 0.2, 2 styles and 1 script: 0.2 + 0.2 + 0.24 + 0.16 = 0.8 s.
            result.FcpSec = Math.Round(Math.Max(ttfbSec + 0.08, ttfbSec + htmlFetchPenalty + (result.RenderBlockingStyles * 0.12) + (result.RenderBlockingScripts * 0.16)), 2);

            double lcpBase = result.LargeImageCount > 0 ? 0.8 : 0.3;
            double webpPenalty = result.ImagesNotWebP > 0 ? 0.35 : 0;
            // Estimated largest paint: first paint plus 0.8 s when any image is large (0.3 s
            // otherwise), plus 0.35 s when any image is not WebP; 0.8 + 0.8 + 0.35 = 1.95 s.
            result.LcpSec = Math.Round(result.FcpSec + lcpBase + webpPenalty, 2);

            double clsDelta = result.ImagesWithoutDimensions * 0.035;
            // 0.035 per image without width and height: 3 such images give 0.105, and from 29
            // images on the score is capped at 1.0.
            result.ClsScore = Math.Round(Math.Clamp(clsDelta, 0.0, 1.0), 3);

            result.HasViewportMeta = facts.HasViewportMeta;
            result.FontSizeOk = facts.FontSizeOk;
            result.TapTargetsOk = facts.TapTargetsOk;
            result.OgTitle = facts.OgTitle;
            result.OgDescription = facts.OgDescription;
            result.OgImage = facts.OgImage;
            result.OgUrl = facts.OgUrl;
            result.OgType = facts.OgType;
            result.OgSiteName = facts.OgSiteName;
            result.OgUpdatedTime = facts.OgUpdatedTime;
            result.TwitterCard = facts.TwitterCard;
            result.TwitterTitle = facts.TwitterTitle;
            result.TwitterImage = facts.TwitterImage;
            result.TwitterDescription = facts.TwitterDescription;
            result.HtmlLang = facts.HtmlLang;
            result.CharsetMeta = facts.CharsetMeta;
            result.HasFavicon = facts.HasFavicon;
            result.HasArticleModifiedTime = facts.HasArticleModifiedTime;
            result.HasHeadingHierarchyIssue = facts.HasHeadingHierarchyIssue;
            result.HeadingHierarchyDetail = facts.HeadingHierarchyDetail;

            var issues = new List<string>();
            // Checks the whole final URL, query included.
            if (finalUrl.Contains("--")) issues.Add("double hyphens");
            if (Regex.IsMatch(finalUrl.Replace("://", ""), @"//+")) issues.Add("double slashes in path");
            if (finalUrl.Contains(" ") || finalUrl.Contains("%20")) issues.Add("spaces in URL");
            // Only the path is checked for uppercase letters and underscores, so query strings may
            // contain either.
            try { var pUri = new Uri(finalUrl); if (Regex.IsMatch(pUri.AbsolutePath, @"[A-Z]")) issues.Add("uppercase in path"); if (pUri.AbsolutePath.Contains("_")) issues.Add("underscores instead of hyphens"); } catch { }
            // Counts every character of the final URL; 116 or more is flagged.
            if (finalUrl.Length > 115) issues.Add($"too long ({finalUrl.Length} chars)");
            result.HasUrlIssues = issues.Count > 0;
            result.UrlIssueDetail = string.Join(", ", issues);
            // Pagination is recognised from a p, page or paged query key with a number, or from a
            // "/page/N" path segment.
            result.IsPaginationPage = Regex.IsMatch(finalUrl, @"[?&](p|page|paged)=\d+|/page/\d+", RegexOptions.IgnoreCase);

            result.UnminifiedScripts = facts.UnminifiedScripts;
            result.UnminifiedStyles = facts.UnminifiedStyles;
            result.DomNodeCount = facts.DomNodeCount;
            result.HasLargeDom = facts.HasLargeDom;
            result.EmptyLinksCount = facts.EmptyLinksCount;
            result.FormsWithoutLabels = facts.FormsWithoutLabels;
            result.HasAboutPageLink = facts.HasAboutPageLink;
            result.HasContactPageLink = facts.HasContactPageLink;
            result.HasPrivacyPolicyLink = facts.HasPrivacyPolicyLink;
            result.HasTermsLink = facts.HasTermsLink;
            result.HasAuthorInfo = facts.HasAuthorInfo;
            result.AuthorName = facts.AuthorName;

            string brand = finalUri.Host.Replace("www.", "").Split('.').FirstOrDefault() ?? "";
            if (brand.Length > 0) brand = char.ToUpper(brand[0]) + brand.Substring(1);

            if (string.IsNullOrEmpty(result.Title))
            {
                // H1Texts holds the headings joined by '|'; with no title, heading "Blue Shoes"
                // gives "Blue Shoes | Example", and with no heading the result is "Example -
                // Official Page".
                string h1Candidate = result.H1Texts.Split('|').FirstOrDefault()?.Trim();
                result.RecommendedTitle = !string.IsNullOrEmpty(h1Candidate) ? (h1Candidate + " | " + brand).Trim() : brand + " - Official Page";
            }
            else if (result.TitleLength < 35 || result.TitleLength > 65)
            {
                // Runs of whitespace are collapsed first, so the length tested below can be
                // shorter than TitleLength.
                string clean = Regex.Replace(result.Title, @"\s+", " ").Trim();
                if (clean.Length > 60)
                {
                    // A cleaned title over 60 characters is cut to 57, then back to the last space
                    // when that space lies beyond position 35, and "..." is added, so the
                    // suggestion stays at 60 characters or fewer.
                    string trunc = clean.Substring(0, 57);
                    int lastSp = trunc.LastIndexOf(' ');
                    if (lastSp > 35) trunc = trunc.Substring(0, lastSp);
                    result.RecommendedTitle = trunc + "...";
                }
                else result.RecommendedTitle = clean + " | " + brand;
            }
            else result.RecommendedTitle = result.Title;

            // Descriptions that are missing or under 70 characters are replaced by the first
            // paragraph when it is longer than 40 characters, or else by a sentence built from the
            // title and brand.
            if (string.IsNullOrEmpty(result.MetaDescription) || result.MetaLength < 70)
            {
                string firstP = facts.FirstParagraphText;
                if (!string.IsNullOrEmpty(firstP) && firstP.Length > 40)
                {
                    if (firstP.Length > 155)
                    {
                        // Cut to 152 characters, then back to the last space when it lies beyond
                        // position 110, plus "...", so the suggestion is 155 characters or fewer.
                        string trunc = firstP.Substring(0, 152);
                        int lastSp = trunc.LastIndexOf(' ');
                        if (lastSp > 110) trunc = trunc.Substring(0, lastSp);
                        result.RecommendedDescription = trunc + "...";
                    }
                    else result.RecommendedDescription = firstP;
                }
                else result.RecommendedDescription = $"Explore {result.Title} on {brand}. Fast, reliable and comprehensive tools and resources.";
            }
            else result.RecommendedDescription = result.MetaDescription;

            // With no declared canonical, suggests the final URL without its query string and
            // trailing slashes.
            result.RecommendedCanonical = string.IsNullOrEmpty(result.CanonicalUrl) ? finalUrl.Split('?')[0].TrimEnd('/') : result.CanonicalUrl;

            if (htmlBytes > 0 && facts.WordCount > 0)
            {
                // Treats each word as about 6 bytes of text: 500 words in 30,000 bytes give 10.0%;
                // the result is kept between 0.5 and 95. With no words or no HTML the ratio is
                // left unset.
                double ratio = Math.Clamp(facts.WordCount * 6d * 100d / htmlBytes, 0.5, 95.0);
                result.TextToHtmlRatio = Math.Round(ratio, 1);
            }

            result.DisallowedInternalResourcesCount = facts.DisallowedInternalResourcesCount;
            result.DisallowedResources = facts.DisallowedResources;

            try
            {
                var u = new Uri(finalUrl);
                if (!string.IsNullOrEmpty(u.Query))
                {
                    result.HasParameters = true;
                    // Keys are the part of each pair before '=', lower-cased; empty keys, as from
                    // "?&a=1", are dropped.
                    var queryKeys = u.Query.TrimStart('?').Split('&').Select(p => p.Split('=')[0].ToLowerInvariant()).Where(p => !string.IsNullOrEmpty(p)).ToList();
                    bool isTracking = queryKeys.Any(p => p == "utm_source" || p == "utm_medium" || p == "utm_campaign" || p == "utm_term" || p == "utm_content" || p == "ref" || p == "gclid" || p == "fbclid" || p == "msclkid");
                    bool isPagination = queryKeys.Any(p => p == "p" || p == "page" || p == "paged" || p == "pg" || p == "start" || p == "offset");
                    bool isSorting = queryKeys.Any(p => p == "sort" || p == "size" || p == "order" || p == "brand" || p == "color" || p == "price" || p == "orderby" || p == "filter" || p == "category" || p == "tag");
                    bool isSession = queryKeys.Any(p => p == "session" || p == "sessid" || p == "sid" || p == "token" || p == "auth" || p == "nonce");
                    // The first matching class wins in this order, so "?page=2&utm_source=x" is
                    // "Tracking" even though it also paginates; unknown keys give "Functional".
                    result.ParameterClassification = isTracking ? "Tracking" : (isPagination ? "Pagination" : isSorting ? "Sorting/Filtering" : isSession ? "Session" : "Functional");
                }
            }
            catch { }

            // A noindex page that also names another page as canonical sends two different
            // signals, so it is flagged.
            if (result.IsNoIndex && !string.IsNullOrEmpty(result.CanonicalUrl) && !result.IsSelfCanonical)
            {
                result.HasCanonicalConflict = true;
            }

            result.BoilerplateRatio = facts.BoilerplateRatio;
            result.HreflangTags = facts.HreflangTags;
            result.HasHreflangIssue = facts.HasHreflangIssue;
            if (facts.HasHreflangIssue && !string.IsNullOrEmpty(facts.HreflangDetail))
            {
                // The hreflang detail is appended to any issue text already present, on its own
                // line.
                result.Issues = string.IsNullOrEmpty(result.Issues) ? facts.HreflangDetail : result.Issues + "\n" + facts.HreflangDetail;
            }
        }

        /// <summary>
        /// Extracts facts from the given HTML against the final URL and applies them; the size
        /// passed is the character count of the HTML.
        /// </summary>
        private async Task AnalyseHtmlAsync(SiteAuditResult result, string html, string finalUrl, HashSet<string> allSiteUrls)
        {
            var pageUri = new Uri(finalUrl);
            var facts = await ExtractPageFactsAsync(html, finalUrl, pageUri).ConfigureAwait(false);
            AnalyseWithFacts(result, facts, finalUrl, html.Length);
        }

        private async Task<List<ImageAssetInfo>> ExtractImageAssetsAsync(
            IEnumerable<HtmlAgilityPack.HtmlNode> imageNodes,
            HtmlAgilityPack.HtmlDocument document,
            Uri baseUri,
            string pageUrl)
        {
            var assets = new List<ImageAssetInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var imageNode in imageNodes ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
            {
                foreach (var candidate in EnumerateImageCandidates(imageNode))
                {
                    // Candidates are resolved against the page URI; absolute ones keep their own
                    // host.
                    if (!Uri.TryCreate(baseUri, candidate, out var resolvedUri))
                    {
                        continue;
                    }

                    // Only http and https survive; data:, javascript: and similar schemes are
                    // dropped.
                    if (!resolvedUri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Subdomains count as internal, so images on a CDN subdomain of the site are
                    // kept.
                    if (!IsInternalAsset(baseUri, resolvedUri))
                    {
                        continue;
                    }

                    // Query and fragment are dropped, so "a.png?v=2" and "a.png?v=3" are one
                    // asset.
                    var normalizedAssetUrl = resolvedUri.GetLeftPart(UriPartial.Path);
                    if (!seen.Add(normalizedAssetUrl))
                    {
                        continue;
                    }

                    assets.Add(new ImageAssetInfo
                    {
                        SourcePageUrl = pageUrl ?? string.Empty,
                        SourceUrl = normalizedAssetUrl,
                        RelativeOutputPath = BuildRelativeImagePath(baseUri, resolvedUri),
                        OriginalExtension = GetImageExtension(resolvedUri),
                        Alt = imageNode.GetAttributeValue("alt", ""),
                        Width = int.TryParse(imageNode.GetAttributeValue("width", ""), out var width) ? width : null,
                        Height = int.TryParse(imageNode.GetAttributeValue("height", ""), out var height) ? height : null
                    });
                }
            }

            foreach (var cssImageUrl in ExtractCssImageUrls(document, baseUri))
            {
                if (!Uri.TryCreate(baseUri, cssImageUrl, out var resolvedUri))
                {
                    continue;
                }

                if (!resolvedUri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!IsInternalAsset(baseUri, resolvedUri))
                {
                    continue;
                }

                var normalizedAssetUrl = resolvedUri.GetLeftPart(UriPartial.Path);
                if (!seen.Add(normalizedAssetUrl))
                {
                    continue;
                }

                assets.Add(new ImageAssetInfo
                {
                    SourcePageUrl = pageUrl ?? string.Empty,
                    SourceUrl = normalizedAssetUrl,
                    RelativeOutputPath = BuildRelativeImagePath(baseUri, resolvedUri),
                    OriginalExtension = GetImageExtension(resolvedUri)
                });
            }

            foreach (var stylesheetUri in GetInternalStylesheetUris(document, baseUri))
            {
                // Stylesheets are fetched one after another; the shared seen set keeps images
                // already found on the page from being added again.
                var cssAssets = await ExtractCssAssetsFromStylesheetAsync(stylesheetUri, baseUri, pageUrl, seen);
                foreach (var cssAsset in cssAssets)
                {
                    assets.Add(cssAsset);
                }
            }

            return assets;
        }

        /// <summary>
        /// Yields lazily each link whose rel contains "stylesheet" (so "alternate stylesheet" too),
        /// whose as is "style" (preloads), or whose type mentions css, provided its href resolves
        /// to an internal host.
        /// </summary>
        private IEnumerable<Uri> GetInternalStylesheetUris(HtmlAgilityPack.HtmlDocument document, Uri baseUri)
        {
            // HtmlAgilityPack's SelectNodes returns null when nothing matches, so an empty
            // collection is used instead.
            var linkNodes = document.DocumentNode.SelectNodes("//link[@href]") ?? new HtmlAgilityPack.HtmlNodeCollection(null);
            foreach (var linkNode in linkNodes)
            {
                var rel = linkNode.GetAttributeValue("rel", "");
                var asValue = linkNode.GetAttributeValue("as", "");
                var type = linkNode.GetAttributeValue("type", "");
                var isStylesheet = rel.Contains("stylesheet", StringComparison.OrdinalIgnoreCase)
                                   || asValue.Equals("style", StringComparison.OrdinalIgnoreCase)
                                   || type.Contains("css", StringComparison.OrdinalIgnoreCase);
                if (!isStylesheet)
                {
                    continue;
                }

                var hrefValue = linkNode.GetAttributeValue("href", "").Trim();
                if (string.IsNullOrWhiteSpace(hrefValue) || !Uri.TryCreate(baseUri, hrefValue, out var cssUri))
                {
                    continue;
                }

                if (!IsInternalAsset(baseUri, cssUri))
                {
                    continue;
                }

                yield return cssUri;
            }
        }

        /// <summary>
        /// Returns the image assets found in one stylesheet and, recursively, in the internal
        /// stylesheets it imports, minus those already in seenAssets. Results are cached per
        /// stylesheet for the crawl.
        /// </summary>
        private async Task<List<ImageAssetInfo>> ExtractCssAssetsFromStylesheetAsync(
            Uri styleSheetUri,
            Uri siteBaseUri,
            string pageUrl,
            HashSet<string> seenAssets,
            int depth = 0,
            HashSet<string> visitedStylesheets = null)
        {
            var normalizedStylesheet = styleSheetUri.GetLeftPart(UriPartial.Path);
            // A cache hit returns only the cached assets this page has not seen yet; they are the
            // cached instances themselves, keeping the SourcePageUrl of the page that first loaded
            // the stylesheet. The cache holds only assets that were new when the stylesheet was
            // first read.
            if (_stylesheetAssetCache.TryGetValue(normalizedStylesheet, out var cachedAssets))
            {
                var cloned = new List<ImageAssetInfo>();
                foreach (var cached in cachedAssets)
                {
                    if (!seenAssets.Add(cached.SourceUrl))
                    {
                        continue;
                    }

                    cloned.Add(cached);
                }

                return cloned;
            }

            var assets = new List<ImageAssetInfo>();
            visitedStylesheets ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The visited set is shared through the recursion so import cycles end; the top
            // stylesheet is depth 0 and imports down to depth 3 are read. A stylesheet skipped
            // here is not cached.
            if (!visitedStylesheets.Add(normalizedStylesheet) || depth > 3)
            {
                return assets;
            }

            try
            {
                // No cancellation token is passed, so the fetch is bounded only by the client's
                // 30-second timeout.
                using (var cssResponse = await _httpClient.GetAsync(styleSheetUri))
                {
                    // An error status returns nothing and caches nothing, so the stylesheet is
                    // fetched again for the next page that links it.
                    if (!cssResponse.IsSuccessStatusCode)
                    {
                        return assets;
                    }

                    var cssContent = await ReadResponseStringAsync(cssResponse);
                    foreach (var cssImageCandidate in ExtractCssUrlCandidates(cssContent))
                    {
                        // url() values are resolved against the stylesheet's own URL, as CSS does,
                        // not against the page.
                        if (!Uri.TryCreate(styleSheetUri, cssImageCandidate, out var resolvedUri))
                        {
                            continue;
                        }

                        if (!resolvedUri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!IsInternalAsset(siteBaseUri, resolvedUri))
                        {
                            continue;
                        }

                        var normalizedAssetUrl = resolvedUri.GetLeftPart(UriPartial.Path);
                        if (!seenAssets.Add(normalizedAssetUrl))
                        {
                            continue;
                        }

                        assets.Add(new ImageAssetInfo
                        {
                            SourcePageUrl = pageUrl ?? string.Empty,
                            SourceUrl = normalizedAssetUrl,
                            RelativeOutputPath = BuildRelativeImagePath(siteBaseUri, resolvedUri),
                            OriginalExtension = GetImageExtension(resolvedUri)
                        });
                    }

                    // Imported sheets are followed only when internal; their assets are added
                    // after this sheet's own.
                    foreach (var importCandidate in ExtractCssImportCandidates(cssContent))
                    {
                        if (!Uri.TryCreate(styleSheetUri, importCandidate, out var importedStylesheetUri))
                        {
                            continue;
                        }

                        if (!IsInternalAsset(siteBaseUri, importedStylesheetUri))
                        {
                            continue;
                        }

                        var nestedAssets = await ExtractCssAssetsFromStylesheetAsync(
                            importedStylesheetUri,
                            siteBaseUri,
                            pageUrl,
                            seenAssets,
                            depth + 1,
                            visitedStylesheets);
                        assets.AddRange(nestedAssets);
                    }

                    // A copy is cached so later changes to the returned list leave the cache
                    // intact; if two workers finish the same stylesheet, the first to add keeps
                    // its entry.
                    _stylesheetAssetCache.TryAdd(normalizedStylesheet, new List<ImageAssetInfo>(assets));
                    return assets;
                }
            }
            catch
            {
                // A thrown error caches an empty list, so the stylesheet is not retried this
                // crawl, while assets already gathered are still returned.
                _stylesheetAssetCache.TryAdd(normalizedStylesheet, new List<ImageAssetInfo>());
                return assets;
            }
        }

        /// <summary>
        /// Yields url() values first from every style attribute, then from every style element's
        /// text.
        /// </summary>
        private IEnumerable<string> ExtractCssImageUrls(HtmlAgilityPack.HtmlDocument document, Uri baseUri)
        {
            var styledNodes = document.DocumentNode.SelectNodes("//*[@style]") ?? new HtmlAgilityPack.HtmlNodeCollection(null);
            foreach (var styledNode in styledNodes)
            {
                var styleValue = styledNode.GetAttributeValue("style", "");
                foreach (var cssImageUrl in ExtractCssUrlCandidates(styleValue))
                {
                    yield return cssImageUrl;
                }
            }

            var styleNodes = document.DocumentNode.SelectNodes("//style") ?? new HtmlAgilityPack.HtmlNodeCollection(null);
            foreach (var styleNode in styleNodes)
            {
                foreach (var cssImageUrl in ExtractCssUrlCandidates(styleNode.InnerText ?? ""))
                {
                    yield return cssImageUrl;
                }
            }
        }

        private IEnumerable<string> ExtractCssImportCandidates(string cssContent)
        {
            if (string.IsNullOrWhiteSpace(cssContent))
            {
                yield break;
            }

            // Matches @import with or without url() and quotes, capturing up to a quote, ')' or
            // whitespace; "@import url(\"print.css\") print;" gives "print.css".
            var importMatches = Regex.Matches(cssContent, @"@import\s+(?:url\()?\s*['""]?([^'"")\s]+)", RegexOptions.IgnoreCase);
            foreach (Match importMatch in importMatches)
            {
                var candidate = importMatch.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    yield return candidate;
                }
            }
        }

        private IEnumerable<string> ExtractCssUrlCandidates(string cssContent)
        {
            if (string.IsNullOrWhiteSpace(cssContent))
            {
                yield break;
            }

            // The optional quote is captured and must close the value again (\1), so
            // url('img/bg.png') and url(img/bg.png) both give "img/bg.png"; values containing ')'
            // or a quote are not captured whole.
            var urlMatches = Regex.Matches(cssContent, @"url\((['""]?)([^)'""]+)\1\)", RegexOptions.IgnoreCase);
            foreach (Match urlMatch in urlMatches)
            {
                var candidate = urlMatch.Groups[2].Value.Trim();
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                // Inline data URIs carry no file to fetch and are skipped.
                if (candidate.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                yield return candidate;
            }
        }

        /// <summary>
        /// Yields src and the lazy-load attributes first, then each srcset entry's first
        /// space-separated token: "a.jpg 1x, b.jpg 2x" gives "a.jpg" and "b.jpg".
        /// </summary>
        private IEnumerable<string> EnumerateImageCandidates(HtmlAgilityPack.HtmlNode node)
        {
            var attrNames = new[] { "src", "data-src", "data-lazy-src", "data-original" };
            foreach (var attrName in attrNames)
            {
                var attrValue = node.GetAttributeValue(attrName, "").Trim();
                if (string.IsNullOrWhiteSpace(attrValue))
                {
                    continue;
                }

                yield return attrValue;
            }

            var srcsetAttrNames = new[] { "srcset", "data-srcset" };
            foreach (var srcsetAttrName in srcsetAttrNames)
            {
                var srcsetValue = node.GetAttributeValue(srcsetAttrName, "").Trim();
                if (string.IsNullOrWhiteSpace(srcsetValue))
                {
                    continue;
                }

                var entries = srcsetValue.Split(',');
                foreach (var entry in entries)
                {
                    var urlToken = entry.Trim().Split(' ').FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(urlToken))
                    {
                        continue;
                    }

                    yield return urlToken;
                }
            }
        }

        private string BuildRelativeImagePath(Uri sitePageUri, Uri imageUri)
        {
            var parsedSegments = Uri.UnescapeDataString(imageUri.AbsolutePath ?? "")
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(SanitizePathSegment)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            if (parsedSegments.Count == 0)
            {
                parsedSegments.Add("image");
            }

            var joined = string.Join("/", parsedSegments);
            if (!string.Equals(sitePageUri.Host, imageUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                joined = $"{SanitizePathSegment(imageUri.Host)}/{joined}";
            }

            var ext = GetImageExtension(imageUri);
            if (string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(joined)))
            {
                joined += ext;
            }

            return joined;
        }

        private string GetImageExtension(Uri imageUri)
        {
            var ext = System.IO.Path.GetExtension(imageUri.AbsolutePath ?? "");
            // The extension is lower-cased; a path without one gets ".img".
            return string.IsNullOrWhiteSpace(ext) ? ".img" : ext.ToLowerInvariant();
        }

        private bool IsInternalAsset(Uri pageUri, Uri assetUri)
        {
            var pageHost = NormalizeHost(pageUri.Host);
            var assetHost = NormalizeHost(assetUri.Host);
            return assetHost.Equals(pageHost, StringComparison.OrdinalIgnoreCase)
                   || assetHost.EndsWith("." + pageHost, StringComparison.OrdinalIgnoreCase)
                   || pageHost.EndsWith("." + assetHost, StringComparison.OrdinalIgnoreCase);
        }

        private string NormalizeHost(string host)
        {
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                return host.Substring(4);
            }

            return host;
        }

        /// <summary>
        /// Replaces the characters the current platform forbids in file names with '_'; an empty or
        /// blank segment becomes "image".
        /// </summary>
        private string SanitizePathSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "image";
            }

            var safe = value.Trim();
            foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalidChar, '_');
            }

            return string.IsNullOrWhiteSpace(safe) ? "image" : safe;
        }

        public int DiscoveredUrlsCount => Volatile.Read(ref _discoveredUrlsCount);

        /// <summary>
        /// Runs one full crawl from baseUrl, then audits the sitemap URLs the crawl never reached;
        /// each result goes to the database writer when one is given and then to onPageAudited.
        /// </summary>
        public async Task SpiderAndAuditAsync(
            string baseUrl,
            HashSet<string> sitemapUrls,
            Func<SiteAuditResult, Task> onPageAudited,
            SemaphoreSlim unusedPause,
            CancellationToken ct,
            CrawlMode crawlMode = CrawlMode.Balanced,
            CrawlDatabaseWriter dbWriter = null)
        {
            // The fields below are replaced, not cleared, so the crawl starts with fresh queue and
            // hash sets.
            ClearCrawlCaches();
            Interlocked.Exchange(ref _discoveredUrlsCount, 0);

            this.sitemapUrls = sitemapUrls;
            this.onPageAudited = onPageAudited;
            this.dbWriter = dbWriter;
            resourceManager = new CrawlerResourceManager(crawlMode);
            visitedHashes = new ConcurrentDictionary<ulong, byte>();
            queuedHashes = new ConcurrentDictionary<ulong, byte>();
            queue = new ConcurrentQueue<(string url, int depth)>();
            baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            activeWorkers = 0;
            // The start page is queued as given at depth 0, which also counts it as the first
            // discovered URL.
            EnqueueUrl(baseUrl, 0);

            int maxWorkers = resourceManager.MaxWorkers;
            var workers = new List<Task>();
            for (int i = 0; i < maxWorkers; i++)
            {
                // If a worker throws, WhenAll rethrows once all workers have ended and the sitemap
                // pass does not run.
                workers.Add(Task.Run(() => CrawlWorkerAsync(ct)));
            }
            await Task.WhenAll(workers).ConfigureAwait(false);

            // Runs only after every worker has ended, and not at all once the crawl is cancelled;
            // sitemap URLs are audited one at a time.
            if (sitemapUrls != null && !ct.IsCancellationRequested)
            {
                foreach (var sUrl in sitemapUrls)
                {
                    if (ct.IsCancellationRequested) break;
                    // Normalized and hashed exactly as EnqueueUrl does, so the visited lookup
                    // matches pages the spider reached.
                    string normUrl = NormalizeUrl(sUrl);
                    ulong hash = GetUrlHash64(normUrl);
                    if (!visitedHashes.ContainsKey(hash))
                    {
                        // Only the crawled host: the www / non-www twin the sitemap set holds of
                        // each URL is the same page.
                        if (Uri.TryCreate(normUrl, UriKind.Absolute, out Uri sUri) && string.Equals(sUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase))
                        {
                            SiteAuditResult sResult;
                            try
                            {
                                // Audited with no depth and an empty set of site URLs, with up to
                                // 4 fetch attempts each.
                                sResult = await AuditPageAsync(NormalizeUrl(sUrl), null, sitemapUrls, EmptyUrlSet, null).ConfigureAwait(false);
                                sResult.CrawlDepth = null;
                                sResult.IsOrphan = true;
                                sResult.CrawlState = "ORPHAN";
                                sResult.SitemapGapStatus = "Orphan in Sitemap";
                            }
                            catch (Exception ex)
                            {
                                // A page that could not be fetched still yields a result: status
                                // 0, severity Warning, health score 40 and the fetch error in its
                                // issues.
                                sResult = new SiteAuditResult
                                {
                                    Url = sUrl,
                                    CrawlDepth = null,
                                    CrawlState = "ORPHAN",
                                    IsOrphan = true,
                                    SitemapGapStatus = "Orphan in Sitemap",
                                    StatusCode = 0,
                                    Issues = "Sitemap-only URL — fetch error: " + ex.Message,
                                    Severity = "Warning",
                                    HealthScore = 40
                                };
                                FinalizeResult(sResult);
                            }

                            // The result is stored before the callback sees it.
                            if (dbWriter != null)
                            {
                                await dbWriter.EnqueueAsync(sResult, ct).ConfigureAwait(false);
                            }

                            try
                            {
                                // Callback exceptions are swallowed, so one failing callback does
                                // not end the sitemap pass.
                                await onPageAudited(sResult).ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
    }
}
