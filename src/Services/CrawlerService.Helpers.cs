/*
 * Helpers for a site crawler that grade issue names into severities, check JSON-LD structured
 * data, count the words in a page's main content and read HTTP response bodies into text.
 * GetIssueSeverity is public and stateless, and the others are private static helpers.
 * ValidateJsonLdNode calls itself on nested arrays and @graph contents.
 * ExtractMainContentWordCount relies on CollectText to walk the HTML tree. ReadResponseStringAsync
 * decompresses and decodes a response on its own, and the two static collections at the end are
 * shared read-only data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace SEOTool.Services
{
    public partial class CrawlerService
    {
        /// <summary>
        /// Matching is by substring, and the Critical list is checked before the Warning list, so a
        /// name that fits both is Critical. For example, "Broken internal link (404)" is Critical,
        /// "Duplicate title tags" is Warning and "Long URL" is Notice.
        /// </summary>
        public static string GetIssueSeverity(string issueName)
        {
            // Null, empty or whitespace-only names never reach the keyword lists.
            if (string.IsNullOrWhiteSpace(issueName)) return "Notice";
            // Lowering with the invariant culture lets the lowercase keywords match any
            // capitalisation the caller uses.
            var n = issueName.ToLowerInvariant();

            // 🔴 Critical — breaks crawling, indexing, or page discovery
            if (n.Contains("404") || n.Contains("410") || n.Contains("500")
                || n.Contains("5xx") || n.Contains("fetch error") || n.Contains("dead url")
                || n.Contains("broken internal link")
                || n.Contains("missing title tag") || n.Contains("missing title")
                || n.Contains("missing h1") || n.Contains("noindex")
                || n.Contains("mixed content") || n.Contains("not using https")
                || n.Contains("missing viewport") || n.Contains("redirect loop")
                || n.Contains("canonical url conflict") || n.Contains("insecure canonical tag")
                || n.Contains("largest contentful paint") || n.Contains("poor lcp") || n.Contains("lcp > 2.5")
                || n.Contains("exclusively via js") || n.Contains("rendering timeout")
                || n.Contains("rate limited"))
                return "Critical";

            // 🟡 Warning — measurably impacts SEO quality
            if (n.Contains("duplicate title") || n.Contains("duplicate meta")
                || n.Contains("missing meta description") || n.Contains("multiple h1")
                || n.Contains("thin content") || n.Contains("duplicate page content")
                || n.Contains("orphan page") || n.Contains("deep page")
                || n.Contains("slow load") || n.Contains("missing alt text")
                || n.Contains("no compression") || n.Contains("render-blocking")
                || n.Contains("ttfb") || n.Contains("layout shift") || n.Contains("cls >")
                || n.Contains("payload exceeds") || n.Contains("malformed json-ld")
                || n.Contains("heading hierarchy") || n.Contains("pagination page has duplicate")
                || n.Contains("link to redirect") || n.Contains("broken external link")
                || n.Contains("not found in sitemap") || n.Contains("missing from sitemap")
                || n.Contains("orphan in sitemap") || n.Contains("missing canonical tag")
                || n.Contains("relative canonical tag") || n.Contains("schema validation")
                || n.Contains("json-ld validation") || n.Contains("disallowed internal resource")
                || n.Contains("client-side spa") || n.Contains("only via javascript")
                || n.Contains("console errors") || n.Contains("only one inbound link")
                || n.Contains("weak internal linking") || n.Contains("low text-to-html")
                || n.Contains("text-to-html ratio") || n.Contains("parameter duplicate") || n.Contains("canonical conflict")
                || n.Contains("hsts") || n.Contains("csp") || n.Contains("x-frame-options") || n.Contains("x-content-type-options"))
                return "Warning";

            // Any name that matches no keyword in either list falls through to the lowest
            // severity.
            return "Notice";
        }

        /// <summary>
        /// Every run of whitespace, including newlines and tabs, becomes one space and the ends are
        /// trimmed, so "  a\n\t b " gives "a b". A null input gives an empty string.
        /// </summary>
        private static string CleanText(string raw)
        {
            return Regex.Replace(raw ?? "", @"\s+", " ").Trim();
        }

        /// <summary>
        /// Problems are appended to the caller's list as messages rather than thrown. Arrays are
        /// checked element by element, and values that are neither arrays nor objects are ignored.
        /// </summary>
        private static void ValidateJsonLdNode(JsonElement el, List<string> errors)
        {
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray()) ValidateJsonLdNode(item, errors);
                return;
            }
            if (el.ValueKind != JsonValueKind.Object) return;

            // Validate @context
            if (!el.TryGetProperty("@context", out var ctx) || ctx.ValueKind == JsonValueKind.Null
                || (ctx.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(ctx.GetString())))
                errors.Add("JSON-LD validation: missing @context");
            else if (!(ctx.ValueKind == JsonValueKind.String ? ctx.GetString()! : ctx.GetRawText()).Contains("schema.org", StringComparison.OrdinalIgnoreCase))
                errors.Add($"JSON-LD validation: @context '{(ctx.ValueKind == JsonValueKind.String ? ctx.GetString() : ctx.GetRawText())}' doesn't reference schema.org");

            // Validate @type
            if (!el.TryGetProperty("@type", out var typeProp))
            {
                // A node with no @type but with @graph is treated as a container. Its graph is
                // validated into a separate list, and the "missing @context" messages are dropped
                // because graph members take their context from the enclosing object.
                if (el.TryGetProperty("@graph", out var graph))
                {
                    var inner = new List<string>();
                    ValidateJsonLdNode(graph, inner);
                    // The filter compares whole messages exactly, so only the plain
                    // missing-context text is removed and schema.org mismatches still come
                    // through.
                    errors.AddRange(inner.Where(e => e != "JSON-LD validation: missing @context"));
                    return;
                }
                errors.Add("JSON-LD validation: missing @type");
                return;
            }

            // For an array @type, the first non-empty string is used, so ["Thing","Product"] gives
            // "Thing" and the Product checks are skipped. A non-string, non-array @type gives "".
            var type = typeProp.ValueKind == JsonValueKind.Array
                ? (typeProp.EnumerateArray().Select(t => t.ValueKind == JsonValueKind.String ? t.GetString() : null).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "")
                : typeProp.ValueKind == JsonValueKind.String ? typeProp.GetString() ?? "" : "";
            // The comparison ignores case, but messages keep the original spelling of the type.
            // Types not listed here get no property checks.
            switch (type.ToLowerInvariant())
            {
                case "article":
                case "newsarticle":
                case "blogposting":
                    // These checks test only that a property is present, so a null or empty value
                    // counts as present.
                    if (!el.TryGetProperty("headline", out _)) errors.Add($"JSON-LD {type}: missing 'headline'");
                    if (!el.TryGetProperty("author", out _)) errors.Add($"JSON-LD {type}: missing 'author'");
                    if (!el.TryGetProperty("datePublished", out _)) errors.Add($"JSON-LD {type}: missing 'datePublished'");
                    break;
                case "product":
                    if (!el.TryGetProperty("name", out _)) errors.Add("JSON-LD Product: missing 'name'");
                    if (!el.TryGetProperty("offers", out _)) errors.Add("JSON-LD Product: missing 'offers'");
                    break;
                case "breadcrumblist":
                    if (!el.TryGetProperty("itemListElement", out _)) errors.Add("JSON-LD BreadcrumbList: missing 'itemListElement'");
                    break;
                case "faqpage":
                    if (!el.TryGetProperty("mainEntity", out _)) errors.Add("JSON-LD FAQPage: missing 'mainEntity'");
                    break;
                case "organization":
                case "localbusiness":
                    if (!el.TryGetProperty("name", out _)) errors.Add($"JSON-LD {type}: missing 'name'");
                    if (!el.TryGetProperty("url", out _)) errors.Add($"JSON-LD {type}: missing 'url'");
                    break;
            }
        }

        private static int ExtractMainContentWordCount(HtmlDocument doc)
        {
            var skipTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "script", "style", "noscript",
                "nav", "header", "footer", "aside",
                "form", "button", "select", "option",
                "iframe", "svg", "canvas"
            };

            // If the document has no body element, the html element is used, and failing that the
            // document root.
            var body = doc.DocumentNode.SelectSingleNode("//body") ?? (doc.DocumentNode.SelectSingleNode("//html") ?? doc.DocumentNode);
            var sb = new StringBuilder();
            CollectText(body, skipTags, sb);

            var clean = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // A page with no collected text returns 0 without running the word regex.
            if (clean.Length == 0) return 0;
            return Regex.Matches(clean, @"\b[A-Za-z]{2,}\b").Count;
        }

        /// <summary>
        /// When a node's tag is in the skip set, its whole subtree is pruned. Text nodes are named
        /// "#text", so they never match. Comment nodes are neither text nor parents, so they add
        /// nothing.
        /// </summary>
        private static void CollectText(HtmlNode node, HashSet<string> skipTags, StringBuilder sb)
        {
            if (node == null) return;
            if (skipTags.Contains(node.Name)) return;

            if (node.NodeType == HtmlNodeType.Text)
            {
                // Entities are decoded before the text is kept, so "&amp;" becomes "&" and
                // "&nbsp;" becomes a space-like character that later whitespace collapsing
                // absorbs.
                var txt = HtmlEntity.DeEntitize(node.InnerText);
                if (!string.IsNullOrWhiteSpace(txt))
                    sb.Append(' ').Append(txt.Trim());
                // A space is put before each fragment so that text from neighbouring elements,
                // such as two table cells, does not join into one word.
                return;
            }

            foreach (var child in node.ChildNodes)
                CollectText(child, skipTags, sb);
        }

        /// <summary>
        /// Read an HTTP response into a string, decompressing it according to the declared content encoding
        /// and decoding it with the declared charset (UTF-8 when missing or unknown).
        /// </summary>
        private static async Task<string> ReadResponseStringAsync(HttpResponseMessage response)
        {
            // If anything fails, such as an invalid compressed stream, the fallback read is tried,
            // and if that also fails the result is an empty string.
            try
            {
                var encoding = response.Content.Headers.ContentEncoding;
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                // If server claims gzip/br/deflate, use the appropriate decompressor
                Stream readableStream = stream;
                // Only one decompressor is applied, chosen in the order gzip, br, deflate,
                // whatever order the header lists them in.
                if (encoding.Any(e => e.Equals("gzip", StringComparison.OrdinalIgnoreCase)))
                    readableStream = new GZipStream(stream, CompressionMode.Decompress);
                else if (encoding.Any(e => e.Equals("br", StringComparison.OrdinalIgnoreCase)))
                    readableStream = new BrotliStream(stream, CompressionMode.Decompress);
                else if (encoding.Any(e => e.Equals("deflate", StringComparison.OrdinalIgnoreCase)))
                    readableStream = new DeflateStream(stream, CompressionMode.Decompress);

                // Determine the correct encoding for the charset
                var charSet = response.Content.Headers.ContentType?.CharSet;
                Encoding textEncoding;
                try
                {
                    // Encoding.GetEncoding throws for charset names it does not recognise, and the
                    // catch turns that into UTF-8.
                    textEncoding = string.IsNullOrEmpty(charSet) ? Encoding.UTF8 : Encoding.GetEncoding(charSet);
                }
                catch
                {
                    textEncoding = Encoding.UTF8;
                }

                // The StreamReader is created with leaveOpen false, so disposing it also disposes
                // the decompressor and the underlying content stream.
                using (readableStream)
                using (var reader = new StreamReader(readableStream, textEncoding, detectEncodingFromByteOrderMarks: true, bufferSize: 8192, leaveOpen: false))
                {
                    var sb = new StringBuilder(16384);
                    var buffer = new char[8192];
                    int read;
                    int totalRead = 0;
                    // The cap counts decoded characters, not bytes.
                    const int MaxRead = 5 * 1024 * 1024; // 5 MB cap

                    // The size check runs after each append, so the text can go past the cap by up
                    // to 8191 characters before the loop stops.
                    while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        sb.Append(buffer, 0, read);
                        totalRead += read;
                        if (totalRead >= MaxRead) break;
                    }

                    // Text past the cap is dropped without any marker, so callers cannot tell a
                    // long page from a truncated one.
                    return sb.ToString();
                }
            }
            catch
            {
                // Fallback: just try reading as string
                try { return await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { return ""; }
            }
        }

        /// <summary>
        /// This is a single static instance with case-insensitive comparison, so anything added to
        /// it would be seen by every user.
        /// </summary>
        private static readonly HashSet<string> EmptyUrlSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are lowercase extensions with a leading dot, covering images, documents and
        /// archives, audio and video, stylesheets and scripts, icons and web fonts.
        /// </summary>
        private static readonly string[] _skipExtensions = {
            ".jpg", ".jpeg", ".png", ".gif", ".svg", ".webp", ".avif",
            ".pdf", ".zip", ".gz", ".mp4", ".mp3", ".avi", ".mov",
            ".css", ".js", ".ico", ".woff", ".woff2", ".ttf", ".eot"
        };
    }
}
