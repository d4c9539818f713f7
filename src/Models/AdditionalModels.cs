/*
 * Plain data models for an SEO tool: image export, indexation and search performance, Bing and
 * Search Console data, crawl graph, JavaScript rendering, Lighthouse scores, robots rules, schema,
 * links, images, rank tracking, background jobs, storage, crawl settings and progress reporting.
 * Most classes are property bags whose defaults describe a fresh or neutral record. Display values
 * are computed from stored fields on every read, so they never hold a stale copy. Several classes
 * expose alias properties that read and write the same underlying property. LighthouseReport is
 * the only type that raises change notifications, and CrawlEngineConfig derives its concurrency
 * bounds from mode enums.
 */
using System;
using System.Collections.Generic;

namespace SEOTool.Models
{
    public class ImageAssetInfo
    {
        public string SourcePageUrl { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        /// <summary>
        /// Url has no storage of its own, so setting Url changes SourceUrl and the reverse.
        /// </summary>
        public string Url { get => SourceUrl; set => SourceUrl = value; }
        public string RelativeOutputPath { get; set; } = "";
        /// <summary>
        /// Null means the size is unknown, unlike ImageSeoItem, where 0 marks a missing dimension.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string OriginalExtension { get; set; } = "";
        /// <summary>
        /// Extension is another view of OriginalExtension, so a write through either name shows up
        /// in both.
        /// </summary>
        public string Extension { get => OriginalExtension; set => OriginalExtension = value; }
        public long? FileSizeBytes { get; set; }
        public string Alt { get; set; } = "";
        public string Loading { get; set; } = "eager";
    }

    public class ImageExportProgress
    {
        public int ProcessedCount { get; set; }
        public int TotalCount { get; set; }
        public string CurrentItem { get; set; } = "";
        public string StatusText { get; set; } = "";

        /// <summary>
        /// Recomputed on each read and truncated by the int cast: 2 of 3 gives 66.67, which becomes
        /// 66. A TotalCount of 0 returns 0 instead of dividing by zero. Nothing clamps the result,
        /// so ProcessedCount above TotalCount yields more than 100.
        /// </summary>
        public int Percent => TotalCount > 0 ? (int)((double)ProcessedCount / TotalCount * 100) : 0;
    }

    public class IndexationItem
    {
        public string Url { get; set; } = "";
        public string Status { get; set; } = "Indexed";
        public string Reason { get; set; } = "Submitted and indexed";
        public string LastSeenDisplay { get; set; } = "Recently";
        public string RecommendedAction { get; set; } = "Maintain content freshness";
        /// <summary>
        /// IsIndexed is stored apart from Status, so setting one doesn't change the other.
        /// </summary>
        public bool IsIndexed { get; set; }
        public int Clicks { get; set; } = 0;
        public int Impressions { get; set; } = 0;
        /// <summary>
        /// CTR as a percentage rather than a fraction: 3 clicks over 120 impressions gives 2.5.
        /// Zero impressions give 0.
        /// </summary>
        public double Ctr => Impressions > 0 ? ((double)Clicks / Impressions) * 100.0 : 0.0;
        /// <summary>
        /// One decimal in the current culture, so 2.5 shows as "2.5%", or with a comma where the
        /// culture uses one.
        /// </summary>
        public string CtrDisplay => $"{Ctr:F1}%";
    }

    public class IndexationSummary
    {
        public int TotalDiscovered { get; set; }
        public int TotalIndexed { get; set; }
        public int TotalNotIndexed { get; set; }
        /// <summary>
        /// Only TotalIndexed and TotalDiscovered feed the rate; TotalNotIndexed is not used. For
        /// example, 45 indexed out of 60 discovered gives 75.0, displayed as "75.0%".
        /// </summary>
        public double IndexationRate => TotalDiscovered > 0 ? ((double)TotalIndexed / TotalDiscovered) * 100.0 : 0.0;
        public string IndexationRateDisplay => $"{IndexationRate:F1}%";
    }

    public class DailyPerformancePoint
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Month abbreviations come from the current culture, so March 5 shows as "Mar 05" under
        /// English settings.
        /// </summary>
        public string DateLabel => Date.ToString("MMM dd");
        /// <summary>
        /// For example "2024-03-05 (Tue)"; the day name also depends on the current culture.
        /// </summary>
        public string DateFullDisplay => Date.ToString("yyyy-MM-dd (ddd)");
        public int Clicks { get; set; } = 0;
        public int Impressions { get; set; } = 0;
        /// <summary>
        /// N0 adds group separators with no decimals: 12345 becomes "12,345" under an English
        /// culture.
        /// </summary>
        public string ClicksDisplay => Clicks.ToString("N0");
        public string ImpressionsDisplay => Impressions.ToString("N0");
        public double Ctr => Impressions > 0 ? ((double)Clicks / Impressions) * 100.0 : 0.0;
        /// <summary>
        /// Two decimals here, whereas IndexationItem shows one.
        /// </summary>
        public string CtrDisplay => $"{Ctr:F2}%";
        public double AvgPosition { get; set; } = 0.0; // 0 means no position data available
        /// <summary>
        /// Any AvgPosition of 0 or below shows "-" instead of a number.
        /// </summary>
        public string PositionDisplay => AvgPosition > 0 ? AvgPosition.ToString("F1") : "-";
        /// <summary>
        /// Nothing in this class computes or clamps the height ratios; the code that builds the
        /// points must set them.
        /// </summary>
        public double ClicksHeightRatio { get; set; } = 0.0; // 0.0 to 1.0 scale
        public double ImpressionsHeightRatio { get; set; } = 0.0;
    }

    public class BingCrawlSummary
    {
        public int InIndex { get; set; }
        public int CrawledPages { get; set; }
        public int CrawlErrors { get; set; }
        public int BlockedByRobotsTxt { get; set; }
        public int Code2xx { get; set; }
        public int Code301 { get; set; }
        public int Code302 { get; set; }
        public int Code4xx { get; set; }
        public int Code5xx { get; set; }
        public int DnsFailures { get; set; }
        public int ConnectionTimeout { get; set; }
        public int ContainsMalware { get; set; }
        public int AllOtherCodes { get; set; }
        public int InLinks { get; set; }
        /// <summary>
        /// One summary holds all counts for a single Date.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public class BingCrawlIssueRecord
    {
        public string Url { get; set; } = "";
        public int HttpCode { get; set; }
        public string Issues { get; set; } = "";
        public int InLinks { get; set; }
        /// <summary>
        /// Null when no date came with the record.
        /// </summary>
        public DateTime? Date { get; set; }
    }

    public class GscSitemapInfo
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Counts are long, so they can go past int range.
        /// </summary>
        public long Submitted { get; set; }
        public long Indexed { get; set; }
        public DateTime? LastSubmitted { get; set; }
    }

    public class GscReasonSummary
    {
        public string Reason { get; set; } = "";
        public string Source { get; set; } = "Website";
        public string Validation { get; set; } = "Failed";
        public string RecommendedAction { get; set; } = "";
        public int Pages { get; set; }
    }

    public class GscUrlInspectionResult
    {
        public string InspectionUrl { get; set; } = "";
        public string Verdict { get; set; } = "";
        public string CoverageState { get; set; } = "";
        public DateTime? LastCrawlTime { get; set; }
        public string RobotsTxtState { get; set; } = "";
        public string IndexingState { get; set; } = "";
        public string GoogleCanonical { get; set; } = "";
        public string UserCanonical { get; set; } = "";
        public string CrawledAs { get; set; } = "";
        public string PageFetchState { get; set; } = "";
        public string InspectionResultLink { get; set; } = "";
    }

    public class BingUrlInfo
    {
        public string Url { get; set; } = "";
        public bool IsPage { get; set; }
        public int HttpStatus { get; set; }
        public int AnchorCount { get; set; }
        public long DocumentSize { get; set; }
        public DateTime? DiscoveryDate { get; set; }
        public DateTime? LastCrawledDate { get; set; }
    }

    // ─────────────────────────────────────────────────────────────────────
    // 1. IssueDefinition & Severity Rules
    // ─────────────────────────────────────────────────────────────────────
    public class IssueDefinition
    {
        /// <summary>
        /// Code, Severity and Category are free-form strings. Impact defaults to 50, and nothing
        /// here checks its range.
        /// </summary>
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "General";
        public string Severity { get; set; } = "Notice";
        public int Impact { get; set; } = 50;
        public string WhyItMatters { get; set; } = "";
        public string Recommendation { get; set; } = "";
        public string ImplementationArea { get; set; } = "Frontend";
        public string VerificationRule { get; set; } = "";
    }

    // ─────────────────────────────────────────────────────────────────────
    // 2. CrawlGraph & Link Topology Mapping
    // ─────────────────────────────────────────────────────────────────────
    public class GraphNode
    {
        public string Url { get; set; } = "";
        /// <summary>
        /// The counts and the source/target lists are separate fields. Nothing keeps InboundCount
        /// equal to InboundSources.Count.
        /// </summary>
        public int InboundCount { get; set; } = 0;
        public int OutboundCount { get; set; } = 0;
        public List<string> InboundSources { get; set; } = new();
        public List<string> OutboundTargets { get; set; } = new();
        /// <summary>
        /// The default of 0 is also the homepage value, so ClickDepth alone does not tell an unset
        /// node from the homepage.
        /// </summary>
        public int ClickDepth { get; set; } = 0; // 0 = Homepage
        public List<string> AnchorTexts { get; set; } = new();
        /// <summary>
        /// The 0 to 100 range is not enforced by this class.
        /// </summary>
        public int LinkEquityScore { get; set; } = 0; // 0 to 100
        public bool IsDeadEnd { get; set; } = false;
        public bool IsOrphan { get; set; } = false;
        public bool IsWeaklyLinked { get; set; } = false;
    }

    public class CrawlGraphAnalysis
    {
        public int TotalNodes { get; set; } = 0;
        public int TotalEdges { get; set; } = 0;
        public List<string> DeadEndUrls { get; set; } = new();
        public List<string> OrphanUrls { get; set; } = new();
        public List<string> WeaklyLinkedUrls { get; set; } = new();
        public List<string> DeepUrls { get; set; } = new();
        /// <summary>
        /// Maps each anchor text string to an int value.
        /// </summary>
        public Dictionary<string, int> TopAnchorTexts { get; set; } = new();
        public List<string> GenericAnchorWarnings { get; set; } = new();
        /// <summary>
        /// These counts are stored apart from the matching URL lists, so they are only correct if
        /// whoever fills the object sets both.
        /// </summary>
        public int OrphanCount { get; set; } = 0;
        public int DeadEndCount { get; set; } = 0;
        public int WeaklyLinkedCount { get; set; } = 0;
        public int DeepPagesCount { get; set; } = 0;
        public double AverageInboundLinks { get; set; } = 0;
    }

    // ─────────────────────────────────────────────────────────────────────
    // 3. JsRenderResult & Injection Audit Models
    // ─────────────────────────────────────────────────────────────────────
    public class JsRenderResult
    {
        public string Url { get; set; } = "";
        public string FinalUrl { get; set; } = "";
        /// <summary>
        /// A new instance reads as a successful 200 render until the renderer overwrites these
        /// fields.
        /// </summary>
        public int StatusCode { get; set; } = 200;
        public string RenderedHtml { get; set; } = "";
        public bool IsSuccessful { get; set; } = true;
        public string ErrorMessage { get; set; } = "";
        public string RenderedTitle { get; set; } = "";
        public string RenderedMetaDescription { get; set; } = "";
        public string RenderedCanonical { get; set; } = "";
        public string RenderedH1 { get; set; } = "";
        public List<string> ConsoleErrors { get; set; } = new();
        public List<string> DiscoveredDynamicLinks { get; set; } = new();
        public string HydrationDiffSummary { get; set; } = "";
        public double RenderDurationMs { get; set; } = 0;
        /// <summary>
        /// Success reads and writes IsSuccessful; there is one flag under two names.
        /// </summary>
        public bool Success { get => IsSuccessful; set => IsSuccessful = value; }
        /// <summary>
        /// Returns the same list instance, so adding through DynamicLinks also changes
        /// DiscoveredDynamicLinks. The list itself can't be replaced through this name.
        /// </summary>
        public List<string> DynamicLinks => DiscoveredDynamicLinks;
        /// <summary>
        /// The raw and rendered lengths are plain stored values; no property here compares them.
        /// </summary>
        public int RawHtmlLength { get; set; } = 0;
        public int RenderedHtmlLength { get; set; } = 0;
        public bool IsClientRenderedOnly { get; set; } = false;
        /// <summary>
        /// IsClientSideRendered is an alias of IsClientRenderedOnly.
        /// </summary>
        public bool IsClientSideRendered { get => IsClientRenderedOnly; set => IsClientRenderedOnly = value; }
        public bool TitleInjectedByJs { get; set; } = false;
        public bool MetaInjectedByJs { get; set; } = false;
        public bool CanonicalInjectedByJs { get; set; } = false;
    }

    public class BrowserInstallationStatus
    {
        public bool IsInstalled { get; set; } = false;
        public bool IsInstalling { get; set; } = false;
        public string StatusMessage { get; set; } = "Not checked";
        public string BrowserPath { get; set; } = "";
    }

    // ─────────────────────────────────────────────────────────────────────
    // Keyword Result Model
    // ─────────────────────────────────────────────────────────────────────
    public class KeywordResult
    {
        /// <summary>
        /// Unlike most models here, Keyword, Competition, Trend and Intent have no initializer, so
        /// they start as null.
        /// </summary>
        public string Keyword { get; set; }
        public int SearchVolume { get; set; }
        public double KeywordDifficulty { get; set; }
        public double CPC { get; set; }
        public string Competition { get; set; }
        public string Trend { get; set; }
        public int Clicks { get; set; }
        public string Intent { get; set; }
        public string Source { get; set; } = "Estimated";
    }

    // ─────────────────────────────────────────────────────────────────────
    // Lighthouse / PageSpeed Report Models
    // ─────────────────────────────────────────────────────────────────────
    public class LighthouseReport : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The label and colour helpers read these fields directly, so they always match the last
        /// value set.
        /// </summary>
        private int _performance, _seo, _accessibility, _bestPractices, _overallScore;

        /// <summary>
        /// Each score setter raises three notifications (the score, its label and its colour) so
        /// that bound views refresh the derived text too. There is no equality check, so assigning
        /// the same value still notifies.
        /// </summary>
        public int Performance { get => _performance; set { _performance = value; OnPropertyChanged(nameof(Performance)); OnPropertyChanged(nameof(PerformanceLabel)); OnPropertyChanged(nameof(PerformanceColor)); } }
        public int Seo { get => _seo; set { _seo = value; OnPropertyChanged(nameof(Seo)); OnPropertyChanged(nameof(SeoLabel)); OnPropertyChanged(nameof(SeoColor)); } }
        public int Accessibility { get => _accessibility; set { _accessibility = value; OnPropertyChanged(nameof(Accessibility)); OnPropertyChanged(nameof(AccessibilityLabel)); OnPropertyChanged(nameof(AccessibilityColor)); } }
        public int BestPractices { get => _bestPractices; set { _bestPractices = value; OnPropertyChanged(nameof(BestPractices)); OnPropertyChanged(nameof(BestPracticesLabel)); OnPropertyChanged(nameof(BestPracticesColor)); } }
        public int OverallScore { get => _overallScore; set { _overallScore = value; OnPropertyChanged(nameof(OverallScore)); OnPropertyChanged(nameof(OverallLabel)); OnPropertyChanged(nameof(OverallColor)); } }
        /// <summary>
        /// A plain list: adding, removing or replacing audits raises no change notification.
        /// </summary>
        public List<LighthouseAuditItem> Audits { get; set; } = new();

        // Score label helpers for UI
        public string PerformanceLabel => ScoreLabel(_performance);
        public string SeoLabel => ScoreLabel(_seo);
        public string AccessibilityLabel => ScoreLabel(_accessibility);
        public string BestPracticesLabel => ScoreLabel(_bestPractices);
        public string OverallLabel => ScoreLabel(_overallScore);

        // Score colour helpers (green ≥ 90, amber ≥ 50, red < 50)
        public string PerformanceColor => ScoreColor(_performance);
        public string SeoColor => ScoreColor(_seo);
        public string AccessibilityColor => ScoreColor(_accessibility);
        public string BestPracticesColor => ScoreColor(_bestPractices);
        public string OverallColor => ScoreColor(_overallScore);

        /// <summary>
        /// Boundaries are inclusive: 90 gives "Good", 89 and 50 give "Needs Improvement", and 49
        /// gives "Poor".
        /// </summary>
        private static string ScoreLabel(int s) => s >= 90 ? "Good" : s >= 50 ? "Needs Improvement" : "Poor";
        /// <summary>
        /// Uses the same thresholds as ScoreLabel, so a score's colour and label always agree.
        /// </summary>
        private static string ScoreColor(int s) => s >= 90 ? "#10B981" : s >= 50 ? "#F59E0B" : "#EF4444";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name when n is omitted, but every call in this
        /// class passes an explicit nameof.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public class LighthouseAuditItem
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// The only non-nullable field; Icon and StatusColor depend on it alone.
        /// </summary>
        public bool Passed { get; set; }
        public string? Detail { get; set; }

        // UI helper properties
        public string Icon => Passed ? "✅" : "❌";
        public string StatusColor => Passed ? "#10B981" : "#EF4444";
        /// <summary>
        /// Null, empty or whitespace-only detail becomes ""; any other text is returned unchanged.
        /// </summary>
        public string DetailText => string.IsNullOrWhiteSpace(Detail) ? "" : Detail;
    }

    public class RobotsRuleItem
    {
        public string UserAgent { get; set; } = "*";
        public string Directive { get; set; } = "Disallow";
        public string Path { get; set; } = "";
        /// <summary>
        /// Holds whatever line number the parser assigned; the class itself does not check it.
        /// </summary>
        public int LineNumber { get; set; }
    }

    public class RobotsTestRequest
    {
        public string Url { get; set; } = "";
        public string UserAgent { get; set; } = "Googlebot";
    }

    public class RobotsTestResult
    {
        public string Url { get; set; } = "";
        public string UserAgent { get; set; } = "Googlebot";
        public bool IsAllowed { get; set; } = true;
        /// <summary>
        /// A new result reads as allowed by the default rule until a matching directive is applied.
        /// </summary>
        public string MatchedRule { get; set; } = "Default Allow";
        public string Reason { get; set; } = "No matching disallow directive found.";
        /// <summary>
        /// Null when no crawl delay applies.
        /// </summary>
        public int? CrawlDelaySeconds { get; set; }
    }

    public class SchemaItem
    {
        public int Id { get; set; }
        public string PageUrl { get; set; } = "";
        public string SchemaFormat { get; set; } = "JSON-LD";
        public string SchemaType { get; set; } = "";
        public bool IsValid { get; set; } = true;
        public string RawJson { get; set; } = "";
        public List<string> ValidationErrors { get; set; } = new();
        public List<string> ValidationWarnings { get; set; } = new();
        public int PropertiesCount { get; set; }

        /// <summary>
        /// For example "Product (JSON-LD) - 2 Issues" for an invalid item with two errors. A valid
        /// item shows "Valid" even when it has warnings, and an invalid one with no errors reads "0
        /// Issues".
        /// </summary>
        public string SummaryText => $"{SchemaType} ({SchemaFormat}) - {(IsValid ? "Valid" : $"{ValidationErrors.Count} Issues")}";
    }

    public class InternalLinkItem
    {
        public int Id { get; set; }
        public string SourceUrl { get; set; } = "";
        public string TargetUrl { get; set; } = "";
        public string AnchorText { get; set; } = "";
        public bool IsInternal { get; set; } = true;
        public bool IsNofollow { get; set; }
        public bool IsSponsored { get; set; }
        public bool IsUgc { get; set; }
        /// <summary>
        /// IsFollow is stored apart from IsNofollow, IsSponsored and IsUgc, and RelDisplay does not
        /// read it.
        /// </summary>
        public bool IsFollow { get; set; } = true;
        public int StatusCode { get; set; } = 200;
        public bool IsBroken { get; set; }
        public int ClickDepth { get; set; } = 1;

        public bool IsExternal => !IsInternal;
        /// <summary>
        /// Checks in a fixed order: nofollow, then sponsored, then ugc. A link flagged both
        /// nofollow and sponsored shows only "nofollow", and "dofollow" appears only when all three
        /// flags are false.
        /// </summary>
        public string RelDisplay
        {
            get
            {
                if (IsNofollow) return "nofollow";
                if (IsSponsored) return "sponsored";
                if (IsUgc) return "ugc";
                return "dofollow";
            }
        }
    }

    public class LinkAnchorStat
    {
        public string AnchorText { get; set; } = "";
        public int Occurrences { get; set; }
        public int UniqueTargets { get; set; }
        /// <summary>
        /// Stored as given; nothing here derives it from Occurrences.
        /// </summary>
        public double Percentage { get; set; }
    }

    public class ImageSeoItem
    {
        public int Id { get; set; }
        public string PageUrl { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public string Alt { get; set; } = "";
        /// <summary>
        /// 0 stands for an unknown dimension, which HasExplicitDimensions relies on.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public long FileSizeBytes { get; set; }
        public string Format { get; set; } = "JPG";
        public string Loading { get; set; } = "eager";

        public bool HasAlt => !string.IsNullOrWhiteSpace(Alt);
        public bool IsMissingAlt => !HasAlt;
        /// <summary>
        /// The test is strictly greater than 256000 bytes (250 × 1024), so a file of exactly 256000
        /// bytes is not oversized.
        /// </summary>
        public bool IsOversized => FileSizeBytes > 256000; // > 250KB
        /// <summary>
        /// Both dimensions must be positive; a width with no height still counts as missing.
        /// </summary>
        public bool HasExplicitDimensions => Width > 0 && Height > 0;
        /// <summary>
        /// The comparison ignores case and a leading dot (the crawl stores ".webp"), so "webp",
        /// ".webp" and "WebP" all match.
        /// </summary>
        public bool IsModernFormat => Format.TrimStart('.').ToUpperInvariant() is "WEBP" or "AVIF" or "SVG";
        /// <summary>
        /// True when either dimension is 0 or negative. HasClsRisk returns the same value under a
        /// second name.
        /// </summary>
        public bool ClsRisk => !HasExplicitDimensions;
        public bool HasClsRisk => ClsRisk;
        /// <summary>
        /// Divides by 1024, so 307200 bytes shows as "300.0 KB".
        /// </summary>
        public string FileSizeKbDisplay => $"{FileSizeBytes / 1024.0:F1} KB";
    }

    public class RankKeywordItem
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string Keyword { get; set; } = "";
        public string SearchEngine { get; set; } = "Google";
        public string Country { get; set; } = "US";
        public string TargetDomain { get; set; } = "";
        public string TargetUrl { get; set; } = "";
        public int CurrentPosition { get; set; }
        public int PreviousPosition { get; set; }
        /// <summary>
        /// Set to the UTC time of construction, not to the time of any check.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
        public string SerpSource { get; set; } = "Direct / GSC";

        /// <summary>
        /// Positive means the keyword moved up: previous 8 and current 3 give +5. If either
        /// position is 0 (unranked), the change is 0.
        /// </summary>
        public int PositionChange => PreviousPosition > 0 && CurrentPosition > 0 ? (PreviousPosition - CurrentPosition) : 0;
        /// <summary>
        /// Any position of 0 or below shows "&gt;100".
        /// </summary>
        public string PositionDisplay => CurrentPosition > 0 ? $"#{CurrentPosition}" : ">100";
        public string ChangeDisplay
        {
            get
            {
                // The "+" is added by hand; for negative changes the number's own minus sign
                // shows, so -2 becomes "-2 ▼".
                if (PositionChange > 0) return $"+{PositionChange} ▲";
                if (PositionChange < 0) return $"{PositionChange} ▼";
                return "—";
            }
        }
    }

    public class BingSiteInfo
    {
        public bool IsVerified { get; set; }
        public string SiteUrl { get; set; } = "";
        public int TotalClicks { get; set; }
        public int TotalImpressions { get; set; }
        public int TotalBacklinks { get; set; }
        public int ReferringDomains { get; set; }
        public string AuthenticationType { get; set; } = "OAuth 2.0";
        /// <summary>
        /// Defaults to the UTC time of construction until a sync sets it.
        /// </summary>
        public DateTime LastSynced { get; set; } = DateTime.UtcNow;
    }

    public class BingQueryRecord
    {
        public string Query { get; set; } = "";
        public int Clicks { get; set; }
        public int Impressions { get; set; }
        /// <summary>
        /// Same percentage formula as the other CTR properties; it returns 0 when there are no
        /// impressions.
        /// </summary>
        public double Ctr => Impressions > 0 ? ((double)Clicks / Impressions * 100.0) : 0.0;
        public double AvgPosition { get; set; }
        public DateTime? Date { get; set; }
    }

    public class BingBacklinkRecord
    {
        public string SourceUrl { get; set; } = "";
        public string TargetUrl { get; set; } = "";
        public string Anchor { get; set; } = "";
        public bool IsFollow { get; set; } = true;
        public DateTime FirstSeen { get; set; } = DateTime.UtcNow;
    }

    public class WebsiteVerificationStatus
    {
        public int ProjectId { get; set; }
        public string BaseUrl { get; set; } = "";
        public string VerificationToken { get; set; } = "";
        public bool IsVerified { get; set; }
        public VerificationMethod Method { get; set; } = VerificationMethod.DnsTxt;
        public DateTime? VerifiedAt { get; set; }
        public string CheckLog { get; set; } = "";
        /// <summary>
        /// Returns the raw CheckLog whatever IsVerified holds.
        /// </summary>
        public string FailureReason => CheckLog;
    }

    public class BackgroundJobItem
    {
        /// <summary>
        /// Each new instance gets a fresh GUID written as 32 hex digits with no hyphens.
        /// </summary>
        public string JobId { get; set; } = Guid.NewGuid().ToString("N");
        public int ProjectId { get; set; }
        /// <summary>
        /// JobType is a free string; the comment lists the values in use, but nothing checks them.
        /// </summary>
        public string JobType { get; set; } = "Crawler"; // "Crawler", "Link", "Image", "Rank", "Auth"
        public string Title { get; set; } = "";
        public string Message { get; set; } = "Queued...";
        public JobExecutionState State { get; set; } = JobExecutionState.Queued;
        public double ProgressPercent { get; set; } = 0;
        /// <summary>
        /// Defaults to the construction time, not the time the state moves to Running.
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? FinishedAt { get; set; }
        public string ErrorDetails { get; set; } = "";
    }

    public class StorageUsageInfo
    {
        public long DatabaseSizeBytes { get; set; }
        public long TemporaryFilesSizeBytes { get; set; }
        public long ReportsSizeBytes { get; set; }
        public long RawHtmlSizeBytes { get; set; }
        public int TotalCrawlSnapshots { get; set; }

        /// <summary>
        /// Divides by 1024 × 1024, so 5242880 bytes shows as "5.00 MB".
        /// </summary>
        public string DatabaseSizeMb => $"{DatabaseSizeBytes / (1024.0 * 1024.0):F2} MB";
        public string TempFilesSizeMb => $"{TemporaryFilesSizeBytes / (1024.0 * 1024.0):F2} MB";
        public string ReportsSizeMb => $"{ReportsSizeBytes / (1024.0 * 1024.0):F2} MB";
    }

    public class CrawlEngineConfig
    {
        public int MinConcurrency 
        { 
            get 
            {
                // Read-only and derived from AuditMode alone. For example, Fast gives 8, and the
                // default Balanced gives 4.
                return AuditMode switch
                {
                    CrawlMode.DeepAudit => 2,
                    CrawlMode.Balanced => 4,
                    CrawlMode.Fast => 8,
                    _ => 4
                };
            }
        }
        public int MaxConcurrency 
        { 
            get 
            {
                // Checks AuditMode first: DeepAudit gives 4, Balanced 6 and Fast 12. Each lower
                // bound in MinConcurrency stays below the upper bound for the same mode.
                return AuditMode switch
                {
                    CrawlMode.DeepAudit => 4,
                    CrawlMode.Balanced => 6,
                    CrawlMode.Fast => 12,
                    _ => Mode switch
                    {
                        CrawlConcurrencyMode.Safe => 3,
                        CrawlConcurrencyMode.Balanced => 6,
                        CrawlConcurrencyMode.Fast => 10,
                        _ => 6
                    }
                };
            }
        }
        public CrawlMode AuditMode { get; set; } = CrawlMode.Balanced;
        public CrawlConcurrencyMode Mode { get; set; } = CrawlConcurrencyMode.Balanced;
        public int ImageConcurrency { get; set; } = 3;
        /// <summary>
        /// The rate, timeout, depth and page limits are plain settings with defaults, with no range
        /// check in this class.
        /// </summary>
        public int RequestsPerSecond { get; set; } = 10;
        public int TimeoutSeconds { get; set; } = 15;
        public int MaxCrawlDepth { get; set; } = 5;
        public int MaxPagesLimit { get; set; } = 1000;
        public bool RespectRobotsTxt { get; set; } = true;
        /// <summary>
        /// Defaults to false, so crawling a local development host has to be turned on explicitly.
        /// </summary>
        public bool AllowLocalhostDevCrawl { get; set; } = false;
        public bool StoreRawHtml { get; set; } = false;
    }

    public class OperationProgressReport
    {
        public string OperationName { get; set; } = "";
        public string StageStatus { get; set; } = "";
        public string DetailMessage { get; set; } = "";
        public double? ProgressPercentage { get; set; } // null = Indeterminate
        public int? ItemsCurrent { get; set; }
        public int? ItemsTotal { get; set; }
        public long? BytesProcessed { get; set; }
        public TimeSpan ElapsedTime { get; set; } = TimeSpan.Zero;
        public TimeSpan? EstimatedTimeRemaining { get; set; }
        public bool CanCancel { get; set; } = false;

        /// <summary>
        /// A negative percentage also counts as indeterminate, like null.
        /// </summary>
        public bool IsDeterminate => ProgressPercentage.HasValue && ProgressPercentage.Value >= 0;
        /// <summary>
        /// Clamped to 0 to 100, then rounded to a whole number: 42.6 shows "43%", and 120 shows
        /// "100%".
        /// </summary>
        public string ProgressPercentText => IsDeterminate ? $"{Math.Clamp(ProgressPercentage!.Value, 0.0, 100.0):F0}%" : "";
        /// <summary>
        /// The hh format shows only the hours part of the TimeSpan, from 0 to 23, so 25 hours shows
        /// as "01:00:00".
        /// </summary>
        public string ElapsedTimeFormatted => ElapsedTime.ToString(@"hh\:mm\:ss");
        /// <summary>
        /// With no estimate, determinate progress shows "Estimating..." and indeterminate progress
        /// shows nothing.
        /// </summary>
        public string EtaFormatted => EstimatedTimeRemaining.HasValue 
            ? "~" + EstimatedTimeRemaining.Value.ToString(@"hh\:mm\:ss") + " remaining" 
            : (IsDeterminate ? "Estimating..." : "");
    }

    public enum CrawlMode { DeepAudit, Balanced, Fast }

    public enum CrawlConcurrencyMode { Safe, Balanced, Fast }

    public enum VerificationMethod { DnsTxt, MetaTag }

    public enum JobExecutionState { Queued, Running, Completed, Failed, Cancelled }

    /// <summary>
    /// Names the page rendering modes: HTTP fetch only, automatic selection, or always rendering.
    /// </summary>
    public enum JsRenderMode { HttpOnly, AutoSelective, AlwaysRender }
}
