/*
 * Tests Search Console data, sign-in and coverage imports, using Google responses set up by
 * configuring StandIn. Google() builds the analytics rows, sites, sitemaps and inspections. SignIn
 * writes tokens straight into the shared ApiSettings.Instance, so every service call reads that
 * state. The class shares the StandIn collection, so these tokens and this configuration cannot
 * collide with another test's. Opportunity and overview figures are worked out from the rows and
 * daily series the queries return.
 */
using System.IO.Compression;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class SearchConsoleTests
{
    private const string Site = "https://example.com/";

    /// <summary>
    /// The site field defaults to Site, so only rows that pass another site belong to a different
    /// property.
    /// </summary>
    private static object Row(string date, string query, string page, int clicks, int impressions, double position, string site = Site)
        => new { site, date, query, page, clicks, impressions, position };

    private static StandIn Google()
    {
        // There are 5002 filler rows on one day, each with 1 click, 10 impressions and position
        // 30. That is enough rows to need a second page of results.
        var rows = Enumerable.Range(0, 5002).Select(i => Row("2026-03-02", $"kw {i}", $"{Site}p{i}", 1, 10, 30)).ToList();
        rows.Add(Row("2026-03-01", "seo audit", Site + "a", 30, 1000, 14));
        rows.Add(Row("2026-03-03", "seo audit", Site + "a", 10, 500, 11));
        rows.Add(Row("2026-03-01", "crawler", Site + "b", 2, 1000, 2));
        // This row falls outside the queried range, so none of its clicks appear in any total.
        rows.Add(Row("2026-02-01", "old", Site + "a", 999, 9999, 1));
        // This row belongs to the other property and must not leak into results for Site.
        rows.Add(Row("2026-03-01", "seo audit", "https://other.test/", 500, 5000, 1, "https://other.test/"));
        return new StandIn(new
        {
            google = new
            {
                clients = new Dictionary<string, string> { ["cid"] = "secret" },
                email = "owner@example.com",
                refreshTokens = new[] { "refresh-1" },
                sites = new[] { new { siteUrl = Site, permissionLevel = "siteOwner" }, new { siteUrl = "https://other.test/", permissionLevel = "siteFullUser" } },
                rows,
                sitemaps = new Dictionary<string, object>
                {
                    [Site] = new[] { new { path = Site + "sitemap.xml", lastSubmitted = "2026-03-01T08:00:00Z", contents = new object[] { new { type = "web", submitted = "10", indexed = "4" }, new { type = "image", submitted = 12, indexed = 9 } } } }
                },
                inspections = new Dictionary<string, object>
                {
                    [Site + "a"] = new { indexStatusResult = new { verdict = "PASS", coverageState = "Submitted and indexed", googleCanonical = Site + "a", lastCrawlTime = "2026-03-01T10:00:00Z" } }
                }
            }
        });
    }

    /// <summary>
    /// An expiry in the past forces a refresh on the next call; an empty refresh token leaves
    /// nothing to refresh with.
    /// </summary>
    private static void SignIn(string accessToken, DateTime expires, string refreshToken)
    {
        var s = ApiSettings.Instance;
        s.GscClientId = "cid"; s.GscClientSecret = "secret";
        s.GscAccessToken = accessToken; s.GscTokenExpiresUtc = expires; s.GscRefreshToken = refreshToken;
    }

    [Fact]
    public async Task PerformanceSitemapsInspectionAndOpportunitiesAfterTheExpiredTokenIsRefreshed()
    {
        using var google = Google();
        // The access token expired an hour ago, but the refresh token is valid, so the first query
        // has to refresh before it can ask anything.
        SignIn("expired", DateTime.UtcNow.AddHours(-1), "refresh-1");
        DateTime start = new(2026, 3, 1), end = new(2026, 3, 3);

        // As the view model does: daily series and query/page rows side by side.
        var daily = SearchConsoleService.QueryDailyTimeSeriesAsync(Site, start, end);
        var rows = SearchConsoleService.QuerySearchAnalyticsAsync(Site, start, end, 25000);
        // Both queries start together with the expired token.
        await Task.WhenAll(daily, rows);

        // The refresh stored a new token whose expiry lies in the future.
        Assert.True(GoogleAuthService.IsAuthenticated);
        Assert.NotEqual("expired", ApiSettings.Instance.GscAccessToken);
        Assert.True(ApiSettings.Instance.GscTokenExpiresUtc > DateTime.UtcNow);
        // Verified sites are returned sorted by URL, both the owned one and the full-user one.
        Assert.Equal(new[] { Site, "https://other.test/" }.Order(), (await SearchConsoleService.GetVerifiedSitesAsync()).Select(s => s.SiteUrl));

        // The first day is 30 + 2 clicks and 1000 + 1000 impressions. The second day is the 5002
        // filler rows. The third day is 10 clicks and 500 impressions.
        Assert.Equal(new[] { (32, 2000), (5002, 50020), (10, 500) }, daily.Result.Select(d => (d.Clicks, d.Impressions)));
        Assert.Equal(5004, rows.Result.Count); // two pages of rows: 5000, then 4
        var audit = Assert.Single(rows.Result, r => r.Query == "seo audit");
        // The two "seo audit" rows merge into one: 30 + 10 clicks and 1000 + 500 impressions.
        // Position is weighted by impressions: (14 × 1000 + 11 × 500) / 1500 = 13.
        Assert.Equal((Site + "a", 40, 1500, 13.0), (audit.Page, audit.Clicks, audit.Impressions, audit.Position));

        var topQueries = await SearchConsoleService.QueryTopQueriesAsync(Site, start, end, 2);
        // Queries rank by clicks: 40 for seo audit, 2 for crawler, 1 for each filler query.
        Assert.Equal(new[] { "seo audit", "crawler" }, topQueries.Select(q => q.Query));
        var topPages = await SearchConsoleService.QueryTopPagesAsync(Site, start, end, 1);
        Assert.Equal((Site + "a", 40), (topPages[0].Page, topPages[0].Clicks));

        var sitemap = Assert.Single(await SearchConsoleService.GetSitemapDetailsAsync(Site));
        // Counts given as strings and as numbers are both read and added up: 10 + 12 submitted and
        // 4 + 9 indexed.
        Assert.Equal((22L, 13L), (sitemap.Submitted, sitemap.Indexed));
        Assert.Equal(new[] { Site + "sitemap.xml" }, await SearchConsoleService.GetSitemapsAsync(Site));

        // Seo audit at position 13 is in strike distance. Crawler sits at position 2 with 2 clicks
        // from 1000 impressions, which flags a low-CTR title and meta. The filler rows raise
        // nothing.
        var opportunities = SearchOpportunityService.DetectOpportunities(rows.Result);
        Assert.Equal(new[] { (SearchOpportunityType.StrikeDistance, "seo audit", 140), (SearchOpportunityType.LowCtrTitleMeta, "crawler", 118) },
            opportunities.Select(o => (o.Type, o.TargetQuery, o.EstimatedTrafficGain)));
        var overview = SearchOpportunityService.CalculateOverview(Site, "28d", rows.Result, opportunities, daily.Result);
        // Clicks are 5002 + 40 + 2 = 5044, impressions 50020 + 1500 + 1000 = 52520, there are 5004
        // rows, and 2 opportunities.
        Assert.Equal((5044, 52520, 5004, 2), (overview.TotalClicks, overview.TotalImpressions, overview.TotalQueriesCount, overview.OpportunityCount));

        // InspectUrlAsync can return null, as the forged-token test shows, so the result is
        // dereferenced with the null-forgiving operator.
        var inspection = await SearchConsoleService.InspectUrlAsync(Site, Site + "a");
        Assert.Equal(("PASS", "Submitted and indexed", Site + "a"), (inspection!.Verdict, inspection.CoverageState, inspection.GoogleCanonical));
    }

    [Fact]
    public async Task SignInThroughTheBrowserKeepsTheTokensAndEmail()
    {
        // The test runs only on Linux, where an executable script named xdg-open placed first on
        // PATH receives the sign-in address.
        if (!OperatingSystem.IsLinux()) return;
        using var google = Google();
        // Disconnect clears any earlier sign-in, so the result must come from this login.
        GoogleAuthService.Disconnect();
        // The "browser" the program opens hands the address to this test, which follows it.
        string bin = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "browser")).FullName, opened = Path.Combine(bin, "opened"), path = Environment.GetEnvironmentVariable("PATH")!;
        // The script writes to a temporary file and then renames it, so the polling loop never
        // reads a half-written address.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}.tmp && mv {opened}.tmp {opened}\n");
        // The script needs its execute bit before it can be run from PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The folder is put ahead of the existing PATH so this script wins over any installed
        // xdg-open; the finally block restores the old PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // Deletes the old marker, starts the login, waits up to 100 × 50 ms for the address,
        // fetches it the way a browser would, then awaits the login result.
        async Task<GoogleAuthResult> SignIn(string secret)
        {
            File.Delete(opened);
            // The client id has spaces around it, and the successful sign-in shows they are
            // trimmed.
            var login = GoogleAuthService.LoginWithGoogleAsync(" cid ", secret);
            for (int i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(50);
            using var browser = new HttpClient();
            (await browser.GetAsync(File.ReadAllText(opened).Trim())).EnsureSuccessStatusCode();
            return await login;
        }
        try
        {
            // A wrong client secret comes back as an error message in the result, not as an
            // exception.
            Assert.Contains("OAuth client was not found", (await SignIn("wrong")).Error);
            var login = await SignIn("secret");
            Assert.Equal((true, "owner@example.com"), (login.Success, login.Email));
            Assert.Equal("owner@example.com", GoogleAuthService.CurrentUserEmail);
            // After sign-in, the new tokens are enough to list both verified sites.
            Assert.Equal(2, (await SearchConsoleService.GetVerifiedSitesAsync()).Count);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task AWrongTokenGetsNothingAndARevokedRefreshTokenSignsOut()
    {
        using var google = Google();
        // The token has not expired but is unknown, so calls return empty or null results instead
        // of throwing.
        SignIn("forged", DateTime.UtcNow.AddHours(1), "");
        Assert.Empty(await SearchConsoleService.GetVerifiedSitesAsync());
        Assert.Null(await SearchConsoleService.InspectUrlAsync(Site, Site + "a"));

        SignIn("expired", DateTime.UtcNow.AddHours(-1), "revoked");
        // The refresh token is rejected, so no token can be produced; the empty string stands for
        // signed out, and later queries return nothing.
        Assert.Equal("", await GoogleAuthService.GetValidAccessTokenAsync());
        Assert.Empty(await SearchConsoleService.QueryTopQueriesAsync(Site, new(2026, 3, 1), new(2026, 3, 3)));

        GoogleAuthService.Disconnect();
        // Disconnect leaves the service not authenticated.
        Assert.False(GoogleAuthService.IsAuthenticated);
    }

    [Fact]
    public void CoverageExportImportsFromAZipAndFromASingleCsv()
    {
        string zip = Path.Combine(TestEnvironment.Root, "coverage.zip");
        // The archive holds three CSV entries shaped like a coverage export: a chart, a reasons
        // table and a page list.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Disposing the writer flushes the text into the entry before the next entry is
            // created.
            void Add(string name, string text) { using var w = new StreamWriter(archive.CreateEntry(name).Open()); w.Write(text); }
            Add("Chart.csv", "Date,Not indexed,Indexed\n2026-03-01,1354,200\n");
            // A quoted reason contains a comma, and a quoted page count uses a thousands separator
            // that must read as 1234.
            Add("Table.csv", "Reason,Source,Validation,Trend,Pages\nNot found (404),Website,Failed,,120\n\"Duplicate, Google chose different canonical than user\",Google systems,Not Started,,\"1,234\"\n");
            // The row that is not a URL is dropped, and the row with an empty crawl time shows as
            // "Recently".
            Add("Pages.csv", "URL,Last crawled\nhttps://example.com/gone,2026-03-01\nNot a URL,2026-03-01\nhttps://example.com/dup,\n");
        }
        var fromZip = GscCoverageImportService.ImportFromFile(zip);
        Assert.True(fromZip.Success, fromZip.Message);
        // 1354 is the chart's Not indexed figure; here it also equals the reasons' 120 + 1234.
        Assert.Equal(1354, fromZip.TotalNotIndexed);
        Assert.Equal(new[] { ("Not found (404)", 120), ("Duplicate, Google chose different canonical than user", 1234) }, fromZip.Reasons.Select(r => (r.Reason, r.Pages)));
        // Reasons come first as entries starting with "Category: ", followed by the page URLs in
        // file order.
        Assert.Equal(new[] { "Category: Not found (404)", "Category: Duplicate, Google chose different canonical than user", "https://example.com/gone", "https://example.com/dup" },
            fromZip.NotIndexedPages.Select(p => p.Url));
        Assert.Equal(("2026-03-01", "Recently"), (fromZip.NotIndexedPages[2].LastSeenDisplay, fromZip.NotIndexedPages[3].LastSeenDisplay));

        string csv = Path.Combine(TestEnvironment.Root, "Pages.csv");
        File.WriteAllText(csv, "URL,Last crawled\nhttps://example.com/gone,2026-03-01\nhttps://example.com/dup,2026-02-01\n");
        // A single CSV has no chart or reasons table, so the total is its two page rows and
        // Reasons is empty.
        var fromCsv = GscCoverageImportService.ImportFromFile(csv);
        Assert.True(fromCsv.Success, fromCsv.Message);
        Assert.Equal(2, fromCsv.TotalNotIndexed);
        Assert.Empty(fromCsv.Reasons);
    }
}
