/*
 * Tests projects and crawl sessions in DatabaseService against the database the tests share.
 * Crawls are run through SiteAuditTests helpers against a LocalSite. A project is found by its
 * domain, so repeated crawls of one host share a project. Other tests use the same host, so
 * assertions check only relative order and lower bounds.
 */
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>Projects and the dashboard's comparison of a project's two latest crawls.</summary>
public class ProjectsTests
{
    [Fact]
    public async Task TwoCrawlsOfAProjectAreTheDashboardsLatestAndPrevious()
    {
        // The site is disposed when the test ends, which stops its listener.
        using var site = new LocalSite().Html("/", SiteAuditTests.Page("A one-page site crawled twice for the dashboard"));
        var (projectId, first, _) = await SiteAuditTests.AuditAsync(site.BaseUrl);
        var (sameProject, second, _) = await SiteAuditTests.AuditAsync(site.BaseUrl);

        var project = await DatabaseService.GetOrCreateProjectAsync(site.Url("/"));
        Assert.Equal((projectId, projectId, "127.0.0.1"), (sameProject, project.Id, project.Domain));
        Assert.Contains(await DatabaseService.GetAllProjectsAsync(), p => p.Id == projectId && p.CrawlCount >= 2);
        // Other tests crawl 127.0.0.1 too, so only the order of these two is known.
        var sessions = (await DatabaseService.GetCrawlSessionsForDomainAsync(project.Domain, project.Id)).Select(s => s.Id).ToList();
        // The later crawl must be listed, and listed before the earlier one, so the newest
        // sessions come first.
        Assert.True(sessions.IndexOf(second) >= 0 && sessions.IndexOf(second) < sessions.IndexOf(first));
    }

    [Fact]
    public async Task DeletingAProjectRemovesItAndItsCrawls()
    {
        var project = await DatabaseService.GetOrCreateProjectAsync("https://retired.example/");
        // The session is created directly, with no crawl, just so the deletion has something to
        // remove.
        int session = await DatabaseService.CreateCrawlSessionAsync(project.Id, "https://retired.example/");
        // A second project that must survive shows the deletion is limited to the given project.
        var kept = await DatabaseService.GetOrCreateProjectAsync("https://kept.example/");

        Assert.True(await DatabaseService.DeleteProjectAsync(project.Id, project.Domain));

        var all = await DatabaseService.GetAllProjectsAsync();
        Assert.DoesNotContain(all, p => p.Id == project.Id);
        Assert.Contains(all, p => p.Id == kept.Id);
        // The session was removed along with its project, so looking it up by id gives null.
        Assert.Null(await DatabaseService.GetCrawlSessionByIdAsync(session));
        Assert.Empty(await DatabaseService.GetCrawlSessionsForDomainAsync("retired.example", project.Id));
    }

    [Fact]
    public async Task DeletingAProjectKeepsTheCrawlsOfItsSubdomainsProject()
    {
        // The shop domain ends with the parent's domain, yet deleting the parent must leave the
        // shop project's session in place.
        var parent = await DatabaseService.GetOrCreateProjectAsync("https://parent.example/");
        var shop = await DatabaseService.GetOrCreateProjectAsync("https://shop.parent.example/");
        int shopSession = await DatabaseService.CreateCrawlSessionAsync(shop.Id, "https://shop.parent.example/");

        Assert.True(await DatabaseService.DeleteProjectAsync(parent.Id, parent.Domain));

        Assert.NotNull(await DatabaseService.GetCrawlSessionByIdAsync(shopSession));
    }
}
