/*
 * Compares two stored crawl sessions and reports what changed between them. Both sessions are
 * loaded first, and the comparison returns null if either is missing; only then are their issues
 * and pages loaded and compared. Issues and pages are matched on a trimmed, lower-cased key (issue
 * name or URL), so differences in case or surrounding spaces do not count as changes. The result
 * holds new, persisting and resolved issues, new and removed page URLs, and the pages whose score
 * or severity moved, sorted by score delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    public static class SnapshotDiffService
    {
        /// <summary>
        /// Performs a detailed comparison between a "Before" snapshot (BaseSession)
        /// and an "After" snapshot (TargetSession).
        /// </summary>
        public static async Task<SnapshotDiffResult?> CompareSessionsAsync(int baseSessionId, int targetSessionId)
        {
            var baseSession = await DatabaseService.GetCrawlSessionByIdAsync(baseSessionId);
            var targetSession = await DatabaseService.GetCrawlSessionByIdAsync(targetSessionId);

            // Issues and pages are loaded only after both sessions exist, so a missing id costs
            // just the two session lookups.
            if (baseSession == null || targetSession == null)
                return null;

            var baseIssues = await DatabaseService.GetIssuesForSessionAsync(baseSessionId);
            var targetIssues = await DatabaseService.GetIssuesForSessionAsync(targetSessionId);

            var basePages = await DatabaseService.GetPagesForSessionAsync(baseSessionId);
            var targetPages = await DatabaseService.GetPagesForSessionAsync(targetSessionId);

            var diffResult = new SnapshotDiffResult
            {
                BaseSession = baseSession,
                TargetSession = targetSession
            };

            // 1. Issue Diffing (Grouped by IssueName)
            var baseIssueDict = baseIssues.ToDictionary(i => i.IssueName.Trim().ToLowerInvariant(), i => i);
            // ToDictionary throws if two issues in one session reduce to the same key, so each
            // session must hold one issue per name. For example base {"Broken Link", "Missing
            // Title"} and target {"missing title ", "Slow Page"} give Slow Page as new, the
            // target's missing-title record as persisting, and Broken Link as resolved.
            var targetIssueDict = targetIssues.ToDictionary(i => i.IssueName.Trim().ToLowerInvariant(), i => i);

            // Find New Issues and Persisting Issues (in Target)
            foreach (var targetIssue in targetIssueDict)
            {
                if (!baseIssueDict.ContainsKey(targetIssue.Key))
                {
                    diffResult.NewIssues.Add(targetIssue.Value);
                }
                else
                {
                    // Persisting entries are the target session's records, so they reflect the
                    // later snapshot.
                    diffResult.PersistingIssues.Add(targetIssue.Value);
                }
            }

            // Find Resolved Issues (in Base but not in Target)
            foreach (var baseIssue in baseIssueDict)
            {
                if (!targetIssueDict.ContainsKey(baseIssue.Key))
                {
                    diffResult.ResolvedIssues.Add(baseIssue.Value);
                }
            }

            // 2. Page Diffing
            var basePageUrls = new HashSet<string>(basePages.Select(p => p.Url.Trim().ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
            var targetPageUrls = new HashSet<string>(targetPages.Select(p => p.Url.Trim().ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

            // Matching uses the normalized key but the lists keep each page's Url as stored; a URL
            // that appears twice in the target and not in the base is listed twice.
            diffResult.NewPages = targetPages.Where(p => !basePageUrls.Contains(p.Url.Trim().ToLowerInvariant()))
                                           .Select(p => p.Url)
                                           .ToList();

            diffResult.RemovedPages = basePages.Where(p => !targetPageUrls.Contains(p.Url.Trim().ToLowerInvariant()))
                                             .Select(p => p.Url)
                                             .ToList();

            // 3. Page Score / Severity Delta Mapping
            var basePageDict = basePages.GroupBy(p => p.Url.Trim().ToLowerInvariant())
                                      .ToDictionary(g => g.Key, g => g.First());

            // Only URLs present in both sessions are compared; when the base has several pages
            // with the same key, the first one returned is used as the old value.
            foreach (var targetPage in targetPages)
            {
                string key = targetPage.Url.Trim().ToLowerInvariant();
                if (basePageDict.TryGetValue(key, out var baseMatch))
                {
                    if (baseMatch.HealthScore != targetPage.HealthScore || baseMatch.Severity != targetPage.Severity)
                    {
                        diffResult.PageScoreDiffs.Add(new PageScoreDiff
                        {
                            Url = targetPage.Url,
                            OldScore = baseMatch.HealthScore,
                            NewScore = targetPage.HealthScore,
                            OldSeverity = baseMatch.Severity,
                            NewSeverity = targetPage.Severity
                        });
                    }
                }
            }

            // Sorted ascending by ScoreDelta, which PageScoreDiff computes; the list is replaced
            // by a new sorted list rather than sorted in place.
            diffResult.PageScoreDiffs = diffResult.PageScoreDiffs.OrderBy(d => d.ScoreDelta).ToList();

            return diffResult;
        }
    }
}
