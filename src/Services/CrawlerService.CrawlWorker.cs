/*
 * Runs one crawl worker loop. Each pass waits while the crawl is paused, takes a URL and depth
 * from the shared queue, and drops the URL if its normalized hash was already visited. Otherwise
 * it records a robots.txt block, a fetch error or a full page audit. Each result goes to the
 * database writer when one exists and then to the onPageAudited callback, and links found on a
 * fetched page go back into the queue at depth plus one. Several workers can share queue,
 * visitedHashes and activeWorkers, and that shared count decides when the crawl has run dry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services {
    public partial class CrawlerService {
        /// <summary>
        /// The loop ends when ct is cancelled, when cancellation is seen during a pause, or when
        /// the queue is empty while no worker holds a dequeued URL.
        /// </summary>
        private async Task CrawlWorkerAsync(CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                while (IsPaused) {
                    if (ct.IsCancellationRequested) return;
                    // This wait sits outside the try, so a cancellation during it leaves the
                    // method as an OperationCanceledException.
                    await Task.Delay(200, ct).ConfigureAwait(false);
                }

                // Report the database writer backlog to the resource manager
                if (dbWriter != null) resourceManager.UpdateDatabaseBacklog(dbWriter.PendingCount);

                if (!queue.TryDequeue(out var current)) {
                    // An empty queue alone is not enough to stop, because a worker still
                    // processing a page may enqueue more links.
                    if (queue.IsEmpty && Volatile.Read(ref activeWorkers) == 0) break;
                    await Task.Delay(40, ct).ConfigureAwait(false);
                    continue;
                }

                // Counted as active from the dequeue on, so others do not see an idle crawl.
                Interlocked.Increment(ref activeWorkers);
                var (rawUrl, depth) = current;
                // Only the visited check uses the normalized form. The fetch, the robots check and
                // the stored result all use rawUrl.
                var normalized = NormalizeUrl(rawUrl);

                // Skip URLs already visited, tracked by a 64-bit hash
                ulong urlHash = GetUrlHash64(normalized);
                // TryAdd fails when the hash is already present. This continue comes before the
                // try/finally, so the increment is undone here by hand. A URL counts as visited
                // before its fetch, so a failed fetch is not retried through the queue.
                if (!visitedHashes.TryAdd(urlHash, 0)) { Interlocked.Decrement(ref activeWorkers); continue; }

                // Acquire a worker slot from the resource manager
                using var resourceLease = await resourceManager.AcquireWorkerSlotAsync(ct).ConfigureAwait(false);

                SiteAuditResult result;
                // The count taken after the dequeue is paired with the decrement in finally, so
                // every path out of the try, including continue, releases the count.
                try {
                    // This wait sits inside the try, so cancelling it reaches the filtered catch
                    // and the finally still releases the active count.
                    await resourceManager.WaitBackpressureAsync(ct).ConfigureAwait(false);

                    // Skip URLs disallowed by robots.txt
                    if (ActiveRobotsRules.HasRules) {
                        var pathAndQuery = "";
                        // A rawUrl that does not parse as absolute is checked with pathAndQuery
                        // left empty.
                        if (Uri.TryCreate(rawUrl, UriKind.Absolute, out var uriInfo)) {
                            pathAndQuery = uriInfo.PathAndQuery;
                        }
                        if (ActiveRobotsRules.IsDisallowed(pathAndQuery)) {
                            var blockedResult = new SiteAuditResult {
                                Url = rawUrl,
                                CrawlDepth = depth,
                                StatusCode = 0,
                                AuditEligible = false,
                                CrawlState = "BlockedByRobotsTxt",
                                IsBlockedByRobotsTxt = true,
                                Issues = $"Blocked by robots.txt ({pathAndQuery})",
                                Severity = "Notice",
                                HealthScore = -1
                            };
                            // The sitemap lookup uses the normalized URL, and a null sitemap set
                            // counts as not listed.
                            blockedResult.InSitemap = sitemapUrls?.Contains(normalized) ?? false;

                            if (dbWriter != null) await dbWriter.EnqueueAsync(blockedResult, ct).ConfigureAwait(false);
                            // Exceptions from the callback are swallowed, so a failing subscriber
                            // cannot turn a blocked page into a fetch-error record.
                            try { await onPageAudited(blockedResult).ConfigureAwait(false); } catch { }
                            // Leaving the scope here also disposes the worker slot lease.
                            continue;
                        }
                    }

                    var (response, html, elapsedSec, ttfbMs, retryCount, fetchError) = await FetchUrlWithRetryAsync(rawUrl, ct, 3).ConfigureAwait(false);
                    // The response is disposed when the try block exits, even when it is null.
                    using var responseScope = response;
                    // A missing response is reported to the resource manager as status 0.
                    int statusCode = response != null ? (int)response.StatusCode : 0;
                    // The fetch time is reported in milliseconds, so 0.012 s is reported as 12.
                    resourceManager.RegisterRequestResult(statusCode, elapsedSec * 1000.0);

                    if (response == null) {
                        result = new SiteAuditResult {
                            Url = rawUrl,
                            CrawlDepth = depth,
                            StatusCode = 0,
                            AuditEligible = false,
                            CrawlState = "FetchError",
                            Issues = $"Fetch error: {fetchError}",
                            Severity = "Critical",
                            HealthScore = 0
                        };
                        // On this path FinalizeResult is applied to the error result, while the
                        // audit path below returns its result without it.
                        FinalizeResult(result);
                    } else {
                        // Use the rendered DOM instead of the raw HTML when JS rendering succeeds
                        string effectiveHtml = html ?? "";
                        // The SPA check always runs on the raw HTML, before any rendering.
                        bool isSpaCandidate = JsRenderingService.IsSpaCandidate(effectiveHtml, (int)response.StatusCode, rawUrl);
                        JsRenderResult? jsResult = null;

                        // HttpOnly never renders, AlwaysRender renders every fetched page, and any
                        // other mode renders only pages flagged as SPA candidates.
                        if (JsRenderMode != JsRenderMode.HttpOnly && (JsRenderMode == JsRenderMode.AlwaysRender || isSpaCandidate)) {
                            jsResult = await JsRenderingService.RenderPageAsync(rawUrl, effectiveHtml, 20000, ct).ConfigureAwait(false);
                            // A failed or empty render keeps the raw HTML, but jsResult stays
                            // non-null and is still passed to the audit.
                            if (jsResult.Success && !string.IsNullOrEmpty(jsResult.RenderedHtml)) {
                                effectiveHtml = jsResult.RenderedHtml;
                            }
                        }

                        // Extract page facts from the HTML/DOM once
                        var pageFacts = await ExtractPageFactsAsync(effectiveHtml, rawUrl, baseUri).ConfigureAwait(false);

                        // Audit the page from the extracted facts without re-parsing the document
                        result = await AuditPageFromResponseWithFactsAsync(
                            rawUrl,
                            depth,
                            response,
                            pageFacts,
                            effectiveHtml.Length,
                            sitemapUrls,
                            EmptyUrlSet,
                            elapsedSec,
                            ttfbMs,
                            jsRenderResult: jsResult
                        ).ConfigureAwait(false);
                        
                        result.RetryCount = retryCount;

                        // Rendering follows whenever a candidate is found in any mode except
                        // HttpOnly, so this branch is reached only in HttpOnly mode.
                        if (jsResult == null && isSpaCandidate) {
                            result.IsClientSideRenderedOnly = true;
                            // The note replaces an empty issue text or "No issues", and otherwise
                            // goes on a new line after the existing issues.
                            result.Issues = string.IsNullOrEmpty(result.Issues) || result.Issues == "No issues" 
                                ? "Client-Side SPA Detected (HTTP-Only Mode): Dynamic content requires JavaScript rendering (AutoSelective mode) to audit." 
                                : result.Issues + "\nClient-Side SPA Detected (HTTP-Only Mode): Dynamic content requires JavaScript rendering (AutoSelective mode) to audit.";
                            // Only an OK severity is raised to Notice, and more serious severities
                            // stay as they are.
                            if (result.Severity == "OK") result.Severity = "Notice";
                        }

                        // The 429 status checked here is the one on the audit result, not the raw
                        // response.
                        if (result.StatusCode == 429) {
                            // Back off briefly after a 429 response
                            await Task.Delay(1500, ct).ConfigureAwait(false);
                        }

                        // Enqueue the links discovered in the page
                        foreach (var discovered in pageFacts.DiscoveredQueueUrls) {
                            EnqueueCandidate(discovered, depth + 1);
                        }

                        // Also enqueue same-site links found in the rendered DOM, skipping file
                        // extensions and keeping the query string.
                        if (jsResult != null && jsResult.DynamicLinks.Count > 0) {
                            foreach (var domLink in jsResult.DynamicLinks) {
                                // Relative DOM links are resolved against baseUri, not against the
                                // URL of the page they came from.
                                if (Uri.TryCreate(baseUri, domLink, out var domTarget) && IsSameSiteHost(domTarget.Host, baseUri.Host)) {
                                    var domExtension = Path.GetExtension(domTarget.AbsolutePath).ToLowerInvariant();
                                    if (_skipExtensions.Contains(domExtension)) continue;
                                    var domUrl = domTarget.GetLeftPart(UriPartial.Path).TrimEnd('/') + domTarget.Query;
                                    EnqueueCandidate(domUrl, depth + 1);
                                }
                            }
                        }

                        // Drop references to the render result and page facts
                        jsResult = null;
                        pageFacts = null;
                    }

                    // Enqueueing may wait on the writer and honours ct.
                    if (dbWriter != null) await dbWriter.EnqueueAsync(result, ct).ConfigureAwait(false);
                    try { await onPageAudited(result).ConfigureAwait(false); } catch { }
                    
                    result = null!;
                    html = null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) {
                    // Any other exception, including a cancellation that did not come from ct, is
                    // recorded as a Critical fetch error for this URL.
                    result = new SiteAuditResult {
                        Url = rawUrl,
                        CrawlDepth = depth,
                        StatusCode = 0,
                        AuditEligible = false,
                        CrawlState = "FetchError",
                        Issues = $"Fetch error: {ex.Message}",
                        Severity = "Critical",
                        HealthScore = 0
                    };
                    // As on the null-response path, the error result is finalized before it is
                    // stored and reported.
                    FinalizeResult(result);
                    if (dbWriter != null) await dbWriter.EnqueueAsync(result, ct).ConfigureAwait(false);
                    try { await onPageAudited(result).ConfigureAwait(false); } catch { }
                    result = null!;
                }
                finally {
                    // This runs on every exit from the try, including continue, break and the
                    // handled exceptions.
                    Interlocked.Decrement(ref activeWorkers);
                }
            }
        }
    }
}
