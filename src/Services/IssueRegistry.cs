/*
 * Turns free-text issue strings reported by a crawl into fixed metadata records holding a code,
 * name, category, severity, impact score, guidance text and a verification rule. A static list
 * built once holds every registered record in a fixed order, and no method here changes it
 * afterwards. GetDefinition lowercases the input and first looks for a record whose Name contains,
 * or is contained in, the input, walking the list in order. If none matches, it runs ordered
 * keyword rules that pick a record through FindByCode. Otherwise it builds a new record from the
 * raw text, with severity taken from CrawlerService. The empty-input record and the fallback
 * records are new objects on each call and never join the list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Official Issue Taxonomy & Enterprise Registry.
    /// Maps every runtime-detected issue string into standardized metadata elements.
    /// </summary>
    public static class IssueRegistry
    {
        /// <summary>
        /// List order is behaviour, not layout: the name stage of GetDefinition returns the first
        /// entry whose Name matches, so an earlier entry wins when several names fit one input.
        /// FindByCode also falls back to index 0. Each Name doubles as a match key, so renaming an
        /// entry changes which raw strings resolve to it. The codes in the list are distinct, which
        /// FindByCode's first-match lookup relies on. Category strings do not follow the section
        /// headings; for example, the canonical entries carry "Technical SEO" and the sitemap
        /// entries carry "Link Graph &amp; Indexability". Impact values here lie between 35 and 98.
        /// </summary>
        private static readonly List<IssueDefinition> _definitions = new()
        {
            // ==========================================
            // 1. TECHNICAL SEO & RENDERING
            // ==========================================
            new IssueDefinition {
                // Keep this entry first. FindByCode returns it for any code not found in the list,
                // and it is the first name tested in the name stage. VerificationRule is stored
                // only as text, and nothing in this class parses or evaluates it. Matching
                // lowercases both sides, so the casing of Name has no effect on which inputs
                // match.
                Code = "TECH-HTTPS-001", Name = "Not using HTTPS", Category = "Technical SEO", Severity = "Critical", Impact = 95,
                WhyItMatters = "HTTPS is a confirmed Google ranking factor and essential for web security and user trust.",
                Recommendation = "Install an SSL/TLS certificate and configure permanent 301 redirects from HTTP to HTTPS.",
                ImplementationArea = "Server / DevOps", VerificationRule = "Url.StartsWith('https://') && StatusCode == 200"
            },
            new IssueDefinition {
                Code = "TECH-MIXED-002", Name = "Mixed content (HTTP on HTTPS page)", Category = "Technical SEO", Severity = "Critical", Impact = 90,
                WhyItMatters = "Browsers block active insecure HTTP scripts and stylesheets on secure HTTPS pages, breaking styling and functionality.",
                Recommendation = "Update all internal image, script, font, and stylesheet links to use https:// or relative paths.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasMixedContent == false"
            },
            new IssueDefinition {
                Code = "TECH-404-003", Name = "Dead URL / 404 Not Found", Category = "Technical SEO", Severity = "Critical", Impact = 92,
                WhyItMatters = "Broken URLs waste crawler budget, damage user experience, and result in immediate indexation drop.",
                Recommendation = "Restore the missing content or set up a 301 redirect to the most relevant equivalent page.",
                ImplementationArea = "Backend / Routing", VerificationRule = "StatusCode == 200"
            },
            new IssueDefinition {
                Code = "TECH-5XX-004", Name = "Server Error (5xx)", Category = "Technical SEO", Severity = "Critical", Impact = 98,
                WhyItMatters = "Server errors prevent crawlers from accessing content and cause rapid de-indexing if unresolved.",
                Recommendation = "Inspect application logs, database connection pools, and backend exceptions to resolve server errors.",
                ImplementationArea = "Backend / Routing", VerificationRule = "StatusCode == 200"
            },
            new IssueDefinition {
                Code = "TECH-REDIRECT-005", Name = "Redirect detected", Category = "Technical SEO", Severity = "Warning", Impact = 60,
                WhyItMatters = "Redirect chains delay page load times and dilute crawl budget across multi-hop hops.",
                Recommendation = "Update internal links to target the final destination URL directly instead of redirect intermediate hops.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "RedirectCount == 0 && StatusCode == 200"
            },
            new IssueDefinition {
                Code = "TECH-COMPRESS-006", Name = "No compression detected (gzip/br/deflate)", Category = "Technical SEO", Severity = "Warning", Impact = 65,
                WhyItMatters = "Uncompressed HTML payloads transfer 3-5x more bytes over the network, slowing load times.",
                Recommendation = "Enable Gzip or Brotli compression on your web server (Nginx, Apache, IIS, or Cloudflare).",
                ImplementationArea = "Server / DevOps", VerificationRule = "GzipEnabled == true"
            },
            new IssueDefinition {
                Code = "TECH-SLOW-007", Name = "Slow load", Category = "Technical SEO", Severity = "Warning", Impact = 70,
                WhyItMatters = "Page speed directly affects Core Web Vitals and user bounce rates on mobile and desktop.",
                Recommendation = "Optimize backend query performance, enable server-side caching, and minify HTML/CSS/JS payloads.",
                ImplementationArea = "Backend / Routing", VerificationRule = "LoadTime <= 3.0"
            },
            new IssueDefinition {
                Code = "TECH-BLOCKING-008", Name = "Render-blocking resources detected", Category = "Technical SEO", Severity = "Warning", Impact = 68,
                WhyItMatters = "Synchronous scripts and external CSS block browser rendering, delaying First Contentful Paint (FCP).",
                Recommendation = "Add defer or async attributes to scripts and inline critical above-the-fold CSS.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasRenderBlockingResources == false"
            },
            new IssueDefinition {
                Code = "TECH-DOM-009", Name = "Excessive DOM size", Category = "Technical SEO", Severity = "Warning", Impact = 55,
                WhyItMatters = "Large DOM trees (>1500 elements) consume heavy client memory and cause sluggish page interactions (INP).",
                Recommendation = "Simplify template markup, remove redundant wrapper <div> tags, and implement virtualized lists.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "DomNodeCount <= 1500"
            },

            // ==========================================
            // 1.5 PERFORMANCE & CORE WEB VITALS
            // ==========================================
            new IssueDefinition {
                Code = "PERF-TTFB-001", Name = "High Server Response Time (TTFB > 800ms)", Category = "Performance", Severity = "Warning", Impact = 75,
                WhyItMatters = "High Time to First Byte (TTFB) delays all downstream resource discovery, blocking FCP and degrading Core Web Vitals.",
                Recommendation = "Configure server-side page caching (Redis/OPcache), optimize database query indexes, upgrade hosting resources, or use an edge CDN.",
                ImplementationArea = "Server / DevOps", VerificationRule = "TtfbMs <= 800"
            },
            new IssueDefinition {
                Code = "PERF-LCP-002", Name = "Poor Largest Contentful Paint (LCP > 2.5s)", Category = "Performance", Severity = "Critical", Impact = 85,
                WhyItMatters = "Largest Contentful Paint (LCP) is an official Google ranking signal. Pages with LCP > 2.5s fail Core Web Vitals.",
                Recommendation = "Preload hero images with <link rel='preload'>, convert images to WebP/AVIF, eliminate render-blocking CSS/JS, and implement edge caching.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "LcpSec <= 2.5"
            },
            new IssueDefinition {
                Code = "PERF-CLS-003", Name = "Cumulative Layout Shift detected (CLS > 0.10)", Category = "Performance", Severity = "Warning", Impact = 70,
                WhyItMatters = "Cumulative Layout Shift causes unexpected visual movement while reading, harming user experience and mobile ranking.",
                Recommendation = "Specify explicit 'width' and 'height' attributes or CSS 'aspect-ratio' on all <img>, <video>, and <iframe> elements.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "ClsScore <= 0.10"
            },
            new IssueDefinition {
                Code = "PERF-BUDGET-004", Name = "Total page payload exceeds 2MB budget", Category = "Performance", Severity = "Warning", Impact = 60,
                WhyItMatters = "Heavily weighted pages (>2MB) consume excessive mobile bandwidth, leading to slow rendering on 3G/4G connections.",
                Recommendation = "Compress assets, lazy-load below-the-fold images, code-split JavaScript bundles, and strip unused CSS rules.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "TotalPayloadBytes <= 2097152"
            },

            // ==========================================
            // 2. ON-PAGE SEO
            // ==========================================
            new IssueDefinition {
                Code = "ONPAGE-TITLE-001", Name = "Missing title tag", Category = "On-Page SEO", Severity = "Critical", Impact = 95,
                WhyItMatters = "The <title> tag is the single most important on-page ranking signal and snippet headline in SERPs.",
                Recommendation = "Add a unique, descriptive <title> tag between 35 and 65 characters.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "TitleLength >= 35 && TitleLength <= 65"
            },
            new IssueDefinition {
                Code = "ONPAGE-TITLE-002", Name = "Title too short (<35 chars)", Category = "On-Page SEO", Severity = "Notice", Impact = 45,
                WhyItMatters = "Short titles underutilize valuable search snippet space and miss key topic keywords.",
                Recommendation = "Expand the title with descriptive context or secondary keywords (e.g. 'Services | Brand Name').",
                ImplementationArea = "Content / Editorial", VerificationRule = "TitleLength >= 35"
            },
            new IssueDefinition {
                Code = "ONPAGE-TITLE-003", Name = "Title too long (>65 chars)", Category = "On-Page SEO", Severity = "Notice", Impact = 40,
                WhyItMatters = "Titles over 65 characters get truncated with ellipses (...) in Google search results.",
                Recommendation = "Trim title to 60 characters and position primary target keywords at the front.",
                ImplementationArea = "Content / Editorial", VerificationRule = "TitleLength <= 65"
            },
            new IssueDefinition {
                Code = "ONPAGE-TITLE-004", Name = "Duplicate title detected", Category = "On-Page SEO", Severity = "Warning", Impact = 75,
                WhyItMatters = "Duplicate titles confuse search engines about which page to rank, causing keyword cannibalization.",
                Recommendation = "Give every page a unique title reflecting its specific content.",
                ImplementationArea = "Content / Editorial", VerificationRule = "HasDuplicateTitle == false"
            },
            new IssueDefinition {
                Code = "ONPAGE-META-001", Name = "Missing meta description", Category = "On-Page SEO", Severity = "Warning", Impact = 65,
                WhyItMatters = "Without a meta description, search engines generate automated snippets which often lower click-through rates.",
                Recommendation = "Add an engaging meta description between 70 and 160 characters with a clear call-to-action.",
                ImplementationArea = "Content / Editorial", VerificationRule = "MetaLength >= 70 && MetaLength <= 160"
            },
            new IssueDefinition {
                Code = "ONPAGE-META-002", Name = "Meta description too long (>160)", Category = "On-Page SEO", Severity = "Notice", Impact = 35,
                WhyItMatters = "Meta descriptions over 160 characters are truncated in mobile and desktop snippets.",
                Recommendation = "Keep meta description concise between 120 and 155 characters.",
                ImplementationArea = "Content / Editorial", VerificationRule = "MetaLength <= 160"
            },
            new IssueDefinition {
                Code = "ONPAGE-META-003", Name = "Duplicate meta description", Category = "On-Page SEO", Severity = "Warning", Impact = 60,
                WhyItMatters = "Identical meta descriptions across multiple URLs reduce snippet distinctiveness.",
                Recommendation = "Craft a unique meta description tailored to each individual page topic.",
                ImplementationArea = "Content / Editorial", VerificationRule = "HasDuplicateMeta == false"
            },
            new IssueDefinition {
                Code = "ONPAGE-H1-001", Name = "Missing H1", Category = "On-Page SEO", Severity = "Critical", Impact = 85,
                WhyItMatters = "The <h1> heading communicates the primary subject of the page to users and search crawlers.",
                Recommendation = "Ensure the page template renders exactly one prominent <h1> heading matching the page topic.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "H1Count == 1"
            },
            new IssueDefinition {
                Code = "ONPAGE-H1-002", Name = "Multiple H1s", Category = "On-Page SEO", Severity = "Warning", Impact = 55,
                WhyItMatters = "Multiple <h1> tags can dilute page focus and confuse heading hierarchy.",
                Recommendation = "Reserve <h1> for the main page title; use <h2> for subsections.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "H1Count == 1"
            },
            new IssueDefinition {
                Code = "ONPAGE-HEADSKIP-003", Name = "Heading hierarchy issue", Category = "On-Page SEO", Severity = "Warning", Impact = 50,
                WhyItMatters = "Skipping heading levels (e.g. H1 directly to H3) impairs accessibility and semantic content structure.",
                Recommendation = "Structure headings sequentially: H1 followed by H2, followed by H3.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasHeadingHierarchyIssue == false"
            },

            // ==========================================
            // 3. CANONICALS & ROBOTS
            // ==========================================
            new IssueDefinition {
                Code = "CANON-MISSING-001", Name = "Missing canonical tag", Category = "Technical SEO", Severity = "Warning", Impact = 70,
                WhyItMatters = "Canonical tags prevent duplicate content dilution across URL parameters and trailing slashes.",
                Recommendation = "Add <link rel=\"canonical\" href=\"https://domain.com/path\"> pointing to the preferred URL.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "!string.IsNullOrEmpty(CanonicalUrl)"
            },
            new IssueDefinition {
                Code = "CANON-CONFLICT-002", Name = "Canonical URL conflict", Category = "Technical SEO", Severity = "Critical", Impact = 88,
                WhyItMatters = "Pointing canonicals to dead 404 pages or noindex pages sends conflicting signals to search engines.",
                Recommendation = "Ensure canonical tags target healthy, indexable 200 OK pages only.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasCanonicalConflict == false"
            },
            new IssueDefinition {
                Code = "ROBOTS-NOINDEX-001", Name = "Noindex tag present", Category = "Technical SEO", Severity = "Critical", Impact = 95,
                WhyItMatters = "The noindex directive instructs search engines to remove the page completely from their index.",
                Recommendation = "Remove <meta name=\"robots\" content=\"noindex\"> unless the page is intentionally private.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "IsNoIndex == false"
            },

            // ==========================================
            // 4. CONTENT QUALITY & E-E-A-T
            // ==========================================
            new IssueDefinition {
                Code = "CONTENT-THIN-001", Name = "Thin content", Category = "Content Quality", Severity = "Warning", Impact = 80,
                WhyItMatters = "Pages with fewer than 300 words of meaningful text struggle to rank and risk low-quality content penalties.",
                Recommendation = "Add comprehensive, high-value editorial content addressing user search intent in depth.",
                ImplementationArea = "Content / Editorial", VerificationRule = "WordCount >= 300"
            },
            new IssueDefinition {
                Code = "CONTENT-RATIO-002", Name = "Low text-to-HTML ratio", Category = "Content Quality", Severity = "Warning", Impact = 65,
                WhyItMatters = "A low text-to-HTML ratio (<10%) indicates bloated template markup, inline scripts, or excessive boilerplate.",
                Recommendation = "Streamline HTML markup, move inline CSS/JS to external files, and increase editorial text content.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "TextToHtmlRatio >= 10.0"
            },
            new IssueDefinition {
                Code = "CONTENT-DUP-003", Name = "Duplicate page content detected", Category = "Content Quality", Severity = "Warning", Impact = 82,
                WhyItMatters = "Substantially identical body content across multiple URLs dilutes search authority and causes indexing confusion.",
                Recommendation = "Differentiate page copy or consolidate duplicate variants via 301 redirects or canonical tags.",
                ImplementationArea = "Content / Editorial", VerificationRule = "HasDuplicateContent == false"
            },

            // ==========================================
            // 5. IMAGES & MEDIA
            // ==========================================
            new IssueDefinition {
                Code = "MEDIA-ALT-001", Name = "images missing alt text", Category = "Media & Images", Severity = "Warning", Impact = 60,
                WhyItMatters = "Missing alt attributes hurt image search rankings and prevent screen readers from describing visuals.",
                Recommendation = "Add descriptive, keyword-relevant alt attributes to all informational <img> elements.",
                ImplementationArea = "Content / Editorial", VerificationRule = "ImagesMissingAlt == 0"
            },
            new IssueDefinition {
                Code = "MEDIA-NOWEBP-002", Name = "images not in WebP format", Category = "Media & Images", Severity = "Notice", Impact = 50,
                WhyItMatters = "Legacy PNG and JPEG formats are typically 25-35% larger than modern Next-Gen WebP and AVIF formats.",
                Recommendation = "Convert site images to WebP format using SEOTool's automated Image Optimizer export.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "ImagesNotWebP == 0"
            },
            new IssueDefinition {
                Code = "MEDIA-CLS-003", Name = "images missing width/height", Category = "Media & Images", Severity = "Notice", Impact = 55,
                WhyItMatters = "Images lacking explicit width and height cause layout shifts as they load, worsening Cumulative Layout Shift (CLS).",
                Recommendation = "Add explicit width and height attributes or CSS aspect-ratio properties to all <img> elements.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "ImagesWithoutDimensions == 0"
            },

            // ==========================================
            // 6. SCHEMA
            // ==========================================
            new IssueDefinition {
                Code = "SCHEMA-NONE-001", Name = "No structured data/schema", Category = "Structured Data", Severity = "Notice", Impact = 45,
                WhyItMatters = "Structured data helps search engines understand entities and enables rich snippets in search results.",
                Recommendation = "Add relevant JSON-LD schema (e.g. Organization, Article, BreadcrumbList, or Product).",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasSchema == true"
            },
            new IssueDefinition {
                Code = "SCHEMA-SYNTAX-002", Name = "Malformed JSON-LD schema syntax", Category = "Structured Data", Severity = "Warning", Impact = 75,
                WhyItMatters = "Syntax errors in JSON-LD prevent search engine parsers from reading any structured data on the page.",
                Recommendation = "Validate JSON syntax, fix unclosed brackets, and ensure clean JSON formatting.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasMalformedSchema == false"
            },
            new IssueDefinition {
                Code = "SCHEMA-VALID-003", Name = "Schema/JSON-LD validation error", Category = "Structured Data", Severity = "Warning", Impact = 70,
                WhyItMatters = "Schema missing required fields (e.g. headline, author, price) will not qualify for Google rich snippets.",
                Recommendation = "Add all required schema properties according to schema.org and Google Search guidelines.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasSchemaValidationErrors == false"
            },

            // ==========================================
            // 7. LINKS & LINK GRAPH
            // ==========================================
            new IssueDefinition {
                Code = "LINK-BROKEN-001", Name = "broken internal link", Category = "Link Graph & Indexability", Severity = "Critical", Impact = 90,
                WhyItMatters = "Internal links pointing to 404 pages waste link equity and create dead ends for visitors.",
                Recommendation = "Update the internal link href attribute to point to the correct live URL.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "BrokenInternalLinks == 0"
            },
            new IssueDefinition {
                Code = "LINK-ORPHAN-002", Name = "Orphan page", Category = "Link Graph & Indexability", Severity = "Warning", Impact = 78,
                WhyItMatters = "Orphan pages have 0 inbound internal links, making them hard for search engines to find and rank.",
                Recommendation = "Add internal links to this page from top-level navigation, related blog posts, or category archives.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "IsOrphan == false"
            },
            new IssueDefinition {
                Code = "LINK-WEAK-003", Name = "Weak internal linking", Category = "Link Graph & Indexability", Severity = "Warning", Impact = 65,
                WhyItMatters = "Pages with only 1 inbound link are fragile and receive very little PageRank link juice.",
                Recommendation = "Strengthen link architecture by adding 2-4 contextual internal links from relevant parent pages.",
                ImplementationArea = "Content / Editorial", VerificationRule = "HasWeakInternalLinking == false"
            },
            new IssueDefinition {
                Code = "LINK-DEEP-004", Name = "Deep URL", Category = "Link Graph & Indexability", Severity = "Warning", Impact = 60,
                WhyItMatters = "Content more than 3 clicks from the homepage receives lower crawl priority and ranking authority.",
                Recommendation = "Shorten click paths by adding direct links from category landing pages or sub-navigation menus.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "CrawlDepth <= 3"
            },
            new IssueDefinition {
                Code = "LINK-DEADEND-005", Name = "Dead-end page (no outbound links)", Category = "Link Graph & Indexability", Severity = "Notice", Impact = 48,
                WhyItMatters = "Pages with 0 outbound links stop crawler and visitor traversal dead in its tracks.",
                Recommendation = "Add next steps, recommended resources, or standard footer navigation links.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "InternalLinks > 0"
            },

            // ==========================================
            // 8. SITEMAP
            // ==========================================
            new IssueDefinition {
                Code = "SITEMAP-MISSING-001", Name = "Missing from Sitemap", Category = "Link Graph & Indexability", Severity = "Warning", Impact = 65,
                WhyItMatters = "Indexable pages omitted from XML sitemaps take longer for search engine discovery and re-crawling.",
                Recommendation = "Use SEOTool's Sitemap Generator to regenerate sitemap.xml and include all indexable pages.",
                ImplementationArea = "Backend / Routing", VerificationRule = "InSitemap == true"
            },
            new IssueDefinition {
                Code = "SITEMAP-ORPHAN-002", Name = "Orphan in Sitemap", Category = "Link Graph & Indexability", Severity = "Warning", Impact = 72,
                WhyItMatters = "A page listed in sitemap.xml but without any inbound internal links sends contradictory signals.",
                Recommendation = "Add internal site links to the page, or remove it from sitemap.xml if deprecated.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "!IsOrphan && InSitemap"
            },

            // ==========================================
            // 9. ACCESSIBILITY & TRUST
            // ==========================================
            new IssueDefinition {
                Code = "A11Y-EMPTY-001", Name = "empty link(s) without anchor text", Category = "Accessibility & UX", Severity = "Warning", Impact = 55,
                WhyItMatters = "Empty links provide zero context to screen reader users and convey no anchor text signals to crawlers.",
                Recommendation = "Add descriptive text inside the <a> tag or provide an aria-label attribute.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "EmptyLinksCount == 0"
            },
            new IssueDefinition {
                Code = "A11Y-FORM-002", Name = "form control(s) missing <label>", Category = "Accessibility & UX", Severity = "Warning", Impact = 50,
                WhyItMatters = "Unlabelled input fields violate WCAG accessibility guidelines and hurt user experience.",
                Recommendation = "Associate each <input>, <select>, and <textarea> with a <label for=\"id\"> or aria-label.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "FormsWithoutLabels == 0"
            },
            new IssueDefinition {
                Code = "EEAT-TRUST-001", Name = "Missing E-E-A-T trust links", Category = "Content Quality", Severity = "Notice", Impact = 50,
                WhyItMatters = "Links to About, Contact, Privacy, and Terms pages establish legitimacy according to Google's Quality Rater Guidelines.",
                Recommendation = "Add accessible links to About Us, Contact, Privacy Policy, and Terms in the main footer.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "HasAboutPageLink || HasContactPageLink || HasPrivacyPolicyLink"
            },

            // ==========================================
            // 10. JAVASCRIPT & RENDER DIFF
            // ==========================================
            new IssueDefinition {
                Code = "JS-SPA-ROOT-001", Name = "Client-Side SPA without SSR", Category = "JavaScript & Rendering", Severity = "Warning", Impact = 75,
                WhyItMatters = "Search engines crawling purely static HTML see empty container root tags without hydrated text or links.",
                Recommendation = "Implement Server-Side Rendering (Next.js, Nuxt, Angular Universal) or Static Site Generation (SSG).",
                ImplementationArea = "Frontend / Architecture", VerificationRule = "IsClientSideRenderedOnly == false"
            },
            new IssueDefinition {
                Code = "JS-HYDRATION-DIFF-002", Name = "SEO Metadata Injected Exclusively via JS", Category = "JavaScript & Rendering", Severity = "Critical", Impact = 85,
                WhyItMatters = "Title, Meta Description, or Canonical tags are missing in initial HTML and only added after client JS execution, delaying indexation.",
                Recommendation = "Ensure primary meta tags and canonical URLs are rendered server-side in the initial HTML response.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "!TitleInjectedByJs && !CanonicalInjectedByJs"
            },
            new IssueDefinition {
                Code = "JS-DYNAMIC-LINKS-003", Name = "Navigation Links Generated Only via JavaScript", Category = "JavaScript & Rendering", Severity = "Warning", Impact = 70,
                WhyItMatters = "Search crawlers that do not execute client-side JavaScript will fail to discover these links, creating orphan pages.",
                Recommendation = "Render semantic standard <a href=\"...\"> tags directly in server-side HTML.",
                ImplementationArea = "Frontend / Templates", VerificationRule = "DynamicLinksCount == 0"
            },
            new IssueDefinition {
                Code = "JS-CONSOLE-ERR-004", Name = "Fatal JavaScript Console Errors", Category = "JavaScript & Rendering", Severity = "Warning", Impact = 65,
                WhyItMatters = "Uncaught JavaScript runtime exceptions can abort DOM hydration and prevent full page rendering for users and bots.",
                Recommendation = "Inspect browser console logs and repair syntax or runtime null-reference errors in production bundles.",
                ImplementationArea = "Frontend / Development", VerificationRule = "JsConsoleErrorsCount == 0"
            },
            new IssueDefinition {
                Code = "JS-RENDER-TIMEOUT-005", Name = "Headless Browser Rendering Timeout", Category = "JavaScript & Rendering", Severity = "Critical", Impact = 80,
                WhyItMatters = "Page failed to complete DOM hydration within the 20-second timeout, indicating severe script bloat or infinite loops.",
                Recommendation = "Profile script execution, eliminate blocking microtasks, and defer heavy third-party scripts.",
                ImplementationArea = "Frontend / Performance", VerificationRule = "JsRenderTimeMs < 15000"
            }
        };

        /// <summary>
        /// Exposes the backing list itself rather than a copy, so callers see the same order the
        /// matcher uses. It holds only the registered entries and never includes the General Notice
        /// record or the generated fallback records built by GetDefinition.
        /// </summary>
        public static IReadOnlyList<IssueDefinition> AllDefinitions => _definitions;

        /// <summary>
        /// Resolves a raw issue name string to a structured taxonomy definition.
        /// Handles partial matching of dynamic values (e.g. missing H1, title too short (18 chars)).
        /// </summary>
        public static IssueDefinition GetDefinition(string rawIssueName)
        {
            // This guard must run before anything else. On null, the ToLowerInvariant call below
            // would throw. On an empty or blank string, the name stage would match at once,
            // because every name contains the empty string, and a single space occurs in "Not
            // using HTTPS". Both cases would then resolve to the HTTPS entry. Instead, each such
            // call gets a new GEN-NOTICE-000 record with Impact 20. Its guidance texts and
            // verification rule are left unset.
            if (string.IsNullOrWhiteSpace(rawIssueName))
                return new IssueDefinition { Code = "GEN-NOTICE-000", Name = "General Notice", Category = "General", Severity = "Notice", Impact = 20 };

            // Lowercasing with the invariant culture makes the matching independent of the
            // machine's culture settings. Only the two matching stages use this copy. The fallback
            // stage works from the original rawIssueName, so a generated record keeps the caller's
            // casing in its Name.
            var cleanInput = rawIssueName.ToLowerInvariant();

            // 1. Try exact or containment match on canonical names
            foreach (var def in _definitions)
            {
                // Matching runs in both directions. An input that embeds a full name, such as
                // "duplicate title detected on 3 pages", returns ONPAGE-TITLE-004. An input that
                // is part of a name also matches: "page" occurs in "Mixed content (HTTP on HTTPS
                // page)" and returns TECH-MIXED-002. When an input holds several names, list order
                // decides. "missing title tag and multiple h1s" returns ONPAGE-TITLE-001, because
                // that entry comes before ONPAGE-H1-002. Dynamic text such as "title too short (18
                // chars)" matches no name here and falls through to the keyword rules.
                if (cleanInput.Contains(def.Name.ToLowerInvariant()) || def.Name.ToLowerInvariant().Contains(cleanInput))
                    return def;
            }

            // 2. Keyword-based smart mapping fallback
            if (cleanInput.Contains("https") || cleanInput.Contains("ssl")) return FindByCode("TECH-HTTPS-001");
            if (cleanInput.Contains("404") || cleanInput.Contains("dead url")) return FindByCode("TECH-404-003");
            // Any input containing "title" that missed the name stage maps to a title entry.
            // Short, long and duplicate variants map to their own entries, and other title
            // wording maps to the missing-title entry. Because this rule precedes the "meta description" and "h1"
            // rules, mixed inputs that mention a title resolve here.
            if (cleanInput.Contains("title")) return FindByCode(cleanInput.Contains("short") ? "ONPAGE-TITLE-002" : cleanInput.Contains("long") ? "ONPAGE-TITLE-003" : cleanInput.Contains("duplicate") ? "ONPAGE-TITLE-004" : "ONPAGE-TITLE-001");
            // This rule fires only for the exact phrase "meta description". Any input that also
            // contains "title" was already claimed by the rule above. Length and duplicate
            // variants with different wording map to the too-long or duplicate entry, and other
            // wording maps to the missing-description entry.
            if (cleanInput.Contains("meta description")) return FindByCode(cleanInput.Contains("long") ? "ONPAGE-META-002" : cleanInput.Contains("duplicate") ? "ONPAGE-META-003" : "ONPAGE-META-001");
            // Every input that reaches this rule and contains "h1" maps to the missing-H1 entry,
            // whatever else it says. For example, "multiple h1 tags" does not contain the full
            // name "multiple h1s", so the name stage misses it and it lands on ONPAGE-H1-001. Only
            // inputs that contain "multiple h1s" itself reach ONPAGE-H1-002, through the name
            // stage. Since this rule precedes the canonical rule, "h1 and canonical missing"
            // resolves to the H1 entry.
            if (cleanInput.Contains("h1")) return FindByCode("ONPAGE-H1-001");
            // Any canonical wording that did not contain "canonical url conflict" in the name
            // stage maps to the missing-canonical entry. For example, "canonical points elsewhere"
            // returns CANON-MISSING-001. Inputs that also mention "404", "title" or "h1" were
            // already claimed by earlier rules, as the order above shows.
            if (cleanInput.Contains("canonical")) return FindByCode("CANON-MISSING-001");
            if (cleanInput.Contains("thin content")) return FindByCode("CONTENT-THIN-001");
            // This catches alt-text reports phrased differently from the registered name and
            // ignores any count inside them. For example, "3 images lack alt text" misses "images
            // missing alt text" in the name stage and resolves here to MEDIA-ALT-001.
            if (cleanInput.Contains("alt text")) return FindByCode("MEDIA-ALT-001");
            if (cleanInput.Contains("broken internal link")) return FindByCode("LINK-BROKEN-001");
            // This rule precedes the sitemap rule, so an input mentioning both goes to the
            // link-graph entry. For example, "orphan url listed in sitemap" resolves to
            // LINK-ORPHAN-002 and not to SITEMAP-ORPHAN-002. SITEMAP-ORPHAN-002 is reached only
            // when the input contains its full name "orphan in sitemap" during the name stage.
            if (cleanInput.Contains("orphan")) return FindByCode("LINK-ORPHAN-002");
            // This is the last keyword rule. Any remaining sitemap wording, such as "not listed in
            // sitemap.xml", maps to SITEMAP-MISSING-001, the missing-from-sitemap entry. Inputs
            // that reach past this line get a generated record instead of a registered one.
            if (cleanInput.Contains("sitemap")) return FindByCode("SITEMAP-MISSING-001");

            // 3. Fallback default for unregistered issue titles
            var fallbackCode = "ISSUE-" + Regex.Replace(rawIssueName.ToUpperInvariant(), @"[^A-Z0-9]+", "_").Trim('_');
            // The code is built from the uppercased raw text. Each run of characters outside A–Z
            // and 0–9 becomes one underscore, and leading and trailing underscores are trimmed
            // before the prefix is added. The result is then cut to 20 characters. For example,
            // "Too many redirects!" becomes "TOO_MANY_REDIRECTS_", then "TOO_MANY_REDIRECTS", then
            // "ISSUE-TOO_MANY_REDIRECTS" (24 chars), then "ISSUE-TOO_MANY_REDIR". Letters outside
            // A–Z after uppercasing, such as accented ones, turn into underscores. An input of
            // only punctuation, such as "!!!", yields just "ISSUE-". Two inputs whose first 14
            // normalized characters agree receive the same code.
            if (fallbackCode.Length > 20) fallbackCode = fallbackCode[..20];

            // A new record is built on every call and is not added to the list, so repeated
            // lookups of the same text give equal but separate objects. Category is "Technical
            // SEO" when CrawlerService.GetIssueSeverity returns "Critical" for the raw text, and
            // "On-Page SEO" for any other result. That same call supplies Severity. Impact is
            // fixed at 50, and the guidance texts are generic. VerificationRule is not assigned.
            return new IssueDefinition
            {
                Code = fallbackCode,
                Name = rawIssueName,
                Category = CrawlerService.GetIssueSeverity(rawIssueName) == "Critical" ? "Technical SEO" : "On-Page SEO",
                Severity = CrawlerService.GetIssueSeverity(rawIssueName),
                Impact = 50,
                WhyItMatters = "Resolving this issue improves overall search engine crawlability and page quality.",
                Recommendation = "Review and resolve this item according to search engine best practices.",
                ImplementationArea = "Frontend / Templates"
            };
        }

        /// <summary>
        /// This resolves a code chosen by the keyword rules to its registered entry. Every code
        /// those rules pass in is defined in the list above.
        /// </summary>
        private static IssueDefinition FindByCode(string code)
        {
            // The lookup uses exact, case-sensitive string equality and returns the first entry
            // with that code. If a code is missing, for example after an entry is renamed, the
            // lookup quietly returns the first list entry (TECH-HTTPS-001) instead of null. Any
            // keyword rule pointing at that code would then report an HTTPS issue.
            return _definitions.FirstOrDefault(d => d.Code == code) ?? _definitions[0];
        }
    }
}
