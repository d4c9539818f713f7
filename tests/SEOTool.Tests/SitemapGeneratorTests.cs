/*
 * Exercises SitemapGeneratorService in both of its modes: crawling a live site and building a
 * sitemap from results already audited. The shared fixture holds four indexable pages next to one
 * page of each exclusion kind: noindex, canonical to another page, robots-disallowed, missing and
 * redirect. A single crawl therefore checks every inclusion rule, the XML, text and HTML outputs,
 * image counts and progress reports. Hand-built results show that the same rules apply without
 * requests, and a theory covers local-address detection.
 */
using System.Xml.Linq;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

public class SitemapGeneratorTests
{
    private static LocalSite Site()
    {
        // /deep is linked only from the noindex page, so it must still be crawled and included;
        // /gone is linked but never registered, so it returns 404.
        var site = new LocalSite();
        site.Text("/robots.txt", "text/plain", "User-agent: *\nDisallow: /private\n")
            .Html("/", """<html><head><title>Home</title></head><body><img src="/logo.png"><a href="/a">A</a><a href="/b">B</a><a href="/hidden">H</a><a href="/copy">C</a><a href="/private/x">P</a><a href="/gone">G</a><a href="/old">O</a></body></html>""")
            .Html("/a", """<html><head><title>Page A</title></head><body><img src="/a.jpg"><img src="/b.jpg"><a href="/">Home</a></body></html>""")
            .Html("/b", """<html><head><title>Page B</title><link rel="canonical" href="/b"></head><body></body></html>""")
            .Html("/hidden", """<html><head><title>Hidden</title><meta name="robots" content="noindex"></head><body><a href="/deep">Deep</a></body></html>""")
            .Html("/deep", "<html><head><title>Deep</title></head><body></body></html>")
            .Html("/copy", """<html><head><title>Copy</title><link rel="canonical" href="/a"></head><body></body></html>""")
            .Html("/private/x", "<html><head><title>Private</title></head></html>")
            .Add("/old", new LocalSite.Page(301, "text/html", Array.Empty<byte>(), new Dictionary<string, string> { ["Location"] = "/a" }));
        return site;
    }

    [Fact]
    public async Task CrawlIncludesExactlyTheIndexablePages()
    {
        using var site = Site();
        var progress = new List<(string Url, int Included, int Excluded)>();

        // The progress callback receives the URL with the running included and excluded counts.
        var result = await new SitemapGeneratorService().CrawlAndGenerateAsync(site.BaseUrl, new SitemapGenOptions(), (u, i, e) => progress.Add((u, i, e)), CancellationToken.None);

        var urlset = XDocument.Parse(result.XmlContent).Root!;
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        var locs = urlset.Elements(ns + "url").Select(u => u.Element(ns + "loc")!.Value).ToList();
        Assert.Equal(ns + "urlset", urlset.Name);
        // Pages are included in discovery order, with /deep reached through /hidden; a canonical
        // tag pointing at the page itself, as on /b, does not exclude it.
        Assert.Equal(new[] { site.Url("/"), site.Url("/a"), site.Url("/b"), site.Url("/deep") }, locs);
        Assert.Equal(locs, result.TxtContent.Trim().Split('\n'));
        Assert.All(locs, l => Assert.Contains($"href=\"{l}\"", result.HtmlContent));
        // Three images: the logo on home and the two on /a.
        Assert.Equal(3, result.TotalImages);
        Assert.True(result.IsLocalhost);
        Assert.Equal("Page A", result.IncludedEntries[1].Title);
        // Five exclusions: /hidden, /copy, /private/x, /gone and /old.
        Assert.Equal(5, result.TotalExcluded);
        Assert.Equal("Noindex", result.ExcludedEntries.Single(e => e.Url.EndsWith("/hidden")).Reason);
        Assert.StartsWith("Canonicalised to", result.ExcludedEntries.Single(e => e.Url.EndsWith("/copy")).Reason);
        Assert.Equal("Blocked by robots.txt", result.ExcludedEntries.Single(e => e.Url.EndsWith("/private/x")).Reason);
        Assert.Equal("HTTP 404", result.ExcludedEntries.Single(e => e.Url.EndsWith("/gone")).Reason);
        Assert.StartsWith("Redirect (301)", result.ExcludedEntries.Single(e => e.Url.EndsWith("/old")).Reason);
        Assert.DoesNotContain("/private/x", site.Requested);
        // The last progress report already carries the final totals.
        Assert.Equal((4, 5), (progress[^1].Included, progress[^1].Excluded));
    }

    [Fact]
    public async Task StoppingMidCrawlThrowsOperationCanceled()
    {
        using var site = Site();
        using var cts = new CancellationTokenSource();

        // Cancellation is triggered from the first report with an included page, and fewer than
        // five requests shows the crawl stopped early.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new SitemapGeneratorService().CrawlAndGenerateAsync(site.BaseUrl, new SitemapGenOptions(), (u, i, e) => { if (i > 0) cts.Cancel(); }, cts.Token));
        Assert.True(site.Requested.Count < 5);
    }

    [Fact]
    public async Task AuditResultsFollowTheSameRulesWithoutRequests()
    {
        var results = new[]
        {
            new SiteAuditResult { Url = "https://acme.test/", StatusCode = 200, Title = "Home", ImageAssets = { new ImageAssetInfo { SourceUrl = "https://acme.test/a.png" } } },
            new SiteAuditResult { Url = "https://acme.test/", StatusCode = 200, Title = "Home again" },
            new SiteAuditResult { Url = "https://acme.test/no", StatusCode = 200, IsNoIndex = true },
            new SiteAuditResult { Url = "https://acme.test/404", StatusCode = 404 },
            new SiteAuditResult { Url = "https://acme.test/dup", StatusCode = 200, CanonicalUrl = "https://acme.test/" },
            new SiteAuditResult { Url = "https://acme.test/blocked", StatusCode = 200, IsBlockedByRobotsTxt = true },
        };

        // With IncludeImages off, the image on the home result must not reach the XML.
        var result = await new SitemapGeneratorService().GenerateFromAuditResultsAsync(results, "https://acme.test", new SitemapGenOptions { IncludeImages = false });

        // The second result repeats home's URL and is dropped, leaving only the first.
        Assert.Equal("https://acme.test/", Assert.Single(result.IncludedEntries).Url);
        // Exclusions keep input order, and the duplicate home URL adds none.
        Assert.Equal(new[] { "Noindex", "HTTP 404", "Canonicalised to https://acme.test/", "Blocked by robots.txt" }, result.ExcludedEntries.Select(e => e.Reason));
        Assert.DoesNotContain("image:image", result.XmlContent);
        Assert.False(result.IsLocalhost);
    }

    /// <summary>
    /// A bare host with a port, a loopback address with a path and a private-range IP all count as
    /// local; a public domain does not.
    /// </summary>
    [Theory]
    [InlineData("localhost:3000", true)]
    [InlineData("http://127.0.0.1:8080/shop", true)]
    [InlineData("192.168.1.20", true)]
    [InlineData("https://example.com", false)]
    public void LocalAddressesAreRecognised(string url, bool local) =>
        Assert.Equal(local, SitemapGeneratorService.IsLocalhostOrLoopback(url));
}
