/*
 * Tests RankTrackingService keyword storage per project, and how it fills positions from search
 * results. The ValueSerp results are set up by configuring StandIn. Keywords are added, listed,
 * given positions and deleted through the same service. Sharing the StandIn collection keeps this
 * class from running at the same time as other tests that configure StandIn.
 */
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class RankTrackingTests
{
    [Fact]
    public async Task KeywordsOfAProjectAreAddedListedUpdatedAndDeleted()
    {
        var project = await DatabaseService.GetOrCreateProjectAsync("https://rank.example.com/");
        var other = await DatabaseService.GetOrCreateProjectAsync("https://other-rank.example.com/");
        // Spaces around the keyword and domain are trimmed. Without an engine and country the
        // keyword gets Google and US, as the listing below shows.
        var first = await RankTrackingService.AddKeywordAsync(project.Id, " seo audit ", " rank.example.com ");
        var second = await RankTrackingService.AddKeywordAsync(project.Id, "site crawler", "rank.example.com", "Bing", "GB");
        // A keyword in another project checks that listing and deleting stay within one project.
        await RankTrackingService.AddKeywordAsync(other.Id, "elsewhere", "other-rank.example.com");

        // Each update shifts the current position into the previous one, so 7 and then 4 leaves
        // current 4 and previous 7.
        await RankTrackingService.UpdatePositionAsync(first.Id, 7);
        await RankTrackingService.UpdatePositionAsync(first.Id, 4);
        var listed = await RankTrackingService.GetKeywordsAsync(project.Id);
        // The keyword added later is listed first. A keyword never updated shows 0 for both
        // positions.
        Assert.Equal(new[] { ("site crawler", "Bing", "GB", 0, 0), ("seo audit", "Google", "US", 4, 7) },
            listed.Select(k => (k.Keyword, k.SearchEngine, k.Country, k.CurrentPosition, k.PreviousPosition)));
        Assert.Equal("rank.example.com", listed[1].TargetDomain);

        await RankTrackingService.DeleteKeywordAsync(second.Id);
        Assert.Equal(new[] { first.Id }, (await RankTrackingService.GetKeywordsAsync(project.Id)).Select(k => k.Id));
        // Deleting a keyword in one project leaves the other project's keyword in place.
        Assert.Single(await RankTrackingService.GetKeywordsAsync(other.Id));
    }

    [Fact]
    public async Task AKeywordAddedForAnInputWithoutSchemeGetsThePositionOfItsDomainsFirstResult()
    {
        // Results in order: a host that merely starts with rank3.test, an unrelated site, the www
        // host, then the bare domain at position 4.
        using var _ = new StandIn(new
        {
            valueSerp = new
            {
                keys = new Dictionary<string, int> { ["vs-key"] = 200 },
                searches = new Dictionary<string, object>
                {
                    ["rank shoes"] = new { organic_results = new[] { "https://rank3.test.example/", "https://other.test/", "https://www.rank3.test/shoes", "https://rank3.test/" }.Select((l, i) => new { position = i + 1, link = l }) }
                }
            }
        });
        // Input with spaces, capital letters, a path and no scheme still resolves to a project,
        // whose Domain is then used as the target.
        var project = await RankTrackingService.GetProjectForInputAsync(" Rank3.test/shop ");
        await RankTrackingService.AddKeywordAsync(project.Id, "rank shoes", project.Domain);

        await RankTrackingService.CheckPositionsAsync(project.Id, new SerpService("vs-key", null));
        // A SerpService with no key leaves the position found by the previous check unchanged.
        await RankTrackingService.CheckPositionsAsync(project.Id, new SerpService(null, null));
        Assert.Equal(3, (await RankTrackingService.GetKeywordsAsync(project.Id)).Single().CurrentPosition);
    }
}
