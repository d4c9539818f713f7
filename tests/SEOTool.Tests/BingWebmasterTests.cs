/*
 * Checks each BingWebmasterService call against one site's canned Bing data and the same key. The
 * date-filtered calls share a cutoff that drops the older entries. The URL info and submission
 * calls are also run with a rejected key, which should give null or false rather than throw.
 */
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class BingWebmasterTests
{
    private const string Site = "https://example.com/";

    [Fact]
    public async Task SitesStatsCrawlUrlInfoAndSubmission()
    {
        using var bing = new StandIn(new
        {
            bing = new
            {
                keys = new Dictionary<string, int> { ["bing-key"] = 200 },
                sites = new[] { Site },
                queryStats = new Dictionary<string, object>
                {
                    [Site] = new object[] { new { Query = "seo audit", Impressions = 100, Clicks = 7, AvgClickPosition = 3.46, Date = "2026-03-01" } }
                },
                pageStats = new Dictionary<string, object>
                {
                    [Site] = new object[]
                    {
                        new { Query = Site + "a", Clicks = 3, Impressions = 30, Date = "2026-03-01" },
                        new { Query = Site + "A ", Clicks = 2, Impressions = 20, Date = "2026-03-02" },
                        new { Query = Site + "old", Clicks = 9, Impressions = 90, Date = "2026-01-01" }
                    }
                },
                rankAndTraffic = new Dictionary<string, object>
                {
                    [Site] = new object[] { new { Date = "2026-03-02", Clicks = 5, Impressions = 50 }, new { Date = "2026-03-01", Clicks = 3, Impressions = 40 }, new { Date = "2026-01-01", Clicks = 1, Impressions = 1 } }
                },
                crawlStats = new Dictionary<string, object>
                {
                    [Site] = new object[] { new { Date = "2026-03-01", InLinks = 3, CrawledPages = 50 }, new { Date = "2026-03-02", InLinks = 5, CrawledPages = 60, Code4xx = 2 } }
                },
                crawlIssues = new Dictionary<string, object>
                {
                    [Site] = new object[] { new { Url = Site + "missing", HttpCode = 404, Issues = "Code4xx", InLinks = 2 }, new { Url = "", HttpCode = 500 } }
                },
                urlInfo = new Dictionary<string, object>
                {
                    [Site + "a"] = new { IsPage = true, HttpStatus = 200, AnchorCount = 4, DocumentSize = 2048, DiscoveryDate = "2026-01-05", LastCrawledDate = "2026-03-01" }
                }
            }
        });
        const string key = "bing-key";
        // Entries dated before this cutoff are expected to be dropped by the calls that take it.
        var cutoff = new DateTime(2026, 2, 1);

        Assert.Equal(new[] { Site }, await BingWebmasterService.GetUserSitesAsync(key));
        var query = Assert.Single(await BingWebmasterService.GetQueryStatsAsync(Site, key));
        // AvgClickPosition 3.46 is expected rounded to 3.5.
        Assert.Equal(("seo audit", 7, 100, 3.5, new DateTime(2026, 3, 1)), (query.Query, query.Clicks, query.Impressions, query.AvgPosition, query.Date));

        var page = Assert.Single(await BingWebmasterService.GetPageStatsAsync(Site, key, cutoff));
        // Paths "a" and "A " count as the same page, matched without case or trailing space. That
        // gives 3+2=5 clicks, 30+20=50 impressions, and the later of their two dates as last seen.
        // The entry dated before the cutoff is dropped.
        Assert.Equal((Site + "a", 5, 50, "2026-03-02"), (page.Url, page.Clicks, page.Impressions, page.LastSeenDisplay));

        var traffic = await BingWebmasterService.GetRankAndTrafficStatsAsync(Site, key, cutoff);
        // The entry before the cutoff is dropped. The other two come back oldest first, although
        // the data lists them newest first.
        Assert.Equal(new[] { (new DateTime(2026, 3, 1), 3), (new DateTime(2026, 3, 2), 5) }, traffic.Select(t => (t.Date, t.Clicks)));

        // Crawl stats take no cutoff, so both entries are kept in the order given.
        Assert.Equal(new[] { 50, 60 }, (await BingWebmasterService.GetCrawlStatsAsync(Site, key)).Select(c => c.CrawledPages));
        // The expected 5 equals the InLinks of the latest crawl-stats entry, not the sum of both
        // entries.
        Assert.Equal(5, (await BingWebmasterService.GetReportedBacklinksAsync(Site, key)).Count);
        // The issue with an empty URL is expected to be skipped.
        var issue = Assert.Single(await BingWebmasterService.GetCrawlIssuesAsync(Site, key));
        Assert.Equal((Site + "missing", 404), (issue.Url, issue.HttpCode));

        var info = await BingWebmasterService.GetUrlInfoAsync(Site, Site + "a", key);
        Assert.Equal((200, 4, new DateTime(2026, 1, 5)), (info.HttpStatus, info.AnchorCount, info.DiscoveryDate));
        // A rejected key gives null instead of an exception.
        Assert.Null(await BingWebmasterService.GetUrlInfoAsync(Site, Site + "a", "wrong-key"));

        Assert.True(await BingWebmasterService.SubmitUrlAsync(Site, Site + "new", key));
        // Submission with a rejected key reports false.
        Assert.False(await BingWebmasterService.SubmitUrlAsync(Site, Site + "new", "wrong-key"));
    }
}
