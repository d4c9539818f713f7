/*
 * Collects the facts gathered from one page: meta tags, headings, images, structured data, links,
 * blocking resources, social tags, language settings and trust signals. Nearly every member is a
 * plain settable value with an empty or zero default. A few are derived on each read: the title
 * and meta lengths, thin content below 300 words, a large DOM above 1500 nodes, and tap targets
 * that simply follow the viewport flag. Lists start empty rather than null, so callers can add to
 * them or enumerate them without checks.
 */
using System.Collections.Generic;

namespace SEOTool.Models
{
    public class PageFacts
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// Length counts UTF-16 code units, so a character outside the basic plane counts as two.
        /// It is recomputed from Title on every read.
        /// </summary>
        public int TitleLength => Title.Length;
        public string MetaDescription { get; set; } = "";
        public int MetaLength => MetaDescription.Length;
        public string CanonicalUrl { get; set; } = "";
        public bool IsSelfCanonical { get; set; }
        
        public bool IsNoIndex { get; set; }
        public bool IsNoFollow { get; set; }
        
        public int H1Count { get; set; }
        public string H1Texts { get; set; } = "";
        public int H2Count { get; set; }
        public string H2Texts { get; set; } = "";
        public int H3Count { get; set; }
        public string H3Texts { get; set; } = "";
        public bool HasHeadingHierarchyIssue { get; set; }
        public string HeadingHierarchyDetail { get; set; } = "";
        
        public int WordCount { get; set; }
        /// <summary>
        /// For example, 299 words is thin and 300 is not. The default of 0 words also counts as
        /// thin content.
        /// </summary>
        public bool IsThinContent => WordCount < 300;
        
        public int ImagesTotal { get; set; }
        public int ImagesMissingAlt { get; set; }
        public string ImagesAltIssues { get; set; } = "";
        public int ImagesNotWebP { get; set; }
        public int ImagesWithoutDimensions { get; set; }
        public bool HasLazyLoadedImages { get; set; }
        public int ImagesWithoutLazyLoad { get; set; }
        public List<ImageAssetInfo> ImageAssets { get; set; } = new List<ImageAssetInfo>();
        
        public bool HasSchema { get; set; }
        public string SchemaTypes { get; set; } = "";
        public bool HasMalformedSchema { get; set; }
        public string SchemaJson { get; set; } = "";
        public bool HasSchemaValidationErrors { get; set; }
        public List<string> SchemaValidationIssues { get; set; } = new List<string>();
        
        public int InternalLinksCount { get; set; }
        public List<string> OutboundInternalLinkTargets { get; set; } = new List<string>();
        public List<string> DiscoveredQueueUrls { get; set; } = new List<string>();
        public int ExternalLinksCount { get; set; }
        public string AnchorTextSummary { get; set; } = "";
        
        public int RenderBlockingScripts { get; set; }
        public int RenderBlockingStyles { get; set; }
        public int HttpRequestCount { get; set; }
        public int UnminifiedScripts { get; set; }
        public int UnminifiedStyles { get; set; }
        
        public bool HasViewportMeta { get; set; }
        /// <summary>
        /// No separate measurement is made here; the value is always the same as HasViewportMeta.
        /// </summary>
        public bool TapTargetsOk => HasViewportMeta; // Simplified logic
        /// <summary>
        /// Defaults to true, so font size passes unless something sets it to false.
        /// </summary>
        public bool FontSizeOk { get; set; } = true;
        
        // OpenGraph
        public string OgTitle { get; set; } = "";
        public string OgDescription { get; set; } = "";
        public string OgImage { get; set; } = "";
        public string OgUrl { get; set; } = "";
        public string OgType { get; set; } = "";
        public string OgSiteName { get; set; } = "";
        public string OgUpdatedTime { get; set; } = "";
        
        // Twitter
        public string TwitterCard { get; set; } = "";
        public string TwitterTitle { get; set; } = "";
        public string TwitterImage { get; set; } = "";
        public string TwitterDescription { get; set; } = "";
        
        public string HtmlLang { get; set; } = "";
        public string CharsetMeta { get; set; } = "";
        public bool HasFavicon { get; set; }
        
        public string AuthorName { get; set; } = "";
        public bool HasArticleModifiedTime { get; set; }
        public int DomNodeCount { get; set; }
        /// <summary>
        /// For example, 1500 nodes is not large and 1501 is. The default of 0 nodes is not large.
        /// </summary>
        public bool HasLargeDom => DomNodeCount > 1500;
        
        public int EmptyLinksCount { get; set; }
        public int FormsWithoutLabels { get; set; }
        
        public bool HasAboutPageLink { get; set; }
        public bool HasContactPageLink { get; set; }
        public bool HasPrivacyPolicyLink { get; set; }
        public bool HasTermsLink { get; set; }
        public bool HasAuthorInfo { get; set; }
        public double BoilerplateRatio { get; set; }
        public bool HasHreflangIssue { get; set; }
        public string HreflangTags { get; set; } = "";
        public string HreflangDetail { get; set; } = "";
        
        public List<string> DisallowedResources { get; set; } = new List<string>();
        public int DisallowedInternalResourcesCount { get; set; }
        public string FirstParagraphText { get; set; } = "";
    }
}
