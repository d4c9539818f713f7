/*
 * Runs competitor analysis the way the view model does. It splits the input into domains and calls
 * AnalyzeDomainAsync on one CompetitorService for each. The first test has every provider
 * configured, so each domain's figures and Source show which providers answered. The second has no
 * keys, so figures come from a Bing site: search page. In both tests a domain that no source knows
 * still yields a zeroed row marked Estimated.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class CompetitorAnalysisTests
{
    /// <summary>The fields the view model's competitor CSV (BuildCompetitorCsv) writes, and Source.</summary>
    private static (string, double, int, int, int, string, string) Row(CompetitorResult r)
        => (r.Domain, r.DomainRating, r.OrganicKeywords, r.Backlinks, r.ReferringDomains, r.TopKeyword, r.Source);

    /// <summary>Each domain of the input, as the view model splits it and asks for it.</summary>
    private static async Task<List<CompetitorResult>> AnalyzeAsync(ApiSettings settings, string input)
    {
        var svc = new CompetitorService(settings);
        var results = new List<CompetitorResult>();
        // Splits on commas, newlines and semicolons, drops empty pieces and trims the rest. So the
        // first test's input yields three domains.
        foreach (var d in input.Split(new[] { ',', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            results.Add(await svc.AnalyzeDomainAsync(d.Trim()));
        return results;
    }

    [Fact]
    public async Task EachDomainGetsTheProvidersFiguresAndAnUnknownOneStillAResult()
    {
        using var _ = new StandIn(new
        {
            dataForSeo = new
            {
                keys = new Dictionary<string, int> { ["me:pw"] = 200 },
                domains = new Dictionary<string, object> { ["mine.test"] = new { total_count = 420, referring_domains = 37, domain_rank = 55.04 } }
            },
            openPageRank = new { keys = new Dictionary<string, int> { ["opr-key"] = 200 }, ranks = new Dictionary<string, double> { ["rival.test"] = 4.6 } },
            bing = new
            {
                keys = new Dictionary<string, int> { ["bing-key"] = 200 },
                sites = new[] { "https://www.mine.test/" },
                queryStats = new Dictionary<string, object>
                {
                    ["https://www.mine.test/"] = new object[]
                    {
                        new { Query = "mine shoes", Clicks = 4, Impressions = 90, Date = "2026-03-01" },
                        new { Query = "mine boots", Clicks = 9, Impressions = 50, Date = "2026-03-01" },
                        new { Query = "mine shoes", Clicks = 6, Impressions = 80, Date = "2026-03-08" }
                    }
                }
            },
            valueSerp = new
            {
                keys = new Dictionary<string, int> { ["vs-key"] = 200 },
                searches = new Dictionary<string, object>
                {
                    ["site:rival.test"] = new { search_information = new { total_results = 1200 }, organic_results = new[] { new { position = 1, title = "Rival trainers" } } }
                }
            }
        });
        // A fresh settings object is passed in, so ApiSettings.Instance is left alone.
        var settings = new ApiSettings { DataForSeoLogin = "me", DataForSeoPassword = "pw", OpenPageRankApiKey = "opr-key", BingApiKey = "bing-key", ValueSerpKey = "vs-key" };

        // The scheme and trailing slash of the first entry are expected to be stripped, leaving
        // mine.test to match the providers' entries and the www site in Bing.
        var results = await AnalyzeAsync(settings, "https://mine.test/, rival.test;unknown.test");

        // mine.test takes DataForSEO's 420 backlinks and 37 referring domains, with rank 55.04
        // shown as 55.0. Bing gives 2 distinct queries, and mine shoes leads with 10 clicks
        // against 9. For rival.test, OpenPageRank 4.6 becomes 46.0, and ValueSERP's site: total of
        // 1200 and first title fill the rest.
        Assert.Equal(new[]
        {
            ("mine.test", 55.0, 2, 420, 37, "mine shoes", "DataForSEO + Bing"),
            ("rival.test", 46.0, 1200, 0, 0, "Rival trainers", "OpenPageRank + ValueSERP"),
            ("unknown.test", 0.0, 0, 0, 0, null, "Estimated")
        }, results.Select(Row));
    }

    [Fact]
    public async Task WithNoProviderTheSiteSearchPageGivesTheFigures()
    {
        using var _ = new StandIn(new
        {
            searchPages = new
            {
                bing = new Dictionary<string, object>
                {
                    ["site:rival.test"] = new[] { "Rival & Co trainers", "Rival boots" }.Select(t => new { url = "https://rival.test/", title = t })
                }
            }
        });

        // With no keys at all, the first row's figures are expected to come from the Bing site:
        // results page instead.
        var results = await AnalyzeAsync(new ApiSettings(), "rival.test, unknown.test");

        // The two titles on the page give 2 keywords, and the first title becomes the top keyword.
        Assert.Equal(new[]
        {
            ("rival.test", 0.0, 2, 0, 0, "Rival & Co trainers", "Web scraping"),
            ("unknown.test", 0.0, 0, 0, 0, null, "Estimated")
        }, results.Select(Row));
    }
}
