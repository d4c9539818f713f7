/*
 * Turns crawl results, issue tasks and optional Core Web Vitals, Search Console and
 * previous-session data into seven report files: an executive HTML page and PDF, developer
 * Markdown, HTML and PDF, a JSON audit record and a CSV issue list. Three builder methods first
 * reduce the inputs to three models: an executive model, a developer model grouped by engineering
 * area, and a machine model that carries a pass/fail quality gate. Renderer methods then turn each
 * model into text or an iText PDF. RunFullReportingSuite drives the whole path: it builds the
 * three models once, writes each file in its own try block and returns a record for every file
 * written. Private helpers work out the scores, risk levels and colour bands, and every string
 * placed in a PDF first passes through SafeText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using SEOTool.Models;
using Path = System.IO.Path;

namespace SEOTool.Services;

/// <summary>
/// Static and stateless: every member is called on the type, nothing is kept between calls, and the
/// only shared data are the read-only colours below.
/// </summary>
public static class ReportingHubService
{
    /// <summary>
    /// Shared palette for the PDF renderers. The HTML report does not read these fields; its CSS
    /// repeats the same shades as hex codes (34,197,94 is #22c55e, 0,212,255 is #00d4ff). A colour
    /// change therefore has to be made in both places to keep the two formats alike.
    /// </summary>
    private static readonly Color BgColor = new DeviceRgb(15, 17, 23);
    private static readonly Color CardColor = new DeviceRgb(26, 31, 46);
    private static readonly Color AccentColor = new DeviceRgb(0, 212, 255);
    private static readonly Color WhiteColor = new DeviceRgb(255, 255, 255);
    private static readonly Color GrayColor = new DeviceRgb(148, 163, 184);
    private static readonly Color RedColor = new DeviceRgb(239, 68, 68);
    private static readonly Color OrangeColor = new DeviceRgb(245, 158, 11);
    private static readonly Color GreenColor = new DeviceRgb(34, 197, 94);
    private static readonly Color BlueColor = new DeviceRgb(59, 130, 246);
    private static readonly Color PurpleColor = new DeviceRgb(168, 85, 247);
    private static readonly Color RowAltColor = new DeviceRgb(20, 24, 37);

    #region 1. ANALYTICS & TRANSFORMATION ENGINE

    /// <summary>
    /// Builds the model behind the executive HTML and PDF. Null pages, tasks and opportunities
    /// become empty lists and a null summary becomes a new AuditSummary, so the method runs with
    /// nothing but a base URL. The top-issue list keeps tasks that are Critical or Warning or have
    /// priority 60 or more, sorts them by priority and then impact, and takes the first eight. The
    /// roadmap is appended after the risks are evaluated.
    /// </summary>
    public static ExecutiveReportModel BuildExecutiveReport(AuditSummary summary, IEnumerable<SiteAuditResult> pages, IEnumerable<IssueTaskItem> tasks, string baseUrl, CrawlSessionRecord? prevSession = null, CoreWebVitalsResult? cwv = null, GscOverviewSummary? gsc = null, IEnumerable<SearchOpportunity>? opps = null)
    {
        if (summary == null) summary = new AuditSummary();
        // Each sequence is copied into a list once, so the score helpers, the risk checks and the
        // issue query can enumerate it many times.
        var pList = pages?.ToList() ?? new List<SiteAuditResult>();
        var tList = tasks?.ToList() ?? new List<IssueTaskItem>();
        var oList = opps?.ToList() ?? new List<SearchOpportunity>();

        // A positive TotalPages in the summary wins; a summary with 0 falls back to the number of
        // page results, so 0 and 42 pages gives 42. TotalDefectsCount counts tasks rather than
        // adding the summary's per-severity counts, so it need not equal their sum.
        var model = new ExecutiveReportModel
        {
            BaseUrl = baseUrl,
            ProjectName = ExtractDomain(baseUrl),
            GeneratedAt = DateTime.Now,
            OverallHealthScore = summary.OverallScore,
            TotalPagesCrawled = summary.TotalPages > 0 ? summary.TotalPages : pList.Count,
            CriticalDefectsCount = summary.CriticalCount,
            WarningDefectsCount = summary.WarningCount,
            NoticeDefectsCount = summary.NoticeCount,
            PassedPagesCount = summary.OkCount,
            TotalDefectsCount = tList.Count
        };

        // Without a previous session the previous score is set equal to the current one rather
        // than left at its default.
        if (prevSession != null) model.PreviousHealthScore = prevSession.HealthScore;
        else model.PreviousHealthScore = model.OverallHealthScore;

        // Compute Category Scores
        model.TechnicalScore = summary.TechnicalScore > 0 ? summary.TechnicalScore : CalculateCategoryScore(pList, "Technical");
        // A summary score of 0 is treated as missing. The technical and content scores then fall
        // back to the page average from CalculateCategoryScore, which gives 100 when there are no
        // pages.
        model.ContentScore = summary.ContentQualityScore > 0 ? summary.ContentQualityScore : CalculateCategoryScore(pList, "Content");
        // Performance, link and security scores never come from the summary: with vitals supplied
        // performance is a fixed value per status, otherwise it is the share of pages rated Good.
        model.PerformanceScore = CalculatePerformanceScore(pList, cwv);
        model.LinkArchitectureScore = CalculateLinkScore(pList);
        // These scores must be set before EvaluateRisks runs, because it reads
        // model.PerformanceScore to grade the performance risk.
        model.SecurityScore = CalculateSecurityScore(pList);

        // Risk Evaluations
        EvaluateRisks(model, pList, tList, oList);

        // Top Prioritized Issues
        model.TopBusinessIssues = tList
            .Where(t => t.Severity == "Critical" || t.Severity == "Warning" || t.Priority >= 60)
            .OrderByDescending(t => t.Priority)
            .ThenByDescending(t => t.Impact)
            .Take(8)
            .Select(t => new ExecutiveIssueItem
            {
                IssueCode = t.IssueCode,
                IssueName = t.IssueName,
                Category = t.Category,
                Severity = t.Severity,
                ImpactScore = t.Impact,
                AffectedPagesCount = t.AffectedCount,
                BusinessRisk = t.WhyItMatters,
                RecommendedAction = t.Recommendation,
                ResponsibleTeam = t.AssignedTo,
                EstimatedEffort = EstimateEffort(t.Category, t.AffectedCount)
            }).ToList();

        // Build Roadmap
        BuildStrategicRoadmap(model, tList, oList);

        // Core Web Vitals mapping
        if (cwv != null)
        {
            // Vitals from a supplied result take precedence over per-page figures; the else branch
            // below is used only when no result was passed.
            model.AvgTtfbMs = cwv.TtfbMs;
            model.AvgLcpSec = cwv.LcpSec;
            model.AvgCls = cwv.ClsScore;
            // The pass rate is a mapping of the status text, not a measured share. A status
            // containing "Passed" gives 100, one containing "Failed" gives 25, and anything else
            // gives 60. "Passed" is tested first, so a text holding both words counts as passed.
            model.VitalsPassRatePercent = cwv.OverallStatus.Contains("Passed") ? 100 : (cwv.OverallStatus.Contains("Failed") ? 25 : 60);
        }
        else if (pList.Count > 0)
        {
            // Pages with a TTFB of 0 or below are left out, so pages without a timing do not pull
            // the average toward zero; if no page has a timing the average is 0.
            var successPages = pList.Where(p => p.TtfbMs > 0).ToList();
            model.AvgTtfbMs = successPages.Count > 0 ? successPages.Average(p => p.TtfbMs) : 0;
            // Share of pages whose CwvStatus contains "Good", rounded to a whole percent: 3 of 4
            // pages gives 75. The Count > 0 test above keeps the divisor non-zero. With neither
            // vitals nor pages, the vitals fields keep their model defaults.
            model.VitalsPassRatePercent = (int)Math.Round(pList.Count(p => p.CwvStatus.Contains("Good")) / (double)pList.Count * 100);
        }

        // GSC mapping
        if (gsc != null)
        {
            // The HTML renderer adds its Search Console section only when this flag is set. It is
            // set whenever a summary object is supplied, even one holding zeros.
            model.SearchDataConnected = true;
            model.TotalClicks = gsc.TotalClicks;
            model.TotalImpressions = gsc.TotalImpressions;
            model.AvgCtrPercent = gsc.AverageCtr;
            model.AvgPosition = gsc.AveragePosition;
            // Counts only opportunities typed StrikeDistance; the same count drives the traffic
            // risk in EvaluateRisks.
            model.StrikeDistanceOpportunitiesCount = oList.Count(o => o.Type == SearchOpportunityType.StrikeDistance);
        }

        return model;
    }

    /// <summary>
    /// Builds the developer model: it counts tasks by priority band and status, then sorts them
    /// into area groups that ExportDeveloperPdf prints in order. Unlike the other builders it does
    /// not accept null tasks, so RunFullReportingSuite passes an empty sequence in that case.
    /// </summary>
    public static DeveloperReportModel BuildDeveloperReport(IEnumerable<IssueTaskItem> tasks, string baseUrl)
    {
        // Tasks are copied once, so the counts and group queries below work on the same items;
        // AllTasks holds this same list.
        var tList = tasks.ToList();
        // Priority bands are 80 and up urgent, 60 to 79 high, 40 to 59 medium and below 40 low, so
        // each task falls in exactly one band; 79 is high and 80 is urgent. FixedCount takes both
        // Fixed and Verifying, while Verified is counted on its own.
        var model = new DeveloperReportModel
        {
            BaseUrl = baseUrl,
            ProjectName = ExtractDomain(baseUrl),
            GeneratedAt = DateTime.Now,
            TotalTasks = tList.Count,
            UrgentCount = tList.Count(t => t.Priority >= 80),
            HighCount = tList.Count(t => t.Priority >= 60 && t.Priority < 80),
            MediumCount = tList.Count(t => t.Priority >= 40 && t.Priority < 60),
            LowCount = tList.Count(t => t.Priority < 40),
            FixedCount = tList.Count(t => t.Status == "Fixed" || t.Status == "Verifying"),
            VerifiedCount = tList.Count(t => t.Status == "Verified"),
            AllTasks = tList
        };

        // Group by technical domain/category. Areas are matched on the part before any '/', so the
        // registry's "Frontend / Templates" is Frontend.
        static string Area(IssueTaskItem t) => t.ImplementationArea?.Split('/')[0].Trim() ?? "";
        // The infrastructure group takes tasks whose area is Server or DevOps, or whose category
        // is Security or Architecture. It is built first because later groups test membership in
        // it.
        var devopsTasks = tList.Where(t => Area(t) == "Server" || Area(t) == "DevOps" || t.Category == "Security" || t.Category == "Architecture").ToList();
        // The exclusion applies only to the category clause. A task whose area is Backend is
        // taken even if an earlier group already holds it, so a task can appear in
        // more than one group.
        var backendTasks = tList.Where(t => Area(t) == "Backend" || (t.Category == "Technical" && !devopsTasks.Contains(t))).ToList();
        // Frontend takes every task with area Frontend, plus On-Page and Performance tasks not
        // already in the backend or infrastructure groups.
        var frontendTasks = tList.Where(t => Area(t) == "Frontend" || ((t.Category == "On-Page" || t.Category == "Performance") && !backendTasks.Contains(t) && !devopsTasks.Contains(t))).ToList();
        // Content takes every task with area Content, plus Content-category tasks not in the
        // frontend group; it does not check the first two groups.
        var contentTasks = tList.Where(t => Area(t) == "Content" || (t.Category == "Content" && !frontendTasks.Contains(t))).ToList();
        // Holds whatever none of the four groups took. Except yields distinct items, so the
        // general group holds no repeats.
        var generalTasks = tList.Except(devopsTasks).Except(backendTasks).Except(frontendTasks).Except(contentTasks).ToList();

        // Groups are added only when non-empty and in this fixed order, which is the order the PDF
        // prints them. The emoji in DomainName stay in the model; SafeText removes them when the
        // name reaches the PDF.
        if (devopsTasks.Count > 0)
            model.DomainGroups.Add(new DeveloperDomainGroup { DomainName = "🖥️ Infrastructure & DevOps", Icon = "🖥️", Description = "Server configuration, HTTPS enforcement, Security Headers, TTFB latency, and robots.txt directives.", Tasks = devopsTasks });

        if (backendTasks.Count > 0)
            model.DomainGroups.Add(new DeveloperDomainGroup { DomainName = "⚙️ Backend Architecture & Routing", Icon = "⚙️", Description = "Canonical tags, redirect loops/chains, status codes (404/5xx), sitemap generation, and API routing.", Tasks = backendTasks });

        if (frontendTasks.Count > 0)
            model.DomainGroups.Add(new DeveloperDomainGroup { DomainName = "🎨 Frontend Engineering & Web Vitals", Icon = "🎨", Description = "HTML structure, meta tags, H1-H3 hierarchy, render-blocking scripts/styles, image optimization, and LCP/CLS shifts.", Tasks = frontendTasks });

        if (contentTasks.Count > 0)
            model.DomainGroups.Add(new DeveloperDomainGroup { DomainName = "✍️ Content & Information Architecture", Icon = "✍️", Description = "Thin content remediation, duplicate titles/meta, boilerplate text balancing, and multilingual hreflang attributes.", Tasks = contentTasks });

        if (generalTasks.Count > 0)
            model.DomainGroups.Add(new DeveloperDomainGroup { DomainName = "🔧 General Quality & Optimization", Icon = "🔧", Description = "Cross-cutting optimization tasks and miscellaneous crawl observations.", Tasks = generalTasks });

        return model;
    }

    /// <summary>
    /// Builds the JSON audit record, including a CI/CD gate. The gate passes only when the overall
    /// score meets scoreThreshold and, when zeroCritical is true, the summary reports no critical
    /// issues. Null inputs and category-score fallbacks are handled as in BuildExecutiveReport, so
    /// both reports show the same scores for the same input.
    /// </summary>
    public static MachineAuditReport BuildMachineAuditReport(AuditSummary summary, IEnumerable<SiteAuditResult> pages, IEnumerable<IssueTaskItem> tasks, string baseUrl, int scoreThreshold = 80, bool zeroCritical = true, CoreWebVitalsResult? cwv = null)
    {
        if (summary == null) summary = new AuditSummary();
        var pList = pages?.ToList() ?? new List<SiteAuditResult>();
        var tList = tasks?.ToList() ?? new List<IssueTaskItem>();

        // DurationSeconds is written as 0 here. The timestamp is UTC, while the other reports and
        // file names use local time.
        var report = new MachineAuditReport
        {
            BaseUrl = baseUrl,
            DurationSeconds = 0,
            GeneratedUtc = DateTime.UtcNow,
            Summary = new MachineSummary
            {
                OverallHealthScore = summary.OverallScore,
                TotalPagesAudited = summary.TotalPages > 0 ? summary.TotalPages : pList.Count,
                CriticalIssuesCount = summary.CriticalCount,
                WarningIssuesCount = summary.WarningCount,
                NoticeIssuesCount = summary.NoticeCount,
                PassedPagesCount = summary.OkCount
            },
            CategoryScores = new MachineCategoryScores
            {
                TechnicalScore = summary.TechnicalScore > 0 ? summary.TechnicalScore : CalculateCategoryScore(pList, "Technical"),
                ContentScore = summary.ContentQualityScore > 0 ? summary.ContentQualityScore : CalculateCategoryScore(pList, "Content"),
                PerformanceScore = CalculatePerformanceScore(pList, cwv),
                LinkArchitectureScore = CalculateLinkScore(pList),
                SecurityScore = CalculateSecurityScore(pList)
            },
            CiCdQualityGate = new MachineCiCdGate
            {
                MinimumScoreRequired = scoreThreshold,
                ZeroCriticalRequired = zeroCritical,
                CriticalViolationsFound = summary.CriticalCount
            },
            IssuesAndFixPlans = tList,
            Pages = pList.Select(p => new MachinePageItem
            {
                Url = p.Url,
                StatusCode = p.StatusCode,
                HealthScore = p.HealthScore,
                Severity = p.Severity,
                Title = p.Title,
                H1 = p.H1Texts,
                LoadTimeSec = p.LoadTime,
                TtfbMs = p.TtfbMs,
                CwvRating = p.CwvStatus,
                IsHttps = p.IsHttps,
                InSitemap = p.InSitemap,
                Issues = p.Issues
            }).ToList()
        };

        // Quality Gate Logic
        bool scorePassed = report.Summary.OverallHealthScore >= scoreThreshold;
        // With zeroCritical false the critical check passes whatever the count. Example: score 78,
        // threshold 80, 2 criticals and zeroCritical true gives two failure reasons and Passed
        // false.
        bool criticalPassed = !zeroCritical || report.Summary.CriticalIssuesCount == 0;
        report.CiCdQualityGate.Passed = scorePassed && criticalPassed;

        // Reasons are added score first and then joined with single spaces into the status message
        // below.
        if (!scorePassed) report.CiCdQualityGate.FailureReasons.Add($"Overall Health Score ({report.Summary.OverallHealthScore}) is below required minimum threshold of {scoreThreshold}.");
        if (!criticalPassed) report.CiCdQualityGate.FailureReasons.Add($"Site contains {report.Summary.CriticalIssuesCount} unresolved Critical defects violating zero-tolerance policy.");
        
        report.CiCdQualityGate.GateStatusMessage = report.CiCdQualityGate.Passed 
            ? "PASSED: All quality gates and compliance checks verified."
            : "FAILED: " + string.Join(" ", report.CiCdQualityGate.FailureReasons);

        // The lab block is filled only when a vitals result is given; otherwise PerformanceLab
        // keeps its model default and, being null, is omitted from the JSON.
        if (cwv != null)
        {
            // The pass rate uses the same status mapping as the executive report. A payload
            // violation is a page larger than 2 × 1024 × 1024 = 2,097,152 bytes; a page of exactly
            // that size is not counted.
            report.PerformanceLab = new MachinePerformanceLab
            {
                AvgTtfbMs = cwv.TtfbMs,
                AvgFcpSec = cwv.FcpSec,
                AvgLcpSec = cwv.LcpSec,
                AvgCls = cwv.ClsScore,
                PassRatePercent = cwv.OverallStatus.Contains("Passed") ? 100 : (cwv.OverallStatus.Contains("Failed") ? 25 : 60),
                PayloadBudgetViolations = pList.Count(p => p.PageSizeBytes > 2 * 1024 * 1024)
            };
        }

        return report;
    }
    #endregion

    #region 2. HTML TEMPLATE RENDERERS

    /// <summary>
    /// Renders the executive model as one self-contained HTML page with inline CSS. A print
    /// stylesheet switches the page to a light theme. Every text value from the model goes through
    /// HtmlText, while numbers are interpolated directly. The issue, roadmap and Search Console
    /// sections are appended only when the model has data for them.
    /// </summary>
    public static string GenerateExecutiveHtml(ExecutiveReportModel m)
    {
        var sb = new StringBuilder();
        
        // The sign of HealthScoreDelta picks the badge. A negative delta already carries its minus
        // sign, so only the positive case adds "+".
        string deltaText = m.HealthScoreDelta > 0 ? 
            $"<span class=\"badge bg-success\">▲ +{m.HealthScoreDelta} vs Previous Audit</span>" : 
            m.HealthScoreDelta < 0 ? 
            $"<span class=\"badge bg-danger\">▼ {m.HealthScoreDelta} vs Previous Audit</span>" : 
            "<span class=\"badge bg-secondary\">● Baseline / No Change</span>";

        // Uses the same 80/60 bands as GetScoreColorHex. The glow below has only two shades, so a
        // score of 70 gets an orange ring with a red glow.
        string riskColor = m.OverallHealthScore >= 80 ? "#22c55e" : m.OverallHealthScore >= 60 ? "#f59e0b" : "#ef4444";

        // This is a verbatim interpolated string. CSS braces are doubled as {{ }} and attribute
        // quotes as "", and any CSS added here must follow the same escaping or the string will
        // not compile.
        sb.Append($@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<title>Executive SEO Intelligence Report — {HtmlText(m.ProjectName)}</title>
<style>
  :root {{
    --bg-dark: #0f1117;
    --card-bg: #1a1f2e;
    --card-border: #2a3146;
    --accent: #00d4ff;
    --text-main: #f8fafc;
    --text-muted: #94a3b8;
    --green: #22c55e;
    --orange: #f59e0b;
    --red: #ef4444;
    --blue: #3b82f6;
  }}
  * {{ box-sizing: border-box; margin: 0; padding: 0; }}
  body {{
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
    background-color: var(--bg-dark);
    color: var(--text-main);
    line-height: 1.5;
    padding: 30px 20px;
  }}
  .container {{ max-width: 1200px; margin: 0 auto; }}
  .header {{
    background: linear-gradient(135deg, #1e1b4b 0%, #1e293b 50%, #0f172a 100%);
    border: 1px solid var(--card-border);
    border-radius: 14px;
    padding: 32px;
    margin-bottom: 28px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    box-shadow: 0 10px 25px -5px rgba(0,0,0,0.4);
  }}
  .header h1 {{ font-size: 28px; font-weight: 800; color: #fff; margin-bottom: 6px; letter-spacing: -0.5px; }}
  .header .meta {{ color: var(--text-muted); font-size: 14px; }}
  .header .domain {{ color: var(--accent); font-family: monospace; font-weight: 600; font-size: 15px; }}
  .score-circle {{
    width: 110px; height: 110px; border-radius: 50%;
    display: flex; flex-direction: column; align-items: center; justify-content: center;
    border: 5px solid {riskColor};
    background: rgba(26, 31, 46, 0.85);
    box-shadow: 0 0 20px rgba({(m.OverallHealthScore >= 80 ? "34, 197, 94" : "239, 68, 68")}, 0.25);
  }}
  .score-val {{ font-size: 34px; font-weight: 900; color: {riskColor}; line-height: 1; }}
  .score-lbl {{ font-size: 10px; text-transform: uppercase; color: var(--text-muted); font-weight: 700; margin-top: 4px; }}
  
  .grid-4 {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 16px; margin-bottom: 28px; }}
  .card {{
    background-color: var(--card-bg);
    border: 1px solid var(--card-border);
    border-radius: 12px;
    padding: 20px;
    transition: transform 0.2s, border-color 0.2s;
  }}
  .card:hover {{ border-color: rgba(0, 212, 255, 0.4); }}
  .kpi-title {{ font-size: 12px; font-weight: 700; text-transform: uppercase; color: var(--text-muted); letter-spacing: 0.5px; margin-bottom: 8px; }}
  .kpi-val {{ font-size: 26px; font-weight: 800; color: #fff; }}
  .kpi-sub {{ font-size: 13px; color: var(--text-muted); margin-top: 4px; }}

  .section-title {{ font-size: 20px; font-weight: 700; margin-bottom: 16px; color: #fff; display: flex; align-items: center; gap: 8px; }}
  .section-title::before {{ content: ''; display: inline-block; width: 4px; height: 18px; background: var(--accent); border-radius: 2px; }}

  /* Category Progress */
  .category-grid {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 14px; margin-bottom: 28px; }}
  .cat-box {{ background: var(--card-bg); border: 1px solid var(--card-border); border-radius: 10px; padding: 16px; }}
  .cat-name {{ font-size: 13px; font-weight: 600; color: #e2e8f0; margin-bottom: 8px; display: flex; justify-content: space-between; }}
  .progress {{ background: #272f45; border-radius: 6px; height: 8px; overflow: hidden; }}
  .progress-bar {{ height: 100%; border-radius: 6px; }}

  /* Risk Matrix */
  .risk-grid {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(260px, 1fr)); gap: 16px; margin-bottom: 28px; }}
  .risk-card {{ background: var(--card-bg); border: 1px solid var(--card-border); border-radius: 12px; padding: 18px; }}
  .risk-header {{ display: flex; justify-content: space-between; align-items: center; margin-bottom: 10px; }}
  .risk-name {{ font-size: 14px; font-weight: 700; color: #fff; }}
  .badge {{ padding: 4px 10px; border-radius: 999px; font-size: 11px; font-weight: 700; text-transform: uppercase; }}
  .bg-danger {{ background: rgba(239, 68, 68, 0.2); color: #f87171; border: 1px solid rgba(239, 68, 68, 0.4); }}
  .bg-warning {{ background: rgba(245, 158, 11, 0.2); color: #fbbf24; border: 1px solid rgba(245, 158, 11, 0.4); }}
  .bg-success {{ background: rgba(34, 197, 94, 0.2); color: #4ade80; border: 1px solid rgba(34, 197, 94, 0.4); }}
  .bg-secondary {{ background: rgba(148, 163, 184, 0.2); color: #cbd5e1; border: 1px solid rgba(148, 163, 184, 0.4); }}
  .risk-desc {{ font-size: 13px; color: var(--text-muted); line-height: 1.4; }}

  /* Tables */
  table {{ width: 100%; border-collapse: collapse; margin-bottom: 28px; background: var(--card-bg); border-radius: 12px; overflow: hidden; border: 1px solid var(--card-border); }}
  th {{ background: #212738; text-align: left; padding: 12px 16px; font-size: 12px; text-transform: uppercase; color: var(--accent); font-weight: 700; letter-spacing: 0.5px; }}
  td {{ padding: 14px 16px; font-size: 13px; border-top: 1px solid var(--card-border); vertical-align: top; }}
  tr:hover td {{ background: rgba(255,255,255,0.02); }}

  /* Roadmap */
  .roadmap-grid {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(320px, 1fr)); gap: 16px; margin-bottom: 28px; }}
  .roadmap-card {{ background: var(--card-bg); border: 1px solid var(--card-border); border-radius: 12px; padding: 20px; }}
  .roadmap-phase {{ font-size: 12px; font-weight: 800; text-transform: uppercase; color: var(--accent); letter-spacing: 0.5px; margin-bottom: 4px; }}
  .roadmap-title {{ font-size: 16px; font-weight: 700; color: #fff; margin-bottom: 8px; }}
  .roadmap-obj {{ font-size: 13px; color: var(--text-muted); margin-bottom: 12px; }}
  .roadmap-deliverables {{ list-style: none; padding-left: 0; font-size: 12.5px; color: #cbd5e1; }}
  .roadmap-deliverables li {{ margin-bottom: 6px; display: flex; align-items: flex-start; gap: 8px; }}
  .roadmap-deliverables li::before {{ content: '✔'; color: var(--accent); font-weight: bold; }}
  
  .footer {{ text-align: center; font-size: 12px; color: var(--text-muted); margin-top: 40px; border-top: 1px solid var(--card-border); padding-top: 20px; }}

  @media print {{
    body {{ background: #fff; color: #000; padding: 10px; }}
    .header {{ background: #f8fafc; border: 1px solid #cbd5e1; box-shadow: none; color: #000; }}
    .header h1 {{ color: #0f172a; }}
    .header .meta {{ color: #475569; }}
    .card, .cat-box, .risk-card, .roadmap-card, table {{ background: #fff; border: 1px solid #e2e8f0; color: #0f172a; }}
    .kpi-val, .risk-name, .roadmap-title, .section-title {{ color: #0f172a; }}
    th {{ background: #f1f5f9; color: #0f172a; }}
    td {{ color: #1e293b; border-color: #e2e8f0; }}
  }}
</style>
</head>
<body>
<div class=""container"">

  <!-- Header -->
  <div class=""header"">
    <div>
      <h1>👔 Executive SEO Intelligence Report</h1>
      <div class=""meta"">Target Domain: <span class=""domain"">{HtmlText(m.BaseUrl)}</span></div>
      <div class=""meta"">Generated: {m.GeneratedAt:MMMM dd, yyyy HH:mm} • SEOTool Master System v2.0</div>
      <div style=""margin-top: 10px;"">{deltaText}</div>
    </div>
    <div class=""score-circle"">
      <div class=""score-val"">{m.OverallHealthScore}</div>
      <div class=""score-lbl"">Health Score</div>
    </div>
  </div>

  <!-- KPI Grid -->
  <div class=""grid-4"">
    <div class=""card"">
      <div class=""kpi-title"">Total Pages Audited</div>
      <div class=""kpi-val"">{m.TotalPagesCrawled}</div>
      <div class=""kpi-sub"">{m.PassedPagesCount} pages passed all checks</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Critical Business Risks</div>
      <div class=""kpi-val"" style=""color: var(--red);"">{m.CriticalDefectsCount}</div>
      <div class=""kpi-sub"">Requires immediate engineering attention</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Total Identified Issues</div>
      <div class=""kpi-val"" style=""color: var(--orange);"">{m.TotalDefectsCount}</div>
      <div class=""kpi-sub"">{m.WarningDefectsCount} warnings, {m.NoticeDefectsCount} notices</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Core Web Vitals Pass Rate</div>
      <div class=""kpi-val"" style=""color: {(m.VitalsPassRatePercent >= 75 ? "var(--green)" : "var(--orange)")};"">{m.VitalsPassRatePercent}%</div>
      <div class=""kpi-sub"">Avg TTFB: {m.AvgTtfbMs:F0}ms</div>
    </div>
  </div>

  <!-- Category Health Scores -->
  <div class=""section-title"">Category Health Progression</div>
  <div class=""category-grid"">
    <div class=""cat-box"">
      <div class=""cat-name""><span>Technical Architecture</span><span>{m.TechnicalScore}/100</span></div>
      <div class=""progress""><div class=""progress-bar"" style=""width: {m.TechnicalScore}%; background: {GetScoreColorHex(m.TechnicalScore)};""></div></div>
    </div>
    <div class=""cat-box"">
      <div class=""cat-name""><span>Content Quality & SEO</span><span>{m.ContentScore}/100</span></div>
      <div class=""progress""><div class=""progress-bar"" style=""width: {m.ContentScore}%; background: {GetScoreColorHex(m.ContentScore)};""></div></div>
    </div>
    <div class=""cat-box"">
      <div class=""cat-name""><span>Performance & Speed</span><span>{m.PerformanceScore}/100</span></div>
      <div class=""progress""><div class=""progress-bar"" style=""width: {m.PerformanceScore}%; background: {GetScoreColorHex(m.PerformanceScore)};""></div></div>
    </div>
    <div class=""cat-box"">
      <div class=""cat-name""><span>Link Architecture</span><span>{m.LinkArchitectureScore}/100</span></div>
      <div class=""progress""><div class=""progress-bar"" style=""width: {m.LinkArchitectureScore}%; background: {GetScoreColorHex(m.LinkArchitectureScore)};""></div></div>
    </div>
    <div class=""cat-box"">
      <div class=""cat-name""><span>Security & Protocol</span><span>{m.SecurityScore}/100</span></div>
      <div class=""progress""><div class=""progress-bar"" style=""width: {m.SecurityScore}%; background: {GetScoreColorHex(m.SecurityScore)};""></div></div>
    </div>
  </div>

  <!-- Risk Assessment Matrix -->
  <div class=""section-title"">Executive Risk Matrix</div>
  <div class=""risk-grid"">
    <div class=""risk-card"">
      <div class=""risk-header"">
        <span class=""risk-name"">Indexability Risk</span>
        <span class=""badge {GetRiskBadgeClass(m.IndexabilityRisk)}"">{HtmlText(m.IndexabilityRisk)}</span>
      </div>
      <p class=""risk-desc"">{HtmlText(m.IndexabilityRiskDetails)}</p>
    </div>
    <div class=""risk-card"">
      <div class=""risk-header"">
        <span class=""risk-name"">Performance & Speed Risk</span>
        <span class=""badge {GetRiskBadgeClass(m.PerformanceRisk)}"">{HtmlText(m.PerformanceRisk)}</span>
      </div>
      <p class=""risk-desc"">{HtmlText(m.PerformanceRiskDetails)}</p>
    </div>
    <div class=""risk-card"">
      <div class=""risk-header"">
        <span class=""risk-name"">Security & Compliance</span>
        <span class=""badge {GetRiskBadgeClass(m.SecurityRisk)}"">{HtmlText(m.SecurityRisk)}</span>
      </div>
      <p class=""risk-desc"">{HtmlText(m.SecurityRiskDetails)}</p>
    </div>
    <div class=""risk-card"">
      <div class=""risk-header"">
        <span class=""risk-name"">Traffic & Search Opportunity</span>
        <span class=""badge {GetRiskBadgeClass(m.TrafficRevenueRisk)}"">{HtmlText(m.TrafficRevenueRisk)}</span>
      </div>
      <p class=""risk-desc"">{HtmlText(m.TrafficRevenueRiskDetails)}</p>
    </div>
  </div>");

        // The issue table appears only when BuildExecutiveReport kept at least one task through
        // its filter; otherwise both the section and its heading are left out.
        if (m.TopBusinessIssues.Count > 0)
        {
            sb.Append(@"
  <div class=""section-title"">Top Priority Business Risks</div>
  <table>
    <thead>
      <tr>
        <th style=""width: 120px;"">Issue Code</th>
        <th>Description & Business Risk</th>
        <th style=""width: 100px;"">Severity</th>
        <th style=""width: 90px;"">Impact</th>
        <th style=""width: 80px;"">Pages</th>
        <th style=""width: 140px;"">Assigned Team</th>
        <th style=""width: 120px;"">Est. Effort</th>
      </tr>
    </thead>
    <tbody>");

            // Every kept issue gets a row here, up to the eight the builder keeps; the PDF shows
            // fewer.
            foreach (var item in m.TopBusinessIssues)
            {
                // Anything other than Critical or Warning is shown as Notice, including tasks that
                // entered the list only through priority 60 or more.
                string sevBadge = item.Severity == "Critical" ? "<span class=\"badge bg-danger\">Critical</span>" : item.Severity == "Warning" ? "<span class=\"badge bg-warning\">Warning</span>" : "<span class=\"badge bg-secondary\">Notice</span>";
                // Impact and page counts are numbers and go in raw; all task text is encoded.
                sb.Append($@"
      <tr>
        <td><strong>{HtmlText(item.IssueCode)}</strong></td>
        <td>
          <div style=""font-weight: 600; color: #fff; margin-bottom: 2px;"">{HtmlText(item.IssueName)}</div>
          <div style=""font-size: 12px; color: var(--text-muted);"">{HtmlText(item.BusinessRisk)}</div>
          <div style=""font-size: 11.5px; color: var(--accent); margin-top: 4px;"">💡 {HtmlText(item.RecommendedAction)}</div>
        </td>
        <td>{sevBadge}</td>
        <td><strong style=""color: #f87171;"">{item.ImpactScore}/100</strong></td>
        <td>{item.AffectedPagesCount}</td>
        <td>{HtmlText(item.ResponsibleTeam)}</td>
        <td><span style=""font-size: 12px; color: var(--text-muted);"">{HtmlText(item.EstimatedEffort)}</span></td>
      </tr>");
            }
            sb.Append(@"
    </tbody>
  </table>");
        }

        // This list is empty only for a model that did not go through BuildExecutiveReport, which
        // always adds three phases.
        if (m.StrategicRoadmap.Count > 0)
        {
            sb.Append(@"
  <div class=""section-title"">Strategic 30 / 60 / 90 Day Optimization Roadmap</div>
  <div class=""roadmap-grid"">");
            foreach (var phase in m.StrategicRoadmap)
            {
                sb.Append($@"
    <div class=""roadmap-card"">
      <div class=""roadmap-phase"">{HtmlText(phase.Timeframe)}</div>
      <div class=""roadmap-title"">{HtmlText(phase.PhaseTitle)}</div>
      <div class=""roadmap-obj"">{HtmlText(phase.Objective)}</div>
      <ul class=""roadmap-deliverables"">");
                // Each deliverable becomes a list item. The CSS ::before rule adds the check mark,
                // so the text carries none.
                foreach (var del in phase.KeyDeliverables)
                {
                    sb.Append($"<li>{HtmlText(del)}</li>");
                }
                sb.Append($@"
      </ul>
      <div style=""margin-top: 12px; font-size: 12px; color: var(--accent); font-weight: 600;"">
        📈 Expected Outcome: {HtmlText(phase.ExpectedImpact)}
      </div>
    </div>");
            }
            // Closes the roadmap grid opened above; it stays inside the if so the opening and
            // closing tags always match.
            sb.Append("</div>");
        }

        if (m.SearchDataConnected)
        {
            // N0 adds group separators and F2 keeps two decimals, both formatted with the current
            // culture, so 12345 clicks print as 12,345 under an English culture.
            sb.Append($@"
  <div class=""section-title"">First-Party Search Performance (Google Search Console)</div>
  <div class=""grid-4"">
    <div class=""card"">
      <div class=""kpi-title"">Total Organic Clicks</div>
      <div class=""kpi-val"">{m.TotalClicks:N0}</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Total Impressions</div>
      <div class=""kpi-val"">{m.TotalImpressions:N0}</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Average CTR</div>
      <div class=""kpi-val"">{m.AvgCtrPercent:F2}%</div>
    </div>
    <div class=""card"">
      <div class=""kpi-title"">Strike-Distance Opportunities</div>
      <div class=""kpi-val"" style=""color: var(--accent);"">{m.StrikeDistanceOpportunitiesCount}</div>
      <div class=""kpi-sub"">Positions 11–20 ranking keywords</div>
    </div>
  </div>");
        }

        // The year comes from the clock at render time, not from GeneratedAt.
        sb.Append($@"
  <div class=""footer"">
    SEOTool Master System — Deterministic Evidence-Based Intelligence Platform • &copy; {DateTime.Now.Year}
  </div>
</div>
</body>
</html>");

        return sb.ToString();
    }

    #endregion

    #region 3. NATIVE PDF RENDERERS (iText)

    /// <summary>
    /// Writes the executive model as an A4 PDF built from iText tables. Each table has a fixed
    /// column count and receives cells in multiples of it, because iText fills cells row by row and
    /// a short row would shift later cells.
    /// </summary>
    public static void ExportExecutivePdf(ExecutiveReportModel report, string outputPath)
    {
        // FileMode.Create replaces any existing file at the same path.
        using var writer = new PdfWriter(new FileStream(outputPath, FileMode.Create));
        using var pdf = new PdfDocument(writer);
        // The background handler is registered before any content is added, so every page, the
        // first included, gets the dark fill under its content.
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, new DarkBackgroundEventHandler(BgColor));
        var doc = new Document(pdf, PageSize.A4);
        doc.SetMargins(28, 28, 28, 28);

        // Header
        var hTable = new Table(UnitValue.CreatePercentArray(new float[] { 1 })).UseAllAvailableWidth();
        // The header is a full-width, one-column table whose single cell holds three centred lines
        // on the card colour.
        hTable.AddCell(CreateCell()
            .Add(CreateParagraph("EXECUTIVE SEO INTELLIGENCE REPORT", 20, true, WhiteColor))
            .Add(CreateParagraph("Target Domain: " + report.BaseUrl, 10, false, AccentColor).SetMarginTop(4))
            .Add(CreateParagraph($"Generated: {report.GeneratedAt:MMMM dd, yyyy HH:mm} | SEOTool Master System", 8.5f, false, GrayColor).SetMarginTop(2))
            .SetBackgroundColor(CardColor)
            .SetBorder(Border.NO_BORDER)
            .SetPadding(18)
            .SetTextAlignment(TextAlignment.CENTER));
        doc.Add(hTable);

        // KPI Row
        Color hColor = report.OverallHealthScore >= 80 ? GreenColor : report.OverallHealthScore >= 60 ? OrangeColor : RedColor;
        // Five relative widths match the five cards below, giving one row; the health card gets
        // the wider column (2 against 1.5).
        var kpiTable = new Table(UnitValue.CreatePercentArray(new float[] { 2, 1.5f, 1.5f, 1.5f, 1.5f })).UseAllAvailableWidth().SetMarginTop(12).SetMarginBottom(16);
        // The health colour follows the 80/60 bands: 85 is green, 65 orange and 50 red.
        AddPdfKpiCard(kpiTable, "HEALTH SCORE", $"{report.OverallHealthScore}/100", hColor);
        AddPdfKpiCard(kpiTable, "PAGES CRAWLED", $"{report.TotalPagesCrawled}", WhiteColor);
        AddPdfKpiCard(kpiTable, "CRITICAL DEFECTS", $"{report.CriticalDefectsCount}", RedColor);
        AddPdfKpiCard(kpiTable, "TOTAL ISSUES", $"{report.TotalDefectsCount}", OrangeColor);
        // The CWV card is green at 75% or more and orange otherwise, the same threshold as the
        // HTML page.
        AddPdfKpiCard(kpiTable, "CWV PASS RATE", $"{report.VitalsPassRatePercent}%", report.VitalsPassRatePercent >= 75 ? GreenColor : OrangeColor);
        doc.Add(kpiTable);

        // Category Breakdown
        doc.Add(CreateParagraph("Category Health Breakdown", 12, true, AccentColor).SetMarginBottom(6));
        // Three columns: name, score and the status label written by AddPdfCategoryRow.
        var catTable = new Table(UnitValue.CreatePercentArray(new float[] { 3, 1.5f, 3 })).UseAllAvailableWidth().SetMarginBottom(14);
        AddPdfCategoryRow(catTable, "Technical Architecture", report.TechnicalScore);
        AddPdfCategoryRow(catTable, "Content Quality & SEO", report.ContentScore);
        AddPdfCategoryRow(catTable, "Performance & Core Web Vitals", report.PerformanceScore);
        AddPdfCategoryRow(catTable, "Link Architecture & Hierarchy", report.LinkArchitectureScore);
        AddPdfCategoryRow(catTable, "Security & Protocol (HTTPS/Headers)", report.SecurityScore);
        doc.Add(catTable);

        // Risk Assessment Matrix
        doc.Add(CreateParagraph("Executive Risk Matrix", 12, true, AccentColor).SetMarginBottom(6));
        // Risk levels come from EvaluateRisks, and AddPdfRiskRow colours them by keyword.
        var rTable = new Table(UnitValue.CreatePercentArray(new float[] { 2.5f, 1.2f, 4.3f })).UseAllAvailableWidth().SetMarginBottom(14);
        AddPdfRiskRow(rTable, "Indexability Risk", report.IndexabilityRisk, report.IndexabilityRiskDetails);
        AddPdfRiskRow(rTable, "Performance & Speed Risk", report.PerformanceRisk, report.PerformanceRiskDetails);
        AddPdfRiskRow(rTable, "Security & Compliance Risk", report.SecurityRisk, report.SecurityRiskDetails);
        AddPdfRiskRow(rTable, "Traffic Opportunity Risk", report.TrafficRevenueRisk, report.TrafficRevenueRiskDetails);
        doc.Add(rTable);

        // Prioritized Issues
        if (report.TopBusinessIssues.Count > 0)
        {
            doc.Add(CreateParagraph("Top Priority Business Risks", 12, true, AccentColor).SetMarginBottom(6));
            var iTable = new Table(UnitValue.CreatePercentArray(new float[] { 1.8f, 3.5f, 1.2f, 1.0f, 2.5f })).UseAllAvailableWidth().SetMarginBottom(14);
            AddPdfHeader(iTable, "CODE", "ISSUE & RISK", "SEVERITY", "PAGES", "ACTION & TEAM");

            // The PDF shows at most six of the up to eight issues the model holds. Each pass adds
            // five cells, one full row.
            foreach (var item in report.TopBusinessIssues.Take(6))
            {
                // Severity colour: Critical is red, Warning orange, and anything else blue.
                Color sevCol = item.Severity == "Critical" ? RedColor : item.Severity == "Warning" ? OrangeColor : BlueColor;
                iTable.AddCell(CreateCell().Add(CreateParagraph(item.IssueCode, 8, true, WhiteColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                iTable.AddCell(CreateCell().Add(CreateParagraph(item.IssueName, 8, true, WhiteColor)).Add(CreateParagraph(item.BusinessRisk, 7, false, GrayColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                iTable.AddCell(CreateCell().Add(CreateParagraph(item.Severity, 8, true, sevCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                iTable.AddCell(CreateCell().Add(CreateParagraph($"{item.AffectedPagesCount}", 8, false, WhiteColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                iTable.AddCell(CreateCell().Add(CreateParagraph(item.RecommendedAction, 7, false, AccentColor)).Add(CreateParagraph("Team: " + item.ResponsibleTeam, 6.5f, false, GrayColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
            }
            doc.Add(iTable);
        }

        // Roadmap
        if (report.StrategicRoadmap.Count > 0)
        {
            doc.Add(CreateParagraph("Strategic 30 / 60 / 90 Day Optimization Roadmap", 12, true, AccentColor).SetMarginBottom(6));
            // Each phase adds three cells: timeframe, title with objective, and deliverables.
            var rmTable = new Table(UnitValue.CreatePercentArray(new float[] { 1.5f, 2.5f, 4.0f })).UseAllAvailableWidth().SetMarginBottom(10);
            AddPdfHeader(rmTable, "TIMEFRAME", "OBJECTIVE", "KEY DELIVERABLES");

            foreach (var phase in report.StrategicRoadmap)
            {
                rmTable.AddCell(CreateCell().Add(CreateParagraph(phase.Timeframe, 8, true, AccentColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(5));
                rmTable.AddCell(CreateCell().Add(CreateParagraph(phase.PhaseTitle, 8, true, WhiteColor)).Add(CreateParagraph(phase.Objective, 7, false, GrayColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(5));
                var pcell = CreateCell().SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(5);
                // One paragraph per deliverable goes inside a single cell, prefixed with "- "
                // because SafeText would drop a non-ASCII bullet.
                foreach (var del in phase.KeyDeliverables) pcell.Add(CreateParagraph("- " + del, 7, false, WhiteColor));
                rmTable.AddCell(pcell);
            }
            doc.Add(rmTable);
        }

        // Closing the Document also closes the underlying PdfDocument and finishes the file;
        // without it the PDF would be incomplete.
        doc.Close();
    }

    /// <summary>
    /// Uses the same setup as the executive export, then adds a six-card KPI row and one
    /// five-column table per domain group, in the order set by BuildDeveloperReport. A task that
    /// sits in several groups appears in each of their tables.
    /// </summary>
    public static void ExportDeveloperPdf(DeveloperReportModel report, string outputPath)
    {
        using var writer = new PdfWriter(new FileStream(outputPath, FileMode.Create));
        using var pdf = new PdfDocument(writer);
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, new DarkBackgroundEventHandler(BgColor));
        var doc = new Document(pdf, PageSize.A4);
        doc.SetMargins(28, 28, 28, 28);

        // Header
        var hTable = new Table(UnitValue.CreatePercentArray(new float[] { 1 })).UseAllAvailableWidth();
        hTable.AddCell(CreateCell()
            .Add(CreateParagraph("DEVELOPER TECHNICAL FIX SPECIFICATION", 18, true, WhiteColor))
            .Add(CreateParagraph($"Project: {report.BaseUrl} | Action Items: {report.TotalTasks}", 9.5f, false, AccentColor).SetMarginTop(4))
            .Add(CreateParagraph($"Generated: {report.GeneratedAt:yyyy-MM-dd HH:mm} | SEOTool Master System", 8, false, GrayColor).SetMarginTop(2))
            .SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(16).SetTextAlignment(TextAlignment.CENTER));
        doc.Add(hTable);

        // KPI Grid
        var kpiTable = new Table(UnitValue.CreatePercentArray(new float[] { 1, 1, 1, 1, 1, 1 })).UseAllAvailableWidth().SetMarginTop(10).SetMarginBottom(16);
        // Six cards fill the six equal columns of the KPI table in one row.
        AddPdfKpiCard(kpiTable, "TOTAL", $"{report.TotalTasks}", WhiteColor);
        AddPdfKpiCard(kpiTable, "URGENT", $"{report.UrgentCount}", RedColor);
        AddPdfKpiCard(kpiTable, "HIGH", $"{report.HighCount}", OrangeColor);
        AddPdfKpiCard(kpiTable, "MEDIUM", $"{report.MediumCount}", BlueColor);
        AddPdfKpiCard(kpiTable, "FIXED", $"{report.FixedCount}", PurpleColor);
        AddPdfKpiCard(kpiTable, "VERIFIED", $"{report.VerifiedCount}", GreenColor);
        doc.Add(kpiTable);

        // Domain Groups
        foreach (var group in report.DomainGroups)
        {
            // Each group's heading and description come before its table; SafeText strips the
            // emoji from the name.
            doc.Add(CreateParagraph(group.DomainName, 12, true, AccentColor).SetMarginTop(8).SetMarginBottom(3));
            doc.Add(CreateParagraph(group.Description, 8, false, GrayColor).SetMarginBottom(6));

            // Five columns; each task below adds five cells, one row.
            var table = new Table(UnitValue.CreatePercentArray(new float[] { 1.5f, 2.5f, 1.0f, 3.5f, 1.5f })).UseAllAvailableWidth().SetMarginBottom(14);
            AddPdfHeader(table, "CODE / PRIO", "ISSUE NAME & IMPACT", "STATUS", "CODE REMEDY & VERIFICATION", "AFFECTED");

            foreach (var task in group.Tasks)
            {
                // Status colour: Verified is green, Fixed or Verifying purple, and anything else
                // white. The severity colour applies only to the priority line.
                Color sCol = task.Severity == "Critical" ? RedColor : task.Severity == "Warning" ? OrangeColor : BlueColor;
                Color stCol = task.Status == "Verified" ? GreenColor : (task.Status == "Fixed" || task.Status == "Verifying") ? PurpleColor : WhiteColor;

                table.AddCell(CreateCell().Add(CreateParagraph(task.IssueCode, 8, true, WhiteColor)).Add(CreateParagraph($"Prio: {task.Priority}", 7, true, sCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                table.AddCell(CreateCell().Add(CreateParagraph(task.IssueName, 8, true, WhiteColor)).Add(CreateParagraph($"Impact: {task.Impact}/100", 7, false, GrayColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                table.AddCell(CreateCell().Add(CreateParagraph(task.Status, 8, true, stCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                table.AddCell(CreateCell().Add(CreateParagraph(task.Recommendation, 7, false, AccentColor)).Add(CreateParagraph("Rule: " + task.VerificationRule, 6.5f, false, GrayColor).SetMarginTop(2)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
                table.AddCell(CreateCell().Add(CreateParagraph($"{task.AffectedCount} URLs", 7.5f, false, WhiteColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
            }
            doc.Add(table);
        }

        doc.Close();
    }

    #endregion

    #region 4. MACHINE & CI/CD EXPORTS

    /// <summary>
    /// Serializes the machine report as indented JSON with System.Text.Json, leaving out properties
    /// that are null instead of writing them as null. No naming policy is set, so property names
    /// match the C# names.
    /// </summary>
    public static string GenerateMachineJson(MachineAuditReport report)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        return JsonSerializer.Serialize(report, options);
    }

    /// <summary>
    /// Builds a CSV with a fixed 14-column header and one row per task, in input order. Text fields
    /// go through EscapeCsv and are always quoted; Impact, Priority and AffectedCount are written
    /// unquoted.
    /// </summary>
    public static string GenerateCicdIssuesCsv(IEnumerable<IssueTaskItem> tasks)
    {
        var sb = new StringBuilder();
        sb.AppendLine("IssueCode,IssueName,Category,Severity,Impact,Priority,ImplementationArea,Status,AffectedCount,SampleUrl,WhyItMatters,Recommendation,VerificationRule,VerificationEvidence");
        foreach (var t in tasks)
        {
            // Only the first affected URL is exported; a null or empty list gives an empty quoted
            // field.
            string sampleUrl = t.AffectedUrls != null && t.AffectedUrls.Count > 0 ? t.AffectedUrls[0] : "";
            // The field order must match the header above, so adding a column means changing both
            // lines.
            sb.AppendLine($"{EscapeCsv(t.IssueCode)},{EscapeCsv(t.IssueName)},{EscapeCsv(t.Category)},{EscapeCsv(t.Severity)},{t.Impact},{t.Priority},{EscapeCsv(t.ImplementationArea)},{EscapeCsv(t.Status)},{t.AffectedCount},{EscapeCsv(sampleUrl)},{EscapeCsv(t.WhyItMatters)},{EscapeCsv(t.Recommendation)},{EscapeCsv(t.VerificationRule)},{EscapeCsv(t.VerificationEvidence)}");
        }
        return sb.ToString();
    }

    #endregion

    #region 5. FILE SYSTEM WRITER

    /// <summary>
    /// Builds all three models once and writes up to seven files into targetDir, returning one
    /// record per file written, in the order below. Each write has its own try block whose catch
    /// discards the exception, so a failure in one format leaves out only that record. Exceptions
    /// while building the models are not caught and reach the caller.
    /// </summary>
    public static List<GeneratedReportRecord> RunFullReportingSuite(AuditSummary summary, IEnumerable<SiteAuditResult> pages, IEnumerable<IssueTaskItem> tasks, string baseUrl, string targetDir, CrawlSessionRecord? prevSession = null, CoreWebVitalsResult? cwv = null, GscOverviewSummary? gsc = null, IEnumerable<SearchOpportunity>? opps = null)
    {
        var records = new List<GeneratedReportRecord>();
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            // A blank targetDir falls back to SEOTool\Reports under the user's Documents folder.
            targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SEOTool", "Reports");
        }
        // CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

        // The host name becomes part of every file name, with each character invalid in file names
        // turned into '_'.
        string domain = SanitizeFileName(ExtractDomain(baseUrl));
        // Names have minute resolution: two runs for the same domain within one minute produce the
        // same names, and the later run overwrites the earlier files.
        string dateSuffix = DateTime.Now.ToString("yyyyMMdd_HHmm");

        // Each builder enumerates pages and tasks again, so they must be sequences that can be
        // read more than once.
        var execModel = BuildExecutiveReport(summary, pages, tasks, baseUrl, prevSession, cwv, gsc, opps);
        // BuildDeveloperReport does not accept null tasks, so an empty sequence is passed in their
        // place.
        var devModel = BuildDeveloperReport(tasks ?? Enumerable.Empty<IssueTaskItem>(), baseUrl);
        // The gate thresholds here are fixed at a score of 80 with zero criticals required.
        var machineModel = BuildMachineAuditReport(summary, pages, tasks, baseUrl, 80, true, cwv);

        // 1. Executive HTML
        try
        {
            string path = Path.Combine(targetDir, $"ExecutiveReport_{domain}_{dateSuffix}.html");
            string html = GenerateExecutiveHtml(execModel);
            File.WriteAllText(path, html, Encoding.UTF8);
            records.Add(CreateReportRecord("Executive Summary Report (HTML)", "Executive HTML", path));
        }
        catch { }

        // 2. Executive PDF
        try
        {
            string path = Path.Combine(targetDir, $"ExecutiveReport_{domain}_{dateSuffix}.pdf");
            ExportExecutivePdf(execModel, path);
            records.Add(CreateReportRecord("Executive Summary Report (PDF)", "Executive PDF", path));
        }
        catch { }

        // 3. Developer Markdown
        try
        {
            string path = Path.Combine(targetDir, $"DeveloperFixPlan_{domain}_{dateSuffix}.md");
            // The Markdown plan and the checklist come from FixCenterService, which gets the
            // developer model's full task list rather than its groups.
            string md = FixCenterService.GenerateDeveloperFixPlanMarkdown(devModel.AllTasks, baseUrl);
            File.WriteAllText(path, md, Encoding.UTF8);
            records.Add(CreateReportRecord("Developer Fix Plan (Markdown)", "Developer Markdown", path));
        }
        catch { }

        // 4. Developer Checklist HTML
        try
        {
            string path = Path.Combine(targetDir, $"DeveloperChecklist_{domain}_{dateSuffix}.html");
            string html = FixCenterService.GenerateDeveloperFixPlanHtml(devModel.AllTasks, baseUrl);
            File.WriteAllText(path, html, Encoding.UTF8);
            records.Add(CreateReportRecord("Developer Action Checklist (HTML)", "Developer HTML", path));
        }
        catch { }

        // 5. Developer PDF
        try
        {
            string path = Path.Combine(targetDir, $"DeveloperActionPlan_{domain}_{dateSuffix}.pdf");
            ExportDeveloperPdf(devModel, path);
            records.Add(CreateReportRecord("Developer Technical Specification (PDF)", "Developer PDF", path));
        }
        catch { }

        // 6. Machine JSON
        try
        {
            string path = Path.Combine(targetDir, $"seo_audit_full_{domain}_{dateSuffix}.json");
            string json = GenerateMachineJson(machineModel);
            File.WriteAllText(path, json, Encoding.UTF8);
            records.Add(CreateReportRecord("Full CI/CD Audit Data (JSON)", "Machine JSON", path));
        }
        catch { }

        // 7. CI/CD Issues CSV
        try
        {
            string path = Path.Combine(targetDir, $"seo_issues_{domain}_{dateSuffix}.csv");
            // The CSV uses the same full list, so it holds each task once even when a task appears
            // in several PDF groups.
            string csv = GenerateCicdIssuesCsv(devModel.AllTasks);
            File.WriteAllText(path, csv, Encoding.UTF8);
            records.Add(CreateReportRecord("Jira / GitHub Issues (CSV)", "CI/CD CSV", path));
        }
        catch { }

        return records;
    }

    /// <summary>
    /// Reads the file back through FileInfo to fill in the name and size; a missing file gives size
    /// 0. GeneratedAt is the time the record is made.
    /// </summary>
    private static GeneratedReportRecord CreateReportRecord(string title, string type, string path)
    {
        var info = new FileInfo(path);
        return new GeneratedReportRecord
        {
            Title = title,
            ReportType = type,
            FilePath = path,
            FileName = info.Name,
            GeneratedAt = DateTime.Now,
            FileSizeBytes = info.Exists ? info.Length : 0
        };
    }

    #endregion

    #region HELPER FUNCTIONS

    /// <summary>
    /// Returns the rounded mean of the chosen per-page score. "Technical" and "Content" pick their
    /// own fields, any other name uses HealthScore, and no pages gives 100. Scores 70, 85 and 90
    /// average 81.67, which rounds to 82; Math.Round sends a midpoint to the even value, so 82.5
    /// gives 82.
    /// </summary>
    private static int CalculateCategoryScore(List<SiteAuditResult> pages, string category)
    {
        if (pages.Count == 0) return 100;
        return category switch
        {
            "Technical" => (int)Math.Round(pages.Average(p => p.TechnicalScore)),
            "Content" => (int)Math.Round(pages.Average(p => p.ContentScore)),
            _ => (int)Math.Round(pages.Average(p => p.HealthScore))
        };
    }

    /// <summary>
    /// A vitals status maps to 95, 45 or 75, with "Passed" tested first. Without vitals the score
    /// is the share of pages rated Good, clamped to 20–100, so 1 of 10 pages gives 10, raised to
    /// 20. No pages and no vitals gives 90.
    /// </summary>
    private static int CalculatePerformanceScore(List<SiteAuditResult> pages, CoreWebVitalsResult? cwv)
    {
        if (cwv != null)
        {
            if (cwv.OverallStatus.Contains("Passed")) return 95;
            if (cwv.OverallStatus.Contains("Failed")) return 45;
            return 75;
        }
        if (pages.Count == 0) return 90;
        int passCount = pages.Count(p => p.CwvStatus.Contains("Good"));
        return Math.Clamp((int)Math.Round(passCount / (double)pages.Count * 100), 20, 100);
    }

    /// <summary>
    /// The penalty is 5 per broken internal link, summed over pages, and 3 per orphan page, so 3
    /// broken links and 2 orphans give 21 and a score of 79. The clamp keeps the floor at 20
    /// however many defects there are.
    /// </summary>
    private static int CalculateLinkScore(List<SiteAuditResult> pages)
    {
        if (pages.Count == 0) return 100;
        int brokenCount = pages.Sum(p => p.BrokenInternalLinks);
        int orphanCount = pages.Count(p => p.IsOrphan);
        int penalty = (brokenCount * 5) + (orphanCount * 3);
        return Math.Clamp(100 - penalty, 20, 100);
    }

    /// <summary>
    /// httpsCount counts pages whose IsHttps is false; each costs 20, and each mixed-content page
    /// costs 10. One such page and two mixed pages give 40 and a score of 60; five such pages
    /// already reach the floor of 20.
    /// </summary>
    private static int CalculateSecurityScore(List<SiteAuditResult> pages)
    {
        if (pages.Count == 0) return 100;
        int httpsCount = pages.Count(p => !p.IsHttps);
        int mixedCount = pages.Count(p => p.HasMixedContent);
        int penalty = (httpsCount * 20) + (mixedCount * 10);
        return Math.Clamp(100 - penalty, 20, 100);
    }

    /// <summary>
    /// Sets each risk level and its detail text only when that level's condition holds; a level
    /// that matches nothing keeps whatever the model held before.
    /// </summary>
    private static void EvaluateRisks(ExecutiveReportModel model, List<SiteAuditResult> pages, List<IssueTaskItem> tasks, List<SearchOpportunity> opps)
    {
        int noIdxCount = pages.Count(p => p.IsNoIndex);
        int errorCount = pages.Count(p => p.StatusCode >= 400 && p.StatusCode < 600);

        // Critical when more than five pages return a 4xx or 5xx code, or noindex pages exceed 20%
        // of all pages: 3 noindex pages out of 10 gives 3 > 2.0 and Critical. With no pages both
        // counts are 0 and neither branch fires.
        if (errorCount > 5 || noIdxCount > pages.Count * 0.2)
        {
            model.IndexabilityRisk = "Critical";
            model.IndexabilityRiskDetails = $"{errorCount} client/server HTTP errors and {noIdxCount} pages blocked by noindex tags.";
        }
        else if (errorCount > 0 || pages.Any(p => !p.InSitemap))
        {
            // Medium needs at least one error page or at least one page missing from the sitemap.
            model.IndexabilityRisk = "Medium";
            model.IndexabilityRiskDetails = $"Detected sitemap gaps and {errorCount} broken URLs requiring redirection.";
        }

        // High when the performance score is under 60 or the model's average TTFB is over 1000 ms;
        // Medium covers scores from 60 to 79.
        if (model.PerformanceScore < 60 || model.AvgTtfbMs > 1000)
        {
            model.PerformanceRisk = "High";
            model.PerformanceRiskDetails = $"High TTFB server response ({model.AvgTtfbMs:F0}ms) and Core Web Vitals degrade search rankings.";
        }
        else if (model.PerformanceScore < 80)
        {
            model.PerformanceRisk = "Medium";
            model.PerformanceRiskDetails = "Render-blocking resources and image weight impact mobile page experience.";
        }

        // A single insecure or mixed-content page is enough for High; there is no medium level for
        // security.
        if (pages.Any(p => !p.IsHttps) || pages.Any(p => p.HasMixedContent))
        {
            model.SecurityRisk = "High";
            model.SecurityRiskDetails = "Insecure HTTP assets or missing HTTPS encryption detected.";
        }

        int strikeCount = opps.Count(o => o.Type == SearchOpportunityType.StrikeDistance);
        // Needs more than five strike-distance opportunities. The level text "High Opportunity"
        // contains "High", so both renderers show it in the danger colour.
        if (strikeCount > 5)
        {
            model.TrafficRevenueRisk = "High Opportunity";
            model.TrafficRevenueRiskDetails = $"{strikeCount} high-impression keywords on Page 2 (positions 11-20) represent immediate traffic uplift potential.";
        }
    }

    /// <summary>
    /// Appends three phases in 30/60/90 order to whatever the list already holds. Their text is
    /// fixed, so every executive report shows the same roadmap.
    /// </summary>
    private static void BuildStrategicRoadmap(ExecutiveReportModel model, List<IssueTaskItem> tasks, List<SearchOpportunity> opps)
    {
        model.StrategicRoadmap.Add(new RoadmapPhaseItem
        {
            Timeframe = "Phase 1 (Days 1–30)",
            PhaseTitle = "Critical Crawl & Infrastructure Remediations",
            Objective = "Eliminate search indexation blockers, repair HTTP status codes, and enforce security protocols.",
            KeyDeliverables = new List<string> {
                "Fix all 4xx/5xx HTTP errors with 301 redirects to canonical destinations.",
                "Enforce strict site-wide HTTPS and eliminate mixed-content resource warnings.",
                "Repair canonical tag conflicts and harmonize robots.txt crawl directives."
            },
            ExpectedImpact = "Prevents organic ranking drop and restores healthy Googlebot crawl budget."
        });

        model.StrategicRoadmap.Add(new RoadmapPhaseItem
        {
            Timeframe = "Phase 2 (Days 31–60)",
            PhaseTitle = "Performance Tuning & On-Page Core Alignment",
            Objective = "Optimize Core Web Vitals lab scores and eliminate on-page metadata duplications.",
            KeyDeliverables = new List<string> {
                "Improve server response time (TTFB < 600ms) with server-side caching and CDN tuning.",
                "Optimize Largest Contentful Paint (LCP) and convert uncompressed hero images to WebP.",
                "Remediate duplicate title tags and populate missing meta descriptions."
            },
            ExpectedImpact = "+15% to +25% improvement in Core Web Vitals passing rate and SERP snippet CTR."
        });

        model.StrategicRoadmap.Add(new RoadmapPhaseItem
        {
            Timeframe = "Phase 3 (Days 61–90)",
            PhaseTitle = "Authority Scaling & Search Opportunity Capture",
            Objective = "Capitalize on Strike-Distance rankings and resolve internal link equity dead-ends.",
            KeyDeliverables = new List<string> {
                "Optimize on-page heading and content targeting for Page 2 keywords (positions 11–20).",
                "Eliminate orphan pages by adding internal contextual anchor links from top authority pages.",
                "Consolidate keyword cannibalization URLs to establish authoritative topic clusters."
            },
            ExpectedImpact = "Direct organic impression uplift and first-page keyword breakthrough."
        });
    }

    /// <summary>
    /// Security and "Server/DevOps" tasks are rated low effort whatever the count. Otherwise more
    /// than 20 pages is high, 6 to 20 is medium and 5 or fewer is low, so 21 pages gives "High (3–5
    /// days)" and 20 gives medium.
    /// </summary>
    private static string EstimateEffort(string category, int affectedCount)
    {
        if (category == "Security" || category == "Server/DevOps") return "Low (2–4 hours)";
        if (affectedCount > 20) return "High (3–5 days)";
        if (affectedCount > 5) return "Medium (1–2 days)";
        return "Low (1–2 hours)";
    }

    private static string ExtractDomain(string url)
    {
        // Blank input yields "site", which then appears in file names.
        if (string.IsNullOrWhiteSpace(url)) return "site";
        // If parsing throws, the fallback strips a leading scheme and trailing slashes but keeps
        // any path.
        try
        {
            var uri = new Uri(url.StartsWith("http") ? url : "https://" + url);
            return uri.Host;
        }
        catch { return url.Replace("https://", "").Replace("http://", "").TrimEnd('/'); }
    }

    private static string SanitizeFileName(string name)
    {
        // Each invalid character becomes '_'. The character set comes from the running platform,
        // so the result can differ between Windows and other systems.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim();
    }

    internal static string EscapeCsv(string field)
    {
        // Every field is quoted, even simple ones, and inner quotes are doubled, so a"b becomes
        // "a""b". Null and empty both become "", keeping the column count fixed.
        if (string.IsNullOrEmpty(field)) return "\"\"";
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    private static string HtmlText(string? value)
    {
        // Null becomes an empty string, so model fields can be passed in without checks.
        return System.Net.WebUtility.HtmlEncode(value ?? "");
    }

    private static string GetScoreColorHex(int score)
    {
        // Same 80/60 bands as the PDF: 80 and above is green, 60 to 79 orange and below 60 red.
        return score >= 80 ? "#22c55e" : score >= 60 ? "#f59e0b" : "#ef4444";
    }

    private static string GetRiskBadgeClass(string risk)
    {
        // A case-insensitive keyword match, checked in order. Any level without these words,
        // including an empty one, gets the success style.
        if (risk.ToLower().Contains("critical")) return "bg-danger";
        if (risk.ToLower().Contains("high")) return "bg-danger";
        if (risk.ToLower().Contains("medium")) return "bg-warning";
        return "bg-success";
    }

    #region iText Helpers
    private static Cell CreateCell() => new Cell();

    /// <summary>
    /// Every PDF string is built here, so SafeText is applied to all PDF text.
    /// </summary>
    private static Paragraph CreateParagraph(string text, float size, bool bold, Color color)
    {
        var p = new Paragraph(SafeText(text)).SetFontSize(size).SetFontColor(color);
        if (bold) p.SetBold();
        return p;
    }

    /// <summary>
    /// Adds header cells, which iText repeats at the top of each page a table spans. Only the
    /// bottom border is drawn, in the accent colour, and the number of headers passed should equal
    /// the table's column count.
    /// </summary>
    private static void AddPdfHeader(Table table, params string[] headers)
    {
        foreach (var h in headers)
        {
            table.AddHeaderCell(CreateCell()
                .Add(CreateParagraph(h, 7.5f, true, AccentColor))
                .SetBackgroundColor(CardColor)
                .SetBorderBottom(new SolidBorder(AccentColor, 1))
                .SetBorderTop(Border.NO_BORDER)
                .SetBorderLeft(Border.NO_BORDER)
                .SetBorderRight(Border.NO_BORDER)
                .SetPadding(4));
        }
    }

    /// <summary>
    /// A KPI card is a nested one-column table, with a small grey label above a large value. It is
    /// wrapped in one outer cell bordered in the value's colour, so each call adds exactly one cell
    /// to the outer table.
    /// </summary>
    private static void AddPdfKpiCard(Table table, string label, string val, Color col)
    {
        var inner = new Table(UnitValue.CreatePercentArray(new float[] { 1 })).UseAllAvailableWidth();
        inner.AddCell(CreateCell().Add(CreateParagraph(label, 6.5f, true, GrayColor)).SetBorder(Border.NO_BORDER).SetBackgroundColor(CardColor).SetPaddingBottom(1));
        inner.AddCell(CreateCell().Add(CreateParagraph(val, 13, true, col)).SetBorder(Border.NO_BORDER).SetBackgroundColor(CardColor));
        table.AddCell(CreateCell().Add(inner).SetBackgroundColor(CardColor).SetBorder(new SolidBorder(col, 1)).SetPadding(6));
    }

    private static void AddPdfCategoryRow(Table table, string name, int score)
    {
        // Adds three cells, one full row of the category table; the text label follows the same
        // 80/60 bands as the colour.
        Color sCol = score >= 80 ? GreenColor : score >= 60 ? OrangeColor : RedColor;
        table.AddCell(CreateCell().Add(CreateParagraph(name, 8, true, WhiteColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
        table.AddCell(CreateCell().Add(CreateParagraph($"{score}/100", 8, true, sCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
        table.AddCell(CreateCell().Add(CreateParagraph(score >= 80 ? "Optimal [OK]" : score >= 60 ? "Needs Improvement [!]" : "Critical Defect [X]", 8, false, sCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
    }

    private static void AddPdfRiskRow(Table table, string name, string level, string details)
    {
        // Level colour: "Critical" or "High" is red, "Medium" orange and anything else green. This
        // match is case-sensitive, unlike GetRiskBadgeClass.
        Color sCol = level.Contains("Critical") || level.Contains("High") ? RedColor : level.Contains("Medium") ? OrangeColor : GreenColor;
        table.AddCell(CreateCell().Add(CreateParagraph(name, 8, true, WhiteColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
        table.AddCell(CreateCell().Add(CreateParagraph(level, 8, true, sCol)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
        table.AddCell(CreateCell().Add(CreateParagraph(details, 7.5f, false, GrayColor)).SetBackgroundColor(CardColor).SetBorder(Border.NO_BORDER).SetPadding(4));
    }
    #endregion

    /// <summary>
    /// A page event handler that paints the whole page in one colour. Registered for START_PAGE, it
    /// draws before the page's content, so text and tables land on top of the fill.
    /// </summary>
    private class DarkBackgroundEventHandler : IEventHandler
    {
        private readonly Color _bg;
        public DarkBackgroundEventHandler(Color bg) { _bg = bg; }
        public void HandleEvent(Event e)
        {
            var ev = (PdfDocumentEvent)e;
            var page = ev.GetPage();
            var size = page.GetPageSize();
            // The rectangle starts at the page origin and covers the full page size, ignoring the
            // document margins.
            new PdfCanvas(page).SetFillColor(_bg).Rectangle(0, 0, size.GetWidth(), size.GetHeight()).Fill();
        }
    }
    /// <summary>
    /// Known emoji become bracketed markers or are removed; then every character outside the
    /// allowed range is dropped. Null or empty input gives "".
    /// </summary>
    private static string SafeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Replace common emoji with plain-text markers or remove them
        text = text.Replace("✅", "[OK]")
                   .Replace("❌", "[X]")
                   .Replace("⚠️", "[!]")
                   .Replace("⚠", "[!]")
                   .Replace("🔴", "[CRIT]")
                   .Replace("🟡", "[WARN]")
                   .Replace("🔵", "[INFO]")
                   .Replace("🖥️", "")
                   .Replace("⚙️", "")
                   .Replace("🎨", "")
                   .Replace("✍️", "")
                   .Replace("🔧", "")
                   .Replace("💡", "")
                   .Replace("📈", "")
                   .Replace("✔", "[+]");
        // Keep only printable ASCII plus line breaks and tabs (renders with the standard Type1 fonts)
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Characters 32 to 126 are kept, plus the three whitespace controls below. Anything
            // else, such as an accented letter, a dash outside ASCII or an unlisted emoji, is
            // removed without a substitute, so "café" becomes "caf".
            if (c >= 32 && c <= 126) { sb.Append(c); }
            else if (c == '\n' || c == '\r' || c == '\t') { sb.Append(c); }
        }
        return sb.ToString();
    }
    #endregion
}
