/*
 * Audits a site's pages from its sitemap, lists the pages a spider reaches, and reads robots.txt
 * and sitemap files into a site report. AuditSitemapUrlsAsync queues the base URL plus the
 * sitemap's same-host entries. A fixed pool of workers drains that queue. For each URL a worker
 * fetches the page, may render it with JavaScript, audits it, and passes the result to the
 * optional database writer and then to the callback. The workers read the shared
 * ActiveRobotsRules, and FetchSiteInfoAsync replaces that field, so the rules in force are the
 * ones last set before the audit runs. ValidateRobots groups robots.txt lines into per-agent
 * blocks, grades them, and hands the blocks to BuildFixedRobots to build a suggested rewrite.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
    public partial class CrawlerService
    {
        /// <summary>
        /// Audits every queued URL at depth 0 with an empty link set, so no new URLs are discovered
        /// and the queue only shrinks. Each worker stops when the queue is empty or the token is
        /// cancelled, and the method returns once all workers have stopped. Fetch failures and
        /// exceptions that are not cancellations become result rows. A callback failure never stops
        /// a worker.
        /// </summary>
        public async Task AuditSitemapUrlsAsync(
            string baseUrl, HashSet<string> sitemapUrls,
            Func<SiteAuditResult, Task> onPageAudited, CancellationToken ct,
            CrawlMode crawlMode = CrawlMode.Balanced, CrawlDatabaseWriter dbWriter = null)
        {
            ClearCrawlCaches();
            // The page scoring reads the crawl's sitemap from the field.
            this.sitemapUrls = sitemapUrls;

            // One manager per call, built from crawlMode, supplies the worker count, the
            // concurrency slots and the backpressure waits. It is also fed each request's status
            // and time.
            var resourceManager = new CrawlerResourceManager(crawlMode);

            var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            // baseUrl goes first, so it is audited even when the sitemap set is empty, and it wins
            // the de-duplication below.
            var urlsList = new List<string> { baseUrl };
            // A null set counts as empty. Entries that are not absolute URLs or are on another host
            // are dropped; this also drops the www / non-www twin the sitemap set holds of each URL.
            foreach (var u in sitemapUrls ?? Enumerable.Empty<string>())
            { if (Uri.TryCreate(u, UriKind.Absolute, out var su) && string.Equals(su.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)) urlsList.Add(u); }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the first URL for each normalized, case-insensitive key without a trailing
            // slash, so baseUrl wins over a sitemap duplicate. The original string, not the
            // normalized one, is queued and fetched.
            var uniqueUrls = urlsList.Where(u => seen.Add(NormalizeUrl(u).TrimEnd('/'))).ToList();
            // Stores the de-duplicated total as the discovered count, replacing the earlier value
            // in one atomic write.
            Interlocked.Exchange(ref _discoveredUrlsCount, uniqueUrls.Count);

            // The queue is filled only here. Workers never add to it, so an empty queue means the
            // audit is finished.
            var queue = new ConcurrentQueue<string>(uniqueUrls);
            resourceManager.UpdateQueueDepth(queue.Count);

            // Changed only through Interlocked, around the work on each URL, because several
            // workers update it at once.
            int activeWorkers = 0;

            // Sets how many worker tasks start. How many run at the same moment is also limited by
            // AcquireWorkerSlotAsync.
            int maxWorkers = resourceManager.MaxWorkers;

            var tasks = new List<Task>();
            for (int i = 0; i < maxWorkers; i++)
            {
                tasks.Add(Task.Run(async () =>
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // While paused, a worker polls every 200 ms. If the token is cancelled
                        // during this delay, the exception lies outside the try blocks and
                        // surfaces from the final Task.WhenAll.
                        while (IsPaused) { if (ct.IsCancellationRequested) return; await Task.Delay(200, ct).ConfigureAwait(false); }
                        // Reports the writer's pending backlog before each dequeue, so
                        // backpressure follows unsaved results as well as queue depth.
                        if (dbWriter != null)
                            resourceManager.UpdateDatabaseBacklog(dbWriter.PendingCount);
                        // Nothing re-queues work, so a failed dequeue ends this worker for good.
                        if (!queue.TryDequeue(out var url)) break;
                        // norm is used only to look the URL up in the sitemap set when a result is
                        // built by hand.
                        var norm = NormalizeUrl(url);

                        // The slot is held for the whole URL, including the 429 pause, and
                        // disposal returns it on continue, return or an exception.
                        using (await resourceManager.AcquireWorkerSlotAsync(ct).ConfigureAwait(false))
                        {
                            Interlocked.Increment(ref activeWorkers);
                            try
                            {
                                try
                                {
                                    // A cancellation thrown while waiting here matches the token
                                    // filter below, so the worker just returns.
                                    await resourceManager.WaitBackpressureAsync(ct).ConfigureAwait(false);

                                    // ── Robots.txt Guard ──
                                    if (ActiveRobotsRules.HasRules)
                                    {
                                        string testPath = "";
                                        if (Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl))
                                        {
                                            testPath = parsedUrl.PathAndQuery;
                                        }
                                        if (ActiveRobotsRules.IsDisallowed(testPath))
                                        {
                                            // A blocked URL is never requested, so nothing is sent
                                            // to RegisterRequestResult and FinalizeResult is not
                                            // called on this row.
                                            var blockedResult = new SiteAuditResult
                                            {
                                                Url = url,
                                                CrawlDepth = 0,
                                                StatusCode = 0,
                                                AuditEligible = false,
                                                CrawlState = "BlockedByRobotsTxt",
                                                IsBlockedByRobotsTxt = true,
                                                Issues = "Blocked by robots.txt (" + testPath + ")",
                                                Severity = "Notice",
                                                HealthScore = -1,
                                                InSitemap = sitemapUrls?.Contains(norm) ?? false
                                            };

                                            // Rows go to the database before the callback, and the
                                            // same order holds on every path below.
                                            if (dbWriter != null)
                                                await dbWriter.EnqueueAsync(blockedResult, ct).ConfigureAwait(false);

                                            // continue moves on to the next URL. The using block
                                            // still gives back the slot and the finally still
                                            // lowers the active count.
                                            try { await onPageAudited(blockedResult).ConfigureAwait(false); } catch { }
                                            continue;
                                        }
                                    }

                                    // ── Fetch via shared production path ──
                                    var (response, html, elapsedSec, ttfbMs, retries, errorMsg) =
                                        await FetchUrlWithRetryAsync(url, ct, 3).ConfigureAwait(false);
                                    // The finally disposes the response on every path, including
                                    // exceptions thrown while rendering, auditing or saving.
                                    try
                                    {
                                        // A missing response counts as status 0. Elapsed seconds
                                        // become milliseconds, so 0.25 s is reported as 250.0.
                                        int sc = response != null ? (int)response.StatusCode : 0;
                                        resourceManager.RegisterRequestResult(sc, elapsedSec * 1000.0);

                                        SiteAuditResult finalResult;
                                        // A null body becomes "", so the SPA check and the Length
                                        // passed to the audit never see null.
                                        string safeHtml = html ?? "";

                                        // No response means the fetch with retries failed, and
                                        // errorMsg carries the reason into Issues.
                                        if (response == null)
                                        {
                                            finalResult = new SiteAuditResult
                                            {
                                                Url = url,
                                                CrawlDepth = 0,
                                                StatusCode = 0,
                                                AuditEligible = false,
                                                CrawlState = "FetchError",
                                                Issues = "Fetch error: " + errorMsg,
                                                Severity = "Critical",
                                                HealthScore = 0,
                                                InSitemap = sitemapUrls?.Contains(norm) ?? false
                                            };
                                            // FinalizeResult runs on hand-built failure rows here.
                                            // The audited path does not call it in this method.
                                            FinalizeResult(finalResult);
                                        }
                                        else
                                        {
                                            // The SPA check looks at the raw HTTP body, before any
                                            // rendering.
                                            bool isSpaCandidate = JsRenderingService.IsSpaCandidate(safeHtml, (int)response.StatusCode, url);
                                            JsRenderResult jsResult = null;
                                            // HttpOnly never renders and AlwaysRender always does.
                                            // Any other mode renders only SPA candidates. In that
                                            // case an HTTP 200 page flagged as a candidate is
                                            // rendered, and one not flagged keeps its HTTP body.
                                            if (JsRenderMode != JsRenderMode.HttpOnly && (JsRenderMode == JsRenderMode.AlwaysRender || isSpaCandidate))
                                            {
                                                jsResult = await JsRenderingService.RenderPageAsync(url, safeHtml, ct: ct).ConfigureAwait(false);
                                                // A failed or empty render keeps the HTTP body, but
                                                // jsResult stays non-null and is still passed to the
                                                // audit, which also stops the SPA notice below.
                                                if (jsResult.Success && !string.IsNullOrEmpty(jsResult.RenderedHtml))
                                                {
                                                    safeHtml = jsResult.RenderedHtml;
                                                }
                                            }

                                            // Facts come from whichever HTML survived, the
                                            // rendered body or the HTTP body. The audit is also
                                            // given that HTML's length.
                                            var facts = await ExtractPageFactsAsync(safeHtml, url, baseUri).ConfigureAwait(false);
                                            finalResult = await AuditPageFromResponseWithFactsAsync(
                                                url, 0, response, facts, safeHtml.Length, sitemapUrls, EmptyUrlSet, elapsedSec, ttfbMs, jsResult).ConfigureAwait(false);
                                            // The retry count from the fetch is copied in after
                                            // the audit has built the row.
                                            finalResult.RetryCount = retries;

                                            // jsResult is null for an SPA candidate only when the
                                            // mode is HttpOnly, which is the case the message
                                            // names.
                                            if (jsResult == null && isSpaCandidate)
                                            {
                                                finalResult.IsClientSideRenderedOnly = true;
                                                // The notice replaces an empty or "No issues" text,
                                                // and otherwise goes on a new line after the
                                                // existing issues.
                                                finalResult.Issues = string.IsNullOrEmpty(finalResult.Issues) || finalResult.Issues == "No issues"
                                                    ? "Client-Side SPA Detected (HTTP-Only Mode): Dynamic content requires JavaScript rendering (AutoSelective mode) to audit."
                                                    : finalResult.Issues + "\nClient-Side SPA Detected (HTTP-Only Mode): Dynamic content requires JavaScript rendering (AutoSelective mode) to audit.";
                                                // Only OK is raised to Notice. A more severe rating
                                                // is kept.
                                                if (finalResult.Severity == "OK")
                                                {
                                                    finalResult.Severity = "Notice";
                                                }
                                            }

                                            // On a 429 this worker waits 1.5 s while it still
                                            // holds its slot, which slows only its own next URL.
                                            if (finalResult.StatusCode == 429)
                                            {
                                                await Task.Delay(1500, ct).ConfigureAwait(false);
                                            }

                                            // Release memory early: render result no longer needed
                                            jsResult = null;

                                        }

                                        if (dbWriter != null)
                                            await dbWriter.EnqueueAsync(finalResult, ct).ConfigureAwait(false);

                                        // An EnqueueAsync cancelled through ct above matches the
                                        // cancellation filter and ends the worker before this
                                        // callback runs.
                                        try { await onPageAudited(finalResult).ConfigureAwait(false); }
                                        catch { /* callback error should not stop crawl */ }
                                    }
                                    finally
                                    {
                                        response?.Dispose();
                                    }
                                }
                                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                                catch (Exception ex)
                                {
                                    // Any other exception becomes a Critical FetchError row, even
                                    // when it came from rendering, auditing or saving rather than
                                    // from the fetch. This includes a cancellation that did not
                                    // come from ct.
                                    var errResult = new SiteAuditResult
                                    {
                                        Url = url, CrawlDepth = 0, StatusCode = 0, AuditEligible = false,
                                        CrawlState = "FetchError",
                                        Issues = "Fetch error: " + ex.Message,
                                        Severity = "Critical", HealthScore = 0,
                                        InSitemap = sitemapUrls?.Contains(norm) ?? false
                                    };
                                    FinalizeResult(errResult);

                                    if (dbWriter != null)
                                        await dbWriter.EnqueueAsync(errResult, ct).ConfigureAwait(false);

                                    try { await onPageAudited(errResult).ConfigureAwait(false); }
                                    catch { }
                                }
                            }
                            finally { Interlocked.Decrement(ref activeWorkers); }
                        }
                    }
                }));
            }

            // Returns when every worker has drained the queue or returned after cancellation.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a spider that stops once maxPages URLs are reported, and returns each reported URL
        /// with its depth, using 0 when the depth is unset. The ConcurrentBag tolerates concurrent
        /// callbacks, and the returned list has no defined order.
        /// </summary>
        public async Task<List<(string url, int depth)>> GetAllLinksAsync(string baseUrl, int maxPages = 10000)
        {
            // Spider callbacks can arrive at the same time, so a bag and Interlocked are used.
            var results = new ConcurrentBag<(string url, int depth)>();
            // The local source is the only one passed to the spider, so the page limit is its only
            // stop signal.
            var localCts = new CancellationTokenSource();
            // A fresh semaphore with one free slot, shared with no caller.
            var pauseLock = new SemaphoreSlim(1, 1);
            int reported = 0;
            try
            {
                // An empty set is passed where AuditSitemapUrlsAsync passes its sitemap set.
                await SpiderAndAuditAsync(baseUrl, new HashSet<string>(),
                    r =>
                    {
                        // With maxPages 3, calls 1 to 3 are kept and call 3 cancels. Calls that
                        // still arrive are counted but dropped. With maxPages 0, call 1 adds
                        // nothing and cancels at once.
                        int count = Interlocked.Increment(ref reported);
                        if (count <= maxPages) results.Add((r.Url, r.CrawlDepth ?? 0));
                        if (count >= maxPages) localCts.Cancel();
                        return Task.CompletedTask;
                    },
                    pauseLock, localCts.Token);
            }
            catch (OperationCanceledException) when (localCts.IsCancellationRequested) { }
            // Copies the bag at this point, in no set order.
            return results.ToList();
        }

        /// <summary>
        /// Resets the active robots rules, then fills a SiteInfo from the site's robots.txt and
        /// from the first sitemap path that answers with success. Robots rules become active only
        /// when robots.txt loads, validates and parses without an exception.
        /// </summary>
        public async Task<SiteInfo> FetchSiteInfoAsync(string baseUrl)
        {
            var info = new SiteInfo();
            // baseUrl must be absolute, or this throws before any request is made.
            var baseUri = new Uri(baseUrl);
            info.RobotsUrl = new Uri(baseUri, "/robots.txt").ToString();
            // The previous site's rules never apply to this one, also when its robots.txt fails to load.
            ActiveRobotsRules = new RobotsTxtRules();
            try
            {
                var resp = await _httpClient.GetAsync(info.RobotsUrl);
                // Any success status counts as found, and the file is graded before it is parsed.
                // A 404 or 500 takes the else branch.
                if (resp.IsSuccessStatusCode) { info.RobotsExists = true; info.RobotsRawContent = await ReadResponseStringAsync(resp);
                    // Sets status, issues, counts and the suggested fix from the raw text. An
                    // exception here or in Parse lands in the catch, so the reset rules stay in
                    // force.
                    ValidateRobots(info);
                    // Parse and populate active RobotsTxtRules
                    info.RobotsRules = RobotsTxtRules.Parse(info.RobotsRawContent, "Googlebot");
                    // The crawl guard in AuditSitemapUrlsAsync reads these rules, so crawl
                    // blocking follows the file as parsed for Googlebot. Without a robots.txt
                    // they stay empty.
                    ActiveRobotsRules = info.RobotsRules;
                }
                else { info.RobotsExists = false; info.RobotsStatus = "❌ Missing — robots.txt not found"; info.RobotsIssues = "No robots.txt file found at " + info.RobotsUrl; info.RobotsSuggestedFix = BuildDefaultRobots(baseUri.Host); }
            }
            catch { info.RobotsExists = false; info.RobotsStatus = "❌ Could not fetch robots.txt"; info.RobotsSuggestedFix = BuildDefaultRobots(baseUri.Host); }

            // Paths are tried in order. A non-success status or a request exception moves on to
            // the next path, while a success stops the loop whether or not its XML parses.
            foreach (var path in new[] { "/sitemap.xml", "/sitemap_index.xml", "/sitemap/sitemap.xml" })
            {
                try
                {
                    var sitemapUrl = new Uri(baseUri, path).ToString();
                    var resp = await _httpClient.GetAsync(sitemapUrl);
                    if (!resp.IsSuccessStatusCode) continue;
                    string content = await ReadResponseStringAsync(resp);
                    info.SitemapExists = true; info.SitemapUrl = sitemapUrl;
                    // Only the stored copy is cut. For example, 10,000 characters keep the first
                    // 4,000 plus "\n...", while parsing uses the whole text.
                    info.SitemapRawContent = content.Length > 4000 ? content.Substring(0, 4000) + "\n..." : content;
                    try
                    {
                        var doc = XDocument.Parse(content);
                        var ns = (XNamespace)"http://www.sitemaps.org/schemas/sitemap/0.9";
                        // Any <sitemap> element in this namespace marks the file as an index.
                        var subSitemaps = doc.Descendants(ns + "sitemap").ToList();
                        var allPageUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (subSitemaps.Count > 0)
                        {
                            // Sub-sitemap locations are trimmed, and missing or empty loc values
                            // are dropped.
                            var subSitemapUrls = subSitemaps.Select(s => s.Element(ns + "loc")?.Value?.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToList();
                            foreach (var subUrl in subSitemapUrls)
                            {
                                // Each sub-sitemap is read one level deep and only for <url>
                                // entries. One that fails to load or parse is skipped, and the
                                // rest still count.
                                try { var r = await _httpClient.GetAsync(subUrl); if (!r.IsSuccessStatusCode) continue;
                                    var subDoc = XDocument.Parse(await ReadResponseStringAsync(r));
                                    foreach (var u in subDoc.Descendants(ns + "url").Select(u => u.Element(ns + "loc")?.Value?.Trim()?.TrimEnd('/')).Where(u => !string.IsNullOrEmpty(u))) allPageUrls.Add(u);
                                } catch { }
                            }
                            info.SitemapUrlCount = allPageUrls.Count;
                            // The sub-sitemap count includes entries that failed to load, so it
                            // can exceed the number actually read.
                            info.SitemapStatus = $"✅ Found — {allPageUrls.Count} URLs at {path}\n📋 Sitemap index with {subSitemapUrls.Count} sub-sitemaps";
                        }
                        else
                        {
                            foreach (var u in doc.Descendants(ns + "url").Select(u => u.Element(ns + "loc")?.Value?.Trim()?.TrimEnd('/')).Where(u => !string.IsNullOrEmpty(u))) allPageUrls.Add(u);
                            info.SitemapUrlCount = allPageUrls.Count;
                            info.SitemapStatus = $"✅ Found — {allPageUrls.Count} URLs at {path}";
                        }
                        // SitemapUrls is set only when the XML parsed. An invalid file leaves it
                        // unchanged.
                        info.SitemapUrls = allPageUrls;
                        break;
                    }
                    catch { info.SitemapStatus = "⚠️ Found but XML invalid at " + path; info.SitemapIssues = "Sitemap XML could not be parsed"; break; }
                }
                catch { }
            }
            // Reached when no path answered with success.
            if (!info.SitemapExists) { info.SitemapStatus = "❌ No sitemap.xml found"; info.SitemapIssues = "No sitemap found at /sitemap.xml or /sitemap_index.xml\nAdd sitemap to robots.txt: Sitemap: https://yourdomain.com/sitemap.xml"; }
            return info;
        }

        /// <summary>
        /// Requires RobotsRawContent to be non-null. Splitting on '\n' leaves "\r" at line ends,
        /// and the Trim below removes it. Issues are sorted into errors, warnings and notices, and
        /// the results are written into info.
        /// </summary>
        private void ValidateRobots(SiteInfo info)
        {
            var lines = info.RobotsRawContent.Split('\n');
            var errors = new List<string>(); var warnings = new List<string>(); var notices = new List<string>();
            bool hasSitemap = false, blocksAll = false;

            var blocks = new List<(string agent, List<string> directives)>();
            // Lines before the first User-agent are ignored, except Sitemap, which is detected
            // anywhere and never stored as a directive. Consecutive User-agent lines share their
            // directives. So with "User-agent: a", "User-agent: b", "Disallow: /x", a and b each
            // get a block with the Disallow.
            var currentAgents = new List<string>(); var currentDirectives = new List<string>();
            foreach (var raw in lines)
            {
                // Only whole-line comments are skipped. A trailing "# ..." stays part of the
                // directive text.
                var t = raw.Trim(); if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;
                if (t.StartsWith("Sitemap:", StringComparison.OrdinalIgnoreCase)) hasSitemap = true;
                else if (Regex.IsMatch(t, @"^User-[Aa]gent\s*:", RegexOptions.IgnoreCase))
                { if (currentDirectives.Count > 0) { foreach (var a in currentAgents) blocks.Add((a, new List<string>(currentDirectives))); currentAgents.Clear(); } var agent = Regex.Replace(t, @"^User-[Aa]gent\s*:\s*", "", RegexOptions.IgnoreCase).Trim(); if (agent.Length > 0) currentAgents.Add(agent); currentDirectives.Clear(); }
                else if (currentAgents.Count > 0) currentDirectives.Add(t);
            }
            // Flushes the last group, so an agent with no directives still gets an empty block. A
            // User-agent line with an empty value adds no agent, so directives that follow it
            // attach to no block.
            foreach (var a in currentAgents) blocks.Add((a, new List<string>(currentDirectives)));

            // Per-block checks
            foreach (var block in blocks)
            {
                // Crawl-delay on Googlebot
                if (string.Equals(block.agent, "Googlebot", StringComparison.OrdinalIgnoreCase) || string.Equals(block.agent, "Googlebot-News", StringComparison.OrdinalIgnoreCase))
                {
                    // Every Crawl-delay line in a Googlebot or Googlebot-News block adds one
                    // warning.
                    foreach (var d in block.directives)
                        if (Regex.IsMatch(d, @"^Crawl-delay\s*:", RegexOptions.IgnoreCase))
                            warnings.Add($"⚠️ ISSUE 1 — Googlebot Crawl-delay is set (User-agent: {block.agent}).\n" +
                                $"   \"{d}\" slows down indexing of new content.\n" +
                                $"   Fix: Remove this line — Google manages its own crawl rate.");
                }
            }

            // Multiple User-agent: * blocks
            var wildcardBlocks = blocks.Where(b => b.agent == "*").ToList();
            // Grouping splits agents into separate blocks, so "User-agent: *" written twice above
            // one Disallow already makes two wildcard blocks and raises this warning.
            if (wildcardBlocks.Count > 1)
                warnings.Add($"⚠️ ISSUE 2 — {wildcardBlocks.Count}x \"User-agent: *\" blocks found.\n" +
                    $"   Most crawlers only read the FIRST block and ignore the rest.\n" +
                    $"   Disallow rules in later blocks may be completely ignored.\n" +
                    $"   Fix: Merge all User-agent: * sections into one single block.");

            // Googlebot-Image blocked
            foreach (var block in blocks)
                if (string.Equals(block.agent, "Googlebot-Image", StringComparison.OrdinalIgnoreCase))
                    if (block.directives.Any(d => Regex.IsMatch(d, @"^Disallow\s*:\s*/\s*$", RegexOptions.IgnoreCase)))
                        errors.Add("🔴 ERROR 1 — Googlebot-Image: Disallow: / blocks ALL images from Google Image Search.\n" +
                            "   This results in zero Google Image Search traffic.\n" +
                            "   Fix: Remove the entire Googlebot-Image block.");

            // MSNBot-Media blocked
            foreach (var block in blocks)
                if (string.Equals(block.agent, "MSNBot-Media", StringComparison.OrdinalIgnoreCase))
                    if (block.directives.Any(d => Regex.IsMatch(d, @"^Disallow\s*:\s*/\s*$", RegexOptions.IgnoreCase)))
                        errors.Add("🔴 ERROR 2 — MSNBot-Media: Disallow: / blocks Bing Image Search + Microsoft Copilot AI.\n" +
                            "   Directly harms GEO (AI search) visibility.\n" +
                            "   Fix: Remove the entire MSNBot-Media block.");

            // Typo "Isallow"
            foreach (var block in blocks)
                foreach (var d in block.directives)
                    if (Regex.IsMatch(d, @"^[Ii]sallow\s*:|^D[si]iallow\s*:|^[Dd]isalow\s*:", RegexOptions.IgnoreCase))
                    { var path = Regex.Replace(d, @"^[^:]+:\s*", "").Trim();
                        // The suggested path is the text after the first colon. Because the
                        // pattern ignores case, it catches "isallow:", "dsiallow:", "diiallow:"
                        // and "disalow:" in any casing.
                        errors.Add($"🔴 ERROR 3 — Typo \"{d}\" in User-agent: {block.agent} block — missing or wrong 'D'.\n" +
                            $"   This line is completely ignored by all crawlers.\n" +
                            $"   Fix: Change to \"Disallow: {path}\""); }

            // Disallow: / in User-agent: *
            foreach (var block in blocks)
                if (block.agent == "*")
                    foreach (var d in block.directives)
                        if (Regex.Replace(d, @"^Disallow\s*:\s*", "", RegexOptions.IgnoreCase).Trim() == "/")
                        { blocksAll = true; errors.Add("🔴 CRITICAL — Disallow: / in User-agent: * blocks ALL search engines from the entire site!"); }

            // Any Sitemap line, inside or outside a block, counts.
            if (!hasSitemap)
                notices.Add($"ℹ️ NOTICE — No Sitemap: directive found.\n" +
                    $"   Fix: Add \"Sitemap: https://yourdomain.com/sitemap.xml\" at the end.");

            // Case-sensitive on purpose, since it tells "User-Agent:" from "User-agent:". It adds
            // one notice however many lines match.
            if (lines.Any(l => l.Trim().StartsWith("User-Agent:") && !l.Trim().StartsWith("User-agent:")))
                notices.Add("ℹ️ NOTICE — \"User-Agent:\" (capital A) is non-standard. Use \"User-agent:\" (lowercase a). Most crawlers tolerate this but it is technically incorrect.");

            // High Crawl-delay on non-Googlebot agents
            foreach (var block in blocks)
            {
                // Googlebot-News is not excluded, so its Crawl-delay of 60 gets both this warning
                // and the Googlebot one. 31 warns and 30 does not, and a value like "1.5" fails to
                // parse and is skipped.
                if (!string.Equals(block.agent, "Googlebot", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var d in block.directives)
                        if (Regex.IsMatch(d, @"^Crawl-delay\s*:", RegexOptions.IgnoreCase) &&
                            int.TryParse(Regex.Replace(d, @"^Crawl-delay\s*:\s*", "", RegexOptions.IgnoreCase).Trim(), out int sec) && sec > 30)
                            warnings.Add($"⚠️ NOTICE — Crawl-delay: {sec}s for User-agent: {block.agent} is very high.\n" +
                                $"   Consider reducing to ≤10s to avoid slow crawling.");
                }
            }

            // Errors come first, then warnings, then notices, separated by blank lines.
            var all = new List<string>();
            all.AddRange(errors); all.AddRange(warnings); all.AddRange(notices);
            info.RobotsIssues = all.Count > 0 ? string.Join("\n\n", all) : "";
            info.RobotsErrorCount = errors.Count;
            info.RobotsWarningCount = warnings.Count;
            info.RobotsNoticeCount = notices.Count;
            // A wildcard "Disallow: /" outranks everything else. Otherwise 1 error and 2 warnings
            // gives "🔴 1 error(s), 2 warning(s)", and notices appear only in the two lower states.
            info.RobotsStatus = blocksAll ? "🔴 CRITICAL — Blocks all crawlers!" :
                errors.Count > 0 ? $"🔴 {errors.Count} error(s), {warnings.Count} warning(s)" :
                warnings.Count > 0 ? $"⚠️ {warnings.Count} warning(s), {notices.Count} notice(s)" :
                notices.Count > 0 ? $"ℹ️ {notices.Count} notice(s) — mostly OK" : "✅ Valid";
            // The rewrite gets the parsed blocks, so lines outside any block except Sitemap lines
            // are not carried over.
            info.RobotsSuggestedFix = BuildFixedRobots(info.RobotsRawContent, hasSitemap, blocks);
        }

        /// <summary>
        /// Allows every agent and points to the sitemap at the host root, always over https.
        /// </summary>
        private string BuildDefaultRobots(string host) => "User-agent: *\nDisallow:\n\nSitemap: https://" + host + "/sitemap.xml";

        /// <summary>
        /// Writes the named agents first, then one merged wildcard block, then the original Sitemap
        /// lines.
        /// </summary>
        private string BuildFixedRobots(string original, bool hasSitemap, List<(string agent, List<string> directives)> blocks)
        {
            var sb = new System.Text.StringBuilder();
            // Blocks for these two agents are left out of the suggestion, which matches the
            // "remove the entire block" advice in ValidateRobots.
            var blocksToMove = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Googlebot-Image", "MSNBot-Media" };
            var wildcardDirectives = new List<string>();
            // Directives from every wildcard block are merged here in file order and written as
            // one block after the others.
            foreach (var b in blocks.Where(b => b.agent == "*")) wildcardDirectives.AddRange(b.directives);
            // Only the first block per agent is written, compared case-insensitively. Later blocks
            // for the same agent are skipped along with their directives.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in blocks)
            {
                if (blocksToMove.Contains(block.agent)) continue;
                if (block.agent == "*") continue;
                // Googlebot Crawl-delay lines turn into a comment, misspelled Disallow lines are
                // rewritten with their path, and every other directive is copied unchanged.
                if (seen.Add(block.agent)) { sb.AppendLine($"User-agent: {block.agent}"); foreach (var d in block.directives)
                    { if (string.Equals(block.agent, "Googlebot", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(d, @"^Crawl-delay\s*:", RegexOptions.IgnoreCase)) sb.AppendLine("# Removed: Crawl-delay (Google manages its own crawl rate)");
                        else if (Regex.IsMatch(d, @"^[Ii]sallow\s*:|^D[si]iallow\s*:|^[Dd]isalow\s*:", RegexOptions.IgnoreCase)) { var path = Regex.Replace(d, @"^[^:]+:\s*", "").Trim(); sb.AppendLine($"Disallow: {path}  # Fixed typo"); }
                        else sb.AppendLine(d); } sb.AppendLine(); }
            }
            // Wildcard directives are de-duplicated after trimming and ignoring case, so
            // "Disallow: /a" found in two wildcard blocks appears once.
            if (wildcardDirectives.Count > 0) { sb.AppendLine("User-agent: *"); var ws = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var w in wildcardDirectives) if (ws.Add(w.Trim())) { if (Regex.IsMatch(w, @"^[Ii]sallow\s*:|^D[si]iallow\s*:|^[Dd]isalow\s*:", RegexOptions.IgnoreCase)) { var p = Regex.Replace(w, @"^[^:]+:\s*", "").Trim(); sb.AppendLine($"Disallow: {p}  # Fixed typo"); } else sb.AppendLine(w.Trim()); } sb.AppendLine(); }
            // Sitemap lines are copied trimmed and in order, and duplicates are kept.
            foreach (var l in original.Split('\n').Where(l => l.Trim().StartsWith("Sitemap:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Trim())) sb.AppendLine(l);
            if (!hasSitemap) sb.AppendLine("# TODO: Sitemap: https://yourdomain.com/sitemap.xml");
            // TrimEnd removes the blank line left after the last block.
            return sb.ToString().TrimEnd();
        }
    }
}
