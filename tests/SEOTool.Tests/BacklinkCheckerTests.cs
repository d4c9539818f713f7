/*
 * Checks where FindBacklinksAsync gets its backlinks. With DataForSEO credentials set, the list
 * comes from DataForSEO. With the login cleared, it comes from Bing and Google search pages, rated
 * by OpenPageRank. Both runs use one CrawlerService and the shared ApiSettings.Instance, and the
 * login is switched between them.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class BacklinkCheckerTests
{
    /// <summary>
    /// One search-page entry with the fields the search-page data carries: url, title and snippet.
    /// </summary>
    private static object Result(string url, string title, string snippet = "") => new { url, title, snippet };

    [Fact]
    public async Task BacklinksComeFromDataForSeoWhenSetElseFromTheSearchPagesRankedByOpenPageRank()
    {
        using var standIn = new StandIn(new
        {
            dataForSeo = new
            {
                keys = new Dictionary<string, int> { ["me@example.com:pw"] = 200 },
                backlinks = new Dictionary<string, object>
                {
                    ["example.com"] = new object[]
                    {
                        new { url_from = "https://low.test/a", url_to = "https://example.com/", anchor = "example", dofollow = false, domain_from_rank = 40, page_from_rank = 20, first_seen = "2024-05-01 10:00:00 +00:00" },
                        new { url_from = "https://high.test/b", url_to = "https://example.com/x", anchor = "tool", dofollow = true, domain_from_rank = 70, page_from_rank = 50 }
                    }
                }
            },
            searchPages = new
            {
                bing = new Dictionary<string, object[]>
                {
                    ["linkfromdomain:example.com"] = [Result("https://blog.test/post", "Review", "We linked to example.com in 2021, nofollow"), Result("https://example.com/self", "Own page")],
                    ["\"example\" -\"example.com\""] = [Result("https://forum.test/t", "Forum thread")]
                },
                google = new Dictionary<string, object[]> { ["link:example.com"] = [Result("https://news.test/a", "News"), Result("https://blog.test/post", "Review")] }
            },
            openPageRank = new { keys = new Dictionary<string, int> { ["opr"] = 200 }, ranks = new Dictionary<string, double> { ["blog.test"] = 6, ["news.test"] = 3 } }
        });
        var settings = ApiSettings.Instance;
        settings.OpenPageRankApiKey = "opr";
        var crawler = new CrawlerService();

        // With credentials set, the two DataForSEO links are expected in order of domain rank, 70
        // before 40. The link with dofollow set to false reads as nofollow.
        settings.DataForSeoLogin = "me@example.com"; settings.DataForSeoPassword = "pw";
        var paid = await crawler.FindBacklinksAsync("https://example.com/");
        Assert.Equal(new[] { ("https://high.test/b", 70, "dofollow"), ("https://low.test/a", 40, "nofollow") }, paid.Select(b => (b.SourceUrl, b.DomainRating, b.LinkType)));

        // Clearing the login forces the search-page path. blog.test appears on both Bing and
        // Google but is expected once, and the result on example.com itself is left out.
        // OpenPageRank ranks 6 and 3 become ratings 60 and 30. The unranked forum.test gets 0 and,
        // coming from the quoted-name query, is typed as a mention.
        settings.DataForSeoLogin = "";
        var found = await crawler.FindBacklinksAsync("example.com");
        Assert.Equal(new[] { ("https://blog.test/post", 60, "nofollow"), ("https://news.test/a", 30, "dofollow"), ("https://forum.test/t", 0, "mention") },
            found.Select(b => (b.SourceUrl, b.DomainRating, b.LinkType)));
        // The year in the blog snippet becomes FirstSeen at the start of that year, and the word
        // nofollow sets its link type. The target is expected as the bare domain URL with no
        // trailing slash.
        Assert.Equal((45, new DateTime(2021, 1, 1), "https://example.com"), (found[0].UrlRating, found[0].FirstSeen, found[0].TargetUrl));
    }
}
