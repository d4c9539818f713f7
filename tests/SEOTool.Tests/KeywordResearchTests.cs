/*
 * Runs KeywordService.ResearchKeywordsAsync against canned provider replies configured through
 * StandIn. DataForSEO answers when its login matches, ValueSERP when it does not, and scraped
 * search pages are used when no provider is set. Each test compares whole rows, so order,
 * rounding, intent and source are checked at once.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class KeywordResearchTests
{
    /// <summary>
    /// Turns titles into numbered result objects with empty snippets, in the shape the search-page
    /// replies use.
    /// </summary>
    private static object Page(params string[] titles) => titles.Select((t, i) => new { url = $"https://r{i}.test/", title = t, snippet = "" }).ToArray();

    /// <summary>The fields the view model's keyword CSV (BuildKeywordCsv) writes.</summary>
    private static (string, int, double, double, string, string, string, int, string) Row(KeywordResult k)
        => (k.Keyword, k.SearchVolume, k.KeywordDifficulty, k.CPC, k.Competition, k.Intent, k.Trend, k.Clicks, k.Source);

    [Fact]
    public async Task DataForSeoGivesVolumesCpcCompetitionAndIntentOfTheSeedAndItsVariants()
    {
        using var _ = new StandIn(new
        {
            dataForSeo = new
            {
                keys = new Dictionary<string, int> { ["me:pw"] = 200 },
                keywords = new object[]
                {
                    new { keyword = "best seo tool", search_volume = 300, cpc = 1.104, competition_index = 20,
                          monthly_searches = new[] { 400, 400, 400, 300, 300, 300 }.Select(v => new { search_volume = v }) },
                    new { keyword = "seo tool", search_volume = 1000, cpc = 2.456, competition_index = 70 },
                    new { keyword = "seo tool", search_volume = 5, location_code = 2826 },
                    new { keyword = "cheap seo tool", search_volume = (int?)null, cpc = (double?)null, competition_index = (int?)null, monthly_searches = (int[]?)null }
                }
            }
        });
        var rows = await new KeywordService(new ApiSettings { DataForSeoLogin = "me", DataForSeoPassword = "pw" }).ResearchKeywordsAsync("seo tool");

        // Rows are sorted by volume, highest first. CPC rounds to two places: 2.456 becomes 2.46
        // and 1.104 becomes 1.1. Clicks are 60% of volume, so 1000 gives 600 and 300 gives 180. A
        // competition index of 70 gives High, 20 gives Low, and no index gives Medium.
        Assert.Equal(new[]
        {
            ("seo tool", 1000, 70.0, 2.46, "High", "Informational", "Stable", 600, "DataForSEO"),
            ("best seo tool", 300, 20.0, 1.1, "Low", "Commercial", "Rising", 180, "DataForSEO"),
            ("cheap seo tool", 0, 0.0, 0.0, "Medium", "Transactional", "Stable", 0, "DataForSEO")
        }, rows.Select(Row));
    }

    [Fact]
    public async Task WrongDataForSeoLoginFallsToValueSerpWithTheSeedAndItsRelatedSearches()
    {
        using var _ = new StandIn(new
        {
            dataForSeo = new { keys = new Dictionary<string, int> { ["me:pw"] = 200 } },
            valueSerp = new
            {
                keys = new Dictionary<string, int> { ["vs-key"] = 200 },
                searches = new Dictionary<string, object>
                {
                    ["seo tool"] = new
                    {
                        organic_results = new[] { "Best SEO tool 2026", "Site audits", "An seo tool", "Rank tracker" }.Select((t, i) => new { position = i + 1, title = t }),
                        related_searches = new[] { new { query = "buy seo tool" }, new { query = "seo tool review" } }
                    }
                }
            }
        });
        // The password "wrong" does not match the accepted pair, so DataForSEO fails and the
        // ValueSERP key takes over.
        var settings = new ApiSettings { DataForSeoLogin = "me", DataForSeoPassword = "wrong", ValueSerpKey = "vs-key" };
        var rows = await new KeywordService(settings).ResearchKeywordsAsync("seo tool");

        // Two of the four result titles contain the seed, ignoring case, and the seed scores 50.
        // The related searches are listed with difficulty 0 and no competition.
        Assert.Equal(new[]
        {
            ("seo tool", 50.0, "Medium", "Informational", "ValueSERP"),
            ("buy seo tool", 0.0, null, "Transactional", "ValueSERP"),
            ("seo tool review", 0.0, null, "Commercial", "ValueSERP")
        }, rows.Select(k => (k.Keyword, k.KeywordDifficulty, k.Competition, k.Intent, k.Source)));
    }

    [Fact]
    public async Task WithNoProviderTheSearchPagesGiveTheVariantsThatHaveResults()
    {
        using var _ = new StandIn(new
        {
            searchPages = new
            {
                bing = new Dictionary<string, object>
                {
                    ["seo tool"] = Page("SEO Tool reviews", "Audit software", "The seo tool", "Crawlers"),
                    ["buy seo tool"] = Page("Buy SEO tool")
                }
            }
        });
        var rows = await new KeywordService(new ApiSettings()).ResearchKeywordsAsync("seo tool");

        // The variant "buy seo tool" has one result whose title contains it and scores 100;
        // variants with no search page give no row at all.
        Assert.Equal(new[]
        {
            ("seo tool", 50.0, "Medium", "Informational", "Web scraping"),
            ("buy seo tool", 100.0, "High", "Transactional", "Web scraping")
        }, rows.Select(k => (k.Keyword, k.KeywordDifficulty, k.Competition, k.Intent, k.Source)));
    }
}
