/*
 * Plain data models for an SEO site audit: one record per crawled page, site-wide header issues,
 * issue rows aggregated across pages, a whole-site summary, and robots.txt and sitemap results.
 * The classes contain no methods. Every stored value arrives through public setters, and every
 * computed member is a read-only getter that builds its value from those fields each time it is
 * read. Because these getters depend on stored values (for example, HasIssues reads Issues, and
 * CwvStatus reads the three vitals), changing a stored field changes every display string built on
 * it at the next read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace SEOTool.Models;

// ═══════════════════════════════════════════════════════════════
//  SiteAuditResult — একক পেজের পূর্ণ অডিট ডেটা
// ═══════════════════════════════════════════════════════════════
public class SiteAuditResult
{
    // ── Basic Info ──────────────────────────────────────────
    public string Url { get; set; } = "";
    /// <summary>
    /// IsIndexable accepts exactly 200, so a page that answered 301 or 304 counts as non-indexable
    /// even without a noindex directive.
    /// </summary>
    public int StatusCode { get; set; }
    /// <summary>
    /// LoadTimeDisplay treats this value as seconds and uses an inclusive 3.0 limit: 3.0 renders "✅
    /// 3.00s", while 3.01 renders "⚠️ 3.01s (slow)".
    /// </summary>
    public double LoadTime { get; set; }
    /// <summary>
    /// PageSizeDisplay divides by 1024.0 and keeps one decimal, so 51200 bytes shows as "50.0 KB".
    /// </summary>
    public int PageSizeBytes { get; set; }
    /// <summary>
    /// CrawlStatus is a read-only alias for CrawlState, so assigning CrawlState is the only way to
    /// change either one, and both start as "OK".
    /// </summary>
    public string CrawlStatus => CrawlState;
    public string CrawlState { get; set; } = "OK";
    public int RetryCount { get; set; }

    // SEO & Indexing
    public bool IsNoIndex { get; set; }
    /// <summary>
    /// Both conditions must hold: a page with status 200 that is marked noindex is not indexable,
    /// and neither is a page without noindex that answered 404.
    /// </summary>
    public bool IsIndexable => !IsNoIndex && StatusCode == 200;
    public bool IsNoFollow { get; set; }
    public bool HasMalformedSchema { get; set; }
    public bool InSitemap { get; set; }
    public bool IsOrphan { get; set; }
    /// <summary>
    /// The value is nullable; DepthDisplay reads null as unreachable. It starts at 0, so a result
    /// whose depth is never assigned reads as the home page unless IsOrphan is set.
    /// </summary>
    public int? CrawlDepth { get; set; } = 0; // 0 = Home page
    public bool AuditEligible { get; set; } = true;
    public int RedirectCount { get; set; }
    public string RedirectChain { get; set; } = "";

    // Title & Meta
    public int TitleLength { get; set; }
    public bool HasDuplicateTitle { get; set; }
    public string Title { get; set; } = "";
    public int MetaLength { get; set; }
    public bool HasDuplicateMeta { get; set; }
    public string MetaDescription { get; set; } = "";

    // Content
    public int H1Count { get; set; }
    public int H2Count { get; set; }
    public int H3Count { get; set; }
    public string H1Texts { get; set; } = "";
    public string H2Texts { get; set; } = "";
    public string H3Texts { get; set; } = "";
    public int ImagesTotal { get; set; }
    public int ImagesMissingAlt { get; set; }
    public string ImagesAltIssues { get; set; } = "";
    /// <summary>
    /// This list starts empty instead of null, so code can add assets or count them without a null
    /// check; the same holds for the other list fields below.
    /// </summary>
    public List<ImageAssetInfo> ImageAssets { get; set; } = new();
    public int WordCount { get; set; }
    public bool IsThinContent { get; set; }
    public bool HasDuplicateContent { get; set; }

    // Schema
    public bool HasSchema { get; set; }
    public string SchemaTypes { get; set; } = "";
    public string SchemaJson { get; set; } = "";
    public List<string> SchemaValidationIssues { get; set; } = new();
    public bool HasSchemaValidationErrors { get; set; }

    // Canonical
    public string CanonicalUrl { get; set; } = "";
    public bool IsSelfCanonical { get; set; }
    public bool HasCanonicalConflict { get; set; }

    // Internal Links
    public int InternalLinks { get; set; }
    public int ExternalLinks { get; set; }
    public int BrokenInternalLinks { get; set; }
    public int BrokenExternalLinks { get; set; }
    public int LinksToRedirects { get; set; }
    public int InboundInternalLinks { get; set; }
    public bool HasWeakInternalLinking { get; set; }
    public bool IsDeadEnd { get; set; }
    public List<string> OutboundInternalLinkTargets { get; set; } = new();
    public string AnchorTextSummary { get; set; } = "";
    /// <summary>
    /// The score starts at 50 rather than 0, so an unscored page shows "50/100" in
    /// LinkScoreDisplay.
    /// </summary>
    public int InternalLinkScore { get; set; } = 50;

    // Content & Tech
    public double BoilerplateRatio { get; set; }
    public bool HasHreflangIssue { get; set; }
    public string HreflangTags { get; set; } = "";
    /// <summary>
    /// The placeholder dash is returned unchanged by SitemapGapDisplay until a real status is
    /// assigned.
    /// </summary>
    public string SitemapGapStatus { get; set; } = "—";
    public bool IsBlockedByRobotsTxt { get; set; }
    public int DisallowedInternalResourcesCount { get; set; }
    public List<string> DisallowedResources { get; set; } = new();
    /// <summary>
    /// TextToHtmlRatioDisplay appends a percent sign and keeps one decimal, so the stored value is
    /// already a percentage: 12.345 shows as "12.3%".
    /// </summary>
    public double TextToHtmlRatio { get; set; }
    public string TextToHtmlRatioDisplay => $"{TextToHtmlRatio:F1}%";
    public string JsConsoleErrorsSummary { get; set; } = "";
    public string HydrationDiffNotes { get; set; } = "";
    public string WwwCanonicalization { get; set; } = "";
    public bool GzipEnabled { get; set; }
    public int HttpRequestCount { get; set; }
    public bool HasRenderBlockingResources { get; set; }
    public int LargeImageCount { get; set; }

    // ── CORE WEB VITALS (CWV) ──────────────────────────────
    public double TtfbMs { get; set; }           // Time To First Byte (ms)
    public double FcpSec { get; set; }           // First Contentful Paint (seconds)
    public double LcpSec { get; set; }           // Largest Contentful Paint (seconds)
    public double ClsScore { get; set; }         // Cumulative Layout Shift (unitless)
    /// <summary>
    /// A zero or negative timing renders as a dash, meaning not measured. ClsDisplay has no such
    /// guard, so a zero CLS prints as "0.000".
    /// </summary>
    public string TtfbDisplay => TtfbMs <= 0 ? "—" : $"{TtfbMs:F0} ms";
    public string FcpDisplay => FcpSec <= 0 ? "—" : $"{FcpSec:F2} s";
    public string LcpDisplay => LcpSec <= 0 ? "—" : $"{LcpSec:F2} s";
    public string ClsDisplay => $"{ClsScore:F3}";
    /// <summary>
    /// Good needs a measured LCP (above 0) of at most 2.5 s, CLS at most 0.1 and TTFB at most 800
    /// ms. Poor needs any one of LCP above 4.0, CLS above 0.25 or TTFB above 1800. Anything else
    /// falls to Needs Improvement. For example, LCP 3.0, CLS 0.05 and TTFB 500 gives Needs
    /// Improvement. A page with no measurements (all zero) also lands there, because LCP 0 fails
    /// the Good test but trips no Poor limit.
    /// </summary>
    public string CwvStatus => (LcpSec > 0 && LcpSec <= 2.5 && ClsScore <= 0.1 && TtfbMs <= 800) ? "✅ Good" : (LcpSec > 4.0 || ClsScore > 0.25 || TtfbMs > 1800) ? "❌ Poor" : "⚠️ Needs Imprv";

    // Optimization Counts
    public int RenderBlockingScripts { get; set; }
    public int RenderBlockingStyles { get; set; }

    // ── JAVASCRIPT RENDER INSIGHTS (JS) ────────────────────
    public bool WasJsRendered { get; set; }
    public double JsRenderTimeMs { get; set; }
    public int JsConsoleErrorsCount { get; set; }
    public int JsDynamicLinksDiscovered { get; set; }
    public bool IsClientSideRenderedOnly { get; set; }
    /// <summary>
    /// The badge and the tooltip below both switch only on WasJsRendered; the render time, link and
    /// error counts appear in the text only for rendered pages.
    /// </summary>
    public string JsRenderBadge => WasJsRendered ? "⚡ JS" : "🚀 HTTP";
    public string JsRenderTooltip => WasJsRendered 
        ? $"Headless Chromium Rendered in {JsRenderTimeMs:F0}ms • {JsDynamicLinksDiscovered} Dynamic Links Discovered • {JsConsoleErrorsCount} JS Console Errors" 
        : "Static HTTP Request (No dynamic JavaScript execution needed)";

    // ── HTML & NETWORK RESOURCE SIZE SPLIT ──────────────────
    public long HtmlSizeBytes { get; set; }
    public long TotalPayloadBytes { get; set; }

    // Security
    public bool IsHttps { get; set; }
    public bool HasMixedContent { get; set; }
    public bool HttpsRedirectWorks { get; set; }
    public bool SslValid { get; set; }

    // Social & Brand
    public string OgTitle { get; set; } = "";
    public string OgDescription { get; set; } = "";
    public string OgImage { get; set; } = "";
    public string OgUrl { get; set; } = "";
    public string OgType { get; set; } = "";
    public string OgSiteName { get; set; } = "";
    public string OgUpdatedTime { get; set; } = "";
    /// <summary>
    /// Only the title or the image makes this true; a page with only og:description still counts as
    /// missing OG tags, and OgDisplay then reports it as missing.
    /// </summary>
    public bool HasOgTags => !string.IsNullOrEmpty(OgTitle) || !string.IsNullOrEmpty(OgImage);
    public string TwitterCard { get; set; } = "";
    public string TwitterTitle { get; set; } = "";
    public string TwitterImage { get; set; } = "";
    public string TwitterDescription { get; set; } = "";
    /// <summary>
    /// Only the card type decides this; a page with a Twitter title and image but no card value
    /// counts as having no card.
    /// </summary>
    public bool HasTwitterCard => !string.IsNullOrEmpty(TwitterCard);
    public bool HasFavicon { get; set; }
    public bool HasArticleModifiedTime { get; set; }

    // Technical SEO Audit
    public string HtmlLang { get; set; } = "";
    public string CharsetMeta { get; set; } = "";
    public bool HasHeadingHierarchyIssue { get; set; }
    public string HeadingHierarchyDetail { get; set; } = "";
    public int ImagesNotWebP { get; set; }
    public int ImagesWithoutDimensions { get; set; }
    public bool HasUrlIssues { get; set; }
    public string UrlIssueDetail { get; set; } = "";
    public bool HasParameters { get; set; }
    public string ParameterClassification { get; set; } = "";
    public bool HasParameterDuplicate { get; set; }
    public bool HasTrueDuplicatePage { get; set; }
    public bool IsPaginationPage { get; set; }
    public bool HasPaginationDuplicateTitle { get; set; }
    public int UnminifiedScripts { get; set; }
    public int UnminifiedStyles { get; set; }
    public bool HasLazyLoadedImages { get; set; }
    public int ImagesWithoutLazyLoad { get; set; }
    public bool HasViewportMeta { get; set; }
    public bool FontSizeOk { get; set; }
    public bool TapTargetsOk { get; set; }
    public bool HasAboutPageLink { get; set; }
    public bool HasContactPageLink { get; set; }
    public bool HasPrivacyPolicyLink { get; set; }
    public bool HasTermsLink { get; set; }
    public bool HasAuthorInfo { get; set; }
    public string AuthorName { get; set; } = "";
    public int DomNodeCount { get; set; }
    public bool HasLargeDom { get; set; }
    public int EmptyLinksCount { get; set; }
    public int FormsWithoutLabels { get; set; }

    // AI Recommendations
    public string RecommendedTitle { get; set; } = "";
    public string RecommendedDescription { get; set; } = "";
    public string RecommendedCanonical { get; set; } = "";

    // ═══════════════════════════════════════════════════════
    //  সার্ভার হেডার আনভেল (SERVER HEADERS)
    // ═══════════════════════════════════════════════════════
    public string ServerHeader { get; set; } = "";
    public string ContentTypeHeader { get; set; } = "";
    public string CacheControlHeader { get; set; } = "";
    public string ContentEncodingHeader { get; set; } = "";
    
    // Security Headers
    public string XFrameOptions { get; set; } = "";
    public string XContentTypeOptions { get; set; } = "";
    public string StrictTransportSecurity { get; set; } = "";
    public string ContentSecurityPolicy { get; set; } = "";

    // Other advanced HTTP headers
    public string ETagHeader { get; set; } = "";
    public string LastModifiedHeader { get; set; } = "";
    public string VaryHeader { get; set; } = "";
    public string XXssProtection { get; set; } = "";
    public string PermissionsPolicy { get; set; } = "";
    public string ReferrerPolicy { get; set; } = "";
    public string AgeHeader { get; set; } = "";
    public string PragmaHeader { get; set; } = "";
    public string XDnsPrefetchControl { get; set; } = "";
    public string DateHeader { get; set; } = "";

    // Result
    public string Issues { get; set; } = "";
    /// <summary>
    /// Severity is a free-form string; nothing in these classes checks it against a fixed set of
    /// levels.
    /// </summary>
    public string Severity { get; set; } = "";

    // ═══════════════════════════════════════════════════════
    //  নতুন AI-গ্রেড স্কোর ফিল্ডস (4 Sub-Scores)
    // ═══════════════════════════════════════════════════════
    public int HealthScore { get; set; } = 0;
    public int PageSeoScore { get; set; } = 100;
    public int TechnicalScore { get; set; } = 100;
    public int ContentScore { get; set; } = 100;
    public int UrlQualityScore { get; set; } = 100;

    // ── AI Computed Display Properties ──
    public bool HasIssues => !string.IsNullOrWhiteSpace(Issues) && !Issues.Equals("No issues", StringComparison.OrdinalIgnoreCase);
    public string IssuesDisplay => HasIssues ? Issues : "✅ No issues detected on this page.";
    public string IssuesColor => HasIssues ? "#EF4444" : "#22C55E";
    /// <summary>
    /// The ✅ branch is reached once a title or an image exists, then each of four fields gets its
    /// own mark. A page with only a title shows "✅ title=✓ img=✗ desc=✗ site=✗".
    /// </summary>
    public string OgDisplay => !HasOgTags ? "❌ Missing OG tags" : $"✅ title={(!string.IsNullOrEmpty(OgTitle) ? "✓" : "✗")} img={(!string.IsNullOrEmpty(OgImage) ? "✓" : "✗")} desc={(!string.IsNullOrEmpty(OgDescription) ? "✓" : "✗")} site={(!string.IsNullOrEmpty(OgSiteName) ? "✓" : "✗")}";
    public string TwitterDisplay => !HasTwitterCard ? "❌ Missing Twitter Card" : "✅ " + TwitterCard + " desc=" + (!string.IsNullOrEmpty(TwitterDescription) ? "✓" : "✗");
    public string FaviconDisplay => !HasFavicon ? "❌ Missing" : "✅ Yes";
    public string LangDisplay => !string.IsNullOrEmpty(HtmlLang) ? "✅ " + HtmlLang : "❌ Missing";
    public string CharsetDisplay => !string.IsNullOrEmpty(CharsetMeta) ? "✅ " + CharsetMeta : "❌ Missing";
    public string HeadingHierarchyDisplay => !HasHeadingHierarchyIssue ? "✅ OK" : "⚠️ " + HeadingHierarchyDetail;
    /// <summary>
    /// Any non-zero count produces the warning; the text names PNG and JPG, but the count itself
    /// comes from whatever set ImagesNotWebP.
    /// </summary>
    public string ImageFormatDisplay => ImagesNotWebP != 0 ? $"⚠️ {ImagesNotWebP} non-WebP (PNG/JPG)" : "✅ All WebP";
    public string UrlQualityDisplay => !HasUrlIssues ? "✅ OK" : "⚠️ " + UrlIssueDetail;
    public string PaginationDisplay => IsPaginationPage ? (HasPaginationDuplicateTitle ? "⚠️ Duplicate title on paginated page" : "✅ Pagination page (title OK)") : "—";
    /// <summary>
    /// Only positive counters are included, in a fixed order. For example, 2 unminified scripts and
    /// 3 images without lazy-load give "⚠️ 2 unminified JS, 3 imgs no lazy-load". When all three
    /// counters are zero the result is "✅ OK".
    /// </summary>
    public string PageSpeedSuggestionsDisplay
    {
        get
        {
            var parts = new List<string>();
            if (UnminifiedScripts > 0) parts.Add($"{UnminifiedScripts} unminified JS");
            if (UnminifiedStyles > 0) parts.Add($"{UnminifiedStyles} unminified CSS");
            if (ImagesWithoutLazyLoad > 0) parts.Add($"{ImagesWithoutLazyLoad} imgs no lazy-load");
            return parts.Count > 0 ? "⚠️ " + string.Join(", ", parts) : "✅ OK";
        }
    }
    public string HttpsDisplay => !IsHttps ? "❌ No" : "✅ Yes";
    /// <summary>
    /// When compression is on, the Content-Encoding header is shown upper-cased (a header of "br"
    /// shows "✅ BR"). An empty header falls back to the word Enabled.
    /// </summary>
    public string GzipDisplay => !GzipEnabled ? "❌ No" : "✅ " + (string.IsNullOrEmpty(ContentEncodingHeader) ? "Enabled" : ContentEncodingHeader.ToUpper());
    public string ViewportDisplay => !HasViewportMeta ? "❌ No" : "✅ " + "Yes";
    public string SchemaDisplay => !HasSchema ? "❌ No Schema" : (!string.IsNullOrEmpty(SchemaTypes) ? "✅ " + SchemaTypes : "✅ Has Schema");
    public string NoIndexDisplay => !IsNoIndex ? "✅ No" : "⚠️ Yes";
    public string OrphanDisplay => !IsOrphan ? "✅ No" : "⚠️ Yes";
    public string SitemapDisplay => !InSitemap ? "❌ No" : "✅ Yes";
    public string MixedDisplay => !HasMixedContent ? "✅ No" : "⚠️ Yes";
    public string RenderBlockDisplay => !HasRenderBlockingResources ? "✅ No" : "⚠️ Yes";
    /// <summary>
    /// The word count appears in both branches; the thin verdict itself comes only from
    /// IsThinContent, not from comparing WordCount here.
    /// </summary>
    public string ThinDisplay => !IsThinContent ? $"✅ No ({WordCount}w)" : $"⚠️ Yes ({WordCount}w)";
    public string DupTitleDisplay => !HasDuplicateTitle ? "✅ OK" : "⚠️ Dup";
    public string DupMetaDisplay => !HasDuplicateMeta ? "✅ OK" : "⚠️ Dup";
    /// <summary>
    /// Zero H1 headings means Missing. Exactly one is fine and puts its text on the next line. Two
    /// or more warn with the count, for example "⚠️ 2" followed by the joined H1 texts.
    /// </summary>
    public string H1Display => H1Count == 0 ? "❌ Missing" : (H1Count == 1 ? "✅ 1\n" + H1Texts : $"⚠️ {H1Count}\n{H1Texts}");
    public string H2Display => H2Count != 0 ? $"{H2Count} headings:\n{H2Texts}" : "—";
    public string H3Display => H3Count != 0 ? $"{H3Count} headings:\n{H3Texts}" : "—";
    /// <summary>
    /// No images shows a dash, not a pass. Otherwise the missing-alt count picks the branch, so 10
    /// images with 2 lacking alt text shows "⚠️ 10 total, 2 missing alt".
    /// </summary>
    public string ImagesDisplay => ImagesTotal == 0 ? "—" : (ImagesMissingAlt == 0 ? $"✅ {ImagesTotal} (all have alt)" : $"⚠️ {ImagesTotal} total, {ImagesMissingAlt} missing alt");
    /// <summary>
    /// The chain text is appended after the count, so a count of 2 with a chain string shows "⚠️ 2"
    /// followed by that chain.
    /// </summary>
    public string RedirectDisplay => RedirectCount != 0 ? $"⚠️ {RedirectCount} {RedirectChain}" : "✅ None";
    public string LoadTimeDisplay => LoadTime <= 3.0 ? $"✅ {LoadTime:F2}s" : $"⚠️ {LoadTime:F2}s (slow)";
    public string PageSizeDisplay => $"{PageSizeBytes / 1024.0:F1} KB";
    /// <summary>
    /// An empty canonical URL reads as Missing whatever IsSelfCanonical says. A canonical that
    /// points elsewhere is shown in full after the warning mark.
    /// </summary>
    public string CanonicalDisplay => !string.IsNullOrEmpty(CanonicalUrl) ? (IsSelfCanonical ? "✅ Self" : "⚠️ " + CanonicalUrl) : "❌ Missing";
    public string InboundLinksDisplay => $"{InboundInternalLinks} inbound";
    public string LinkScoreDisplay => $"{InternalLinkScore}/100";
    public string SitemapGapDisplay => SitemapGapStatus;
    public string DepthDisplay
    {
        get
        {
            // The orphan check is evaluated together with the null check, so an orphan page whose
            // depth is still the default 0 reads as unreachable rather than as Home.
            if (CrawlDepth == null || IsOrphan) return "Not reachable from homepage";
            if (CrawlDepth == 0) return "0 (Home)";
            // The limit is strict: depth 3 prints plain as "3", while depth 4 prints "⚠️ 4
            // (Deep)".
            if (CrawlDepth > 3) return $"⚠️ {CrawlDepth} (Deep)";
            return $"{CrawlDepth}";
        }
    }
    public string EeatDisplay
    {
        get
        {
            var items = new List<string>();
            if (HasAboutPageLink) items.Add("About");
            if (HasContactPageLink) items.Add("Contact");
            if (HasPrivacyPolicyLink) items.Add("Privacy");
            if (HasTermsLink) items.Add("Terms");
            if (HasAuthorInfo) items.Add("Author");
            // Signals are listed in a fixed order (About, Contact, Privacy, Terms, Author), so a
            // page with Contact and Author links shows "✅ Contact, Author".
            return items.Count > 0 ? "✅ " + string.Join(", ", items) : "⚠️ No trust signals";
        }
    }
    /// <summary>
    /// The "&gt;1500" text is fixed. Which branch is shown depends only on HasLargeDom, not on
    /// comparing DomNodeCount here.
    /// </summary>
    public string DomSizeDisplay => HasLargeDom ? $"⚠️ {DomNodeCount} (>1500)" : $"✅ {DomNodeCount}";
    /// <summary>
    /// Each part is added only when its count is positive, and Trim removes the trailing space left
    /// when forms are fine. For example, 2 empty links and no unlabelled forms give "⚠️ 2 empty
    /// links".
    /// </summary>
    public string A11yDisplay => (EmptyLinksCount != 0 || FormsWithoutLabels != 0) ? ("⚠️ " + (EmptyLinksCount > 0 ? $"{EmptyLinksCount} empty links " : "") + (FormsWithoutLabels > 0 ? $"{FormsWithoutLabels} unlabelled forms" : "")).Trim() : "✅ Passed";
}

// ═══════════════════════════════════════════════════════════════
//  SiteWideIssue — ডোমেইন ও সার্ভার উপরিতল সংক্রান্ত ত্রুটি
// ═══════════════════════════════════════════════════════════════
public class SiteWideIssue
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Severity { get; set; } = "Warning";
    public int AffectedPages { get; set; }
    public int TotalPages { get; set; }
    /// <summary>
    /// A TotalPages of zero returns 0 instead of dividing by zero. For example, 5 affected pages
    /// out of 40 gives 12.5, which CoverageDisplay shows as "12.5%".
    /// </summary>
    public double CoveragePercent => TotalPages > 0 ? (AffectedPages * 100.0 / TotalPages) : 0;

    public string AffectedDisplay => $"{AffectedPages} URLs";
    public string CoverageDisplay => $"{CoveragePercent:F1}%";
    /// <summary>
    /// This combines the raw counts with the formatted percentage, for example "Affected: 5/40
    /// (12.5%)".
    /// </summary>
    public string RatioDisplay => $"Affected: {AffectedPages}/{TotalPages} ({CoverageDisplay})";
}

// ═══════════════════════════════════════════════════════════════
//  AggregatedIssue — অডিট শিট ফরম্যাটে একত্রীভূত ইস্যু
// ═══════════════════════════════════════════════════════════════
public class AggregatedIssue
{
    public string IssueCode { get; set; } = "";
    public string IssueName { get; set; } = "";
    public string Category { get; set; } = "General";
    public string Severity { get; set; } = "Notice";
    public int Impact { get; set; } = 50; // 1-100
    public int Priority { get; set; } = 50; // 1-100
    public int AffectedCount { get; set; }
    public int TotalCount { get; set; }
    public List<string> AffectedUrls { get; set; } = new();
    public string WhyItMatters { get; set; } = "";
    public string Recommendation { get; set; } = "";
    public string ImplementationArea { get; set; } = "Frontend"; // e.g. "HTTP Header", "Head Tag", "Meta Tag", "Server/Nginx", "Config", "Backend"
    public string VerificationRule { get; set; } = "";
    /// <summary>
    /// The same zero guard as in SiteWideIssue applies. An AffectedUrls list is not counted here;
    /// only AffectedCount and TotalCount feed the percentage.
    /// </summary>
    public double CoveragePercent => TotalCount > 0 ? (AffectedCount * 100.0 / TotalCount) : 0;

    public string AffectedDisplay => $"{AffectedCount} URLs";
    public string CoverageDisplay => $"{CoveragePercent:F1}%";
}

// ═══════════════════════════════════════════════════════════════
//  AuditSummary — পুরো সাইট অডিটের সারাংশ
// ═══════════════════════════════════════════════════════════════
public class AuditSummary
{
    public int TotalPages { get; set; }
    public int AuditedCount { get; set; }
    public int RateLimitedCount { get; set; }
    public int DeadUrlCount { get; set; }
    public int ServerErrorCount { get; set; }
    public int CriticalCount { get; set; }
    public int WarningCount { get; set; }
    public int NoticeCount { get; set; }
    public int OkCount { get; set; }
    /// <summary>
    /// Only the three severity counters are summed; OkCount, dead URLs, server errors and
    /// rate-limited pages do not add to the total.
    /// </summary>
    public int TotalIssues => CriticalCount + WarningCount + NoticeCount;
    public double AverageHealthScore { get; set; }
    public int OverallScore { get; set; }
    public int DuplicateTitleCount { get; set; }
    public int DuplicateMetaCount { get; set; }
    /// <summary>
    /// The null-conditional read returns 0 even if a caller assigns null to a group list, although
    /// the lists start empty.
    /// </summary>
    public int DuplicateTitleGroupCount => DuplicateTitleGroups?.Count ?? 0;
    public int DuplicateMetaGroupCount => DuplicateMetaGroups?.Count ?? 0;

    // ── Sub-Scores ──
    public int PageSeoScore { get; set; } = 100;
    public int TechnicalScore { get; set; } = 100;
    public int CrawlHealthScore { get; set; } = 100;
    public int SiteSecurityScore { get; set; } = 100;
    public int ContentQualityScore { get; set; } = 100;
    public int UrlQualityScore { get; set; } = 100;

    // ── Missing Header Coverage Counters & Group Details (High-Level risk tracking) ──
    public int HstsMissingCount { get; set; }
    public int CspMissingCount { get; set; }
    public int XfoMissingCount { get; set; }
    public int XctoMissingCount { get; set; }
    public int ReferrerPolicyMissingCount { get; set; }
    public int PermissionsPolicyMissingCount { get; set; }

    // Coverage Percentages
    public double HstsCoverage => TotalPages > 0 ? (HstsMissingCount * 100.0 / TotalPages) : 0;
    public double CspCoverage => TotalPages > 0 ? (CspMissingCount * 100.0 / TotalPages) : 0;
    public double XfoCoverage => TotalPages > 0 ? (XfoMissingCount * 100.0 / TotalPages) : 0;
    public double XctoCoverage => TotalPages > 0 ? (XctoMissingCount * 100.0 / TotalPages) : 0;
    public double ReferrerPolicyCoverage => TotalPages > 0 ? (ReferrerPolicyMissingCount * 100.0 / TotalPages) : 0;
    public double PermissionsPolicyCoverage => TotalPages > 0 ? (PermissionsPolicyMissingCount * 100.0 / TotalPages) : 0;

    // Ratio & Display Text
    public string HstsRatioDisplay => $"{HstsMissingCount}/{TotalPages}";
    public string CspRatioDisplay => $"{CspMissingCount}/{TotalPages}";
    public string XfoRatioDisplay => $"{XfoMissingCount}/{TotalPages}";
    public string XctoRatioDisplay => $"{XctoMissingCount}/{TotalPages}";
    public string ReferrerPolicyRatioDisplay => $"{ReferrerPolicyMissingCount}/{TotalPages}";
    public string PermissionsPolicyRatioDisplay => $"{PermissionsPolicyMissingCount}/{TotalPages}";

    /// <summary>
    /// The F0 format rounds the percentage to a whole number, so 30 missing out of 120 shows
    /// "30/120 (25%)" and 1 out of 3 shows "1/3 (33%)".
    /// </summary>
    public string HstsDisplay => $"{HstsMissingCount}/{TotalPages} ({HstsCoverage:F0}%)";
    public string CspDisplay => $"{CspMissingCount}/{TotalPages} ({CspCoverage:F0}%)";
    public string XfoDisplay => $"{XfoMissingCount}/{TotalPages} ({XfoCoverage:F0}%)";
    public string XctoDisplay => $"{XctoMissingCount}/{TotalPages} ({XctoCoverage:F0}%)";
    public string ReferrerPolicyDisplay => $"{ReferrerPolicyMissingCount}/{TotalPages} ({ReferrerPolicyCoverage:F0}%)";
    public string PermissionsPolicyDisplay => $"{PermissionsPolicyMissingCount}/{TotalPages} ({PermissionsPolicyCoverage:F0}%)";

    // Aggregated Problem Cluster counters (for Dashboard risk indicators)
    public int SitemapMissingCount { get; set; }
    public int SitemapOrphanCount { get; set; }
    public int DeepPagesCount { get; set; }
    public int LargeDomCount { get; set; }
    public int A11yIssuesCount { get; set; }

    // Issues
    public List<SiteWideIssue> SiteWideSecurityIssues { get; set; } = new();
    public List<AggregatedIssue> AllIssues { get; set; } = new();
    /// <summary>
    /// Each entry pairs a shared title or meta description with the URLs that use it;
    /// DuplicateTitleGroupCount and DuplicateMetaGroupCount report how many such pairs exist.
    /// </summary>
    public List<(string Title, List<string> Urls)> DuplicateTitleGroups { get; set; } = new();
    public List<(string MetaDescription, List<string> Urls)> DuplicateMetaGroups { get; set; } = new();
}

// ═══════════════════════════════════════════════════════════════
//  SiteInfo — robots.txt / sitemap.xml-এর ফলাফল
// ═══════════════════════════════════════════════════════════════
public class SiteInfo
{
    public bool RobotsExists { get; set; }
    public string RobotsUrl { get; set; } = "";
    public string RobotsRawContent { get; set; } = "";
    public string RobotsStatus { get; set; } = "";
    public string RobotsIssues { get; set; } = "";
    public string RobotsSuggestedFix { get; set; } = "";
    public int RobotsErrorCount { get; set; }
    public int RobotsWarningCount { get; set; }
    public int RobotsNoticeCount { get; set; }
    /// <summary>
    /// The rules object starts as a new instance rather than null, so its members can be read even
    /// when no robots.txt was parsed.
    /// </summary>
    public RobotsTxtRules RobotsRules { get; set; } = new();

    public bool SitemapExists { get; set; }
    public string SitemapUrl { get; set; } = "";
    public string SitemapRawContent { get; set; } = "";
    public string SitemapIssues { get; set; } = "";
    public int SitemapUrlCount { get; set; }
    public string SitemapTempFile { get; set; } = "";
    public string SitemapStatus { get; set; } = "";
    /// <summary>
    /// The set uses a case-insensitive comparer, so two URLs that differ only in letter case are
    /// stored once, and lookups match regardless of case.
    /// </summary>
    public HashSet<string> SitemapUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
