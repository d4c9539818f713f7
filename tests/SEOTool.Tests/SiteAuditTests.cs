using System.IO.Compression;
using System.Text;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

public class SiteAuditTests
{
    internal static string Page(string title, params string[] links) =>
        $"<html><head><title>{title}</title></head><body><h1>{title}</h1>" +
        string.Concat(links.Select(l => $"<a href=\"{l}\">link {l.Trim('/')}</a>")) + "</body></html>";

    /// <summary>A small site: a broken link, two pages with one title, a disallowed path, a sitemap-only page.</summary>
    internal static LocalSite SmallSite()
    {
        var site = new LocalSite();
        site.Html("/", Page("Home of the small test site for crawling", "/about", "/blog", "/contact", "/private/secret", "/missing"))
            .Html("/about", Page("Same title on two pages", "/", "/blog"))
            .Html("/blog", Page("Same title on two pages", "/"))
            .Html("/contact", Page("Contact the small test site team today", "/"))
            .Html("/private/secret", Page("Secret"))
            .Html("/orphan", Page("Orphan page only the sitemap lists"))
            .Text("/robots.txt", "text/plain", $"User-agent: *\nDisallow: /private\nSitemap: {site.Url("/sitemap.xml")}")
            .Text("/sitemap.xml", "application/xml", "<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">" +
                string.Concat(new[] { "/", "/about", "/blog", "/orphan" }.Select(p => $"<url><loc>{site.Url(p)}</loc></url>")) + "</urlset>");
        return site;
    }

    /// <summary>Crawls the site the way MainViewModel.RunSiteAudit joins the crawler and the database.</summary>
    internal static async Task<(int projectId, int sessionId, List<SiteAuditResult> results)> AuditAsync(
        string baseUrl, bool sitemapMode = false, CrawlerService? crawler = null, Action<SiteAuditResult>? onPage = null, CancellationToken ct = default)
    {
        crawler ??= new CrawlerService();
        var siteInfo = await crawler.FetchSiteInfoAsync(baseUrl);
        var (sitemapUrls, _, _) = await crawler.FetchSitemapFullAsync(baseUrl);
        var project = await DatabaseService.GetOrCreateProjectAsync(baseUrl);
        int sessionId = await DatabaseService.CreateCrawlSessionAsync(project.Id, baseUrl);
        var results = new List<SiteAuditResult>();
        Task OnPage(SiteAuditResult r) { lock (results) results.Add(r); onPage?.Invoke(r); return Task.CompletedTask; }

        await using var dbWriter = new CrawlDatabaseWriter(sessionId);
        if (sitemapMode) await crawler.AuditSitemapUrlsAsync(baseUrl, sitemapUrls, OnPage, ct, CrawlMode.Fast, dbWriter);
        else await crawler.SpiderAndAuditAsync(baseUrl, sitemapUrls, OnPage, new SemaphoreSlim(1, 1), ct, CrawlMode.Fast, dbWriter);
        await dbWriter.CompleteAndDrainAsync();

        crawler.DetectDuplicates(results);
        crawler.DetectBrokenInternalLinks(results);
        crawler.DetectCanonicalIssues(results);
        crawler.AnalyseLinkGraphAndSitemapGaps(results, baseUrl, sitemapUrls);
        await DatabaseService.UpdateCrawlPagesPostAnalysisAsync(sessionId, results);
        // The issues aggregated per name, as the view model's summary holds them.
        var issues = results.SelectMany(r => (r.Issues ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(i => (i: CrawlerService.NormalizeIssue(i), r.Url)))
            .Where(x => x.i != "No issues").GroupBy(x => x.i)
            .Select(g => new AggregatedIssue { IssueName = g.Key, Severity = IssueRegistry.GetDefinition(g.Key).Severity, AffectedCount = g.Select(x => x.Url).Distinct().Count(), AffectedUrls = g.Select(x => x.Url).Distinct().ToList() }).ToList();
        var summary = new AuditSummary { TotalPages = results.Count, CriticalCount = results.Count(r => r.Severity == "Critical"), AllIssues = issues };
        await DatabaseService.UpdateCrawlSessionSummaryAsync(project.Id, sessionId, summary, siteInfo, 1, "");
        return (project.Id, sessionId, results);
    }

    private static string PathOf(SiteAuditResult r) => new Uri(r.Url).AbsolutePath;

    [Fact]
    public async Task SpiderAuditStoresEveryPageOnceWithItsFindings()
    {
        using var site = SmallSite();
        var (projectId, sessionId, _) = await AuditAsync(site.BaseUrl);

        var pages = await DatabaseService.GetPagesForSessionAsync(sessionId);
        Assert.Equal(new[] { "/", "/about", "/blog", "/contact", "/missing", "/orphan", "/private/secret" }, pages.Select(PathOf).OrderBy(p => p, StringComparer.Ordinal));
        var byPath = pages.ToDictionary(PathOf);
        Assert.Equal(404, byPath["/missing"].StatusCode);
        Assert.Equal(1, byPath["/"].BrokenInternalLinks);
        Assert.Equal("Critical", byPath["/"].Severity);
        Assert.True(byPath["/about"].HasDuplicateTitle && byPath["/blog"].HasDuplicateTitle);
        Assert.True(byPath["/private/secret"].IsBlockedByRobotsTxt);
        Assert.DoesNotContain("/private/secret", site.Requested);
        Assert.True(byPath["/orphan"].IsOrphan);
        Assert.Equal("Orphan in Sitemap", byPath["/orphan"].SitemapGapStatus);
        Assert.Equal("Missing from Sitemap", byPath["/contact"].SitemapGapStatus);
        Assert.DoesNotContain("Missing from Sitemap", byPath["/"].Issues); // typed without the sitemap's trailing slash
        Assert.Equal(1, byPath["/about"].CrawlDepth);
        Assert.Single(site.Requested, p => p == "/about");

        var session = (await DatabaseService.GetCrawlSessionsAsync(projectId)).Single(s => s.Id == sessionId);
        Assert.Equal(7, session.TotalPages);
        Assert.Equal("Completed", session.Notes);
    }

    [Fact]
    public async Task SpiderResolvesALinkAgainstThePagesFolder()
    {
        using var site = new LocalSite().Html("/", Page("Home of the blog with posts in a folder", "/blog/first"))
            .Html("/blog/first", Page("First post in the blog folder", "second")).Html("/blog/second", Page("Second post in the blog folder"));

        var (_, _, results) = await AuditAsync(site.BaseUrl);

        Assert.Equal(new[] { "/", "/blog/first", "/blog/second" }, results.Select(PathOf).Order(StringComparer.Ordinal));
        Assert.DoesNotContain(results, r => r.Issues.Contains("Missing from Sitemap")); // the site has no sitemap
        Assert.Equal(2, (await new CrawlerService().GetAllLinksAsync(site.BaseUrl, maxPages: 2)).Count);
    }

    [Fact]
    public async Task SitemapAuditVisitsEachSitemapPageOnce()
    {
        using var site = SmallSite();
        var crawler = new CrawlerService();
        var (_, sessionId, results) = await AuditAsync(site.BaseUrl, sitemapMode: true, crawler: crawler);

        Assert.Equal(new[] { "/", "/about", "/blog", "/orphan" }, results.Select(PathOf).OrderBy(p => p, StringComparer.Ordinal));
        Assert.Equal(4, (await DatabaseService.GetPagesForSessionAsync(sessionId)).Count);
        Assert.DoesNotContain("Missing from Sitemap", results.Single(r => PathOf(r) == "/").Issues);

        // The next site has no robots.txt: the first site's rules no longer apply.
        using var bare = new LocalSite();
        await crawler.FetchSiteInfoAsync(bare.BaseUrl);
        Assert.False(crawler.ActiveRobotsRules.IsDisallowed("/private/secret"));
    }

    private static LocalSite ChainSite(int count)
    {
        var site = new LocalSite();
        for (int i = 0; i < count; i++) site.Html(i == 0 ? "/" : $"/p{i}", Page($"Chain page number {i} of the test site", $"/p{i + 1}"));
        return site;
    }

    [Fact]
    public async Task PauseHoldsTheSpiderAndResumeFinishesIt()
    {
        using var site = ChainSite(8);
        var crawler = new CrawlerService();
        int seen = 0;
        var paused = new TaskCompletionSource();
        var crawl = AuditAsync(site.BaseUrl, crawler: crawler, onPage: _ => { if (Interlocked.Increment(ref seen) == 3) { crawler.IsPaused = true; paused.SetResult(); } });

        await paused.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Task.Delay(500);
        int pausedAt = Volatile.Read(ref seen);
        await Task.Delay(600);
        Assert.Equal(pausedAt, Volatile.Read(ref seen));
        Assert.True(pausedAt < 9);

        crawler.IsPaused = false;
        var (_, _, results) = await crawl;
        Assert.Equal(9, results.Count); // 8 pages and the 404 the last one links to
    }

    [Fact]
    public async Task CancellingStopsTheSpider()
    {
        using var site = ChainSite(30);
        using var cts = new CancellationTokenSource();
        int seen = 0;
        try { await AuditAsync(site.BaseUrl, onPage: _ => { if (Interlocked.Increment(ref seen) == 2) cts.Cancel(); }, ct: cts.Token); }
        catch (OperationCanceledException) { }

        int requested = site.Requested.Count;
        await Task.Delay(300);
        Assert.True(seen < 6);
        Assert.Equal(requested, site.Requested.Count);
    }

    [Fact]
    public async Task HistoryKeepsBothCrawlsAndTheSnapshotDiffShowsWhatChanged()
    {
        using var site = SmallSite();
        var (projectId, first, _) = await AuditAsync(site.BaseUrl);
        // The broken link goes, home gains a viewport tag, /contact is no longer linked, and a new page with two H1s appears.
        site.Html("/", Page("Home of the small test site for crawling", "/about", "/blog", "/news").Replace("<head>", "<head><meta name=\"viewport\" content=\"width=device-width\">"))
            .Html("/news", "<html><head><title>News from the small test site today</title></head><body><h1>One</h1><h1>Two</h1><a href=\"/\">home</a></body></html>");
        var (_, second, _) = await AuditAsync(site.BaseUrl);

        var sessions = await DatabaseService.GetCrawlSessionsAsync(projectId);
        Assert.True(sessions.FindIndex(s => s.Id == second) < sessions.FindIndex(s => s.Id == first));
        Assert.Contains(await DatabaseService.GetIssueTasksForSessionAsync(first), t => t.IssueName.Contains("broken internal link"));

        var diff = await SnapshotDiffService.CompareSessionsAsync(first, second);
        Assert.NotNull(diff);
        Assert.Contains(diff!.NewPages, u => u.EndsWith("/news"));
        Assert.Contains(diff.RemovedPages, u => u.EndsWith("/contact"));
        Assert.Contains(diff.RemovedPages, u => u.EndsWith("/missing"));
        Assert.Contains(diff.NewIssues, i => i.IssueName.StartsWith("Multiple H1s"));
        Assert.Contains(diff.ResolvedIssues, i => i.IssueName.Contains("broken internal link"));
        Assert.Contains(diff.PageScoreDiffs, d => d.Url == site.BaseUrl && d.NewScore > d.OldScore);
        Assert.Null(await SnapshotDiffService.CompareSessionsAsync(first, int.MaxValue));
    }

    [Fact]
    public async Task StoredLinksImagesAndTheSitemapFromTheAuditReflectTheCrawl()
    {
        using var site = new LocalSite();
        site.Html("/", Page("Home of the link and image test site", "/missing", "/old", "/about").Replace("</body>", "<img src=\"/a.png\"><img src=\"/b.webp\"></body>"))
            .Html("/about", Page("About the link and image test site", "/"))
            .Add("/old", new LocalSite.Page(301, "text/html", Array.Empty<byte>(), new Dictionary<string, string> { ["Location"] = "/about" }));
        var (_, sessionId, results) = await AuditAsync(site.BaseUrl);

        // Link analysis: each stored link takes its crawled target's status.
        var links = await DatabaseService.GetInternalLinksForSessionAsync(sessionId);
        Assert.Equal(404, links.Single(l => l.TargetUrl.EndsWith("/missing")).StatusCode);
        Assert.Equal(301, links.Single(l => l.TargetUrl.EndsWith("/old")).StatusCode);
        // Image SEO: the stored ".webp" counts as a modern format, ".png" does not.
        Assert.Equal(new[] { false, true }, (await DatabaseService.GetImageAssetsForSessionAsync(sessionId)).Select(i => i.IsModernFormat));
        // Sitemap from the audit: the stored images (RunSiteAudit clears the results' own), the redirect left out.
        results.ForEach(r => r.ImageAssets.Clear());
        var sitemap = await new SitemapGeneratorService().GenerateFromAuditResultsAsync(results, site.BaseUrl, new SitemapGenOptions(), sessionId);
        Assert.Equal(2, sitemap.TotalImages);
        Assert.Equal($"Redirect (301) to {site.Url("/about")}", sitemap.ExcludedEntries.Single(e => e.Url.EndsWith("/old")).Reason);
    }

    [Fact]
    public async Task AuditPageReadsWhatOnlyTheResponseGives()
    {
        using var site = new LocalSite();
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, leaveOpen: true)) z.Write(Encoding.UTF8.GetBytes(Page("Compressed page of the small test site")));
        site.Add("/gz", new LocalSite.Page(200, "text/html", gz.ToArray(), new Dictionary<string, string> { ["Content-Encoding"] = "gzip", ["X-Frame-Options"] = "DENY" }))
            .Add("/old", new LocalSite.Page(301, "text/html", Array.Empty<byte>(), new Dictionary<string, string> { ["Location"] = "/gz" }));
        var crawler = new CrawlerService();

        var r = await crawler.AuditPageAsync(site.Url("/old"), 2);
        Assert.Equal((200, "Compressed page of the small test site", 2), (r.StatusCode, r.Title, r.CrawlDepth));
        Assert.True(r.GzipEnabled);
        Assert.Equal("DENY", r.XFrameOptions);
        Assert.Equal(1, r.RedirectCount);
        Assert.EndsWith("/gz", r.RedirectChain);
        await Assert.ThrowsAsync<HttpRequestException>(() => crawler.AuditPageAsync("http://127.0.0.1:1/", 0));
    }
}
