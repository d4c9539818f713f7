/*
 * Renders an audit result as one self-contained HTML page with inline CSS, and can write that page
 * to disk. GenerateHtmlGuide writes a header with the domain and local generation time, an
 * optional score card, and an ordered list of action items. Each item appears only when its count
 * or flag shows a problem. SaveGuide calls the generator and saves the text. When no check fires,
 * the list stays empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using SEOTool.Models;

namespace SEOTool.Services
{
    public static class SeoGuideExportService
    {
        /// <summary>
        /// summary and siteInfo may be null, which drops their card or items. pages is read with no
        /// null check, so it must be a list, though it may be empty.
        /// </summary>
        public static string GenerateHtmlGuide(string siteUrl, AuditSummary summary, SiteInfo siteInfo, IList<SiteAuditResult> pages)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\"/>");
            sb.AppendLine("<title>SEO Action Plan &amp; Best Practices Guide</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; margin: 40px; color: #1e293b; background: #f8fafc; line-height: 1.6; }");
            sb.AppendLine(".container { max-width: 900px; margin: 0 auto; background: #ffffff; padding: 40px; border-radius: 12px; box-shadow: 0 4px 6px -1px rgba(0,0,0,0.1); }");
            sb.AppendLine("h1 { color: #0f172a; margin-bottom: 8px; }");
            sb.AppendLine(".subtitle { color: #64748b; font-size: 1.1em; margin-bottom: 24px; }");
            sb.AppendLine(".card { border: 1px solid #e2e8f0; border-radius: 8px; padding: 20px; margin-bottom: 20px; }");
            sb.AppendLine(".badge { display: inline-block; padding: 4px 10px; border-radius: 9999px; font-weight: 600; font-size: 0.8em; }");
            sb.AppendLine(".badge-crit { background: #fee2e2; color: #991b1b; }");
            sb.AppendLine(".badge-warn { background: #fef3c7; color: #92400e; }");
            sb.AppendLine(".badge-ok { background: #dcfce7; color: #166534; }");
            sb.AppendLine("ol { padding-left: 20px; }");
            sb.AppendLine("li { margin-bottom: 12px; }");
            sb.AppendLine("code { background: #f1f5f9; padding: 2px 6px; border-radius: 4px; font-family: monospace; font-size: 0.9em; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");
            sb.AppendLine($"<h1>SEO Action Plan &amp; Audit Guide</h1>");
            // DateTime.Now stamps the machine's local time, not UTC, at minute precision.
            sb.AppendLine($"<p class=\"subtitle\">Target Domain: <strong>{siteUrl}</strong> | Generated on {DateTime.Now:yyyy-MM-dd HH:mm}</p>");

            if (summary != null)
            {
                sb.AppendLine("<div class=\"card\">");
                sb.AppendLine("<h3>Audit Overview</h3>");
                sb.AppendLine($"<p>Overall Health Score: <strong>{summary.OverallScore}/100</strong></p>");
                // The three counts sit side by side as coloured pills, using the badge classes
                // defined in the style block.
                sb.AppendLine($"<p><span class=\"badge badge-crit\">Critical: {summary.CriticalCount}</span> &nbsp; " +
                              $"<span class=\"badge badge-warn\">Warnings: {summary.WarningCount}</span> &nbsp; " +
                              $"<span class=\"badge badge-ok\">Passed: {summary.OkCount}</span></p>");
                sb.AppendLine("</div>");
            }

            // Items follow a fixed order: site files, then duplicate titles and metas, then
            // page-level problems. The ol element numbers them.
            sb.AppendLine("<h2>Action Items &amp; Recommendations</h2>");
            sb.AppendLine("<ol>");

            // Check Global Site Files
            if (siteInfo != null)
            {
                // Only a missing file produces an item; an existing robots.txt or sitemap adds
                // nothing.
                if (!siteInfo.RobotsExists)
                    sb.AppendLine("<li><strong>Create Robots.txt:</strong> No robots.txt was detected. Deploy a standard robots.txt to guide search engine crawlers properly.</li>");
                if (!siteInfo.SitemapExists)
                    sb.AppendLine("<li><strong>Submit XML Sitemap:</strong> No sitemap found. Create an XML sitemap and reference it in your robots.txt.</li>");
            }

            if (summary != null)
            {
                // The duplicate counts come precomputed on the summary, so these items need a
                // summary even when pages are supplied.
                if (summary.DuplicateTitleCount > 0)
                    sb.AppendLine($"<li><strong>Fix Duplicate Page Titles:</strong> Found {summary.DuplicateTitleCount} pages sharing identical titles. Ensure every page has a unique, descriptive title tag (50-60 chars).</li>");

                if (summary.DuplicateMetaCount > 0)
                    sb.AppendLine($"<li><strong>Fix Duplicate Meta Descriptions:</strong> Found {summary.DuplicateMetaCount} pages with duplicate meta descriptions. Write distinct 120-160 character summaries for each page.</li>");
            }

            // Broken links and missing alt texts are sums of per-page counts, while orphans and
            // mixed content count pages. So three pages with 2 broken links each report 6, but
            // three orphan pages report 3.
            int totalBrokenLinks = pages.Sum(p => p.BrokenInternalLinks);
            if (totalBrokenLinks > 0)
                sb.AppendLine($"<li><strong>Fix Broken Internal Links:</strong> Detected {totalBrokenLinks} broken internal link references. Update or remove dead links to prevent crawl budget waste.</li>");

            int orphanCount = pages.Count(p => p.IsOrphan);
            if (orphanCount > 0)
                sb.AppendLine($"<li><strong>Link Orphan Pages:</strong> Found {orphanCount} orphan pages that have no internal links pointing to them. Add internal links from relevant parent or category pages.</li>");

            int imagesMissingAlt = pages.Sum(p => p.ImagesMissingAlt);
            if (imagesMissingAlt > 0)
                sb.AppendLine($"<li><strong>Add Missing Image Alt Attributes:</strong> {imagesMissingAlt} images lack alt attributes. Provide descriptive alt text for accessibility and image search rankings.</li>");

            int mixedContentCount = pages.Count(p => p.HasMixedContent);
            if (mixedContentCount > 0)
                sb.AppendLine($"<li><strong>Resolve Mixed Content:</strong> {mixedContentCount} pages load insecure HTTP assets over HTTPS. Update all image/script/CSS URLs to HTTPS.</li>");

            sb.AppendLine("</ol>");
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        public static void SaveGuide(string filePath, string siteUrl, AuditSummary summary, SiteInfo siteInfo, IList<SiteAuditResult> pages)
        {
            var html = GenerateHtmlGuide(siteUrl, summary, siteInfo, pages);
            // File.WriteAllText replaces any existing file. Encoding.UTF8 writes a byte-order mark
            // before the text, which matches the page's utf-8 meta tag.
            File.WriteAllText(filePath, html, Encoding.UTF8);
        }
    }
}
