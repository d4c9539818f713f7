/*
 * Re-checks a tracked SEO issue against the live site by auditing up to ten of its affected URLs
 * and recording whether the problem is gone. VerifySingleUrlAsync audits one URL through the
 * crawler and routes the task's code and name through an ordered chain of substring tests to a
 * single pass rule. VerifyIssueTaskAsync samples the URLs and calls it for each in turn. It then
 * sets the task's Status and VerificationEvidence to Verified or Reopened and saves them when the
 * task has a database Id. VerifyBatchFixedTasksAsync runs that, one task after another, for tasks
 * marked Fixed or Verifying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Executes real technical HTTP checks to verify fixes.
    /// Checks HTTP status codes, security headers, schema tags, titles, descriptions, and H1 tags.
    /// </summary>
    public class VerificationEngineService
    {
        private readonly CrawlerService _crawler;

        public VerificationEngineService(CrawlerService? crawler = null)
        {
            // A crawler passed in by the caller is reused; with none given, each service builds
            // its own.
            _crawler = crawler ?? new CrawlerService();
        }

        /// <summary>
        /// Runs verification tests on a single URL to determine if an issue has been resolved.
        /// </summary>
        public async Task<VerificationCheckResult> VerifySingleUrlAsync(string url, IssueTaskItem task)
        {
            // A blank URL is reported as unresolved with status 0 before any request is made.
            if (string.IsNullOrWhiteSpace(url))
                return new VerificationCheckResult { Url = url, IssueCode = task.IssueCode, IssueName = task.IssueName, IsResolved = false, Message = "Empty URL provided", StatusCode = 0 };

            // Any exception from the audit or the checks below is caught and returned as an
            // unresolved result with status 0 and the exception message, so callers get a result
            // instead of an exception.
            try
            {
                // Run a fresh crawl audit on this specific URL
                var result = await _crawler.AuditPageAsync(url, 0).ConfigureAwait(false);

                // Test the condition based on issue code or name
                bool passed = false;
                string reason = "";

                string code = (task.IssueCode ?? "").ToUpperInvariant();
                // Code is upper-cased and name lower-cased, so matching against the literals below
                // ignores case. The first matching branch wins. HSTS and mixed-content names skip
                // the HTTPS branch, so "HSTS missing on https pages" lands in the HSTS branch.
                string name = (task.IssueName ?? "").ToLowerInvariant();

                // Check if it contains terms indicating an HTTP Status / 404 / 5xx issue
                if (code.Contains("STATUS-404") || name.Contains("404") || name.Contains("not found") || name.Contains("broken link"))
                {
                    // Both 2xx and 3xx count as fixed: 301 passes, while 404, 500 or a status of 0
                    // fail.
                    passed = result.StatusCode >= 200 && result.StatusCode < 400;
                    reason = passed ? $"HTTP status is now {result.StatusCode} OK" : $"URL still returns HTTP {result.StatusCode}";
                }
                else if (code.Contains("STATUS-5XX") || name.Contains("server error") || name.Contains("500"))
                {
                    // Any status from 200 to 499 passes here, so a page that now returns 404
                    // counts as resolved; only 5xx and codes below 200 fail.
                    passed = result.StatusCode >= 200 && result.StatusCode < 500;
                    reason = passed ? $"HTTP status is now {result.StatusCode}" : $"URL still returns HTTP {result.StatusCode}";
                }
                else if ((code.Contains("HTTPS") || name.Contains("https")) && !code.Contains("HSTS") && !name.Contains("hsts") && !code.Contains("MIXED") && !name.Contains("mixed content"))
                {
                    // Both conditions must hold, so an HTTPS page that returns 404 still fails.
                    passed = result.IsHttps && result.StatusCode >= 200 && result.StatusCode < 400;
                    reason = passed ? "URL successfully serves over HTTPS" : "URL still does not enforce HTTPS";
                }
                else if (code.Contains("HSTS") || name.Contains("hsts"))
                {
                    // This and the other header branches test only presence, so any non-blank
                    // header value passes whatever its contents.
                    passed = !string.IsNullOrWhiteSpace(result.StrictTransportSecurity);
                    reason = passed ? $"HSTS header present: '{result.StrictTransportSecurity}'" : "Strict-Transport-Security header is missing";
                }
                else if (code.Contains("CSP") || name.Contains("content security policy"))
                {
                    passed = !string.IsNullOrWhiteSpace(result.ContentSecurityPolicy);
                    reason = passed ? "Content-Security-Policy header present" : "Content-Security-Policy header is missing";
                }
                else if (code.Contains("XFO") || name.Contains("x-frame-options"))
                {
                    passed = !string.IsNullOrWhiteSpace(result.XFrameOptions);
                    reason = passed ? "X-Frame-Options header present" : "X-Frame-Options missing";
                }
                else if (code.Contains("XCTO") || name.Contains("x-content-type-options"))
                {
                    passed = !string.IsNullOrWhiteSpace(result.XContentTypeOptions);
                    reason = passed ? "X-Content-Type-Options: nosniff present" : "X-Content-Type-Options missing";
                }
                else if (code.Contains("MIXED") || name.Contains("mixed content"))
                {
                    // Mixed-content tasks reach this branch only because the HTTPS branch above
                    // excludes them.
                    passed = !result.HasMixedContent;
                    reason = passed ? "Zero insecure HTTP resources found" : "Insecure HTTP assets still detected";
                }
                else if (code.Contains("TITLE") || name.Contains("title"))
                {
                    // Only the name chooses between the two title checks: a code such as
                    // TITLE-DUPLICATE with a name lacking "duplicate" falls to the missing-title
                    // test.
                    if (name.Contains("duplicate"))
                    {
                        passed = !result.HasDuplicateTitle;
                        reason = passed ? $"Title: '{result.Title}'" : "Title is still duplicate";
                    }
                    else
                    {
                        passed = !string.IsNullOrWhiteSpace(result.Title) && result.TitleLength > 0;
                        reason = passed ? $"Title found: '{result.Title}' ({result.TitleLength} chars)" : "Title tag still missing or empty";
                    }
                }
                else if (code.Contains("DESC") || name.Contains("meta description"))
                {
                    passed = !string.IsNullOrWhiteSpace(result.MetaDescription) && result.MetaLength > 0;
                    reason = passed ? $"Meta description found ({result.MetaLength} chars)" : "Meta description tag still missing or empty";
                }
                else if (code.Contains("H1") || name.Contains("h1"))
                {
                    if (name.Contains("multiple"))
                    {
                        // Exactly one H1 passes, so a page left with zero H1 tags also fails this
                        // check.
                        passed = result.H1Count == 1;
                        reason = passed ? "Single clean H1 tag verified" : $"Page has {result.H1Count} H1 tags";
                    }
                    else
                    {
                        passed = result.H1Count >= 1;
                        reason = passed ? $"H1 verified: '{result.H1Texts}'" : "H1 tag still missing";
                    }
                }
                else if (code.Contains("CANON") || name.Contains("canonical"))
                {
                    passed = !string.IsNullOrWhiteSpace(result.CanonicalUrl);
                    reason = passed ? $"Canonical verified: '{result.CanonicalUrl}'" : "Canonical link tag still missing";
                }
                else if (code.Contains("ROBOTS") || name.Contains("noindex"))
                {
                    passed = !result.IsNoIndex;
                    reason = passed ? "Noindex directive removed (page indexable)" : "Noindex tag still active";
                }
                else if (code.Contains("VIEWPORT") || name.Contains("viewport"))
                {
                    passed = result.HasViewportMeta;
                    reason = passed ? "Viewport meta tag present" : "Viewport tag missing";
                }
                else if (code.Contains("SCHEMA") || name.Contains("schema") || name.Contains("structured data"))
                {
                    passed = result.HasSchema;
                    reason = passed ? $"Schema detected: {result.SchemaTypes}" : "No valid JSON-LD schema detected";
                }
                else if (code.Contains("EMPTY") || name.Contains("empty page"))
                {
                    // Needs more than 50 words and a status of exactly 200: 51 words on a 200 page
                    // passes, while 51 words behind a 301 fails.
                    passed = result.WordCount > 50 && result.StatusCode == 200;
                    reason = passed ? $"Page has {result.WordCount} words" : "Page content is still empty";
                }
                else if (code.Contains("THIN") || name.Contains("thin content"))
                {
                    // Both tests must hold, so a page with 250 words still fails if the audit
                    // flags it as thin.
                    passed = result.WordCount >= 200 && !result.IsThinContent;
                    reason = passed ? $"Word count is now {result.WordCount} words" : $"Word count is {result.WordCount} (thin content < 200)";
                }
                else
                {
                    // General keyword check against audit issues string
                    var issuesLower = (result.Issues ?? "").ToLowerInvariant();
                    // Passes only when the lowercased Issues text contains neither the lowercased
                    // name nor the lowercased code, and the status is exactly 200. For the name
                    // "slow page" and Issues "Slow page detected", the name matches, so the check
                    // fails. With both name and code empty, the result rests on the status alone.
                    passed = !((!string.IsNullOrEmpty(name) && issuesLower.Contains(name)) || (!string.IsNullOrEmpty(task.IssueCode) && issuesLower.Contains(task.IssueCode.ToLowerInvariant()))) && result.StatusCode == 200;
                    reason = passed ? "Issue signature no longer present in audit" : "Issue signature still present: " + result.Issues;
                }

                // Evidence is stamped in local time, while VerifyIssueTaskAsync sets UpdatedAt in
                // UTC.
                return new VerificationCheckResult
                {
                    Url = url,
                    IssueCode = task.IssueCode,
                    IssueName = task.IssueName,
                    IsResolved = passed,
                    StatusCode = result.StatusCode,
                    Message = reason,
                    Evidence = $"Checked at {DateTime.Now:yyyy-MM-dd HH:mm:ss} | HTTP {result.StatusCode} | {reason}"
                };
            }
            catch (Exception ex)
            {
                return new VerificationCheckResult
                {
                    Url = url,
                    IssueCode = task.IssueCode,
                    IssueName = task.IssueName,
                    IsResolved = false,
                    StatusCode = 0,
                    Message = $"Verification error: {ex.Message}",
                    Evidence = $"Error checking URL: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Verifies an issue task by testing sample affected URLs.
        /// Resolves status to 'Verified' if checks pass, or 'Reopened' if checks fail.
        /// </summary>
        public async Task<bool> VerifyIssueTaskAsync(IssueTaskItem task, IProgress<string>? progress = null)
        {
            // A null task returns false with nothing changed or saved.
            if (task == null) return false;

            // Status is set only in memory here; a normal run replaces it with Verified or
            // Reopened before the single save at the end.
            task.Status = "Verifying";
            progress?.Report($"[Verifying] {task.IssueCode} - {task.IssueName}...");

            // Gather sample URLs to test (up to 10 per issue to keep it efficient)
            var urlsToTest = (task.AffectedUrls ?? new List<string>())
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Distinct()
                .Take(10)
                .ToList();

            // urlsToTest has blank entries dropped and exact-duplicate strings removed before the
            // first ten are kept in list order. When that leaves nothing, including when
            // AffectedUrls is null, the task is marked Verified without any request.
            if (urlsToTest.Count == 0)
            {
                // No specific URLs affected (e.g. site-wide header issue)
                task.Status = "Verified";
                task.VerificationEvidence = $"✅ Verified on {DateTime.Now:yyyy-MM-dd HH:mm}: Zero affected URLs remaining.";
                task.UpdatedAt = DateTime.UtcNow;

                // Only tasks with a positive Id are saved; any other task keeps its new status in
                // memory only.
                if (task.Id > 0)
                    await DatabaseService.UpdateIssueTaskAsync(task.Id, task.Status, task.AssignedTo, task.Notes, task.VerificationEvidence);

                progress?.Report($"✅ Verified: {task.IssueCode}");
                return true;
            }

            // Iterate through test URLs
            int passed = 0;
            int failed = 0;
            var failureDetails = new List<string>();

            // URLs are audited one at a time, so a run makes up to ten audits in sequence.
            for (int i = 0; i < urlsToTest.Count; i++)
            {
                var url = urlsToTest[i];
                progress?.Report($"Testing URL {i + 1}/{urlsToTest.Count}: {url}");

                var result = await VerifySingleUrlAsync(url, task).ConfigureAwait(false);

                // Crawl errors come back as unresolved results rather than exceptions, so they
                // count as failures here.
                if (result.IsResolved)
                {
                    passed++;
                }
                else
                {
                    failed++;
                    failureDetails.Add($"{url} → {result.Message}");
                }
            }

            // Permit policy: 100% of sampled URLs must pass for bulk category verification
            if (failed == 0)
            {
                // Here passed equals the sample size, for example 10 of 10.
                task.Status = "Verified";
                task.VerificationEvidence = $"✅ Verified on {DateTime.Now:yyyy-MM-dd HH:mm}: All {passed} sample URLs passed verification tests.";
                task.UpdatedAt = DateTime.UtcNow;
                progress?.Report($"✅ Passed: {task.IssueCode} ({passed}/{passed} URLs verified)");
            }
            else
            {
                task.Status = "Reopened";
                // Only the first failure's URL and message go into the evidence. With 3 of 10
                // failing, it reads "3 of 10 URLs failed (url → message)".
                var firstFail = failureDetails.Count > 0 ? failureDetails[0] : "Check failed";
                task.VerificationEvidence = $"⚠️ Reopened on {DateTime.Now:yyyy-MM-dd HH:mm}: {failed} of {urlsToTest.Count} URLs failed ({firstFail})";
                task.UpdatedAt = DateTime.UtcNow;
                progress?.Report($"❌ Failed: {task.IssueCode} ({failed} URLs failed verification)");
            }

            if (task.Id > 0)
                await DatabaseService.UpdateIssueTaskAsync(task.Id, task.Status, task.AssignedTo, task.Notes, task.VerificationEvidence);

            // True only for Verified, so a Reopened task returns false.
            return task.Status == "Verified";
        }

        /// <summary>
        /// Verifies multiple tasks in a loop and reports a summary back.
        /// </summary>
        public async Task<int> VerifyBatchFixedTasksAsync(IEnumerable<IssueTaskItem> tasks, IProgress<string>? progress = null)
        {
            // Tasks in any other status are skipped and left out of the total in the summary.
            // Verifying is included, so a task left in that state is picked up again.
            var targetTasks = tasks.Where(t => t.Status == "Fixed" || t.Status == "Verifying").ToList();
            int verifiedCount = 0;

            for (int i = 0; i < targetTasks.Count; i++)
            {
                var t = targetTasks[i];
                progress?.Report($"Batch Verification [{i + 1}/{targetTasks.Count}]: {t.IssueCode}...");
                
                // Tasks are verified one after another, and each task's Status and evidence are
                // updated in place on the caller's objects.
                if (await VerifyIssueTaskAsync(t, progress).ConfigureAwait(false))
                    verifiedCount++;
            }

            // For example, five selected tasks with three passing report 3/5, and 3 is returned.
            progress?.Report($"Batch verification complete: {verifiedCount}/{targetTasks.Count} tasks verified.");
            return verifiedCount;
        }
    }
}
