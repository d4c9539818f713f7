/*
 * Checks each provider's API-key test and the services that call those providers. The object given
 * to StandIn sets which key gets which status and what data each provider returns. The first loop
 * runs five keys through every connection test and compares the resulting states in one string.
 * Later steps use the working key to check the values the settings window, keyword lookup and both
 * SERP services read from those replies. The StandIn is disposed at the end of the method. All of
 * these calls share the same ApiSettings.Instance.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;
using static SEOTool.Services.ApiConnectionState;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class ApiConnectionTests
{
    [Fact]
    public async Task EachProviderReportsConnectedWrongKeyRateLimitAndProviderError()
    {
        // Every provider takes the same keys: "good" works, "busy" is over its quota, "down" fails.
        var keys = new Dictionary<string, int> { ["good"] = 200, ["busy"] = 429, ["down"] = 500 };
        // DataForSEO keys are the login and the password joined by a colon, so each shared key
        // gets the login the tests pass as a prefix.
        var dfsKeys = keys.ToDictionary(k => "me@example.com:" + k.Key, k => k.Value);
        using var standIn = new StandIn(new
        {
            dataForSeo = new
            {
                keys = dfsKeys, money = 12.5,
                keywords = new[] { new { keyword = "seo", location_code = 2840, language_code = "en", search_volume = 1000, cpc = 2.346, competition_index = 70 } }
            },
            valueSerp = new { keys, account = new { plan = "basic", searches_remaining = 99 }, searches = new Dictionary<string, object> { ["test"] = Serp("domain") } },
            serpApi = new { keys, searches = new Dictionary<string, object> { ["test"] = Serp("displayed_link") } },
            openPageRank = new { keys, ranks = new Dictionary<string, double> { ["google.com"] = 10 } },
            bing = new { keys, sites = new[] { "https://example.com/" } },
            pageSpeed = new { keys, pages = new Dictionary<string, object> { ["https://example.com"] = new { categories = new { performance = 0.93 } } } }
        });

        // Each row pairs a connection test with the states expected for the over-quota key and the
        // failing key. Only OpenPageRank is expected to map a 429 to RateLimited and a 500 to
        // AuthenticationFailed. The others report ProviderError for both.
        var providers = new (string Name, Func<string, Task<ApiTestResult>> Test, ApiConnectionState Busy, ApiConnectionState Down)[]
        {
            ("DataForSEO", k => ApiConnectionTestService.TestDataForSeoAsync("me@example.com", k), ProviderError, ProviderError),
            ("ValueSERP", ApiConnectionTestService.TestValueSerpAsync, ProviderError, ProviderError),
            ("OpenPageRank", ApiConnectionTestService.TestOpenPageRankAsync, RateLimited, AuthenticationFailed),
            ("Bing", ApiConnectionTestService.TestBingWebmasterAsync, ProviderError, ProviderError),
            ("PageSpeed", ApiConnectionTestService.TestGooglePageSpeedKeyAsync, ProviderError, ProviderError),
        };
        foreach (var p in providers)
        {
            // The keys run in a fixed order: working, unknown, over quota, failing, and whitespace
            // only, which should give NotConfigured rather than a request.
            var results = new[] { await p.Test("good"), await p.Test("wrong"), await p.Test("busy"), await p.Test("down"), await p.Test(" ") };
            // Putting the provider name into both strings makes a failed assertion show which
            // provider broke.
            Assert.Equal($"{p.Name}: {Connected} {AuthenticationFailed} {p.Busy} {p.Down} {NotConfigured}", $"{p.Name}: {string.Join(" ", results.Select(r => r.State))}");
            Assert.True(results[0].Success);
        }
        Assert.Equal("Plan: basic, Remaining: 99", (await ApiConnectionTestService.TestValueSerpAsync("good")).AccountDetails);
        Assert.Equal("API key not valid. Please pass a valid API key.", (await ApiConnectionTestService.TestGooglePageSpeedKeyAsync("wrong")).Message);

        // The settings window's own checks: OpenPageRank with the saved key, and one DataForSEO keyword.
        ApiSettings.Instance.OpenPageRankApiKey = "good";
        // An OpenPageRank rank of 10 is expected to come back as 100. A domain with no rank gives
        // 0 rather than an error.
        Assert.Equal(100, (await OpenPageRankService.GetRankAsync("google.com")).Item2);
        Assert.Equal(0, (await OpenPageRankService.GetRankAsync("unknown.test")).Item2);
        var kw = Assert.Single(await new DataForSeoService("me@example.com", "good").GetKeywordDataAsync(new List<string> { "seo" }, "2840", "en"));
        // Worked figures: volume 1000 stays 1000, CPC 2.346 rounds to 2.35, competition index 70
        // reads as High, and 600 clicks are expected.
        Assert.Equal((1000, 2.35, "High", 600), (kw.SearchVolume, kw.CPC, kw.Competition, kw.Clicks));
        // A rejected login is expected to give an empty list, not an exception.
        Assert.Empty(await new DataForSeoService("me@example.com", "wrong").GetKeywordDataAsync(new List<string> { "seo" }));

        // ValueSERP and SerpApi searches, each on its own key, cut to ten organic results.
        foreach (var serp in new[] { new SerpService("good", null), new SerpService(null, "good") })
        {
            // The first service has only a ValueSERP key and the second only a SerpApi key. Both
            // must cut the twelve results to ten and keep site0.test first. Both must also read
            // the total of 123456 and see the people-also-ask entry.
            var page = await serp.SearchAsync("test", "us", "en");
            Assert.Equal((10, "site0.test", 123456L, true), (page!.OrganicResults.Count, page.OrganicResults[0].Domain, page.TotalResults, page.HasPaa));
        }
        // A rejected SerpApi key gives null rather than an empty page.
        Assert.Null(await new SerpService(null, "wrong").SearchAsync("test"));
    }

    /// <summary>
    /// Builds a twelve-result search page. domainField names the property that carries the domain,
    /// which differs between the two SERP providers. Result i points at site{i-1}, so the domains
    /// are numbered from zero.
    /// </summary>
    private static object Serp(string domainField) => new Dictionary<string, object>
    {
        ["organic_results"] = Enumerable.Range(1, 12).Select(i => new Dictionary<string, object> { ["position"] = i, ["title"] = $"Result {i}", ["link"] = $"https://site{i - 1}.test/", [domainField] = $"site{i - 1}.test" }).ToArray(),
        ["search_information"] = new { total_results = 123456 },
        ["people_also_ask"] = new[] { new { question = "what is a test?" } }
    };
}
