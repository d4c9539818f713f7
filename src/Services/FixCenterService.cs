/*
 * Turns audit findings into sorted fix tasks and renders tasks as Markdown or HTML plans.
 * CreateTasksFromAggregatedIssues fills each task field from the issue when the issue sets it and
 * from IssueRegistry otherwise. It derives a priority from severity when none is given, suggests
 * an assignee from the implementation area, and orders the result by priority, impact and affected
 * count. Both renderers accept any task sequence; the Markdown plan groups tasks into sections by
 * implementation area, while the HTML plan lists them as cards in input order. Both treat 80 and
 * up as urgent and 60 to 79 as high, and show at most five URLs per task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Fix engine and task generation service.
    /// Converts audit findings (AggregatedIssues) into structured implementation tasks (IssueTaskItem),
    /// renders remediation plans (Markdown/HTML), and groups actionables by DevOps/Backend/Frontend/Content.
    /// </summary>
    public static class FixCenterService
    {
        /// <summary>
        /// Converts aggregated issues into development tasks, mapping implementation rules from the IssueRegistry.
        /// </summary>
        public static List<IssueTaskItem> CreateTasksFromAggregatedIssues(IEnumerable<AggregatedIssue> issues, int sessionId = 0)
        {
            // Tasks are collected in input order and sorted once at the end; the LINQ sort is
            // stable, so fully tied tasks keep input order. Example with priority/impact pairs
            // 90/70 and 90/80: the output order is 90/80, then 90/70.
            var tasks = new List<IssueTaskItem>();
            // A null sequence yields an empty list rather than an exception.
            if (issues == null) return tasks;

            foreach (var issue in issues)
            {
                // Lookup issue definition from centralized registry
                var def = IssueRegistry.GetDefinition(issue.IssueName);
                
                // Resolve code, category, and rules
                string code = !string.IsNullOrWhiteSpace(issue.IssueCode) ? issue.IssueCode : def.Code;
                // A category of exactly "General" is handled like a blank one, so an issue still
                // tagged General takes the registry's category.
                string category = !string.IsNullOrWhiteSpace(issue.Category) && issue.Category != "General" ? issue.Category : def.Category;
                // Zero or negative impact counts as unset and takes the registry's value.
                int impact = issue.Impact > 0 ? issue.Impact : def.Impact;

                // Calculate task priority score if not set
                int priority = issue.Priority > 0 
                    ? issue.Priority 
                    : (issue.Severity == "Critical" ? 90 : issue.Severity == "Warning" ? 60 : 30);

                // Each text field comes whole from one source: a non-blank issue value wins,
                // otherwise the registry definition's value is used.
                string whyItMatters = !string.IsNullOrWhiteSpace(issue.WhyItMatters) ? issue.WhyItMatters : def.WhyItMatters;
                string fix = !string.IsNullOrWhiteSpace(issue.Recommendation) ? issue.Recommendation : def.Recommendation;
                string implArea = !string.IsNullOrWhiteSpace(issue.ImplementationArea) ? issue.ImplementationArea : def.ImplementationArea;
                string verify = !string.IsNullOrWhiteSpace(issue.VerificationRule) ? issue.VerificationRule : def.VerificationRule;

                // AffectedUrls falls back to an empty list, so the renderers get no null from this
                // path. AssignedTo uses the resolved area, so an area supplied by the registry
                // also drives the assignee. UpdatedAt is UTC, while the plans print local time.
                tasks.Add(new IssueTaskItem
                {
                    SessionId = sessionId,
                    IssueCode = code,
                    IssueName = issue.IssueName,
                    Category = category,
                    Severity = issue.Severity,
                    Impact = impact,
                    Priority = priority,
                    AffectedCount = issue.AffectedCount,
                    CoveragePercent = issue.CoveragePercent,
                    AffectedUrls = issue.AffectedUrls ?? new List<string>(),
                    WhyItMatters = whyItMatters,
                    Recommendation = fix,
                    ImplementationArea = implArea,
                    VerificationRule = verify,
                    Status = "New",
                    AssignedTo = SuggestAssignee(implArea),
                    Notes = "",
                    VerificationEvidence = "",
                    UpdatedAt = DateTime.UtcNow
                });
            }

            // Sort by priority descending, then by impact and affected count descending
            return tasks
                .OrderByDescending(t => t.Priority)
                .ThenByDescending(t => t.Impact)
                .ThenByDescending(t => t.AffectedCount)
                .ToList();
        }

        /// <summary>
        /// Example: "Backend / API" yields "Backend" and so Backend Developer, while an empty
        /// string splits to one empty part and takes the default.
        /// </summary>
        private static string SuggestAssignee(string implementationArea)
        {
            // Matched on the part before any '/', so the registry's "Frontend / Templates" is
            // Frontend. Case-sensitive; a null or unknown area falls to "Full-Stack Dev".
            return implementationArea?.Split('/')[0].Trim() switch
            {
                "Server" or "DevOps" => "DevOps / SysAdmin",
                "Backend" => "Backend Developer",
                "Frontend" => "Frontend Developer",
                "Content" => "Content Team",
                _ => "Full-Stack Dev"
            };
        }

        /// <summary>
        /// Generates a developer-ready markdown fix plan grouped by Implementation Area.
        /// </summary>
        public static string GenerateDeveloperFixPlanMarkdown(IEnumerable<IssueTaskItem> tasks, string projectDomain = "Site Audit")
        {
            // Materialized once because the tasks are counted four times and then grouped; a null
            // tasks argument throws ArgumentNullException here.
            var list = tasks.ToList();
            var sb = new StringBuilder();

            // The four bands are contiguous and do not overlap, so the counts always sum to the
            // total; priorities 90, 75, 50 and 30 give one task in each band.
            int urgentCount = list.Count(t => t.Priority >= 80);
            int highCount = list.Count(t => t.Priority >= 60 && t.Priority < 80);
            int mediumCount = list.Count(t => t.Priority >= 40 && t.Priority < 60);
            int lowCount = list.Count(t => t.Priority < 40);

            sb.AppendLine("# 🛠️ SEO Master System — Developer Fix Plan");
            sb.AppendLine($"**Target Domain:** `{projectDomain}`  ");
            sb.AppendLine($"**Generated:** {DateTime.Now:yyyy-MM-dd HH:mm:ss}  ");
            sb.AppendLine($"**Total Action Items:** {list.Count}  ");
            sb.AppendLine();
            
            sb.AppendLine("---");
            sb.AppendLine();
            
            sb.AppendLine("## 📊 Priority Overview");
            sb.AppendLine($"- 🔥 **Urgent (Immediate Fix):** {urgentCount}");
            sb.AppendLine($"- ⚡ **High Priority:** {highCount}");
            sb.AppendLine($"- 🔷 **Medium Priority:** {mediumCount}");
            sb.AppendLine($"- ⚪ **Low Priority:** {lowCount}");
            sb.AppendLine();

            // Group by implementation area
            var areas = list.GroupBy(t => t.ImplementationArea).OrderBy(g => g.Key);

            // Sections sort by the raw area string with the default string comparer, and a null
            // area forms its own group that sorts first. Within a section tasks keep their input
            // order, so tasks from CreateTasksFromAggregatedIssues stay in priority order.
            foreach (var areaGroup in areas)
            {
                // Grouping uses the raw area string. "Server / DevOps", "Server" and "DevOps" each
                // form their own section, yet all three get the same heading (matched on the part
                // before any '/').
                string areaTitle = areaGroup.Key?.Split('/')[0].Trim() switch
                {
                    "Server" or "DevOps" => "🖥️ Server Configuration & DevOps",
                    "Backend" => "⚙️ Backend Architecture & Routing",
                    "Frontend" => "🎨 Frontend Templates & Meta Tags",
                    "Content" => "📝 Content, Headings & Editorial",
                    _ => "🔧 General Technical Tasks"
                };

                sb.AppendLine("---");
                sb.AppendLine();
                // The count covers only this raw-area group, not every task that shares the same
                // heading.
                sb.AppendLine($"## {areaTitle} ({areaGroup.Count()} Tasks)");
                sb.AppendLine();

                // Numbering restarts at 1 in each section, so item numbers repeat across the plan.
                int itemIndex = 1;
                foreach (var t in areaGroup)
                {
                    sb.AppendLine($"### {itemIndex++}. [{t.IssueCode}] {t.IssueName}");
                    sb.AppendLine($"- **Priority:** {t.PriorityDisplay} | **Severity:** {t.Severity} | **Impact:** {t.Impact}/100");
                    sb.AppendLine($"- **Status:** `{t.Status}` | **Suggested Assignee:** `{t.AssignedTo}`");
                    // The page count comes from AffectedCount, which is set separately from how
                    // many entries AffectedUrls holds; coverage is printed to one decimal place.
                    sb.AppendLine($"- **Affected Pages:** {t.AffectedCount} URLs ({t.CoveragePercent:F1}% coverage)");
                    sb.AppendLine();

                    sb.AppendLine("**Why It Matters:**  ");
                    sb.AppendLine($"{t.WhyItMatters}");
                    sb.AppendLine();

                    sb.AppendLine("**Actionable Remedy:**  ");
                    sb.AppendLine($"{t.Recommendation}");
                    sb.AppendLine();

                    sb.AppendLine("**Verification Rule (Acceptance Criteria):**  ");
                    sb.AppendLine($"> 🔍 `{t.VerificationRule}`");
                    sb.AppendLine();

                    if (t.AffectedUrls != null && t.AffectedUrls.Count > 0)
                    {
                        // The "of" figure is the length of AffectedUrls, not AffectedCount. With 7
                        // URLs the first 5 are listed, followed by "+ 2 additional URLs"; with 5
                        // or fewer there is no overflow line.
                        sb.AppendLine($"**Sample Affected URLs (showing up to 5 of {t.AffectedUrls.Count}):**");
                        foreach (var url in t.AffectedUrls.Take(5))
                        {
                            sb.AppendLine($"- `{url}`");
                        }
                        if (t.AffectedUrls.Count > 5)
                        {
                            sb.AppendLine($"- *(+ {t.AffectedUrls.Count - 5} additional URLs)*");
                        }
                        sb.AppendLine();
                    }

                    // Notes appear only when they hold non-whitespace text, so tasks fresh from
                    // CreateTasksFromAggregatedIssues, whose notes are empty, leave out this
                    // block.
                    if (!string.IsNullOrWhiteSpace(t.Notes))
                    {
                        sb.AppendLine($"**Developer Notes:** {t.Notes}  ");
                        sb.AppendLine();
                    }

                    sb.AppendLine("---");
                    sb.AppendLine();
                }
            }

            sb.AppendLine();
            sb.AppendLine("Generated automatically by SEO Pro — SEO Master System Closed-Loop Engine.");
            return sb.ToString();
        }

        /// <summary>
        /// Generates a highly formatted HTML version of the fix plan.
        /// </summary>
        public static string GenerateDeveloperFixPlanHtml(IEnumerable<IssueTaskItem> tasks, string projectDomain = "Site Audit")
        {
            // The HTML plan lists tasks flat, in input order, with no grouping by area; only the
            // urgent and high bands are tallied.
            var list = tasks.ToList();
            var sb = new StringBuilder();

            int urgentCount = list.Count(t => t.Priority >= 80);
            int highCount = list.Count(t => t.Priority >= 60 && t.Priority < 80);

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\"/>");
            // Strings supplied by the caller pass through Html before they reach the markup,
            // starting with the domain here.
            sb.AppendLine($"<title>Developer Fix Plan — {Html(projectDomain)}</title>");
            sb.AppendLine("<style>");
            // The style sheet is inline, so the output is a single self-contained file; the print
            // rule drops shadows and asks the browser not to split a task card across pages.
            sb.AppendLine(@"
                :root {
                    --bg: #F8FAFC;
                    --card: #FFFFFF;
                    --text: #0F172A;
                    --sub: #475569;
                    --border: #E2E8F0;
                    --primary: #2563EB;
                    --urgent: #DC2626;
                    --high: #D97706;
                    --badge-bg: #EFF6FF;
                }
                body {
                    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
                    background: var(--bg);
                    color: var(--text);
                    margin: 0;
                    padding: 30px;
                    line-height: 1.5;
                }
                .container { max-width: 1100px; margin: 0 auto; }
                .header {
                    background: linear-gradient(135deg, #1E3A5F 0%, #1E40AF 100%);
                    color: white;
                    padding: 28px;
                    border-radius: 12px;
                    margin-bottom: 24px;
                }
                .header h1 { margin: 0 0 8px 0; font-size: 24px; font-weight: 800; }
                .header p { margin: 0; opacity: 0.9; font-size: 14px; }
                .stats-grid {
                    display: grid;
                    grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
                    gap: 16px;
                    margin-bottom: 24px;
                }
                .stat-card {
                    background: var(--card);
                    padding: 16px 20px;
                    border-radius: 10px;
                    border: 1px solid var(--border);
                }
                .stat-card .val { font-size: 26px; font-weight: 800; color: var(--primary); }
                .stat-card .lbl { font-size: 12px; color: var(--sub); text-transform: uppercase; font-weight: 600; }
                .task-card {
                    background: var(--card);
                    border: 1px solid var(--border);
                    border-radius: 10px;
                    padding: 20px;
                    margin-bottom: 16px;
                    box-shadow: 0 1px 3px rgba(0,0,0,0.05);
                }
                .task-header {
                    display: flex;
                    align-items: center;
                    justify-content: space-between;
                    margin-bottom: 12px;
                }
                .task-title { font-size: 16px; font-weight: 700; display: flex; align-items: center; gap: 8px; }
                .badge {
                    padding: 4px 10px;
                    border-radius: 20px;
                    font-size: 11px;
                    font-weight: 700;
                }
                .badge-urgent { background: #FEE2E2; color: #DC2626; }
                .badge-high { background: #FEF3C7; color: #D97706; }
                .badge-med { background: #DBEAFE; color: #2563EB; }
                .badge-code { background: #F1F5F9; color: #334155; font-family: monospace; }
                .section-title { font-size: 12px; font-weight: 700; text-transform: uppercase; color: var(--sub); margin-top: 12px; margin-bottom: 4px; }
                .code-box {
                    background: #F8FAFC;
                    border: 1px solid var(--border);
                    border-radius: 6px;
                    padding: 12px;
                    font-family: Consolas, Monaco, monospace;
                    font-size: 13px;
                    overflow-x: auto;
                    white-space: pre-wrap;
                }
                .url-list {
                    background: #F1F5F9;
                    padding: 10px 14px;
                    border-radius: 6px;
                    font-size: 12px;
                    font-family: monospace;
                    margin: 0;
                    list-style: none;
                }
                .url-list li { margin-bottom: 4px; }
                @media print {
                    body { background: white; padding: 0; }
                    .task-card { box-shadow: none; border: 1px solid #ccc; page-break-inside: avoid; }
                }
            ");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");
            sb.AppendLine("<div class=\"header\">");
            sb.AppendLine($"<h1>🛠️ Developer SEO Fix Plan — {Html(projectDomain)}</h1>");
            sb.AppendLine($"<p>Generated on {DateTime.Now:yyyy-MM-dd HH:mm:ss} | SEO Pro Closed-Loop Fix Center</p>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class=\"stats-grid\">");
            sb.AppendLine($"<div class=\"stat-card\"><div class=\"val\">{list.Count}</div><div class=\"lbl\">Total Action Items</div></div>");
            sb.AppendLine($"<div class=\"stat-card\"><div class=\"val\" style=\"color:#DC2626;\">{urgentCount}</div><div class=\"lbl\">Urgent Issues</div></div>");
            sb.AppendLine($"<div class=\"stat-card\"><div class=\"val\" style=\"color:#D97706;\">{highCount}</div><div class=\"lbl\">High Priority</div></div>");
            // Sums AffectedCount over all tasks, so a URL hit by several issues is counted once
            // per issue.
            sb.AppendLine($"<div class=\"stat-card\"><div class=\"val\">{list.Sum(t => t.AffectedCount)}</div><div class=\"lbl\">Total Affected URLs</div></div>");
            sb.AppendLine("</div>");

            foreach (var t in list)
            {
                // There are three badge styles: 80 and up is urgent, 60–79 is high, and everything
                // below 60, the low band included, shares the medium style.
                string priBadge = t.Priority >= 80 ? "badge-urgent" : (t.Priority >= 60 ? "badge-high" : "badge-med");
                
                sb.AppendLine("<div class=\"task-card\">");
                sb.AppendLine("<div class=\"task-header\">");
                sb.AppendLine($"<div class=\"task-title\"><span class=\"badge badge-code\">{Html(t.IssueCode)}</span> {Html(t.IssueName)}</div>");
                sb.AppendLine($"<div><span class=\"badge {priBadge}\">{t.PriorityDisplay}</span> <span class=\"badge badge-code\">{Html(t.ImplementationArea)}</span></div>");
                sb.AppendLine("</div>");
                
                sb.AppendLine($"<div class=\"section-title\">Why It Matters</div><div style=\"font-size:13px; color:#334155;\">{Html(t.WhyItMatters)}</div>");
                
                // The code-box style uses pre-wrap, so line breaks in the recommendation survive
                // encoding and display as written.
                sb.AppendLine($"<div class=\"section-title\">Recommended Remedy</div><div class=\"code-box\">{Html(t.Recommendation)}</div>");
                
                sb.AppendLine($"<div class=\"section-title\">Verification Rule</div><div style=\"font-size:12px; color:#1E40AF; font-weight:600;\">🔍 {Html(t.VerificationRule)}</div>");
                
                if (t.AffectedUrls != null && t.AffectedUrls.Count > 0)
                {
                    // The heading shows AffectedCount while the list takes at most five entries
                    // from AffectedUrls; 8 URLs give 5 items plus "... and 3 more URLs".
                    sb.AppendLine($"<div class=\"section-title\">Affected URLs ({t.AffectedCount} Total)</div>");
                    sb.AppendLine("<ul class=\"url-list\">");
                    foreach (var url in t.AffectedUrls.Take(5))
                    {
                        sb.AppendLine($"<li>{Html(url)}</li>");
                    }
                    if (t.AffectedUrls.Count > 5)
                    {
                        sb.AppendLine($"<li><em>... and {t.AffectedUrls.Count - 5} more URLs</em></li>");
                    }
                    sb.AppendLine("</ul>");
                }
                
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }

        private static string Html(string? text)
        {
            // Maps null to an empty string before encoding, so a missing field renders as nothing,
            // and characters such as < and & in task text appear as text instead of being parsed
            // as markup.
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
