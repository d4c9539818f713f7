/*
 * Tests LighthouseService two ways. Generate scores pages that were already crawled, together with
 * site facts. RunLiveGoogleLighthouseAsync reads a PageSpeed answer, which is set up here by
 * configuring StandIn. The class joins the StandIn collection, and xUnit runs tests in one
 * collection one at a time, so another test's StandIn configuration cannot change this test's
 * answers.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class LighthouseTests
{
    /// <summary>
    /// Builds a page that passes every local check: two of them give 100 in every category and pass
    /// every audit. A test changes one field at a time to make exactly one check fail.
    /// </summary>
    private static SiteAuditResult FastPage(string url) => new()
    {
        Url = url, StatusCode = 200, LoadTime = 0.3, GzipEnabled = true, Title = "Title", MetaDescription = "Description",
        CanonicalUrl = url, HtmlLang = "en", IsHttps = true, CharsetMeta = "utf-8", HasViewportMeta = true
    };

    [Fact]
    public void LocalReportScoresFollowTheCrawledPages()
    {
        var site = new SiteInfo { RobotsExists = true };
        // Every category scores 100 here because both pages pass and the site has a robots file.
        var good = LighthouseService.Generate(new[] { FastPage("https://a.test/"), FastPage("https://a.test/b") }, site);
        Assert.Equal((100, 100, 100, 100, 100), (good.Performance, good.Seo, good.Accessibility, good.BestPractices, good.OverallScore));
        Assert.All(good.Audits, a => Assert.True(a.Passed));

        var slow = FastPage("https://a.test/slow");
        slow.LoadTime = 6;
        slow.GzipEnabled = false;
        var untitled = FastPage("https://a.test/untitled");
        untitled.Title = "";
        // A 404 result with no other fields set stays out of the scores, but it still counts
        // toward the page totals that audit details report.
        var missing = new SiteAuditResult { Url = "https://a.test/gone", StatusCode = 404 };

        var mixed = LighthouseService.Generate(new[] { FastPage("https://a.test/"), slow, untitled, missing }, site);
        // Performance: lab scores 100, 43 and 100; SEO: the title check passes 2 of 3 pages, its
        // five other checks all; the 404 page is not scored.
        Assert.Equal((81, 94, 100, 100, 94), (mixed.Performance, mixed.Seo, mixed.Accessibility, mixed.BestPractices, mixed.OverallScore));
        // 81 is the mean of the lab scores, 243 / 3. SEO 94 is six checks with one at 2 of 3: (500
        // + 66.7) / 6 = 94.4. The overall 94 matches the mean of the four categories, 375 / 4 =
        // 93.75, rounded. Only the title audit fails, so Single finds it.
        var title = Assert.Single(mixed.Audits, a => !a.Passed);
        Assert.Equal(("document-title", "SEO", "1 of 3 pages fail"), (title.Id, title.Category, title.Detail));

        // A SiteInfo without RobotsExists scores 83, which is 500 / 6: one of six SEO checks
        // failing on an otherwise perfect page.
        var noRobots = LighthouseService.Generate(new[] { FastPage("https://a.test/") }, new SiteInfo());
        Assert.Equal(83, noRobots.Seo);
        // When no page can be scored, the overall score is 0 and no exception is thrown.
        Assert.Equal(0, LighthouseService.Generate(new[] { missing }, site).OverallScore);
    }

    [Fact]
    public async Task LiveReportReadsThePageSpeedCategoriesAndAnErrorGivesNull()
    {
        const string url = "https://site.test/";
        // StandIn answers the key "g-key" with 200 and "over-quota" with 429, and holds categories
        // and three audits for one URL. Disposing it at the end of the test removes that
        // configuration.
        using var _ = new StandIn(new
        {
            pageSpeed = new
            {
                keys = new Dictionary<string, int> { ["g-key"] = 200, ["over-quota"] = 429 },
                pages = new Dictionary<string, object>
                {
                    [url] = new
                    {
                        categories = new Dictionary<string, double> { ["performance"] = 0.93, ["accessibility"] = 0.88, ["best-practices"] = 1, ["seo"] = 0.5 },
                        audits = new Dictionary<string, object>
                        {
                            ["document-title"] = new { id = "document-title", title = "Document has a title", score = 0 },
                            ["viewport"] = new { id = "viewport", title = "Has a viewport", score = 1, displayValue = "ok" },
                            ["metrics"] = new { id = "metrics", title = "Metrics", score = (double?)null }
                        }
                    }
                }
            }
        });
        var settings = new ApiSettings { GoogleApiKey = "g-key" };

        var report = await LighthouseService.RunLiveGoogleLighthouseAsync(url, settings.GoogleApiKey);
        Assert.NotNull(report);
        // Each category fraction is multiplied by 100, so 0.93 gives 93 and 0.5 gives 50. The
        // overall 83 matches their mean, 331 / 4 = 82.75, rounded.
        Assert.Equal((93, 88, 100, 50, 83), (report.Performance, report.Accessibility, report.BestPractices, report.Seo, report.OverallScore));
        // An audit score of 0 fails and 1 passes. The audit whose score is null is left out of the
        // list.
        Assert.Equal(new[] { ("document-title", false), ("viewport", true) }, report.Audits.Select(a => (a.Id!, a.Passed)));

        // A null key, a key answered with 429, and a URL with no configured page each return null
        // rather than throwing.
        Assert.Null(await LighthouseService.RunLiveGoogleLighthouseAsync(url, null));
        Assert.Null(await LighthouseService.RunLiveGoogleLighthouseAsync(url, "over-quota"));
        Assert.Null(await LighthouseService.RunLiveGoogleLighthouseAsync("https://unreachable.test/", "g-key"));
    }
}
