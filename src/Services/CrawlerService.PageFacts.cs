/*
 * Parses one fetched HTML page with HtmlAgilityPack and fills a PageFacts record with on-page SEO,
 * performance, accessibility, social, schema and trust signals. ExtractPageFactsAsync loads the
 * document once, then runs XPath queries over the DOM and regex scans over the raw html string.
 * The image, link, script and stylesheet node collections are each read once and reused by several
 * later sections. Same-site links are normalised and handed on through DiscoveredQueueUrls. The
 * JSON-LD blocks and the schema type set gathered midway also feed the later schema validation and
 * author checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
public partial class CrawlerService
{
    /// <summary>
    /// Returns a fresh PageFacts. finalUrl is the address the canonical link is compared against
    /// and the base for resolving links, while baseUri supplies the site host. The image-asset step
    /// is the only await.
    /// </summary>
    public async Task<PageFacts> ExtractPageFactsAsync(string html, string finalUrl, Uri baseUri)
    {
        var facts = new PageFacts();
        // With null or empty html, nothing is parsed and every field keeps its PageFacts default.
        if (string.IsNullOrEmpty(html)) return facts;

        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        // Only the first robots meta is read, and the XPath comparison is exact, so the name value
        // must be the lowercase string robots.
        var robotsNode = doc.DocumentNode.SelectSingleNode("//meta[@name='robots']");
        if (robotsNode != null)
        {
            // The value is lowercased and tested by substring, so content "NOINDEX, NOFOLLOW" sets
            // both flags.
            string robotsVal = robotsNode.GetAttributeValue("content", "").ToLower();
            facts.IsNoIndex = robotsVal.Contains("noindex");
            facts.IsNoFollow = robotsVal.Contains("nofollow");
        }

        var titleNode = doc.DocumentNode.SelectSingleNode("//title");
        facts.Title = titleNode?.InnerText?.Trim() ?? "";

        // The exact query runs first. The translate fallback lowercases the letters of the name so
        // that name="Description" is also found.
        var metaNode = doc.DocumentNode.SelectSingleNode("//meta[@name='description']")
                       ?? doc.DocumentNode.SelectSingleNode("//meta[translate(@name,'DESCRIPTION','description')='description']");
        facts.MetaDescription = metaNode?.GetAttributeValue("content", "")?.Trim() ?? "";

        var canonicalNode = doc.DocumentNode.SelectSingleNode("//link[@rel='canonical']");
        facts.CanonicalUrl = canonicalNode?.GetAttributeValue("href", "")?.Trim() ?? "";
        facts.IsSelfCanonical = !string.IsNullOrEmpty(facts.CanonicalUrl) && facts.CanonicalUrl.TrimEnd('/').Equals(finalUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        var h1Nodes = doc.DocumentNode.SelectNodes("//h1");
        var h2Nodes = doc.DocumentNode.SelectNodes("//h2");
        var h3Nodes = doc.DocumentNode.SelectNodes("//h3");

        facts.H1Count = h1Nodes?.Count ?? 0;
        facts.H2Count = h2Nodes?.Count ?? 0;
        facts.H3Count = h3Nodes?.Count ?? 0;
        // Keeps at most the first three non-empty trimmed H1 texts, joined by " | ". H2 and H3
        // keep up to five each.
        facts.H1Texts = string.Join(" | ", (h1Nodes ?? Enumerable.Empty<HtmlNode>()).Select(n => n.InnerText?.Trim()).Where(t => !string.IsNullOrEmpty(t)).Take(3));
        facts.H2Texts = string.Join(" | ", (h2Nodes ?? Enumerable.Empty<HtmlNode>()).Select(n => n.InnerText?.Trim()).Where(t => !string.IsNullOrEmpty(t)).Take(5));
        facts.H3Texts = string.Join(" | ", (h3Nodes ?? Enumerable.Empty<HtmlNode>()).Select(n => n.InnerText?.Trim()).Where(t => !string.IsNullOrEmpty(t)).Take(5));

        // The union query returns the headings in document order, which is the order the
        // level-skip check needs.
        var headings = doc.DocumentNode.SelectNodes("//h1|//h2|//h3|//h4|//h5|//h6");
        // A single heading cannot skip a level, so at least two are required.
        if (headings != null && headings.Count > 1)
        {
            int prevLevel = 0;
            foreach (var h in headings)
            {
                // An element name such as "h3" gives "3" after the first character is removed.
                if (int.TryParse(h.Name.Substring(1), out int level))
                {
                    // Only a downward jump of more than one level counts. H2 then H4 records
                    // "H2->H4 skip" and stops the loop at that first skip, while H2 then H3 or H4
                    // then H2 pass. The first heading may be any level because prevLevel starts at
                    // 0.
                    if (prevLevel > 0 && level > prevLevel + 1) { facts.HasHeadingHierarchyIssue = true; facts.HeadingHierarchyDetail = $"H{prevLevel}->H{level} skip"; break; }
                    prevLevel = level;
                }
            }
        }

        // Word count — main content area only (strip boilerplate wrappers)
        facts.WordCount = ExtractMainContentWordCount(doc);

        // An empty collection stands in for a null result, so the counts and loops below need no
        // null checks.
        var imageNodes = doc.DocumentNode.SelectNodes("//img") ?? new HtmlNodeCollection(null);
        facts.ImagesTotal = imageNodes.Count;
        facts.ImagesMissingAlt = imageNodes.Count(i => string.IsNullOrWhiteSpace(i.GetAttributeValue("alt", "")));
        // For images without alt text, it lists up to five file names taken after the last '/' of
        // src, so "/img/a/logo.png" gives "logo.png". Images with an empty src drop out of this
        // list.
        facts.ImagesAltIssues = string.Join(", ", imageNodes.Where(i => string.IsNullOrWhiteSpace(i.GetAttributeValue("alt", ""))).Select(i => i.GetAttributeValue("src", "").Split('/').Last()).Where(s => !string.IsNullOrEmpty(s)).Take(5));

        int notWebpCount = 0, missingDimsCount = 0;
        foreach (var i in imageNodes)
        {
            var src = i.GetAttributeValue("src", "").ToLower();
            // Missing src and data: URIs are skipped. The extension test runs on the whole
            // lowercased src, so "photo.jpg?v=2" is not counted.
            if (!string.IsNullOrEmpty(src) && !src.StartsWith("data:"))
            {
                if (src.EndsWith(".png") || src.EndsWith(".jpg") || src.EndsWith(".jpeg")) notWebpCount++;
            }
            // An image counts as lacking dimensions if either the width or the height attribute is
            // absent or empty.
            if (string.IsNullOrEmpty(i.GetAttributeValue("width", "")) || string.IsNullOrEmpty(i.GetAttributeValue("height", "")))
            {
                missingDimsCount++;
            }
        }
        facts.ImagesNotWebP = notWebpCount;
        facts.ImagesWithoutDimensions = missingDimsCount;
        facts.HasLazyLoadedImages = imageNodes.Any(i => i.GetAttributeValue("loading", "").ToLower() == "lazy");
        // Images with no src are left out of this count, but they still take part in the
        // HasLazyLoadedImages check above.
        facts.ImagesWithoutLazyLoad = imageNodes.Count(i => i.GetAttributeValue("loading", "").ToLower() != "lazy" && !string.IsNullOrEmpty(i.GetAttributeValue("src", "")));
        facts.ImageAssets = await ExtractImageAssetsAsync(imageNodes, doc, baseUri, finalUrl).ConfigureAwait(false);

        var schemaTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var jsonLds = new List<string>();
        bool hasMalformedJson = false;
        // An @type is one name or a list of names; names that are not strings are left out.
        void AddSchemaTypes(System.Text.Json.JsonElement val)
        {
            if (val.ValueKind == System.Text.Json.JsonValueKind.Array) { foreach (var t in val.EnumerateArray()) if (t.ValueKind == System.Text.Json.JsonValueKind.String) schemaTypes.Add(t.GetString() ?? ""); }
            else if (val.ValueKind == System.Text.Json.JsonValueKind.String) schemaTypes.Add(val.GetString() ?? "");
        }
        // Scans the raw html rather than the DOM. Singleline with the lazy group makes each block
        // end at its first closing script tag.
        foreach (Match m in Regex.Matches(html, @"<script[^>]+type=[""']application/ld\+json[""'][^>]*>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string content = m.Groups[1].Value.Trim();
            if (content.Length > 0)
            {
                // The block is stored before parsing, so a malformed block still sets HasSchema
                // and appears in SchemaJson.
                jsonLds.Add(content);
                try
                {
                    using var jsonDoc = System.Text.Json.JsonDocument.Parse(content);
                    if (jsonDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // Only top-level @type values are read here. In an array root,
                        // TryGetProperty on a non-object item throws, and the catch then marks the
                        // block malformed.
                        if (jsonDoc.RootElement.TryGetProperty("@type", out var val)) AddSchemaTypes(val);
                    }
                    else if (jsonDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in jsonDoc.RootElement.EnumerateArray())
                        {
                            if (item.TryGetProperty("@type", out var val)) AddSchemaTypes(val);
                        }
                    }
                }
                catch
                {
                    hasMalformedJson = true;
                }
                // This regex pass runs whether parsing succeeded or not. It picks up every string
                // "@type" anywhere in the block, including nested and malformed ones, and the set
                // removes duplicates.
                foreach (Match tm in Regex.Matches(content, @"""@type""\s*:\s*""([^""]+)"""))
                {
                    schemaTypes.Add(tm.Groups[1].Value);
                }
            }
        }

        foreach (Match m in Regex.Matches(html, @"itemtype=[""']https?://schema\.org/([^""'\s]+)[""']"))
        {
            schemaTypes.Add(m.Groups[1].Value);
        }

        // A JSON-LD block with no types still counts as schema.
        facts.HasSchema = schemaTypes.Count > 0 || jsonLds.Count > 0;
        facts.HasMalformedSchema = hasMalformedJson;
        // Empty names are dropped, and up to five names are taken in set enumeration order.
        facts.SchemaTypes = string.Join("\n", schemaTypes.Where(s => !string.IsNullOrEmpty(s)).Distinct().Take(5));
        // SchemaJson shows only the first three blocks, while the validation below covers every
        // block.
        facts.SchemaJson = string.Join("\n\n---\n\n", jsonLds.Take(3));

        // Programmatic JSON-LD structural validation
        if (facts.HasSchema && !string.IsNullOrEmpty(facts.SchemaJson))
        {
            var validationIssues = new List<string>();
            foreach (var jsonStr in jsonLds)
            {
                try
                {
                    using var schemaDoc = System.Text.Json.JsonDocument.Parse(jsonStr);
                    ValidateJsonLdNode(schemaDoc.RootElement, validationIssues);
                }
                catch (Exception ex)
                {
                    // Only the first line of the parse message is kept, so a malformed block is
                    // reported both here and through HasMalformedSchema.
                    validationIssues.Add($"JSON-LD parse error: {ex.Message.Split('\n')[0]}");
                }
            }
            facts.HasSchemaValidationErrors = validationIssues.Count > 0;
            facts.SchemaValidationIssues = validationIssues;
        }

        // Links & anchors
        var linkNodes = doc.DocumentNode.SelectNodes("//a[@href]") ?? new HtmlNodeCollection(null);
        int intLinks = 0, extLinks = 0;
        var anchorTexts = new List<string>();

        // finalUrl is resolved against baseUri. If that fails, baseUri itself is used as the page
        // address.
        var pageUri = Uri.TryCreate(baseUri, finalUrl, out var resolvedPage) ? resolvedPage : baseUri;
        foreach (var lnk in linkNodes)
        {
            var href = lnk.GetAttributeValue("href", "").Trim();
            // Fragment-only, mailto, tel and javascript hrefs are skipped entirely, with no count
            // and no anchor text. The prefix tests are case-sensitive.
            if (string.IsNullOrEmpty(href) || href.StartsWith("#") || href.StartsWith("mailto:") || href.StartsWith("tel:") || href.StartsWith("javascript:")) continue;

            var txt = lnk.InnerText?.Trim();
            // Text is collected before resolution, so a link whose href fails to parse still adds
            // its text.
            if (!string.IsNullOrEmpty(txt)) anchorTexts.Add(txt);

            // Relative hrefs resolve against the page's own URL; an href that fails to parse is
            // counted neither internal nor external.
            if (Uri.TryCreate(pageUri, href, out var u))
            {
                if (IsSameSiteHost(u.Host, baseUri.Host))
                {
                    // Ports are ignored except when either side is loopback or localhost. There,
                    // localhost:5000 and localhost:5001 differ, and such a link is counted as
                    // neither internal nor external.
                    if ((!baseUri.IsLoopback && !u.IsLoopback && !baseUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) || baseUri.Port == u.Port)
                    {
                        intLinks++;
                        string outUrl = u.GetLeftPart(UriPartial.Path).TrimEnd('/') + u.Query;
                        facts.OutboundInternalLinkTargets.Add(outUrl);
                        string ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
                        // Every internal link is recorded as an outbound target. Only paths whose
                        // extension is not in _skipExtensions are added for queueing, and an
                        // extensionless path yields "".
                        if (!_skipExtensions.Contains(ext)) facts.DiscoveredQueueUrls.Add(outUrl);
                    }
                }
                else extLinks++;
            }
        }
        facts.InternalLinksCount = intLinks;
        facts.ExternalLinksCount = extLinks;
        // "—" marks a page with no anchor text. Otherwise up to five distinct texts are kept in
        // first-seen order.
        facts.AnchorTextSummary = anchorTexts.Count > 0 ? string.Join("\n", anchorTexts.Distinct().Take(5)) : "—";

        // Render blocking
        var blockingScripts = doc.DocumentNode.SelectNodes("//script[not(@async) and not(@defer) and @src]");
        // A script counts as blocking when it has src and neither async nor defer. Every
        // stylesheet link counts as blocking, whatever its media attribute.
        var blockingStyles = doc.DocumentNode.SelectNodes("//link[@rel='stylesheet']");
        facts.RenderBlockingScripts = blockingScripts?.Count ?? 0;
        facts.RenderBlockingStyles = blockingStyles?.Count ?? 0;

        var allExternalScripts = doc.DocumentNode.SelectNodes("//script[@src]") ?? new HtmlNodeCollection(null);
        var allExternalStyles = doc.DocumentNode.SelectNodes("//link[@rel='stylesheet' and @href]") ?? new HtmlNodeCollection(null);
        // An estimate of requests: external scripts plus stylesheets with href plus every img,
        // including data: URIs and images without src.
        facts.HttpRequestCount = allExternalScripts.Count + allExternalStyles.Count + imageNodes.Count;
        // Minification is judged by substring, so ".min.js" anywhere in src counts as minified.
        facts.UnminifiedScripts = allExternalScripts.Count(s => !s.GetAttributeValue("src", "").Contains(".min.js"));
        facts.UnminifiedStyles = allExternalStyles.Count(s => !s.GetAttributeValue("href", "").Contains(".min.css"));

        // Mobile friendliness
        facts.HasViewportMeta = doc.DocumentNode.SelectSingleNode("//meta[@name='viewport']") != null;
        // Only a literal 8px or 9px font-size in the raw html clears the flag. "18px" and "8.5px"
        // do not match.
        facts.FontSizeOk = !Regex.IsMatch(html, @"font-size\s*:\s*[89]px");

        // Social & metadata
        facts.OgTitle = doc.DocumentNode.SelectSingleNode("//meta[@property='og:title']")?.GetAttributeValue("content", "") ?? "";
        facts.OgDescription = doc.DocumentNode.SelectSingleNode("//meta[@property='og:description']")?.GetAttributeValue("content", "") ?? "";
        facts.OgImage = doc.DocumentNode.SelectSingleNode("//meta[@property='og:image']")?.GetAttributeValue("content", "") ?? "";
        facts.OgUrl = doc.DocumentNode.SelectSingleNode("//meta[@property='og:url']")?.GetAttributeValue("content", "") ?? "";
        facts.OgType = doc.DocumentNode.SelectSingleNode("//meta[@property='og:type']")?.GetAttributeValue("content", "") ?? "";
        facts.OgSiteName = doc.DocumentNode.SelectSingleNode("//meta[@property='og:site_name']")?.GetAttributeValue("content", "") ?? "";
        facts.OgUpdatedTime = doc.DocumentNode.SelectSingleNode("//meta[@property='og:updated_time']")?.GetAttributeValue("content", "") ?? "";
        facts.TwitterCard = doc.DocumentNode.SelectSingleNode("//meta[@name='twitter:card']")?.GetAttributeValue("content", "") ?? "";
        facts.TwitterTitle = doc.DocumentNode.SelectSingleNode("//meta[@name='twitter:title']")?.GetAttributeValue("content", "") ?? "";
        facts.TwitterImage = doc.DocumentNode.SelectSingleNode("//meta[@name='twitter:image']")?.GetAttributeValue("content", "") ?? "";
        facts.TwitterDescription = doc.DocumentNode.SelectSingleNode("//meta[@name='twitter:description']")?.GetAttributeValue("content", "") ?? "";
        facts.HtmlLang = doc.DocumentNode.SelectSingleNode("//html")?.GetAttributeValue("lang", "") ?? "";

        var charsetNode = doc.DocumentNode.SelectSingleNode("//meta[@charset]");
        facts.CharsetMeta = charsetNode?.GetAttributeValue("charset", "") ?? "";
        // Falls back to http-equiv content such as "text/html; charset=utf-8", which gives
        // "utf-8". The http-equiv value must match the case shown.
        if (string.IsNullOrEmpty(facts.CharsetMeta))
        {
            var ctNode = doc.DocumentNode.SelectSingleNode("//meta[@http-equiv='Content-Type']");
            var ctVal = ctNode?.GetAttributeValue("content", "") ?? "";
            var m = Regex.Match(ctVal, @"charset=([^\s;]+)", RegexOptions.IgnoreCase);
            if (m.Success) facts.CharsetMeta = m.Groups[1].Value;
        }
        // contains matches "icon", "shortcut icon" and "apple-touch-icon" alike.
        facts.HasFavicon = doc.DocumentNode.SelectSingleNode("//link[contains(@rel,'icon')]") != null;
        facts.HasArticleModifiedTime = doc.DocumentNode.SelectSingleNode("//meta[@property='article:modified_time']") != null;

        // DOM node count
        facts.DomNodeCount = doc.DocumentNode.Descendants().Count();

        // Accessibility signals
        int emptyLinks = 0;
        foreach (var lnk in linkNodes)
        {
            string text = lnk.InnerText?.Trim() ?? "";
            string ariaLabel = lnk.GetAttributeValue("aria-label", "").Trim();
            string titleAttr = lnk.GetAttributeValue("title", "").Trim();
            bool hasImgChild = lnk.SelectNodes(".//img[@alt and normalize-space(@alt)!='']")?.Count > 0;
            // A link is empty only if it has no text, no aria-label, no title and no descendant
            // image with non-blank alt.
            if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(ariaLabel) && string.IsNullOrEmpty(titleAttr) && !hasImgChild)
                emptyLinks++;
        }
        facts.EmptyLinksCount = emptyLinks;

        // Inputs without a type attribute are included, and the type comparisons are
        // case-sensitive.
        var formFields = doc.DocumentNode.SelectNodes("//input[not(@type='hidden') and not(@type='submit') and not(@type='button') and not(@type='image')] | //select | //textarea") ?? new HtmlNodeCollection(null);
        int fieldsWithoutLabels = 0;
        foreach (var field in formFields)
        {
            string id = field.GetAttributeValue("id", "").Trim();
            string ariaLabel = field.GetAttributeValue("aria-label", "").Trim();
            string ariaLabelledby = field.GetAttributeValue("aria-labelledby", "").Trim();
            string placeholder = field.GetAttributeValue("placeholder", "").Trim();
            var ancestorLabel = field.Ancestors("label").FirstOrDefault();

            bool hasLabel = !string.IsNullOrEmpty(ariaLabel) || !string.IsNullOrEmpty(ariaLabelledby) || ancestorLabel != null;
            if (!hasLabel && !string.IsNullOrEmpty(id))
            {
                // The whole document is searched for label[for=id], once for each field that lacks
                // any other label.
                var explicitLabel = doc.DocumentNode.Descendants("label").FirstOrDefault(l => l.GetAttributeValue("for", "") == id);
                if (explicitLabel != null) hasLabel = true;
            }

            // A placeholder is accepted in place of a label.
            if (!hasLabel && string.IsNullOrEmpty(placeholder))
                fieldsWithoutLabels++;
        }
        facts.FormsWithoutLabels = fieldsWithoutLabels;

        // Author / E-A-T signals
        foreach (var lnk in linkNodes)
        {
            var href = lnk.GetAttributeValue("href", "").ToLowerInvariant();
            var txt = lnk.InnerText?.Trim().ToLowerInvariant() ?? "";
            // Each flag is set by the first matching link and then stays set. The href is
            // lowercased, so "/About-Us" matches. Any anchor text containing "privacy" or "terms"
            // qualifies.
            if (!facts.HasAboutPageLink && (href.Contains("/about") || txt.Contains("about us") || txt.Equals("about"))) facts.HasAboutPageLink = true;
            if (!facts.HasContactPageLink && (href.Contains("/contact") || txt.Contains("contact us") || txt.Equals("contact"))) facts.HasContactPageLink = true;
            if (!facts.HasPrivacyPolicyLink && (href.Contains("/privacy") || txt.Contains("privacy policy") || txt.Contains("privacy"))) facts.HasPrivacyPolicyLink = true;
            if (!facts.HasTermsLink && (href.Contains("/terms") || txt.Contains("terms of service") || txt.Contains("terms of use") || txt.Contains("terms & conditions") || txt.Contains("terms"))) facts.HasTermsLink = true;
        }

        // A present but empty author meta yields "" and ends the chain. Later sources are tried
        // only when the earlier element is absent.
        var authorMeta = doc.DocumentNode.SelectSingleNode("//meta[@name='author']")?.GetAttributeValue("content", "")?.Trim()
                         ?? doc.DocumentNode.SelectSingleNode("//meta[@property='article:author']")?.GetAttributeValue("content", "")?.Trim()
                         ?? doc.DocumentNode.SelectSingleNode("//*[@rel='author']")?.InnerText?.Trim()
                         ?? "";
        if (!string.IsNullOrEmpty(authorMeta))
        {
            facts.HasAuthorInfo = true;
            facts.AuthorName = authorMeta;
        }
        else if (schemaTypes.Contains("Person") || schemaTypes.Contains("Author") || html.Contains("\"author\":"))
        {
            facts.HasAuthorInfo = true;
        }

        // Featured snippet answer extraction — first paragraph
        var firstParaNode = doc.DocumentNode.SelectSingleNode("//main//p")
                            ?? doc.DocumentNode.SelectSingleNode("//article//p")
                            ?? doc.DocumentNode.SelectSingleNode("//div[contains(@class,'content')]//p")
                            ?? doc.DocumentNode.SelectSingleNode("//p");
        // Whitespace runs collapse before entities are decoded, so "Fish &amp;\n chips" becomes
        // "Fish & chips".
        facts.FirstParagraphText = firstParaNode != null ? HtmlEntity.DeEntitize(Regex.Replace(firstParaNode.InnerText, @"\s+", " ").Trim()) : "";

        // Content Intelligence signals: Boilerplate Noise Ratio & Hreflang validation
        facts.BoilerplateRatio = ContentIntelligenceService.CalculateBoilerplateRatio(html, facts.WordCount);
        var (hreflangTags, hreflangIssue, hreflangDetail) = ContentIntelligenceService.AnalyzeHreflang(doc, finalUrl);
        facts.HreflangTags = hreflangTags;
        facts.HasHreflangIssue = hreflangIssue;
        facts.HreflangDetail = hreflangDetail;

        // Crawl Budget detection: scripts/stylesheets disallowed by robots.txt
        if (ActiveRobotsRules.HasRules)
        {
            var disallowedAssets = new List<string>();
            foreach (var script in allExternalScripts)
            {
                var src = script.GetAttributeValue("src", "").Trim();
                if (!string.IsNullOrEmpty(src) && Uri.TryCreate(baseUri, src, out var u) && IsSameSiteHost(u.Host, baseUri.Host) && ActiveRobotsRules.IsDisallowed(u.PathAndQuery))
                    disallowedAssets.Add(u.PathAndQuery);
            }
            foreach (var style in allExternalStyles)
            {
                var href = style.GetAttributeValue("href", "").Trim();
                if (!string.IsNullOrEmpty(href) && Uri.TryCreate(baseUri, href, out var u) && IsSameSiteHost(u.Host, baseUri.Host) && ActiveRobotsRules.IsDisallowed(u.PathAndQuery))
                    disallowedAssets.Add(u.PathAndQuery);
            }
            facts.DisallowedInternalResourcesCount = disallowedAssets.Count;
            facts.DisallowedResources = disallowedAssets;
        }

        // Every section fills its own fields, so the same instance carries all collected signals
        // back to the caller.
        return facts;
    }
}
}
