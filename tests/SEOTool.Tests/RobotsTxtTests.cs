using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>
/// The robots.txt tester as the view model joins it: fetch, parse, then test a path resolved
/// against the fetched site. The cache is keyed by host only, so 127.0.0.1 serves the one fetch
/// that succeeds and "localhost" the one that fails.
/// </summary>
public class RobotsTxtTests
{
    [Fact]
    public async Task FetchedRulesBlockAndAllowPathsPerUserAgent()
    {
        using var site = new LocalSite().Text("/robots.txt", "text/plain",
            "User-agent: Googlebot\nDisallow: /drafts # not yet\nAllow: /drafts/public\n\nUser-agent: *\nDisallow: /private\nCrawl-delay: 2\nSitemap: /sitemap.xml\n");

        string content = await RobotsTxtService.GetOrFetchRobotsTxtAsync(site.Url("/shop"));
        var (rules, sitemaps) = RobotsTxtService.ParseRobotsContent(content);

        Assert.Equal(new[] { "/robots.txt" }, site.Requested);
        Assert.Equal(4, rules.Count);
        Assert.Equal(("Googlebot", "Disallow", "/drafts", 2), (rules[0].UserAgent, rules[0].Directive, rules[0].Path, rules[0].LineNumber));
        Assert.Equal(new[] { "/sitemap.xml" }, sitemaps);
        // The tester's call: the typed path resolved against the site the file was fetched for.
        bool Allowed(string path, string agent) =>
            RobotsTxtService.TestUrlAccess(new Uri(new Uri(site.Url("/shop")), path).AbsoluteUri, agent, content).IsAllowed;
        Assert.False(Allowed("/drafts/2024", "Googlebot"));
        Assert.True(Allowed("/drafts/public/a", "Googlebot"));
        Assert.True(Allowed("/private/x", "Googlebot"));
        Assert.False(Allowed("/private/x", "Bingbot"));
        Assert.True(Allowed("/drafts/2024", "Bingbot"));
        var blocked = RobotsTxtService.TestUrlAccess(site.Url("/private/x"), "Bingbot", content);
        Assert.Equal(("Disallow: /private (Line 6)", 2), (blocked.MatchedRule, blocked.CrawlDelaySeconds));
    }

    [Fact]
    public void ConsecutiveUserAgentLinesShareTheRulesBelowThem()
    {
        const string content = "User-agent: Googlebot\nUser-agent: Bingbot\nDisallow: /private\n";

        Assert.False(RobotsTxtService.TestUrlAccess("http://localhost/private/x", "Googlebot", content).IsAllowed);
        Assert.False(RobotsTxtService.TestUrlAccess("http://localhost/private/x", "Bingbot", content).IsAllowed);
        // The rules the crawler follows.
        Assert.True(SEOTool.Models.RobotsTxtRules.Parse(content).IsDisallowed("/private/x"));
    }

    [Fact]
    public async Task SiteThatDoesNotAnswerAndEmptyRobotsTxtMeanNoRules()
    {
        // "localhost", not the 127.0.0.1 that the other test fills the host cache for.
        string down;
        using (var gone = new LocalSite()) down = gone.Url("/").Replace("127.0.0.1", "localhost");
        Assert.Equal("", await RobotsTxtService.GetOrFetchRobotsTxtAsync(down));

        var (rules, sitemaps) = RobotsTxtService.ParseRobotsContent("");
        Assert.Empty(rules);
        Assert.Empty(sitemaps);
        Assert.True(RobotsTxtService.TestUrlAccess("http://localhost/private", "Googlebot", "").IsAllowed);
    }
}
