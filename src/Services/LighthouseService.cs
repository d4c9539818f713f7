/*
 * Produces Lighthouse-style scores for a site in two ways. Generate works offline from the audit's
 * own page results: each entry of the Checks table is a predicate run over every eligible page,
 * and the share of pages that pass feeds its category's average. A site-wide robots.txt check
 * joins the SEO category, and performance comes from PerformanceEngineService.
 * RunLiveGoogleLighthouseAsync instead fetches a mobile report from the PageSpeed Insights API and
 * copies its category scores and scored audits into the same LighthouseReport shape. Both take the
 * overall score as the rounded mean of the four categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Lighthouse-style reports: Generate scores the crawl's own results in the four Lighthouse
    /// categories; RunLiveGoogleLighthouseAsync asks Google PageSpeed Insights for a live one.
    /// </summary>
    public static class LighthouseService
    {
        /// <summary>
        /// A long timeout, since the service runs the whole audit before it replies. A timeout ends
        /// in the catch and gives a null report.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>
        /// The checks of each category, each one a rule a page passes or fails.
        /// </summary>
        private static readonly (string Id, string Title, string Category, Func<SiteAuditResult, bool> Passes)[] Checks =
        {
            ("document-title", "Document has a <title> element", "SEO", p => !string.IsNullOrWhiteSpace(p.Title)),
            ("meta-description", "Document has a meta description", "SEO", p => !string.IsNullOrWhiteSpace(p.MetaDescription)),
            ("is-crawlable", "Page isn't blocked from indexing", "SEO", p => !p.IsNoIndex && !p.IsBlockedByRobotsTxt),
            ("canonical", "Document has a valid rel=canonical", "SEO", p => !string.IsNullOrWhiteSpace(p.CanonicalUrl) && !p.HasCanonicalConflict),
            ("hreflang", "Document has a valid hreflang", "SEO", p => !p.HasHreflangIssue),
            ("image-alt", "Image elements have [alt] attributes", "Accessibility", p => p.ImagesMissingAlt == 0),
            ("html-has-lang", "<html> element has a [lang] attribute", "Accessibility", p => !string.IsNullOrWhiteSpace(p.HtmlLang)),
            ("link-name", "Links have a discernible name", "Accessibility", p => p.EmptyLinksCount == 0),
            ("label", "Form elements have associated labels", "Accessibility", p => p.FormsWithoutLabels == 0),
            ("heading-order", "Heading elements appear in a sequentially-descending order", "Accessibility", p => !p.HasHeadingHierarchyIssue),
            ("is-on-https", "Uses HTTPS", "Best Practices", p => p.IsHttps && !p.HasMixedContent),
            ("charset", "Properly defines charset", "Best Practices", p => !string.IsNullOrWhiteSpace(p.CharsetMeta)),
            ("errors-in-console", "No browser errors logged to the console", "Best Practices", p => p.JsConsoleErrorsCount == 0),
            ("unsized-images", "Image elements have explicit width and height", "Best Practices", p => p.ImagesWithoutDimensions == 0),
            ("viewport", "Has a <meta name=\"viewport\"> tag", "Best Practices", p => p.HasViewportMeta)
        };

        /// <summary>
        /// Scores over the audit-eligible pages answered 200. Performance is the mean lab score of
        /// PerformanceEngineService; each other category is the mean, over its checks, of the share
        /// of pages passing (so 1 page of 4 without a title costs the title check 25 points). The
        /// robots.txt check is site-wide. Overall is the mean of the four. No pages give zeros.
        /// </summary>
        public static LighthouseReport Generate(IEnumerable<SiteAuditResult> pages, SiteInfo site)
        {
            // A null pages sequence is treated as empty.
            var valid = pages?.Where(p => p.AuditEligible && p.StatusCode == 200).ToList() ?? new List<SiteAuditResult>();
            var report = new LighthouseReport();
            // Returning here avoids dividing by zero below, and avoids calling Average on empty
            // sequences, which would throw.
            if (valid.Count == 0) return report;

            var shares = new List<(string Category, double Share)>();
            foreach (var check in Checks)
            {
                // For example, 3 of 12 pages without a meta description gives a share of 0.75 and
                // the detail "3 of 12 pages fail".
                int failing = valid.Count(p => !check.Passes(p));
                shares.Add((check.Category, 1.0 - (double)failing / valid.Count));
                // An audit line passes only when every valid page passes it.
                report.Audits.Add(new LighthouseAuditItem
                {
                    Id = check.Id, Title = check.Title, Category = check.Category, Passed = failing == 0,
                    Detail = failing == 0 ? "" : $"{failing} of {valid.Count} pages fail"
                });
            }

            // A null site, a missing robots.txt or any robots error fails this check. It adds a
            // share of 0 or 1, weighted the same as any per-page SEO check.
            bool robotsOk = site != null && site.RobotsExists && site.RobotsErrorCount == 0;
            shares.Add(("SEO", robotsOk ? 1 : 0));
            report.Audits.Add(new LighthouseAuditItem
            {
                Id = "robots-txt", Title = "robots.txt is valid", Category = "SEO", Passed = robotsOk,
                Detail = robotsOk ? "" : site?.RobotsExists == true ? $"{site.RobotsErrorCount} errors" : "robots.txt not found"
            });

            // Averages the category's shares. SEO has six entries, the five page checks plus
            // robots, so with every page passing but robots failing, SEO is round(5/6 × 100) = 83.
            int Score(string category) => (int)Math.Round(shares.Where(s => s.Category == category).Average(s => s.Share) * 100);
            // Runs the performance engine on each valid page and takes the rounded mean of its
            // scores.
            report.Performance = (int)Math.Round(valid.Average(p => PerformanceEngineService.AnalyzePagePerformance(p).PerformanceScore));
            report.Seo = Score("SEO");
            report.Accessibility = Score("Accessibility");
            report.BestPractices = Score("Best Practices");
            // Dividing by 4.0 keeps the fraction: 90, 83, 100 and 80 sum to 353, giving
            // round(88.25) = 88. Math.Round sends halves to even, so 88.5 would also give 88.
            report.OverallScore = (int)Math.Round((report.Performance + report.Seo + report.Accessibility + report.BestPractices) / 4.0);
            return report;
        }

        /// <summary>
        /// PageSpeed Insights (mobile) for the URL, all four categories, with the key when one is
        /// given. Its audits that carry a score are listed, passed at 0.9 and above. Any error
        /// answer, including Google's refusal without a key, gives null.
        /// </summary>
        public static async Task<LighthouseReport?> RunLiveGoogleLighthouseAsync(string url, string? apiKey)
        {
            try
            {
                // The URL and the trimmed key are escaped as query values. The category parameter
                // is repeated once per category, and the key parameter is left out when none is
                // given.
                string request = "https://www.googleapis.com/pagespeedonline/v5/runPagespeed?url=" + Uri.EscapeDataString(url)
                    + "&category=PERFORMANCE&category=ACCESSIBILITY&category=BEST_PRACTICES&category=SEO&strategy=mobile"
                    + (string.IsNullOrWhiteSpace(apiKey) ? "" : "&key=" + Uri.EscapeDataString(apiKey.Trim()));
                using var resp = await _http.GetAsync(ServiceEndpoints.Resolve(request)).ConfigureAwait(false);
                // Any non-success status gives null, and its details are not kept.
                if (!resp.IsSuccessStatusCode) return null;

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // GetProperty throws when lighthouseResult or categories is missing; the outer
                // catch turns that into a null report.
                var lighthouse = doc.RootElement.GetProperty("lighthouseResult");
                var categories = lighthouse.GetProperty("categories");
                // Scores arrive as fractions from 0 to 1, so 0.87 becomes 87. A missing category,
                // or a score that is not a number (such as null), counts as 0.
                int Score(string id) => categories.TryGetProperty(id, out var c) && c.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number
                    ? (int)Math.Round(s.GetDouble() * 100) : 0;

                var report = new LighthouseReport
                {
                    Performance = Score("performance"),
                    Accessibility = Score("accessibility"),
                    BestPractices = Score("best-practices"),
                    Seo = Score("seo")
                };
                // The same rounded mean of the four categories as in Generate.
                report.OverallScore = (int)Math.Round((report.Performance + report.Seo + report.Accessibility + report.BestPractices) / 4.0);

                // Each audit's category, from the categories' auditRefs.
                var categoryOf = new Dictionary<string, string>();
                // Maps each audit id to the title of the first category that references it. TryAdd
                // keeps the first when an audit appears in several categories, and the category's
                // key stands in when it has no title.
                foreach (var c in categories.EnumerateObject())
                    if (c.Value.TryGetProperty("auditRefs", out var refs))
                        foreach (var r in refs.EnumerateArray())
                            categoryOf.TryAdd(r.GetProperty("id").GetString() ?? "", c.Value.TryGetProperty("title", out var t) ? t.GetString() ?? c.Name : c.Name);

                if (lighthouse.TryGetProperty("audits", out var audits))
                    foreach (var a in audits.EnumerateObject())
                    {
                        // Audits without a numeric score are left out entirely instead of being
                        // listed as failures.
                        if (!a.Value.TryGetProperty("score", out var s) || s.ValueKind != JsonValueKind.Number) continue;
                        // Category stays null for an audit that no category references, and Detail
                        // is the audit's displayValue text or null.
                        report.Audits.Add(new LighthouseAuditItem
                        {
                            Id = a.Name,
                            Title = a.Value.TryGetProperty("title", out var t) ? t.GetString() : a.Name,
                            Category = categoryOf.GetValueOrDefault(a.Name),
                            Passed = s.GetDouble() >= 0.9,
                            Detail = a.Value.TryGetProperty("displayValue", out var d) ? d.GetString() : null
                        });
                    }
                return report;
            }
            catch (Exception) { return null; }
        }
    }
}
