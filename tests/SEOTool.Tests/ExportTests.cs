/*
 * Writes each kind of report the tool exports into a fresh folder and reads it back. Workbooks are
 * read with ClosedXML, archives with ZipFile, images with ImageSharp, and PDF text with the reader
 * from ReportingPdfTests. Audit supplies a two-page crawl, one page healthy and one returning 404;
 * its summary and single aggregated issue feed the audit workbook and the HTML report. The image
 * test serves real PNG and JPEG files from a LocalSite and checks the zip of WebP copies built
 * from them.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using SEOTool.Models;
using SEOTool.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SEOTool.Tests;

/// <summary>
/// Joining StandInCollection makes xUnit run these tests one at a time with the others in that
/// collection. ApiSettings.Instance and the StandIn replies are shared by the whole process.
/// </summary>
[Collection(StandInCollection.Name)]
public class ExportTests
{
    /// <summary>
    /// Each call returns a new GUID-named folder under TestEnvironment.Root, so tests never read
    /// each other's output files.
    /// </summary>
    private static string NewDir()
    {
        string dir = Path.Combine(TestEnvironment.Root, "exports-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string PdfText(string path) => ReportingPdfTests.ReadPdf(path).Text;

    /// <summary>
    /// The two pages give the Pages sheet a header plus two rows, with the broken page in row 3.
    /// OverallScore 71 should appear as "71/100" in both the workbook and the HTML.
    /// </summary>
    private static (List<SiteAuditResult> Pages, AuditSummary Summary) Audit() => (
        new List<SiteAuditResult>
        {
            new() { Url = "https://acme.test/", StatusCode = 200, Title = "Home", HealthScore = 92, Issues = "" },
            new() { Url = "https://acme.test/broken", StatusCode = 404, Title = "Gone", HealthScore = 10, Issues = "Broken page (404)" },
        },
        new AuditSummary { OverallScore = 71, CriticalCount = 1, AllIssues = { new AggregatedIssue { IssueCode = "HTTP_404", IssueName = "Broken page", Severity = "Critical", AffectedCount = 1 } } });

    [Fact]
    public void AuditWorkbookHoldsTheSummaryPagesAndIssues()
    {
        var (pages, summary) = Audit();
        string path = Path.Combine(NewDir(), "audit.xlsx");

        ExcelExportService.WriteWorkbook(path, pages, summary, "https://acme.test");

        using var wb = new XLWorkbook(path);
        Assert.Equal(new[] { "Summary", "Pages", "Issues" }, wb.Worksheets.Select(w => w.Name));
        Assert.Contains(wb.Worksheet("Summary").RowsUsed(), r => r.Cell(1).GetString() == "Overall score" && r.Cell(2).GetString() == "71/100");
        var sheet = wb.Worksheet("Pages");
        // Three used rows: one header and one per audited page.
        Assert.Equal(3, sheet.RowsUsed().Count());
        // Column 2 holds the status code of the second page and column 11 its issue text.
        Assert.Equal(404, sheet.Cell(3, 2).GetValue<int>());
        Assert.Equal("Broken page (404)", sheet.Cell(3, 11).GetString());
        Assert.Equal("HTTP_404", wb.Worksheet("Issues").Cell(2, 1).GetString());
    }

    [Fact]
    public void AutoExportWritesTheHtmlReportIntoTheReportsFolder()
    {
        var (pages, summary) = Audit();
        string dir = NewDir();
        // ApiSettings.Instance is process-wide, so the folder is pointed here only for this call.
        // It is reset in the finally block so later tests do not write into it.
        ApiSettings.Instance.ReportsExportDirectory = dir;
        try
        {
            string path = HtmlExportService.AutoExport(pages, summary, "https://acme.test");

            Assert.Equal(dir, Path.GetDirectoryName(path));
            string html = File.ReadAllText(path);
            Assert.Contains("<td>https://acme.test/broken</td>", html);
            Assert.Contains("Broken page (404)", html);
            Assert.Contains("71/100", html);
        }
        finally { ApiSettings.Instance.ReportsExportDirectory = ""; }
    }

    [Fact]
    public async Task SearchConsolePerformanceInEachFormat()
    {
        string dir = NewDir();
        var overview = new GscOverviewSummary { TotalClicks = 1234, TotalImpressions = 56789, AverageCtr = 0.021, AveragePosition = 8.4 };
        var queries = new List<GscSearchRow> { new() { Query = "blue widgets", Clicks = 40, Impressions = 900, Ctr = 0.044, Position = 3.2 } };
        var pages = new List<GscSearchRow> { new() { Page = "https://acme.test/widgets", Clicks = 55, Impressions = 1000 } };
        var opps = new[] { new SearchOpportunity { Title = "Improve CTR", TargetQuery = "red widgets", Impressions = 5000 } };
        var daily = new List<GscDailyMetric> { new() { Date = new DateTime(2026, 11, 1), Clicks = 7, Impressions = 300 } };
        string P(string ext) => Path.Combine(dir, "gsc" + ext);

        // The same overview, queries, pages, opportunities and daily rows go to all four writers.
        // Each file is then checked for a value drawn from a different list.
        await GscExportService.ExportCsvAsync(P(".csv"), overview, queries, pages, opps, daily, "https://acme.test/", "28d");
        await GscExportService.ExportHtmlAsync(P(".html"), overview, queries, pages, opps, daily, "https://acme.test/", "28d");
        await GscExportService.ExportExcelAsync(P(".xlsx"), overview, queries, pages, opps, daily, "https://acme.test/", "28d");
        await GscExportService.ExportPdfAsync(P(".pdf"), overview, queries, pages, opps, daily, "https://acme.test/", "28d");

        byte[] csv = File.ReadAllBytes(P(".csv"));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, csv[..3]);
        // The CTR values are fractions, so the query's 0.044 is expected as "4.4%". Every CSV
        // field is written in quotes.
        Assert.Contains("\"blue widgets\",\"40\",\"900\",\"4.4%\",\"3.2\"", System.Text.Encoding.UTF8.GetString(csv));
        Assert.Contains("<td>red widgets</td>", File.ReadAllText(P(".html")));
        using (var wb = new XLWorkbook(P(".xlsx")))
        {
            Assert.Equal("https://acme.test/widgets", wb.Worksheet("Top Pages").Cell(2, 1).GetString());
            // Column 3 of the daily sheet holds impressions, 300 for the single day.
            Assert.Equal(300, wb.Worksheet("Daily Performance").Cell(2, 3).GetValue<int>());
        }
        Assert.Contains("blue widgets", PdfText(P(".pdf")));
    }

    [Fact]
    public async Task IndexationInEachFormatAndTheZipHoldsThem()
    {
        string dir = NewDir();
        // One indexed page out of two discovered is the 50.0% the PDF inside the zip must show.
        var summary = new IndexationSummary { TotalDiscovered = 2, TotalIndexed = 1, TotalNotIndexed = 1 };
        var indexed = new[] { new IndexationItem { Url = "https://acme.test/in", IsIndexed = true } };
        var notIndexed = new[] { new IndexationItem { Url = "https://acme.test/out", Status = "Excluded", Reason = "Crawled - currently not indexed" } };

        // The zip is written first. Its CSV entry must then have exactly the same text as the
        // standalone CSV written next.
        await IndexationReportService.ExportFullZipAsync(Path.Combine(dir, "idx.zip"), "Bing Webmaster Tools", "acme.test", summary, indexed, notIndexed);
        await IndexationReportService.ExportCsvAsync(Path.Combine(dir, "idx.csv"), "Bing Webmaster Tools", "acme.test", summary, indexed, notIndexed);

        using var zip = ZipFile.OpenRead(Path.Combine(dir, "idx.zip"));
        Assert.Equal(new[] { ".csv", ".html", ".pdf", ".xlsx" }, zip.Entries.Select(e => Path.GetExtension(e.Name)).Order());
        zip.ExtractToDirectory(Path.Combine(dir, "unzipped"));
        // Entries are expected under the fixed base name indexation_report, whatever the zip
        // itself is called.
        string Unzipped(string ext) => Path.Combine(dir, "unzipped", "indexation_report" + ext);
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "idx.csv")), File.ReadAllText(Unzipped(".csv")));
        Assert.Contains("Crawled - currently not indexed", File.ReadAllText(Unzipped(".html")));
        Assert.Contains("50.0%", PdfText(Unzipped(".pdf")));
        using var wb = new XLWorkbook(Unzipped(".xlsx"));
        Assert.Equal("https://acme.test/out", wb.Worksheet("Not Indexed Pages").Cell(2, 1).GetString());
    }

    [Fact]
    public async Task BingPerformanceInEachFormat()
    {
        string dir = NewDir();
        var queries = new[] { new BingQueryRecord { Query = "acme tools", Clicks = 12, Impressions = 300, AvgPosition = 4.5 } };

        // Clicks and impressions are passed as strings and the backlink count, 42, as an int; the
        // PDF must print "Backlinks: 42".
        await BingExportService.ExportCsvAsync(Path.Combine(dir, "b.csv"), "acme.test", "12", "300", 42, queries);
        await BingExportService.ExportExcelAsync(Path.Combine(dir, "b.xlsx"), "acme.test", "12", "300", 42, queries);
        await BingExportService.ExportPdfAsync(Path.Combine(dir, "b.pdf"), "acme.test", "12", "300", 42, queries);

        // The fourth field, "4", fits 12 clicks over 300 impressions as a whole percentage: 12/300
        // = 4%.
        Assert.Contains("\"acme tools\",\"12\",\"300\",\"4\",\"4.5\"", File.ReadAllText(Path.Combine(dir, "b.csv")));
        using (var wb = new XLWorkbook(Path.Combine(dir, "b.xlsx")))
            Assert.Equal(12, wb.Worksheet("Search Queries").Cell(2, 2).GetValue<int>());
        string pdf = PdfText(Path.Combine(dir, "b.pdf"));
        Assert.Contains("Backlinks: 42", pdf);
        Assert.Contains("acme tools", pdf);
    }

    [Fact]
    public async Task OptimisedImagesZipHoldsSmallerWebpFilesAndReportsTheMissingOne()
    {
        // Builds a 600x400 image whose red rises across the width, green down the height and blue
        // follows x XOR y. Because every pixel differs, the encoded file has real size for the
        // WebP copy to beat.
        static byte[] Picture(Action<Image<Rgba32>, MemoryStream> save)
        {
            using var img = new Image<Rgba32>(600, 400);
            for (int y = 0; y < 400; y++) for (int x = 0; x < 600; x++) img[x, y] = new Rgba32((byte)(x * 255 / 600), (byte)(y * 255 / 400), (byte)((x ^ y) & 0xFF));
            using var ms = new MemoryStream();
            save(img, ms);
            return ms.ToArray();
        }
        // The JPEG is saved at quality 95, and its WebP copy must still come out smaller than it.
        byte[] png = Picture((i, s) => i.SaveAsPng(s)), jpg = Picture((i, s) => i.SaveAsJpeg(s, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 95 }));
        using var site = new LocalSite();
        site.Add("/img/photo.png", new LocalSite.Page(200, "image/png", png)).Add("/img/photo.jpg", new LocalSite.Page(200, "image/jpeg", jpg));
        var page = new SiteAuditResult { Url = site.Url("/") };
        // Only the PNG asset carries Width = 300, and the decoded WebP is expected at that width
        // instead of the source's 600.
        page.ImageAssets.Add(new ImageAssetInfo { SourceUrl = site.Url("/img/photo.png"), RelativeOutputPath = "img/photo.png", Width = 300 });
        page.ImageAssets.Add(new ImageAssetInfo { SourceUrl = site.Url("/img/photo.jpg"), RelativeOutputPath = "img/photo.jpg" });
        // No route is added for missing.png, so fetching it fails and it must be counted as
        // skipped rather than exported.
        page.ImageAssets.Add(new ImageAssetInfo { SourceUrl = site.Url("/img/missing.png"), RelativeOutputPath = "img/missing.png" });
        var reports = new List<ImageExportProgress>();
        string zipPath = Path.Combine(NewDir(), "images.zip");
        using var _ = new StandIn(new { }); // the site's images are fetched from the site, not through the stand-in

        // Progress<T> posts each report to a synchronisation context or the thread pool, but
        // SyncProgress calls reports.Add straight away. That way, once the await returns, every
        // report, including the last, is already in the list.
        var (exported, skipped) = await ImageOptimizationExportService.ExportToZipAsync(new[] { page }, site.BaseUrl, zipPath, new SyncProgress(reports.Add));

        Assert.Equal(2, exported);
        Assert.Contains("missing.png", Assert.Single(skipped));
        using var zip = ZipFile.OpenRead(zipPath);
        var png2 = zip.GetEntry("img/photo.webp")!;
        // Both sources share the stem "photo", so the second WebP gets the _2 suffix instead of
        // overwriting the first entry.
        var jpg2 = zip.GetEntry("img/photo_2.webp")!;
        Assert.True(png2.Length < png.Length && jpg2.Length < jpg.Length);
        // Image.Load reports the format it detected, which shows the entry really is WebP and not
        // a renamed PNG.
        using (var webp = Image.Load(png2.Open(), out var format))
        {
            Assert.Equal("Webp", format.Name);
            Assert.Equal(300, webp.Width);
        }
        Assert.Contains("skipped 1", reports[^1].StatusText);
        Assert.Equal(100, reports[^1].Percent);
    }

    private sealed class SyncProgress(Action<ImageExportProgress> report) : IProgress<ImageExportProgress>
    {
        public void Report(ImageExportProgress value) => report(value);
    }
}
