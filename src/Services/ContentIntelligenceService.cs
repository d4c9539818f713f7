using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace SEOTool.Services
{
    /// <summary>
    /// Content signals the crawler adds to each page: how much of the page's text is boilerplate
    /// (navigation, header, footer and the like) and whether its hreflang annotations hold up.
    /// </summary>
    public static class ContentIntelligenceService
    {
        /// <summary>
        /// The share of the page's visible words (0–100 %) that lie outside the main content, given
        /// the main content's word count. A page without visible words gives 0.
        /// </summary>
        public static double CalculateBoilerplateRatio(string html, int wordCount)
        {
            if (string.IsNullOrEmpty(html)) return 0;
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            var text = string.Join(" ", body.DescendantsAndSelf()
                .Where(n => n.NodeType == HtmlNodeType.Text && !n.Ancestors().Any(a => a.Name is "script" or "style" or "noscript"))
                .Select(n => HtmlEntity.DeEntitize(n.InnerText)));
            int totalWords = Regex.Matches(text, @"\b[A-Za-z]{2,}\b").Count;
            if (totalWords == 0) return 0;
            return Math.Round(Math.Clamp((totalWords - wordCount) * 100.0 / totalWords, 0, 100), 1);
        }

        /// <summary>
        /// Reads the page's &lt;link rel="alternate" hreflang&gt; tags. Returns them as "lang → URL"
        /// lines, and an issue when a tag has no valid language code, a relative URL, a language
        /// given twice, or when the set has no tag pointing back at the page itself.
        /// </summary>
        public static (string tags, bool issue, string detail) AnalyzeHreflang(HtmlDocument doc, string finalUrl)
        {
            var nodes = doc?.DocumentNode.SelectNodes("//link[@hreflang]");
            if (nodes == null || nodes.Count == 0) return ("", false, "");

            var entries = nodes.Select(n => (lang: n.GetAttributeValue("hreflang", "").Trim(), href: n.GetAttributeValue("href", "").Trim())).ToList();
            var problems = new List<string>();
            foreach (var (lang, href) in entries)
            {
                if (!lang.Equals("x-default", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(lang, @"^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{2,4})?$"))
                    problems.Add($"invalid language code '{lang}'");
                if (!Uri.TryCreate(href, UriKind.Absolute, out _))
                    problems.Add($"relative or missing URL for '{lang}'");
            }
            foreach (var dup in entries.GroupBy(e => e.lang, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                problems.Add($"'{dup.Key}' given {dup.Count()} times");
            if (!entries.Any(e => e.href.TrimEnd('/').Equals((finalUrl ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
                problems.Add("no self-referencing hreflang tag");

            string tags = string.Join("\n", entries.Select(e => $"{e.lang} → {e.href}"));
            return (tags, problems.Count > 0, problems.Count > 0 ? "Hreflang issue: " + string.Join("; ", problems) : "");
        }
    }
}
