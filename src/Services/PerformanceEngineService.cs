/*
 * Estimates lab-style page speed metrics from counts and flags already gathered by a site audit,
 * rather than measuring them. For one page, it derives TTFB, byte sizes per asset type, FCP, LCP
 * and CLS in that order, because each later estimate builds on the earlier ones. It then scores
 * the page and builds a fixed set of remediation items from the same inputs. For a whole site, it
 * aggregates stored per-page metrics over eligible HTTP 200 pages and uses its own fallback
 * formulas when metrics are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Performance Engine & Core Web Vitals Analyzer — Feature 3 (v2.0)
    /// Models and evaluates load time, LCP, FCP, CLS, total weight, request count, and payload distribution.
    /// </summary>
    public static class PerformanceEngineService
    {
        /// <summary>
        /// The html argument is optional and only affects two things: the HTML byte count when the
        /// audit recorded no size, and the web-font part of the CLS estimate.
        /// </summary>
        public static CoreWebVitalsResult AnalyzePagePerformance(SiteAuditResult page, string html = "")
        {
            // A null page yields a default result instead of throwing, so callers always receive
            // an object.
            if (page == null) return new CoreWebVitalsResult();

            // When no TTFB was recorded, it is inferred from load time: 2.0 s gives 700 ms, while
            // 0.1 s gives 35 ms, which is raised to the 50 ms floor.
            var cwv = new CoreWebVitalsResult
            {
                Url = page.Url,
                TtfbMs = page.TtfbMs > 0 ? page.TtfbMs : Math.Max(50, page.LoadTime * 350),
                TotalRequests = page.HttpRequestCount,
                RenderBlockingCount = page.RenderBlockingScripts + page.RenderBlockingStyles,
                UnsizedImagesCount = page.ImagesWithoutDimensions,
                UncompressedCount = page.GzipEnabled ? 0 : 1
            };

            // Estimate payload distributions from page size
            cwv.HtmlSizeBytes = page.HtmlSizeBytes > 0 ? page.HtmlSizeBytes : page.PageSizeBytes;
            
            // The raw markup is measured only when both the HTML size and the page size are zero,
            // and it is counted as UTF-8 bytes rather than characters.
            if (cwv.HtmlSizeBytes == 0 && !string.IsNullOrEmpty(html))
            {
                cwv.HtmlSizeBytes = Encoding.UTF8.GetByteCount(html);
            }

            // Each render-blocking stylesheet is assumed to weigh 45 KiB, so 2 stylesheets give
            // 92,160 bytes.
            cwv.CssSizeBytes = Math.Max(0L, page.RenderBlockingStyles * 45L * 1024L);
            // Both blocking and unminified scripts count at 65 KiB each, so 2 blocking scripts
            // plus 1 unminified script give 199,680 bytes.
            cwv.JsSizeBytes = Math.Max(0L, (page.RenderBlockingScripts + page.UnminifiedScripts) * 65L * 1024L);
            // One large image (450 KiB) plus 3 non-WebP images (120 KiB each) give 460,800 +
            // 368,640 = 829,440 bytes.
            cwv.ImageSizeBytes = Math.Max(0L, (page.LargeImageCount * 450L * 1024L) + (page.ImagesNotWebP * 120L * 1024L));
            // The total is the sum of the four parts, and it never falls below the HTML size
            // alone.
            cwv.TotalPayloadBytes = Math.Max(cwv.HtmlSizeBytes, cwv.HtmlSizeBytes + cwv.CssSizeBytes + cwv.JsSizeBytes + cwv.ImageSizeBytes);

            // LCP / FCP Calculation estimates based on TTFB, payload, and compression parameters
            double ttfbSec = cwv.TtfbMs / 1000.0;
            
            // HTML transfer cost is 1 second per 400,000 bytes, capped at 0.4 s: 100,000 bytes add
            // 0.25 s, and 200,000 bytes hit the cap.
            double htmlTransferDelay = Math.Min(0.4, cwv.HtmlSizeBytes / 400000.0);
            // Each blocking stylesheet adds 0.12 s and each blocking script adds 0.16 s.
            double renderBlockDelay = (page.RenderBlockingStyles * 0.12) + (page.RenderBlockingScripts * 0.16);
            
            // With 700 ms TTFB, 100,000 bytes of HTML, one stylesheet and one script, FCP is 0.7 +
            // 0.25 + 0.28 = 1.23 s; FCP is never less than TTFB + 0.08 s.
            cwv.FcpSec = Math.Round(Math.Max(ttfbSec + 0.08, ttfbSec + htmlTransferDelay + renderBlockDelay), 2);

            // LCP is modelled as FCP plus a base delay of 0.2 s; each penalty below is added once
            // per condition, whatever the count.
            double lcpDelay = 0.2;
            if (page.LargeImageCount > 0) lcpDelay += 0.8;
            if (page.ImagesNotWebP > 0) lcpDelay += 0.35;
            if (!page.GzipEnabled) lcpDelay += 0.4;

            // A large image on a page without gzip adds 0.2 + 0.8 + 0.4 = 1.4 s, so an FCP of 1.23
            // s becomes an LCP of 2.63 s.
            cwv.LcpSec = Math.Round(cwv.FcpSec + lcpDelay, 2);

            // CLS calculation
            double clsPenalty = page.ImagesWithoutDimensions * 0.035;
            // The check uses ordinal, case-sensitive substring matching, and the 0.03 penalty is
            // added once however many @font-face rules appear.
            if (!string.IsNullOrEmpty(html) && html.Contains("@font-face") && !html.Contains("font-display"))
            {
                clsPenalty += 0.030;
            }
            // Three unsized images (0.105) plus the font penalty give 0.135; the result is clamped
            // to 0–1 and rounded to three decimals.
            cwv.ClsScore = Math.Round(Math.Clamp(clsPenalty, 0, 1), 3);

            // Calculate overall lab performance score (0-100)
            cwv.PerformanceScore = CalculateLabScore(
                cwv.TtfbMs, 
                cwv.FcpSec, 
                cwv.LcpSec, 
                cwv.ClsScore, 
                page.GzipEnabled, 
                page.HasRenderBlockingResources
            );

            // Generate detailed remediation diagnostics
            cwv.Diagnostics = GenerateDiagnostics(page, cwv);

            return cwv;
        }

        /// <summary>
        /// Starts at 100 and subtracts tiered deductions; the renderBlock argument is the page's
        /// own boolean flag, separate from the blocking counts used above.
        /// </summary>
        private static int CalculateLabScore(double ttfbMs, double fcpSec, double lcpSec, double cls, bool gzip, bool renderBlock)
        {
            double score = 100;

            // TTFB weight (25 points)
            if (ttfbMs > 1800) score -= 25;
            else if (ttfbMs > 800) score -= 12;
            else if (ttfbMs > 400) score -= 4;

            // FCP weight (20 points)
            if (fcpSec > 3.0) score -= 20;
            else if (fcpSec > 1.8) score -= 10;

            // LCP weight (25 points)
            if (lcpSec > 4.0) score -= 25;
            else if (lcpSec > 2.5) score -= 12;

            // CLS weight (20 points)
            if (cls > 0.25) score -= 20;
            else if (cls > 0.1) score -= 10;

            // Compression & Rendering critical rules
            if (!gzip) score -= 10;
            // The deductions can add up to 108, which is why the final clamp to 0 is needed.
            if (renderBlock) score -= 8;

            // Example: TTFB 700 (−4), FCP 1.23 (0), LCP 2.63 (−12), CLS 0.135 (−10), no gzip (−10)
            // and render blocking (−8) give a score of 56.
            return Math.Clamp((int)Math.Round(score), 0, 100);
        }

        /// <summary>
        /// Always returns the same six items in a fixed order, whether each check passed or failed,
        /// so consumers can rely on position as well as Id.
        /// </summary>
        private static List<PerformanceDiagnosticItem> GenerateDiagnostics(SiteAuditResult page, CoreWebVitalsResult vitals)
        {
            var list = new List<PerformanceDiagnosticItem>
            {
                // 1. TTFB Diagnostic
                new PerformanceDiagnosticItem
                {
                    // Passed is true up to 800 ms; savings assume a 600 ms target, so a TTFB of
                    // 1,000 ms shows "~400 ms".
                    Id = "PERF-TTFB-001",
                    Title = "Reduce Server Response Time (TTFB)",
                    Category = "Server",
                    MetricAffected = "TTFB",
                    Severity = vitals.TtfbMs > 1800 ? "Critical" : vitals.TtfbMs > 800 ? "Warning" : "Passed",
                    Passed = vitals.TtfbMs <= 800,
                    SavingsDisplay = vitals.TtfbMs > 800 ? $"~{vitals.TtfbMs - 600:F0} ms potential savings" : "Optimal (<800ms)",
                    Recommendation = "Configure server-side caching (Redis, OPcache), upgrade hosting infrastructure, and leverage an edge CDN."
                },
                
                // 2. Render Blocking Diagnostic
                new PerformanceDiagnosticItem
                {
                    Id = "PERF-RENDER-001",
                    Title = "Eliminate Render-Blocking Resources",
                    Category = "Rendering",
                    MetricAffected = "FCP / LCP",
                    Severity = vitals.RenderBlockingCount > 3 ? "Critical" : vitals.RenderBlockingCount > 0 ? "Warning" : "Passed",
                    Passed = vitals.RenderBlockingCount == 0,
                    SavingsDisplay = vitals.RenderBlockingCount > 0 ? $"~{vitals.RenderBlockingCount * 140} ms delay reduction" : "No blocking scripts",
                    Recommendation = "Add 'defer' or 'async' to external script tags, inline critical above-the-fold CSS, and load non-critical stylesheets asynchronously."
                },

                // 3. GZIP/Compression Diagnostic
                new PerformanceDiagnosticItem
                {
                    Id = "PERF-COMPRESS-001",
                    Title = "Enable Text Compression (GZIP / Brotli)",
                    Category = "Server",
                    MetricAffected = "Payload / FCP",
                    Severity = !page.GzipEnabled ? "Critical" : "Passed",
                    Passed = page.GzipEnabled,
                    SavingsDisplay = !page.GzipEnabled ? "60–75% payload reduction" : "Enabled",
                    Recommendation = "Enable Brotli or Gzip compression on your web server for HTML, CSS, JS, and JSON MIME types."
                },

                // 4. CLS Diagnostic
                new PerformanceDiagnosticItem
                {
                    Id = "PERF-CLS-001",
                    Title = "Specify Explicit Image Width & Height",
                    Category = "Layout",
                    MetricAffected = "CLS",
                    Severity = page.ImagesWithoutDimensions > 5 ? "Critical" : page.ImagesWithoutDimensions > 0 ? "Warning" : "Passed",
                    Passed = page.ImagesWithoutDimensions == 0,
                    SavingsDisplay = page.ImagesWithoutDimensions > 0 ? $"{page.ImagesWithoutDimensions} unsized images" : "Zero layout shifts",
                    Recommendation = "Always add explicit 'width' and 'height' attributes or CSS 'aspect-ratio' to image elements to reserve display space."
                },

                // 5. Images WebP Format
                new PerformanceDiagnosticItem
                {
                    Id = "PERF-WEBP-001",
                    Title = "Serve Next-Gen Image Formats (WebP / AVIF)",
                    Category = "Images",
                    MetricAffected = "LCP / Payload",
                    Severity = page.ImagesNotWebP > 5 ? "Warning" : page.ImagesNotWebP > 0 ? "Notice" : "Passed",
                    Passed = page.ImagesNotWebP == 0,
                    SavingsDisplay = page.ImagesNotWebP > 0 ? $"{page.ImagesNotWebP} legacy PNG/JPGs (~35% savings)" : "All modern WebP",
                    Recommendation = "Convert PNG and JPEG images to WebP or AVIF formats for 30–50% file size reduction without quality loss."
                }
            };

            // Unlike the JavaScript size estimate, this count includes unminified stylesheets as
            // well as scripts.
            int unminCount = page.UnminifiedScripts + page.UnminifiedStyles;
            list.Add(new PerformanceDiagnosticItem
            {
                Id = "PERF-MINIFY-001",
                Title = "Minify JavaScript & CSS Bundles",
                Category = "Assets",
                MetricAffected = "FCP / Payload",
                Severity = unminCount > 3 ? "Warning" : unminCount > 0 ? "Notice" : "Passed",
                Passed = unminCount == 0,
                SavingsDisplay = unminCount > 0 ? $"{unminCount} unminified asset files" : "Minified",
                Recommendation = "Run production asset minification and bundling tools (Vite, Webpack, esbuild) to strip whitespace and comments."
            });

            // The list holds the five initializer items plus the minification item appended after
            // them.
            return list;
        }

        /// <summary>
        /// This works from the metrics stored on each page and does not call
        /// AnalyzePagePerformance, so its fallbacks differ from the per-page ones.
        /// </summary>
        public static SitePerformanceSummary AnalyzeSitePerformance(IEnumerable<SiteAuditResult> pages)
        {
            // A null collection is treated as empty; only pages that are audit-eligible and
            // returned status 200 are counted.
            var validPages = pages?.Where(p => p.AuditEligible && p.StatusCode == 200).ToList() ?? new List<SiteAuditResult>();
            // With no qualifying pages, a default summary is returned, which also avoids calling
            // Average on an empty sequence.
            if (validPages.Count == 0)
                return new SitePerformanceSummary();

            // Missing FCP falls back to half the load time (at least 0.5 s) and missing LCP to
            // 0.8× the load time (at least 1.0 s); a page passes vitals only if LCP ≤ 2.5 s, CLS ≤
            // 0.1 and TTFB ≤ 800 ms, all three together. The three top-ten lists are sorted
            // descending and are independent of each other.
            return new SitePerformanceSummary
            {
                TotalPages = validPages.Count,
                AverageTtfbMs = validPages.Average(p => p.TtfbMs > 0 ? p.TtfbMs : Math.Max(50, p.LoadTime * 350)),
                AverageFcpSec = validPages.Average(p => p.FcpSec > 0 ? p.FcpSec : Math.Max(0.5, p.LoadTime * 0.5)),
                AverageLcpSec = validPages.Average(p => p.LcpSec > 0 ? p.LcpSec : Math.Max(1.0, p.LoadTime * 0.8)),
                AverageCls = validPages.Average(p => p.ClsScore),
                AverageLoadTimeSec = validPages.Average(p => p.LoadTime),
                TotalRequests = validPages.Sum(p => p.HttpRequestCount),
                TotalSiteWeightMb = validPages.Sum(p => p.PageSizeBytes) / (1024.0 * 1024.0),
                PagesPassingVitals = validPages.Count(p => (p.LcpSec > 0 ? p.LcpSec : Math.Max(1.0, p.LoadTime * 0.8)) <= 2.5 && p.ClsScore <= 0.1 && (p.TtfbMs > 0 ? p.TtfbMs : Math.Max(50, p.LoadTime * 350)) <= 800),
                SlowestPages = validPages.OrderByDescending(p => p.LoadTime).Take(10).ToList(),
                HeaviestPages = validPages.OrderByDescending(p => p.PageSizeBytes).Take(10).ToList(),
                PoorClsPages = validPages.Where(p => p.ClsScore > 0.1).OrderByDescending(p => p.ClsScore).Take(10).ToList()
            };
        }
    }
}
