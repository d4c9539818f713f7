/*
 * Audits a small local shop site and checks what the views read from the session. That covers
 * stored schema, internal links, image records, duplicate titles and descriptions, and the
 * exported SEO guide. Shop builds the site, and SiteAuditTests.AuditAsync crawls it and returns
 * the session id and page results. Duplicate groups come from the CrawlerService that ran the
 * crawl. The guide is built from the session summary, with duplicate counts filled in, plus the
 * site info and the results.
 */
using System.Text.Json;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>What the views read from a crawl: schema, internal links and images, duplicates, the SEO guide.</summary>
public class CrawlResultsTests
{
    /// <summary>
    /// The logo has alt text, a width and a height. It appears on two pages, so it should produce
    /// two records, neither missing alt nor at CLS risk.
    /// </summary>
    private const string Logo = "<img src=\"/logo.png\" alt=\"Acme logo\" width=\"120\" height=\"40\">";

    /// <summary>
    /// Builds a page whose title also serves as its h1, so two pages with the same title share
    /// both.
    /// </summary>
    private static string Page(string title, string description, string body) =>
        $"<html lang=\"en\"><head><title>{title}</title><meta name=\"description\" content=\"{description}\"></head><body><h1>{title}</h1>{body}</body></html>";

    /// <summary>A shop: JSON-LD on the home page, images with and without alt text, two pages sharing a title and a description.</summary>
    private static LocalSite Shop()
    {
        // The /boxes and /crates pages use this same description and the same title, giving one
        // duplicate group of each kind.
        const string shared = "Hand-made boxes in every size, shipped to your door within days.";
        return new LocalSite()
            .Html("/", Page("Acme boxes, hand-made in small batches", "The home of Acme boxes and crates, made by hand.",
                "<script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"Organization\",\"name\":\"Acme\",\"url\":\"https://acme.test\"}</script>" +
                Logo + "<img src=\"/team.jpg\"><a href=\"/boxes\">Boxes</a> <a href=\"/crates\">Crates</a>"))
            .Html("/boxes", Page("Boxes and crates from the Acme workshop", shared, Logo + "<a href=\"/\">Home</a>"))
            .Html("/crates", Page("Boxes and crates from the Acme workshop", shared, "<a href=\"/\">Home</a> <a href=\"/boxes\">Boxes</a>"))
            .Add("/logo.png", new LocalSite.Page(200, "image/png", new byte[2048]))
            .Add("/team.jpg", new LocalSite.Page(200, "image/jpeg", new byte[4096]));
    }

    [Fact]
    public async Task CrawlStoresSchemaInternalLinksAndImages()
    {
        using var site = Shop();
        var (_, sessionId, _) = await SiteAuditTests.AuditAsync(site.BaseUrl);

        var schema = Assert.Single(await DatabaseService.GetSchemasForSessionAsync(sessionId));
        Assert.Equal((site.BaseUrl, "JSON-LD", "Organization"), (schema.PageUrl.TrimEnd('/'), schema.SchemaFormat, schema.SchemaType));
        Assert.Contains("\"name\":\"Acme\"", schema.RawJson);

        var links = await DatabaseService.GetInternalLinksForSessionAsync(sessionId);
        // The five edges are sorted ordinally by path. The order of the expected array follows
        // that sort, not crawl order.
        Assert.Equal(new[] { "/ → /boxes", "/ → /crates", "/boxes → /", "/crates → /", "/crates → /boxes" },
            links.Select(l => $"{new Uri(l.SourceUrl).AbsolutePath} → {new Uri(l.TargetUrl).AbsolutePath}").Order(StringComparer.Ordinal));
        // /crates is linked only from the home page, so its click depth is 1.
        Assert.Equal(1, links.Single(l => l.TargetUrl.EndsWith("/crates")).ClickDepth);

        var images = await DatabaseService.GetImageAssetsForSessionAsync(sessionId);
        // Three records are expected: the logo on the home page and on /boxes, plus the team
        // photo.
        Assert.Equal(3, images.Count);
        var logo = images.First(i => i.ImageUrl == site.Url("/logo.png"));
        Assert.Equal(("Acme logo", 120, 40, false), (logo.Alt, logo.Width, logo.Height, logo.IsMissingAlt));
        var team = Assert.Single(images, i => i.ImageUrl == site.Url("/team.jpg"));
        // The team image has neither alt nor width and height, so it is expected to be flagged for
        // both.
        Assert.True(team.IsMissingAlt && team.HasClsRisk);
    }

    [Fact]
    public async Task DuplicatesAndTheSeoGuideComeFromTheCrawledPages()
    {
        using var site = Shop();
        var crawler = new CrawlerService();
        var (_, sessionId, results) = await SiteAuditTests.AuditAsync(site.BaseUrl, crawler: crawler);

        var titles = crawler.GetDuplicateTitles(results);
        var metas = crawler.GetDuplicateMetas(results);
        var pair = new[] { site.Url("/boxes"), site.Url("/crates") };
        Assert.Equal("Boxes and crates from the Acme workshop", Assert.Single(titles).Title);
        Assert.Equal(pair, titles[0].Urls.Order());
        Assert.Equal(pair, Assert.Single(metas).Urls.Order());
        // Both pages carry the duplicates as issues, so the Fix Center has a task for each.
        var tasks = await DatabaseService.GetIssueTasksForSessionAsync(sessionId);
        Assert.Equal(pair, tasks.Single(t => t.IssueName == "Duplicate title detected").AffectedUrls.Order());
        Assert.Equal(pair, tasks.Single(t => t.IssueName == "Duplicate meta description").AffectedUrls.Order());

        // The summary counts the duplicates as the view model's summary does.
        var summary = JsonSerializer.Deserialize<AuditSummary>((await DatabaseService.GetCrawlSessionByIdAsync(sessionId))!.SummaryJson)!;
        (summary.DuplicateTitleCount, summary.DuplicateMetaCount) = (titles.Sum(g => g.Urls.Count), metas.Sum(g => g.Urls.Count));
        // Shop serves no robots.txt or sitemap, which is why the guide below is expected to advise
        // creating both.
        var siteInfo = await crawler.FetchSiteInfoAsync(site.BaseUrl);
        string guide = SeoGuideExportService.GenerateHtmlGuide(site.BaseUrl, summary, siteInfo, results);

        Assert.Contains($"Target Domain: <strong>{site.BaseUrl}</strong>", guide);
        Assert.Contains("Create Robots.txt", guide);
        Assert.Contains("Submit XML Sitemap", guide);
        // The count is the sum of URLs over the duplicate groups: one group of two pages.
        Assert.Contains("Found 2 pages sharing identical titles", guide);
        Assert.Contains("Found 2 pages with duplicate meta descriptions", guide);
        // Only the team photo lacks alt, and it appears on one page, so it is counted once.
        Assert.Contains("1 images lack alt attributes", guide);
        // Every link in Shop resolves, so the guide should have no broken-links section.
        Assert.DoesNotContain("Broken Internal Links", guide);
    }
}
