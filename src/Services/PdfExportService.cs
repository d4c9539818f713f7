/*
 * Builds dark-themed A4 PDF reports from SEO audit results with iText: a one-page report for a
 * single URL and a multi-section report for a whole site audit. The public Export methods pass a
 * suggested file name, file filter and title to ExportWorkflowService, along with a callback that
 * runs the matching Generate method inside Task.Run. The Generate methods can also be called
 * directly with a target path. Each generator opens a PdfDocument over a new file, registers
 * DarkBg so every page starts with a full-page fill, adds paragraphs and tables top to bottom, and
 * then closes the document to finish the file. All text goes through P, which runs SafeText so
 * that only printable ASCII, line breaks and tabs reach the PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using SEOTool.Models;
using Path = System.IO.Path;
using TextAlignment = iText.Layout.Properties.TextAlignment;

namespace SEOTool.Services;

public static class PdfExportService
{
    /// <summary>
    /// Shared palette for every builder below. Bg is the page fill painted by DarkBg and also the
    /// even-row fill in DataTable, Card fills most cells, and the remaining colours mark status
    /// according to the thresholds in each generator.
    /// </summary>
    static readonly DeviceRgb Bg     = new(15,  17,  23);
    static readonly DeviceRgb Card   = new(30,  33,  48);
    static readonly DeviceRgb Accent = new(0,  212, 255);
    static readonly DeviceRgb White  = new(255,255, 255);
    static readonly DeviceRgb Gray   = new(139,143, 168);
    static readonly DeviceRgb Red    = new(255, 71,  87);
    static readonly DeviceRgb Orange = new(255,165,   2);
    static readonly DeviceRgb Blue   = new(55,  66, 250);
    static readonly DeviceRgb Green  = new(46, 213, 115);
    static readonly DeviceRgb Row2   = new(20,  23,  36);

    /// <summary>
    /// Page-start handler that paints a solid rectangle over the whole page. Because it runs before
    /// any layout content lands on the page, all text and tables are drawn over the dark fill;
    /// without it the pages stay white and the White text becomes invisible.
    /// </summary>
    class DarkBg : IEventHandler
    {
        readonly DeviceRgb _bg;
        public DarkBg(DeviceRgb bg) => _bg = bg;
        public void HandleEvent(Event e)
        {
            // The cast is safe only because the handler is registered for
            // PdfDocumentEvent.START_PAGE and for nothing else.
            var ev = (PdfDocumentEvent)e;
            var sz = ev.GetPage().GetPageSize();
            // The rectangle starts at the origin and uses the page's own width and height, so it
            // covers any page size, not just A4.
            new iText.Kernel.Pdf.Canvas.PdfCanvas(ev.GetPage())
                .SetFillColor(_bg)
                .Rectangle(0, 0, sz.GetWidth(), sz.GetHeight())
                .Fill();
        }
    }

    // -- Single Page PDF export --------------------------------------------
    public static void ExportSinglePageReport(SiteAuditResult r)
    {
        // A null result starts no export and shows no message.
        if (r is null) return;
        // The task is discarded, so this method returns at once. The suggested name combines the
        // sanitised URL with a minute-resolution local timestamp, so two exports of one URL in the
        // same minute suggest the same name.
        _ = ExportWorkflowService.ExecuteExportAsync(
            $"PageReport_{Sanitise(r.Url)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
            ".pdf",
            "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            "Single Page PDF Report",
            async (targetPath, progress) =>
            {
                // The synchronous iText work runs on a thread-pool thread rather than on the
                // caller's thread.
                await Task.Run(() =>
                {
                    GenerateSinglePagePdf(targetPath, r);
                });
            });
    }

    public static void GenerateSinglePagePdf(string targetPath, SiteAuditResult r)
    {
        // FileMode.Create overwrites an existing file. The stream is owned by the PdfWriter, and
        // the file is only complete once doc.Close at the end of this method has run.
        var pdf = new PdfDocument(new PdfWriter(new FileStream(targetPath, FileMode.Create)));
        // The handler is registered before the Document is created and before anything is added,
        // so the first page already gets the background.
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, new DarkBg(Bg));
        var doc = new Document(pdf, PageSize.A4);
        doc.SetMargins(30, 30, 30, 30);

        // Header bar
        var hdr = new Table(UnitValue.CreatePercentArray(new[] { 1f })).UseAllAvailableWidth();
        // A one-column table holding one padded cell serves as a full-width title banner.
        hdr.AddCell(Cell().Add(P("SEO PAGE REPORT", 18, true, White))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(16)
            .SetTextAlignment(TextAlignment.CENTER));
        doc.Add(hdr);

        doc.Add(P(r.Url, 9, false, Accent).SetMarginTop(8).SetMarginBottom(2));
        doc.Add(P($"Generated: {DateTime.Now:dd MMMM yyyy, HH:mm}", 8, false, Gray).SetMarginBottom(12));

        // Score cards row
        var scoreColor = r.HealthScore >= 80 ? Green : r.HealthScore >= 60 ? Orange : Red;
        // Severity matches by exact string: "Critical" gives red, "Warning" orange and "OK" green;
        // null or any other value, such as "Notice", gives gray.
        var sevColor   = r.Severity == "Critical" ? Red : r.Severity == "Warning" ? Orange :
                         r.Severity == "OK" ? Green : Gray;

        // The table has four equal columns, so the four PageScoreCard calls below fill exactly one
        // row.
        var scoreTable = new Table(UnitValue.CreatePercentArray(new[] { 1f, 1f, 1f, 1f })).UseAllAvailableWidth().SetMarginBottom(14);
        // HealthScore is green at 80 or more, orange from 60 to 79 and red below 60; for example,
        // 72 gives orange.
        PageScoreCard(scoreTable, "HEALTH",   $"{r.HealthScore}/100", scoreColor);
        PageScoreCard(scoreTable, "SEVERITY", r.Severity ?? "-",      sevColor);
        // Only status 200 is green, so a 301 or a 404 both show red. On the next line, a load time
        // over 3 seconds turns orange, so 3.00 is still green.
        PageScoreCard(scoreTable, "HTTP",     r.StatusCode.ToString(), r.StatusCode == 200 ? Green : Red);
        PageScoreCard(scoreTable, "LOAD",     $"{r.LoadTime:F2}s",     r.LoadTime > 3 ? Orange : Green);
        doc.Add(scoreTable);

        // ON-PAGE SEO section
        PageSection(doc, "ON-PAGE SEO");
        // Each PageRow call adds a label cell and a value cell, which fill one row of the
        // two-column PageTable.
        var onPage = PageTable();
        PageRow(onPage, "Title",       r.Title,                          White);
        // Title length is green only from 35 to 65 characters inclusive; 30 or 70 gives orange.
        PageRow(onPage, "Title Length", $"{r.TitleLength} chars",         r.TitleLength < 35 || r.TitleLength > 65 ? Orange : Green);
        PageRow(onPage, "Meta Desc",   r.MetaDescription,                White);
        // Meta length is orange when missing (0) or over 160 characters; 120 gives green.
        PageRow(onPage, "Meta Length", $"{r.MetaLength} chars",           r.MetaLength == 0 || r.MetaLength > 160 ? Orange : Green);
        PageRow(onPage, "Dup Title",   r.HasDuplicateTitle ? "[!] Yes" : "[OK] No",  r.HasDuplicateTitle ? Orange : Green);
        PageRow(onPage, "Dup Meta",    r.HasDuplicateMeta  ? "[!] Yes" : "[OK] No",  r.HasDuplicateMeta  ? Orange : Green);
        doc.Add(onPage);

        // HEADINGS
        PageSection(doc, "HEADINGS");
        var headings = PageTable();
        // Exactly one H1 is green, none is red and two or more is orange. An empty heading text
        // prints "-".
        PageRow(headings, $"H1 ({r.H1Count})", string.IsNullOrEmpty(r.H1Texts) ? "-" : r.H1Texts, r.H1Count == 1 ? Green : r.H1Count == 0 ? Red : Orange);
        PageRow(headings, $"H2 ({r.H2Count})", string.IsNullOrEmpty(r.H2Texts) ? "-" : r.H2Texts, White);
        PageRow(headings, $"H3 ({r.H3Count})", string.IsNullOrEmpty(r.H3Texts) ? "-" : r.H3Texts, Gray);
        doc.Add(headings);

        // IMAGES & SCHEMA
        PageSection(doc, "IMAGES & SCHEMA");
        var imgSchema = PageTable();
        PageRow(imgSchema, "Images Total",  $"{r.ImagesTotal}",       White);
        PageRow(imgSchema, "Missing Alt",   $"{r.ImagesMissingAlt}",  r.ImagesMissingAlt > 0 ? Orange : Green);
        // This row takes its colour from the ImagesMissingAlt count rather than from the text, so
        // it matches the Missing Alt row above.
        PageRow(imgSchema, "Alt Issues",    string.IsNullOrEmpty(r.ImagesAltIssues) ? "None" : r.ImagesAltIssues, r.ImagesMissingAlt > 0 ? Orange : Green);
        PageRow(imgSchema, "Schema",        r.HasSchema ? "[OK] Yes" : "[X] No", r.HasSchema ? Green : Orange);
        PageRow(imgSchema, "Schema Types",  string.IsNullOrEmpty(r.SchemaTypes) ? "-" : r.SchemaTypes, White);
        doc.Add(imgSchema);

        // The JSON block appears only when there is non-whitespace schema text.
        if (!string.IsNullOrWhiteSpace(r.SchemaJson))
        {
            doc.Add(P("Schema JSON (LD+JSON):", 9, true, Accent).SetMarginTop(4).SetMarginBottom(2));
            // Text longer than 800 characters is cut to its first 800 and a marker line is added;
            // a 1,200-character blob prints 800 characters plus "... [truncated]".
            var schemaText = r.SchemaJson.Length > 800 ? r.SchemaJson[..800] + "\n... [truncated]" : r.SchemaJson;
            var jsonPara   = new Table(UnitValue.CreatePercentArray(new[] { 1f })).UseAllAvailableWidth().SetMarginBottom(12);
            jsonPara.AddCell(Cell().Add(P(schemaText, 7.5f, false, Green))
                .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(8));
            doc.Add(jsonPara);
        }

        // LINKS & CANONICAL
        PageSection(doc, "LINKS & CANONICAL");
        var links = PageTable();
        PageRow(links, "Internal Links",  $"{r.InternalLinks}",        White);
        PageRow(links, "External Links",  $"{r.ExternalLinks}",        White);
        PageRow(links, "Broken Internal", $"{r.BrokenInternalLinks}",  r.BrokenInternalLinks > 0 ? Red : Green);
        // An empty canonical reads "Not set" in orange. On the next line, IsSelfCanonical is
        // checked first, so a page flagged both self-canonical and conflicting shows "[OK] Yes".
        PageRow(links, "Canonical",       string.IsNullOrEmpty(r.CanonicalUrl) ? "Not set" : r.CanonicalUrl, string.IsNullOrEmpty(r.CanonicalUrl) ? Orange : White);
        PageRow(links, "Self-Canonical",  r.IsSelfCanonical ? "[OK] Yes" : r.HasCanonicalConflict ? "[!] Conflict" : "-", r.IsSelfCanonical ? Green : r.HasCanonicalConflict ? Red : Gray);
        PageRow(links, "Anchors",         string.IsNullOrEmpty(r.AnchorTextSummary) ? "-" : r.AnchorTextSummary, Gray);
        doc.Add(links);

        // PERFORMANCE
        PageSection(doc, "PERFORMANCE");
        var perf = PageTable();
        PageRow(perf, "Load Time",        $"{r.LoadTime:F2}s",         r.LoadTime > 3 ? Orange : Green);
        PageRow(perf, "Page Size",        r.PageSizeDisplay,            White);
        PageRow(perf, "HTTP Requests",    $"{r.HttpRequestCount}",      White);
        // With compression on, the encoding header is printed upper-cased, so "gzip" reads "[OK]
        // GZIP". Without a header it reads "[OK] Enabled".
        PageRow(perf, "Compression",      r.GzipEnabled ? $"[OK] {(string.IsNullOrEmpty(r.ContentEncodingHeader) ? "Enabled" : r.ContentEncodingHeader.ToUpper())}" : "[X] None detected", r.GzipEnabled ? Green : Orange);
        PageRow(perf, "Render Blocking",  r.HasRenderBlockingResources ? "[!] Yes" : "[OK] No", r.HasRenderBlockingResources ? Orange : Green);
        // Thin content appends " (thin)", so 180 words reads "180 (thin)" in orange.
        PageRow(perf, "Word Count",       $"{r.WordCount}{(r.IsThinContent ? " (thin)" : "")}", r.IsThinContent ? Orange : White);
        doc.Add(perf);

        // SECURITY & CRAWL
        PageSection(doc, "SECURITY & CRAWL");
        var sec = PageTable();
        PageRow(sec, "HTTPS",          r.IsHttps ? "[OK] Yes" : "[X] No", r.IsHttps ? Green : Red);
        PageRow(sec, "Mixed Content",  r.HasMixedContent ? "[!] Yes" : "[OK] No", r.HasMixedContent ? Orange : Green);
        PageRow(sec, "Viewport Meta",  r.HasViewportMeta ? "[OK] Yes" : "[X] No", r.HasViewportMeta ? Green : Orange);
        PageRow(sec, "Noindex",        r.IsNoIndex ? "[!] Yes" : "[OK] No", r.IsNoIndex ? Orange : Green);
        PageRow(sec, "In Sitemap",     r.InSitemap ? "[OK] Yes" : "[X] No", r.InSitemap ? Green : Orange);
        PageRow(sec, "Orphan Page",    r.IsOrphan ? "[!] Yes" : "[OK] No", r.IsOrphan ? Orange : Green);
        // The colour comes from RedirectCount, not from the chain text, so the two can disagree if
        // the model fills them inconsistently.
        PageRow(sec, "Redirect",       string.IsNullOrEmpty(r.RedirectChain) ? "None" : r.RedirectChain, r.RedirectCount > 0 ? Orange : Green);
        doc.Add(sec);

        // ── HTTP RESPONSE HEADERS ──────────────────────────────────────
        PageSection(doc, "HTTP RESPONSE HEADERS");

        PageSubSection(doc, "General");
        var httpHdrs = PageTable();
        // The "—" placeholder is non-ASCII, so SafeText removes it and a missing header prints as
        // an empty cell.
        PageRow(httpHdrs, "Date",          string.IsNullOrEmpty(r.DateHeader)        ? "—" : r.DateHeader,        White);
        PageRow(httpHdrs, "Age (CDN cache)", string.IsNullOrEmpty(r.AgeHeader)      ? "—" : r.AgeHeader,         White);
        PageRow(httpHdrs, "Server",        string.IsNullOrEmpty(r.ServerHeader)      ? "—" : r.ServerHeader,      White);
        PageRow(httpHdrs, "Content-Type",  string.IsNullOrEmpty(r.ContentTypeHeader) ? "—" : r.ContentTypeHeader, White);
        doc.Add(httpHdrs);

        PageSubSection(doc, "Caching");
        var cacheHdrs = PageTable();
        PageRow(cacheHdrs, "Cache-Control",  string.IsNullOrEmpty(r.CacheControlHeader)  ? "[!] Missing" : r.CacheControlHeader,  string.IsNullOrEmpty(r.CacheControlHeader)  ? Orange : Green);
        PageRow(cacheHdrs, "Pragma",         string.IsNullOrEmpty(r.PragmaHeader)          ? "—"          : r.PragmaHeader,          White);
        PageRow(cacheHdrs, "ETag",           string.IsNullOrEmpty(r.ETagHeader)            ? "—"          : r.ETagHeader,            White);
        PageRow(cacheHdrs, "Last-Modified",  string.IsNullOrEmpty(r.LastModifiedHeader)    ? "—"          : r.LastModifiedHeader,    White);
        PageRow(cacheHdrs, "Vary",           string.IsNullOrEmpty(r.VaryHeader)            ? "—"          : r.VaryHeader,            White);
        doc.Add(cacheHdrs);

        PageSubSection(doc, "Compression");
        var compHdrs = PageTable();
        // This row reads the same ContentEncodingHeader as the Compression row above, but it
        // judges only the header, not GzipEnabled.
        PageRow(compHdrs, "Content-Encoding", string.IsNullOrEmpty(r.ContentEncodingHeader) ? "[!] None" : r.ContentEncodingHeader.ToUpper(), string.IsNullOrEmpty(r.ContentEncodingHeader) ? Orange : Green);
        doc.Add(compHdrs);

        PageSubSection(doc, "Security Headers");
        var secHdrs = PageTable();
        PageRow(secHdrs, "Strict-Transport-Security", string.IsNullOrEmpty(r.StrictTransportSecurity) ? "[!] Missing" : r.StrictTransportSecurity, string.IsNullOrEmpty(r.StrictTransportSecurity) ? Orange : Green);
        PageRow(secHdrs, "X-Frame-Options",          string.IsNullOrEmpty(r.XFrameOptions)         ? "[!] Missing" : r.XFrameOptions,         string.IsNullOrEmpty(r.XFrameOptions)         ? Orange : Green);
        PageRow(secHdrs, "X-Content-Type-Options",   string.IsNullOrEmpty(r.XContentTypeOptions)   ? "[!] Missing" : r.XContentTypeOptions,   string.IsNullOrEmpty(r.XContentTypeOptions)   ? Orange : Green);
        PageRow(secHdrs, "X-XSS-Protection",         string.IsNullOrEmpty(r.XXssProtection)        ? "[!] Missing" : r.XXssProtection,        string.IsNullOrEmpty(r.XXssProtection)        ? Orange : Green);
        // For CSP and Permissions-Policy only their presence is reported; the policy text itself
        // is never printed, unlike the other security headers.
        PageRow(secHdrs, "Content-Security-Policy",  string.IsNullOrEmpty(r.ContentSecurityPolicy) ? "[!] Missing" : "[OK] Configured",          string.IsNullOrEmpty(r.ContentSecurityPolicy) ? Orange : Green);
        PageRow(secHdrs, "Permissions-Policy",       string.IsNullOrEmpty(r.PermissionsPolicy)     ? "[!] Missing" : "[OK] Configured",          string.IsNullOrEmpty(r.PermissionsPolicy)     ? Orange : Green);
        PageRow(secHdrs, "Referrer-Policy",          string.IsNullOrEmpty(r.ReferrerPolicy)        ? "[!] Missing" : r.ReferrerPolicy,             string.IsNullOrEmpty(r.ReferrerPolicy)        ? Orange : Green);
        PageRow(secHdrs, "X-DNS-Prefetch-Control",   string.IsNullOrEmpty(r.XDnsPrefetchControl)  ? "—"          : r.XDnsPrefetchControl,       White);
        doc.Add(secHdrs);

        // ISSUES
        PageSection(doc, "ISSUES FOUND");
        // A blank or whitespace-only Issues string becomes "No issues".
        var issuesText = string.IsNullOrWhiteSpace(r.Issues) ? "No issues" : r.Issues;
        var issuesTbl  = new Table(UnitValue.CreatePercentArray(new[] { 1f })).UseAllAvailableWidth().SetMarginBottom(16);
        // The issues text is green only when Severity is exactly "OK"; every other value,
        // including null, prints it in orange.
        issuesTbl.AddCell(Cell().Add(P(issuesText, 9, false, r.Severity == "OK" ? Green : Orange))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(10));
        doc.Add(issuesTbl);

        // Closing the Document flushes the layout, closes the PdfDocument and writer, and
        // completes the file on disk.
        doc.Close();
    }

    /// <summary>
    /// Section headings are 10pt bold accent text with a small top gap that separates them from the
    /// previous table.
    /// </summary>
    static void PageSection(Document doc, string title)
        => doc.Add(P(title, 10, true, Accent).SetMarginTop(8).SetMarginBottom(3));

    /// <summary>
    /// The "▸" prefix is non-ASCII, so after SafeText the subsection label begins with a single
    /// space.
    /// </summary>
    static void PageSubSection(Document doc, string title)
        => doc.Add(P($"▸ {title}", 8, true, Gray).SetMarginTop(6).SetMarginBottom(2));

    /// <summary>
    /// The label column takes 25% of the width and the value column 75%.
    /// </summary>
    static Table PageTable()
        => new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f }))
            .UseAllAvailableWidth().SetMarginBottom(10);

    /// <summary>
    /// Both cells share the Card fill with no borders, so the table reads as one solid block. Long
    /// values wrap inside the 75% column.
    /// </summary>
    static void PageRow(Table t, string label, string value, DeviceRgb valueColor)
    {
        t.AddCell(Cell().Add(P(label, 8.5f, true,  Gray))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(4));
        t.AddCell(Cell().Add(P(value, 8.5f, false, valueColor))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(4));
    }

    /// <summary>
    /// Both paragraphs sit in one cell, one above the other: a small gray label over a large
    /// coloured value.
    /// </summary>
    static void PageScoreCard(Table t, string label, string value, DeviceRgb col)
    {
        t.AddCell(Cell()
            .Add(P(label, 7f, true,  Gray).SetTextAlignment(TextAlignment.CENTER))
            .Add(P(value, 14f, true, col).SetTextAlignment(TextAlignment.CENTER))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER)
            .SetPaddingTop(8).SetPaddingBottom(8));
    }

    // -- Full Audit PDF report ----------------------------------------------
    public static void ExportAuditReport(
        IEnumerable<SiteAuditResult> results,
        AuditSummary summary,
        string siteUrl)
    {
        // Capture data immediately on UI thread before any Task.Run
        var list = results?.ToList() ?? new List<SiteAuditResult>();
        // When the list is empty, a message box is shown and no export is started.
        if (list.Count == 0)
        {
            MessageBox.Show("No audit data to export.\nRun a Site Audit first.",
                "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The list was materialised before this call, so the Task.Run callback works on that fixed
        // snapshot rather than on the caller's enumerable.
        _ = ExportWorkflowService.ExecuteExportAsync(
            $"SEOAudit_{Sanitise(siteUrl)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
            ".pdf",
            "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            "Full Audit PDF Report",
            async (targetPath, progress) =>
            {
                await Task.Run(() =>
                {
                    GenerateAuditPdf(targetPath, list, summary, siteUrl);
                });
            });
    }

    public static void GenerateAuditPdf(
        string targetPath,
        IEnumerable<SiteAuditResult> results,
        AuditSummary summary,
        string siteUrl)
    {
        // An existing List is reused as is, and any other sequence is materialised once. This
        // matters because the list is filtered three times and then walked again in DataTable.
        var list = results as List<SiteAuditResult> ?? results.ToList();

        var pdf = new PdfDocument(new PdfWriter(new FileStream(targetPath, FileMode.Create)));
        // As in the single-page report, the background handler must be in place before the
        // Document is created.
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, new DarkBg(Bg));
        var doc = new Document(pdf, PageSize.A4);
        doc.SetMargins(30, 30, 30, 30);

        // -- Cover page ------------------------------------------------
        BuildCoverPage(doc, summary, siteUrl);

        // -- Issues summary --------------------------------------------
        doc.Add(new AreaBreak(iText.Layout.Properties.AreaBreakType.NEXT_PAGE));
        // Each major part of the report starts on a fresh page through the NEXT_PAGE area break
        // above it.
        SectionTitle(doc, "Issues by Category");

        // Pages are grouped by exact Severity strings, so a page marked "OK" or with any other
        // value appears in no group. SafeText turns the red and yellow markers into "[ERR]" and
        // "[WARN]".
        IssueSection(doc, "🔴  Critical Issues",
            list.Where(r => r.Severity == "Critical").ToList(), Red);
        IssueSection(doc, "🟡  Warnings",
            list.Where(r => r.Severity == "Warning").ToList(), Orange);
        IssueSection(doc, "🔵  Notices",
            list.Where(r => r.Severity == "Notice").ToList(), Blue);

        // -- Duplicate Titles section ----------------------------------
        if (summary.DuplicateTitleGroups?.Count > 0)
        {
            // The section is skipped when the groups collection is null (null > 0 is false) or
            // empty.
            doc.Add(new AreaBreak(iText.Layout.Properties.AreaBreakType.NEXT_PAGE));
            SectionTitle(doc, $"Duplicate Titles — {summary.DuplicateTitleCount} pages affected");
            // Only the first 30 groups are printed, each with every one of its URLs. With 45
            // groups, the note after the loop reads "... and 15 more duplicate title groups".
            foreach (var (title, urls) in summary.DuplicateTitleGroups.Take(30))
            {
                doc.Add(P($"[{Trunc(title, 80)}]", 9, true, Orange).SetMarginTop(8).SetMarginBottom(2));
                doc.Add(P($"{urls.Count} pages share this title:", 8, false, Gray).SetMarginBottom(3));
                // Row(1) builds a single-column table, so each URL occupies its own row.
                var tbl = Row(1).UseAllAvailableWidth().SetMarginBottom(6);
                foreach (var url in urls) TblRow1(tbl, url, Accent);
                doc.Add(tbl);
            }
            if (summary.DuplicateTitleGroups.Count > 30)
                doc.Add(P($"... and {summary.DuplicateTitleGroups.Count - 30} more duplicate title groups", 8, false, Gray));
        }

        // -- Duplicate Meta Description section ------------------------
        if (summary.DuplicateMetaGroups?.Count > 0)
        {
            doc.Add(new AreaBreak(iText.Layout.Properties.AreaBreakType.NEXT_PAGE));
            SectionTitle(doc, $"Duplicate Meta Descriptions — {summary.DuplicateMetaCount} pages affected");
            // This mirrors the title section with a 100-character preview and the same 30-group
            // cap.
            foreach (var (meta, urls) in summary.DuplicateMetaGroups.Take(30))
            {
                doc.Add(P($"[{Trunc(meta, 100)}]", 9, true, Orange).SetMarginTop(8).SetMarginBottom(2));
                doc.Add(P($"{urls.Count} pages share this description:", 8, false, Gray).SetMarginBottom(3));
                var tbl = Row(1).UseAllAvailableWidth().SetMarginBottom(6);
                foreach (var url in urls) TblRow1(tbl, url, Accent);
                doc.Add(tbl);
            }
            if (summary.DuplicateMetaGroups.Count > 30)
                doc.Add(P($"... and {summary.DuplicateMetaGroups.Count - 30} more duplicate description groups", 8, false, Gray));
        }

        // -- Full data table -------------------------------------------
        doc.Add(new AreaBreak(iText.Layout.Properties.AreaBreakType.NEXT_PAGE));
        SectionTitle(doc, "All Pages — Full Data");
        // Every page in the list gets one row here, with no cap, unlike the 60-row limit in
        // IssueSection.
        DataTable(doc, list);

        doc.Close();
    }

    // -- Helpers -----------------------------------------------------------

    static void BuildCoverPage(Document doc, AuditSummary s, string url)
    {
        // A cover banner comes first, followed by the site line, the generation time, six score
        // cards and a summary table, all on the first page.
        var hdr = Row(1).UseAllAvailableWidth();
        hdr.AddCell(Cell()
            .Add(P("SEO AUDIT REPORT", 22, true, White))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER)
            .SetPadding(22).SetTextAlignment(TextAlignment.CENTER));
        doc.Add(hdr);
        doc.Add(P($"\nSite: {url}", 11, false, Gray).SetTextAlignment(TextAlignment.CENTER));
        doc.Add(P($"Generated: {DateTime.Now:dd MMMM yyyy, HH:mm}", 11, false, Gray).SetTextAlignment(TextAlignment.CENTER));
        // This near-empty paragraph acts only as vertical spacing before the cards.
        doc.Add(P("\n", 6, false, Gray));

        // Six equal columns hold the six ScoreCard calls below in a single row.
        var scoreRow = Row(6).UseAllAvailableWidth().SetMarginBottom(20);
        ScoreCard(scoreRow, "HEALTH SCORE", $"{s.OverallScore}/100", Accent);
        ScoreCard(scoreRow, "PAGES",        $"{s.TotalPages}",       White);
        ScoreCard(scoreRow, "CRITICAL",     $"{s.CriticalCount}",    Red);
        ScoreCard(scoreRow, "WARNING",      $"{s.WarningCount}",     Orange);
        ScoreCard(scoreRow, "NOTICE",       $"{s.NoticeCount}",      Blue);
        ScoreCard(scoreRow, "PASSED",       $"{s.OkCount}",          Green);
        doc.Add(scoreRow);

        doc.Add(new LineSeparator(new SolidLine(0.5f)).SetStrokeColor(Card).SetMarginBottom(10));
        doc.Add(P("Summary", 12, true, Accent).SetMarginBottom(6));

        // The summary table is fixed at 75% of the available width instead of the full width.
        var sumTbl = Row(2).SetWidth(UnitValue.CreatePercentValue(75)).SetMarginBottom(20);
        StatRow(sumTbl, "Total pages crawled",       $"{s.TotalPages}");
        StatRow(sumTbl, "Average health score",       $"{s.AverageHealthScore:F1} / 100");
        StatRow(sumTbl, "Critical issues",            $"{s.CriticalCount} pages");
        StatRow(sumTbl, "Warning issues",             $"{s.WarningCount} pages");
        StatRow(sumTbl, "Notice issues",              $"{s.NoticeCount} pages");
        StatRow(sumTbl, "Passed pages",               $"{s.OkCount} pages");
        StatRow(sumTbl, "Duplicate titles",           $"{s.DuplicateTitleCount} pages affected");
        StatRow(sumTbl, "Duplicate meta descriptions",$"{s.DuplicateMetaCount} pages affected");
        doc.Add(sumTbl);
    }

    static void IssueSection(Document doc, string title,
                              List<SiteAuditResult> items, DeviceRgb col)
    {
        // The leading newline adds a blank line above each group heading, and the count shows the
        // full group size even when the table is capped.
        doc.Add(P($"\n{title}  ({items.Count})", 11, true, col).SetMarginBottom(4));
        // An empty group still prints its heading with "None", so all three severity headings
        // always appear.
        if (items.Count == 0) { doc.Add(P("   None", 9, false, Gray).SetMarginBottom(8)); return; }

        var tbl = Row(2).UseAllAvailableWidth().SetMarginBottom(12);
        TblHeader(tbl, "URL", "Issues");
        // At most 60 rows are shown. With 75 items, the "... and 15 more" note is added before the
        // table, so it appears above the rows in the PDF.
        foreach (var r in items.Take(60))
            TblRow(tbl, Trunc(r.Url, 55), r.Issues ?? "", col);
        if (items.Count > 60)
            doc.Add(P($"   ... and {items.Count - 60} more", 9, false, Gray));
        doc.Add(tbl);
    }

    static void DataTable(Document doc, List<SiteAuditResult> list)
    {
        // Ten relative widths that pair with the ten header names and the ten DC calls per row.
        // Adding or removing a column means changing all three together.
        float[] widths = { 3.5f, 1f, 1f, 1.5f, 2f, 1.5f, 1.5f, 1.1f, 1.1f, 4f };
        var tbl = new Table(UnitValue.CreatePercentArray(widths)).UseAllAvailableWidth().SetMarginBottom(10);

        // Header cells added this way are repeated by iText at the top of each page the table
        // spans.
        foreach (var h in new[] { "URL","STATUS","SCORE","SEVERITY","TITLE","H1","LOAD","HTTPS","WORDS","ISSUES" })
            tbl.AddHeaderCell(HdrCell(h));

        bool alt = false;
        foreach (var r in list)
        {
            // The row fill alternates, starting with Bg on the first page row and then Row2, and
            // so on.
            var bg  = alt ? Row2 : Bg; alt = !alt;
            var fc  = r.Severity == "Critical" ? Red : r.Severity == "Warning" ? Orange : r.Severity == "OK" ? Green : White;

            DC(tbl, Trunc(r.Url, 45), bg, White);
            DC(tbl, r.StatusCode.ToString(), bg, r.StatusCode == 200 ? Green : Red);
            // This view uses a threshold of 50 for orange, while the single-page report uses 60,
            // so a score of 55 is orange here but red there.
            DC(tbl, r.HealthScore.ToString(), bg, r.HealthScore >= 80 ? Green : r.HealthScore >= 50 ? Orange : Red);
            DC(tbl, r.Severity ?? "", bg, fc);
            DC(tbl, Trunc(r.Title, 28), bg, White);
            // A count of zero prints "Missing"; otherwise the count and up to 18 characters of the
            // H1 text are printed, for example "2: Welcome to our...".
            DC(tbl, r.H1Count == 0 ? "Missing" : $"{r.H1Count}: {Trunc(r.H1Texts, 18)}", bg,
               r.H1Count == 1 ? Green : r.H1Count == 0 ? Red : Orange);
            DC(tbl, $"{r.LoadTime:F2}s", bg, r.LoadTime > 3 ? Orange : Green);
            DC(tbl, r.IsHttps ? "Yes" : "No", bg, r.IsHttps ? Green : Red);
            DC(tbl, r.WordCount.ToString(), bg, r.IsThinContent ? Orange : White);
            DC(tbl, Trunc(r.Issues, 55), bg, White);
        }

        doc.Add(tbl);
    }

    // ---- iText helpers ---------------------------------------------------

    /// <summary>Table with the given number of equal-width columns.</summary>
    static Table Row(int cols)
        => new Table(UnitValue.CreatePercentArray(Enumerable.Repeat(1f, cols).ToArray()));

    /// <summary>
    /// Every piece of text in both reports is built through this method, so SafeText's filter
    /// applies to labels, values and headings alike.
    /// </summary>
    static Paragraph P(string text, float size, bool bold, DeviceRgb color)
    {
        var p = new Paragraph(SafeText(text)).SetFontSize(size).SetFontColor(color);
        if (bold) p.SetBold();
        return p;
    }

    static string SafeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Replace common emoji with ASCII equivalents
        text = text
            .Replace("✅",  "[OK]").Replace("❌", "[X]")
            .Replace("⚠\uFE0F", "[!]").Replace("⚠", "[!]")
            .Replace("🔴",  "[ERR]").Replace("🟡", "[WARN]")
            .Replace("ℹ\uFE0F", "[i]").Replace("ℹ", "[i]")
            .Replace("📋",  ">>").Replace("🔍", ">>")
            .Replace("📝",  ">>").Replace("🖼", ">>")
            .Replace("🔗",  ">>").Replace("⚡", ">>")
            .Replace("🔒",  ">>").Replace("📄", ">>")
            .Replace("🗺\uFE0F", ">>").Replace("🗺", ">>")
            .Replace("🕷\uFE0F", ">>").Replace("🕷", ">>");

        // Keep only printable ASCII and line breaks / tabs
        var sb = new System.Text.StringBuilder(text.Length);
        // Anything outside 0x20–0x7E apart from \n, \r and \t is dropped, including accented
        // letters and any emoji left unmapped; "Café" becomes "Caf".
        foreach (char c in text)
        {
            if (c >= 0x20 && c <= 0x7E) sb.Append(c); // ASCII printable
            else if (c == '\n' || c == '\r' || c == '\t') sb.Append(c);
            // all other chars: skip
        }
        return sb.ToString();
    }

    /// <summary>
    /// The card is a one-column inner table with the label and value in two rows, placed in an
    /// outer cell whose 1pt border takes the card's colour.
    /// </summary>
    static void ScoreCard(Table t, string label, string val, DeviceRgb col)
    {
        var inner = Row(1).UseAllAvailableWidth();
        inner.AddCell(Cell().Add(P(label, 7, true, Gray)).SetBorder(Border.NO_BORDER).SetBackgroundColor(Card).SetPaddingBottom(2));
        inner.AddCell(Cell().Add(P(val, 18, true, col)).SetBorder(Border.NO_BORDER).SetBackgroundColor(Card));
        t.AddCell(Cell().Add(inner).SetBackgroundColor(Card)
            .SetBorder(new SolidBorder(col, 1f)).SetPadding(8));
    }

    /// <summary>
    /// A bold white label and a plain white value fill one row of a two-column table.
    /// </summary>
    static void StatRow(Table t, string lbl, string val)
    {
        t.AddCell(Cell().Add(P(lbl, 9,  true,  White)).SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(5));
        t.AddCell(Cell().Add(P(val, 9,  false, White)).SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(5));
    }

    /// <summary>
    /// Each header string becomes a repeating header cell with only an accent bottom rule as its
    /// border.
    /// </summary>
    static void TblHeader(Table t, params string[] headers)
    {
        foreach (var h in headers)
            t.AddHeaderCell(Cell()
                .Add(P(h, 8, true, Accent))
                .SetBackgroundColor(Card)
                .SetBorderBottom(new SolidBorder(Accent, 1f))
                .SetBorderTop(Border.NO_BORDER).SetBorderLeft(Border.NO_BORDER)
                .SetBorderRight(Border.NO_BORDER).SetPadding(4));
    }

    /// <summary>
    /// The first column uses the caller's colour, for example the severity colour for URLs, and the
    /// second is always white.
    /// </summary>
    static void TblRow(Table t, string c1, string c2, DeviceRgb col)
    {
        t.AddCell(Cell().Add(P(c1, 7.5f, false, col))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(3));
        t.AddCell(Cell().Add(P(c2, 7.5f, false, White))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(3));
    }

    /// <summary>
    /// A single-cell row for one-column tables such as the duplicate URL lists.
    /// </summary>
    static void TblRow1(Table t, string c1, DeviceRgb col)
    {
        t.AddCell(Cell().Add(P(c1, 7.5f, false, col))
            .SetBackgroundColor(Card).SetBorder(Border.NO_BORDER).SetPadding(3));
    }

    /// <summary>
    /// This is the same styling as TblHeader with 5pt padding instead of 4, and it returns the cell
    /// for the caller to add.
    /// </summary>
    static Cell HdrCell(string h)
        => Cell().Add(P(h, 8, true, Accent))
            .SetBackgroundColor(Card)
            .SetBorderBottom(new SolidBorder(Accent, 1f))
            .SetBorderTop(Border.NO_BORDER).SetBorderLeft(Border.NO_BORDER)
            .SetBorderRight(Border.NO_BORDER).SetPadding(5);

    /// <summary>
    /// A thin 0.5pt bottom rule is the only separator between data rows; the fill comes from the
    /// caller's alternating row colour.
    /// </summary>
    static void DC(Table t, string text, DeviceRgb bg, DeviceRgb fc)
        => t.AddCell(Cell().Add(P(text, 7f, false, fc))
            .SetBackgroundColor(bg)
            .SetBorderBottom(new SolidBorder(new DeviceRgb(42, 45, 62), 0.5f))
            .SetBorderTop(Border.NO_BORDER).SetBorderLeft(Border.NO_BORDER)
            .SetBorderRight(Border.NO_BORDER).SetPadding(3));

    static void SectionTitle(Document doc, string t)
        => doc.Add(P(t, 12, true, Accent).SetMarginBottom(8));

    static Cell Cell() => new Cell();

    /// <summary>
    /// A string longer than max keeps max−1 characters plus an ellipsis; with max 55, a
    /// 60-character URL keeps 54 characters. Null or empty input gives "".
    /// </summary>
    static string Trunc(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length > max ? s[..(max - 1)] + "…" : s;
    }

    /// <summary>
    /// Empty input falls back to "audit". Otherwise the scheme and trailing slashes are removed,
    /// characters invalid in file names become "_", and the result is capped at 40 characters, so
    /// host/path/ becomes host_path.
    /// </summary>
    static string Sanitise(string url)
    {
        if (string.IsNullOrEmpty(url)) return "audit";
        url = url.Replace("https://", "").Replace("http://", "").TrimEnd('/');
        foreach (char c in Path.GetInvalidFileNameChars())
            url = url.Replace(c, '_');
        return url.Length > 40 ? url[..40] : url;
    }
}
