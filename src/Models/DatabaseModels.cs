/*
 * Defines the stored records for projects, crawl sessions, crawled pages and issues, plus view
 * models that compare two sessions and feed an executive report. Every delta is target or latest
 * minus base or previous, so a positive value means a score rose or a count grew. Record
 * timestamps default to UTC and are converted with ToLocalTime only inside display strings.
 * CrawlComparisonModel accepts missing sessions by reading their values as 0. Its text properties
 * check HasLatest and HasPrevious first, so that this zero fill is not reported as a change.
 */
using System;
using System.Collections.Generic;

namespace SEOTool.Models
{
    /// <summary>
    /// LastHealthScore starts at 100, so a project that has never been audited shows a full score.
    /// A null LastAuditAt is what the display reads as never audited.
    /// </summary>
    public class ProjectRecord
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Domain { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastAuditAt { get; set; }
        public int LastHealthScore { get; set; } = 100;
        public int LastPageCount { get; set; }
        public int CrawlCount { get; set; }
        /// <summary>
        /// Settings are kept as JSON text, and the default is an empty JSON object.
        /// </summary>
        public string SettingsJson { get; set; } = "{}";
        
        // Computed properties
        public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : Domain;
        /// <summary>
        /// ToLocalTime treats a DateTime whose Kind is Unspecified as UTC, so values loaded without
        /// a Kind are still shifted from UTC.
        /// </summary>
        public string LastAuditDisplay => LastAuditAt.HasValue 
            ? LastAuditAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") 
            : "Never";
    }

    /// <summary>
    /// Summarises one crawl and links to its project through ProjectId. The comparison models
    /// subtract its scores and its Critical, Warning and Notice counts.
    /// </summary>
    public class CrawlSessionRecord
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string BaseUrl { get; set; } = "";
        public DateTime CrawledAt { get; set; } = DateTime.UtcNow;
        public int TotalPages { get; set; }
        public int HealthScore { get; set; }
        public int PageSeoScore { get; set; }
        public int TechnicalScore { get; set; }
        public int CrawlHealthScore { get; set; }
        public int SiteSecurityScore { get; set; }
        public int ContentScore { get; set; }
        public int UrlQualityScore { get; set; }
        public int CriticalCount { get; set; }
        public int WarningCount { get; set; }
        public int NoticeCount { get; set; }
        public int OkCount { get; set; }
        public double DurationSeconds { get; set; }
        public string Notes { get; set; } = "";
        public string SummaryJson { get; set; } = "{}";
        
        public string CrawledAtDisplay => CrawledAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// For example, 12.345 seconds displays as "12.3s".
        /// </summary>
        public string DurationDisplay => $"{DurationSeconds:F1}s";
    }

    /// <summary>
    /// Holds one crawled URL and links to its crawl through SessionId.
    /// </summary>
    public class CrawlPageRecord
    {
        public int Id { get; set; }
        public int SessionId { get; set; }
        public string Url { get; set; } = "";
        public int StatusCode { get; set; }
        public string Severity { get; set; } = "OK"; // Critical, Warning, Notice, OK
        public int HealthScore { get; set; }
        public int PageSeoScore { get; set; }
        public int TechnicalScore { get; set; }
        public int ContentScore { get; set; }
        public int UrlQualityScore { get; set; }
        public string Title { get; set; } = "";
        public int TitleLength { get; set; }
        public string MetaDescription { get; set; } = "";
        public int MetaLength { get; set; }
        public int H1Count { get; set; }
        public string H1Texts { get; set; } = "";
        public int InboundInternalLinks { get; set; }
        public int InternalLinks { get; set; }
        public int ExternalLinks { get; set; }
        public int BrokenInternalLinks { get; set; }
        /// <summary>
        /// Nullable, so a null value says that no depth was recorded, which is different from depth
        /// 0.
        /// </summary>
        public int? CrawlDepth { get; set; }
        public double LoadTime { get; set; }
        public int PageSizeBytes { get; set; }
        public bool IsHttps { get; set; }
        public bool InSitemap { get; set; }
        public bool IsOrphan { get; set; }
        /// <summary>
        /// The em dash is the placeholder shown until a gap status is assigned.
        /// </summary>
        public string SitemapGapStatus { get; set; } = "—";
        public string IssuesText { get; set; } = "";
        public string FullDataJson { get; set; } = "";
    }

    /// <summary>
    /// Affected URLs are held twice: as JSON text in AffectedUrlsJson and as the in-memory
    /// AffectedUrls list. Nothing in this class keeps the two in step.
    /// </summary>
    public class IssueRecord
    {
        public int Id { get; set; }
        public int SessionId { get; set; }
        public string IssueCode { get; set; } = "";
        public string IssueName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Severity { get; set; } = "Notice"; // Critical, Warning, Notice
        /// <summary>
        /// Impact starts at 50 when no value is assigned.
        /// </summary>
        public int Impact { get; set; } = 50;
        public int AffectedCount { get; set; }
        public double CoveragePercent { get; set; }
        public string AffectedUrlsJson { get; set; } = "[]";
        public string Recommendation { get; set; } = "";
        public string EvidenceSnippet { get; set; } = "";
        
        public List<string> AffectedUrls { get; set; } = new List<string>();
    }

    /// <summary>
    /// For example, 70 to 82 gives ScoreDelta 12 and "📈 +12 Improved". Going from 82 to 70 gives "📉
    /// -12 Regressed", where the minus sign comes from the number itself.
    /// </summary>
    public class PageScoreDiff
    {
        public string Url { get; set; } = "";
        public int OldScore { get; set; }
        public int NewScore { get; set; }
        public int ScoreDelta => NewScore - OldScore;
        public string Status => ScoreDelta > 0 ? $"📈 +{ScoreDelta} Improved" : (ScoreDelta < 0 ? $"📉 {ScoreDelta} Regressed" : "➖ Unchanged");
        public string OldSeverity { get; set; } = "";
        public string NewSeverity { get; set; } = "";
    }

    /// <summary>
    /// Both sessions default to empty records, so the delta properties return 0 instead of throwing
    /// when no session is assigned.
    /// </summary>
    public class SnapshotDiffResult
    {
        public CrawlSessionRecord BaseSession { get; set; } = new CrawlSessionRecord();
        public CrawlSessionRecord TargetSession { get; set; } = new CrawlSessionRecord();
        
        public int HealthScoreDelta => TargetSession.HealthScore - BaseSession.HealthScore;
        public int CriticalDelta => TargetSession.CriticalCount - BaseSession.CriticalCount;
        public int WarningDelta => TargetSession.WarningCount - BaseSession.WarningCount;
        public int NoticeDelta => TargetSession.NoticeCount - BaseSession.NoticeCount;
        
        public List<IssueRecord> NewIssues { get; set; } = new List<IssueRecord>();
        public List<IssueRecord> ResolvedIssues { get; set; } = new List<IssueRecord>();
        public List<IssueRecord> PersistingIssues { get; set; } = new List<IssueRecord>();
        
        public List<string> NewPages { get; set; } = new List<string>();
        public List<string> RemovedPages { get; set; } = new List<string>();
        
        public List<PageScoreDiff> PageScoreDiffs { get; set; } = new List<PageScoreDiff>();
        
        public int TotalPagesDelta => TargetSession.TotalPages - BaseSession.TotalPages;
        
        /// <summary>
        /// A zero delta is shown as "+0", because only negative values skip the added plus sign.
        /// </summary>
        public string HealthScoreDeltaDisplay => HealthScoreDelta < 0 ? $"{HealthScoreDelta}" : $"+{HealthScoreDelta}";
        public string CriticalDeltaDisplay => CriticalDelta < 0 ? $"{CriticalDelta}" : $"+{CriticalDelta}";
    }

    /// <summary>
    /// Compares the latest crawl with the previous one for the dashboard. Either session may be
    /// null.
    /// </summary>
    public class CrawlComparisonModel
    {
        public CrawlSessionRecord? LatestSession { get; set; }
        public CrawlSessionRecord? PreviousSession { get; set; }

        public bool HasLatest => LatestSession != null;
        public bool HasPrevious => PreviousSession != null;
        public bool HasComparison => HasLatest && HasPrevious;

        public int CurrentScore => LatestSession?.HealthScore ?? 0;
        public int PreviousScore => PreviousSession?.HealthScore ?? 0;
        public int ScoreDelta => CurrentScore - PreviousScore;
        /// <summary>
        /// The change is relative to the previous score and rounded to one decimal. For example, 80
        /// to 88 gives 8/80*100 = 10.0. When PreviousScore is 0 the percentage is 0, which avoids
        /// division by zero.
        /// </summary>
        public double ScoreDeltaPercent => HasComparison && PreviousScore > 0 
            ? Math.Round((ScoreDelta / (double)PreviousScore) * 100, 1) 
            : 0;

        public string ScoreDeltaText
        {
            get
            {
                // This check comes first, so a model that has only PreviousSession set still
                // reports that there is no crawl data.
                if (!HasLatest) return "No crawl data yet";
                if (!HasPrevious) return "Baseline crawl (First audit for this domain)";

                if (ScoreDelta > 0)
                    return $"▲ +{ScoreDelta} pts (+{ScoreDeltaPercent:F1}%) Improvement";
                // Both numbers carry their own minus sign. For example, 80 to 72 gives "▼ -8 pts
                // (-10.0%) Regression".
                if (ScoreDelta < 0)
                    return $"▼ {ScoreDelta} pts ({ScoreDeltaPercent:F1}%) Regression";
                return "▬ 0 pts (Stable / No change)";
            }
        }

        public string HealthBadgeText
        {
            get
            {
                // When the previous score is 0 and the current score is positive, the percentage
                // is 0, so the badge reads "📈 +0.0% SEO UP".
                if (!HasComparison) return HasLatest ? "First Crawl Baseline" : "No Crawls Yet";
                if (ScoreDelta > 0) return "📈 +" + ScoreDeltaPercent.ToString("F1") + "% SEO UP";
                if (ScoreDelta < 0) return "📉 " + ScoreDeltaPercent.ToString("F1") + "% SEO DOWN";
                return "▬ STABLE";
            }
        }

        public string TrendColorHex
        {
            get
            {
                // Uses the same branch order as HealthBadgeText, so the colour and the badge
                // always agree.
                if (!HasComparison) return "#3B82F6"; // Blue baseline
                if (ScoreDelta > 0) return "#10B981"; // Green
                if (ScoreDelta < 0) return "#EF4444"; // Red
                return "#94A3B8"; // Neutral gray
            }
        }

        // Subcategory deltas
        public int TechScoreLatest => LatestSession?.TechnicalScore ?? 0;
        public int TechScorePrevious => PreviousSession?.TechnicalScore ?? 0;
        public int TechDelta => TechScoreLatest - TechScorePrevious;

        public int PageSeoScoreLatest => LatestSession?.PageSeoScore ?? 0;
        public int PageSeoScorePrevious => PreviousSession?.PageSeoScore ?? 0;
        public int PageSeoDelta => PageSeoScoreLatest - PageSeoScorePrevious;

        public int ContentScoreLatest => LatestSession?.ContentScore ?? 0;
        public int ContentScorePrevious => PreviousSession?.ContentScore ?? 0;
        public int ContentDelta => ContentScoreLatest - ContentScorePrevious;

        public int SecurityScoreLatest => LatestSession?.SiteSecurityScore ?? 0;
        public int SecurityScorePrevious => PreviousSession?.SiteSecurityScore ?? 0;
        public int SecurityDelta => SecurityScoreLatest - SecurityScorePrevious;

        public int UrlQualityScoreLatest => LatestSession?.UrlQualityScore ?? 0;
        public int UrlQualityScorePrevious => PreviousSession?.UrlQualityScore ?? 0;
        public int UrlQualityDelta => UrlQualityScoreLatest - UrlQualityScorePrevious;

        // Issue count deltas
        public int CriticalLatest => LatestSession?.CriticalCount ?? 0;
        public int CriticalPrevious => PreviousSession?.CriticalCount ?? 0;
        public int CriticalDelta => CriticalLatest - CriticalPrevious;

        public string CriticalDeltaText
        {
            get
            {
                if (!HasComparison) return "";
                // Math.Abs turns a drop into a positive count. For example, a delta of -3 reads "3
                // fixed since last crawl".
                if (CriticalDelta < 0) return $"{Math.Abs(CriticalDelta)} fixed since last crawl 🟢";
                if (CriticalDelta > 0) return $"+{CriticalDelta} new critical issues 🔴";
                return "No change in critical count";
            }
        }

        public int WarningLatest => LatestSession?.WarningCount ?? 0;
        public int WarningPrevious => PreviousSession?.WarningCount ?? 0;
        public int WarningDelta => WarningLatest - WarningPrevious;

        public string WarningDeltaText
        {
            get
            {
                if (!HasComparison) return "";
                if (WarningDelta < 0) return $"{Math.Abs(WarningDelta)} warnings resolved 🟢";
                if (WarningDelta > 0) return $"+{WarningDelta} new warnings ⚠️";
                return "No change in warning count";
            }
        }

        public int PagesLatest => LatestSession?.TotalPages ?? 0;
        public int PagesPrevious => PreviousSession?.TotalPages ?? 0;
        public int PagesDelta => PagesLatest - PagesPrevious;

        public string PagesDeltaText
        {
            get
            {
                if (!HasComparison) return "";
                if (PagesDelta > 0) return $"+{PagesDelta} new pages audited";
                // The negative delta prints its own sign. For example, -4 reads "-4 pages
                // removed".
                if (PagesDelta < 0) return $"{PagesDelta} pages removed";
                return "Same page count";
            }
        }

        /// <summary>
        /// The format text after the colon is applied to the local-time DateTime inside the
        /// interpolation.
        /// </summary>
        public string LatestCrawlDisplay => LatestSession == null ? "None" : $"{LatestSession.CrawledAt.ToLocalTime():yyyy-MM-dd HH:mm} (Session #{LatestSession.Id})";
        public string PreviousCrawlDisplay => PreviousSession == null ? "No previous crawl" : $"{PreviousSession.CrawledAt.ToLocalTime():yyyy-MM-dd HH:mm} (Session #{PreviousSession.Id})";
    }

    /// <summary>
    /// Gathers data for the executive report. Unlike the records above, GeneratedAt defaults to
    /// local time through DateTime.Now. The scores default to 100 and each risk field defaults to
    /// "Low" with matching text, so an unfilled report describes a healthy site.
    /// </summary>
    public class ExecutiveReportModel
    {
        public string ProjectName { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTime GeneratedAt { get; set; } = DateTime.Now;

        public int OverallHealthScore { get; set; } = 100;
        public int PreviousHealthScore { get; set; } = 100;
        /// <summary>
        /// Both scores default to 100, so the trend reads "Unchanged" until either score is set.
        /// </summary>
        public int HealthScoreDelta => OverallHealthScore - PreviousHealthScore;
        public string TrendDirection => HealthScoreDelta > 0 ? "Improved" : HealthScoreDelta < 0 ? "Degraded" : "Unchanged";

        // Crawl Stats
        public int TotalPagesCrawled { get; set; }
        public int TotalDefectsCount { get; set; }
        public int CriticalDefectsCount { get; set; }
        public int WarningDefectsCount { get; set; }
        public int NoticeDefectsCount { get; set; }
        public int PassedPagesCount { get; set; }

        // Resolved vs New
        public int ResolvedIssuesCount { get; set; }
        public int NewRegressionsCount { get; set; }

        // Subscore Breakdowns
        public int TechnicalScore { get; set; } = 100;
        public int ContentScore { get; set; } = 100;
        public int PerformanceScore { get; set; } = 100;
        public int LinkArchitectureScore { get; set; } = 100;
        public int SecurityScore { get; set; } = 100;

        // Core Web Vitals
        public double AvgTtfbMs { get; set; }
        public double AvgLcpSec { get; set; }
        public double AvgCls { get; set; }
        public int VitalsPassRatePercent { get; set; }

        // Search Console Data (optional)
        public bool SearchDataConnected { get; set; }
        public int TotalClicks { get; set; }
        public int TotalImpressions { get; set; }
        public double AvgCtrPercent { get; set; }
        public double AvgPosition { get; set; }
        public int StrikeDistanceOpportunitiesCount { get; set; }

        // Business Risk Preview
        public string IndexabilityRisk { get; set; } = "Low";
        public string IndexabilityRiskDetails { get; set; } = "All primary pages are indexable and discovered in sitemap.";
        public string PerformanceRisk { get; set; } = "Low";
        public string PerformanceRiskDetails { get; set; } = "Server response times and Core Web Vitals are within healthy thresholds.";
        public string SecurityRisk { get; set; } = "Low";
        public string SecurityRiskDetails { get; set; } = "HTTPS encryption and security headers are enforced site-wide.";
        public string TrafficRevenueRisk { get; set; } = "Low";
        public string TrafficRevenueRiskDetails { get; set; } = "No critical crawl defects detected on high-impact ranking URLs.";

        // Structural Buckets
        public List<ExecutiveIssueItem> TopBusinessIssues { get; set; } = new();
        public List<RoadmapPhaseItem> StrategicRoadmap { get; set; } = new();
    }

    /// <summary>
    /// Describes one issue for the report. Its defaults describe a Critical issue with impact 80
    /// and a medium effort, which holds until the fields are assigned.
    /// </summary>
    public class ExecutiveIssueItem
    {
        public string IssueCode { get; set; } = "";
        public string IssueName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Severity { get; set; } = "Critical"; // Critical, Warning, Notice
        public int ImpactScore { get; set; } = 80;
        public int AffectedPagesCount { get; set; }
        public string BusinessRisk { get; set; } = "";
        public string RecommendedAction { get; set; } = "";
        public string EstimatedEffort { get; set; } = "Medium (1-2 days)";
        public string ResponsibleTeam { get; set; } = "Backend / DevOps";
    }

    /// <summary>
    /// Describes one phase of the report's roadmap, with its deliverables as a list of plain
    /// strings.
    /// </summary>
    public class RoadmapPhaseItem
    {
        public string PhaseTitle { get; set; } = "";
        public string Timeframe { get; set; } = "";
        public string Objective { get; set; } = "";
        public List<string> KeyDeliverables { get; set; } = new();
        public string ExpectedImpact { get; set; } = "";
    }
}
