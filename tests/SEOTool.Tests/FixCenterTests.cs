/*
 * Runs the issue-task flow against crawls of local sites. A SmallSite audit stores a session whose
 * summary issues are turned into tasks and into markdown and HTML developer plans. Saved tasks are
 * updated in the database and then checked against the live site. VerificationEngineService
 * fetches each affected URL and judges it by the task's issue code or name. It then sets the task
 * to Verified or Reopened and writes evidence.
 */
using System.Text.Json;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>The Fix Center on a crawl's issues: tasks, the developer fix plans, saving and verifying tasks.</summary>
public class FixCenterTests
{
    [Fact]
    public async Task CrawlIssuesBecomeTasksAndFixPlans()
    {
        using var site = SiteAuditTests.SmallSite();
        var (_, sessionId, _) = await SiteAuditTests.AuditAsync(site.BaseUrl);
        // The issues of the summary the crawl stored, with priority, impact and area left unset for the registry to supply.
        var issues = JsonSerializer.Deserialize<AuditSummary>((await DatabaseService.GetCrawlSessionByIdAsync(sessionId))!.SummaryJson)!.AllIssues;
        foreach (var i in issues) (i.Priority, i.Impact, i.ImplementationArea) = (0, 0, "");

        var tasks = FixCenterService.CreateTasksFromAggregatedIssues(issues, sessionId);

        // Tasks must come back already sorted by priority, highest first; comparing against a
        // fresh re-sort catches any other order.
        Assert.Equal(tasks.OrderByDescending(t => t.Priority).Select(t => t.IssueName), tasks.Select(t => t.IssueName));
        var broken = tasks.Single(t => t.IssueName.Contains("broken internal link"));
        Assert.Equal(("LINK-BROKEN-001", "Link Graph & Indexability", 90, 90, "Frontend / Templates"), (broken.IssueCode, broken.Category, broken.Priority, broken.Impact, broken.ImplementationArea));
        // The broken link was found on the site root, which is its only affected URL.
        Assert.Equal(("Frontend Developer", site.BaseUrl), (broken.AssignedTo, Assert.Single(broken.AffectedUrls)));
        Assert.All(tasks, t => Assert.Equal((sessionId, "New"), (t.SessionId, t.Status)));

        string md = FixCenterService.GenerateDeveloperFixPlanMarkdown(tasks, site.BaseUrl);
        Assert.Contains($"**Total Action Items:** {tasks.Count}", md);
        Assert.Contains("## 🎨 Frontend Templates & Meta Tags", md);
        Assert.Contains("[LINK-BROKEN-001] 🔗 1 broken internal link(s)", md);
        string html = FixCenterService.GenerateDeveloperFixPlanHtml(tasks, site.BaseUrl);
        Assert.Contains($"<li>{site.BaseUrl}</li>", html);
        // The issue name's angle brackets and quotes must be HTML-encoded in the plan, not emitted
        // as a real link tag.
        Assert.Contains("Missing canonical tag (&lt;link rel=&quot;canonical&quot;&gt;)", html);
        // GetDefinition maps a full issue name to its registry code.
        Assert.Equal("ONPAGE-TITLE-004", IssueRegistry.GetDefinition("Pagination page has duplicate title (add page number to title)").Code);
    }

    [Fact]
    public async Task SavedTaskKeepsItsStatusAndATaskWhosePageNowReturns404IsReopened()
    {
        using var site = SiteAuditTests.SmallSite();
        var (_, sessionId, _) = await SiteAuditTests.AuditAsync(site.BaseUrl);
        var task = (await DatabaseService.GetIssueTasksForSessionAsync(sessionId)).Single(t => t.IssueName == "Orphan in Sitemap");

        // As the Fix Center's save does it.
        task.Status = "Fixed";
        // The arguments are the new status, assignee and notes, with the existing evidence passed
        // back unchanged.
        await DatabaseService.UpdateIssueTaskAsync(task.Id, task.Status, "Content Team", "linked from the blog", task.VerificationEvidence);
        var saved = (await DatabaseService.GetIssueTasksForSessionAsync(sessionId)).Single(t => t.Id == task.Id);
        Assert.Equal(("Fixed", "Content Team", "linked from the blog"), (saved.Status, saved.AssignedTo, saved.Notes));

        // Removing the route makes /orphan answer as an unknown path on the next fetch. The task
        // saved as Fixed therefore fails verification.
        site.Routes.TryRemove("/orphan", out _);
        Assert.False(await new VerificationEngineService().VerifyIssueTaskAsync(saved));

        // Reading the task back shows that VerifyIssueTaskAsync stored its result. The status is
        // Reopened, the notes are kept, and the evidence carries the reopen marker.
        var reopened = (await DatabaseService.GetIssueTasksForSessionAsync(sessionId)).Single(t => t.Id == task.Id);
        Assert.Equal(("Reopened", "linked from the blog"), (reopened.Status, reopened.Notes));
        Assert.StartsWith("⚠️ Reopened on", reopened.VerificationEvidence);
    }

    [Fact]
    public async Task VerificationTellsFixedPagesFromBrokenOnesAndDownSites()
    {
        using var site = new LocalSite()
            .Html("/fixed", "<html><head><title>Fixed</title></head><body><h1>Now with a heading</h1></body></html>")
            .Html("/still", "<html><head><title>Still</title></head><body><p>No heading yet</p></body></html>");
        // Builds a missing-H1 task with the given status over any number of local paths, turned
        // into absolute URLs.
        IssueTaskItem H1Task(string status, params string[] paths) =>
            new() { IssueCode = "ONPAGE-H1-001", IssueName = "Missing H1", Status = status, AffectedUrls = paths.Select(site.Url).ToList() };
        var engine = new VerificationEngineService();

        var fixedUrl = await engine.VerifySingleUrlAsync(site.Url("/fixed"), H1Task("Fixed"));
        var stillUrl = await engine.VerifySingleUrlAsync(site.Url("/still"), H1Task("Fixed"));
        Assert.Equal((true, 200, "H1 verified: 'Now with a heading'"), (fixedUrl.IsResolved, fixedUrl.StatusCode, fixedUrl.Message));
        Assert.Equal((false, "H1 tag still missing"), (stillUrl.IsResolved, stillUrl.Message));

        // With one passing and one failing URL, the whole task fails: it is Reopened and its
        // evidence counts 1 failure out of 2.
        var half = H1Task("Fixed", "/fixed", "/still");
        Assert.False(await engine.VerifyIssueTaskAsync(half));
        Assert.Equal("Reopened", half.Status);
        Assert.Contains("1 of 2 URLs failed", half.VerificationEvidence);

        // Only the Fixed and Verifying tasks are checked; the New task keeps its status. The
        // return value counts the single task that reached Verified.
        var batch = new[] { H1Task("Fixed", "/fixed"), H1Task("Verifying", "/still"), H1Task("New", "/still") };
        Assert.Equal(1, await engine.VerifyBatchFixedTasksAsync(batch));
        Assert.Equal(new[] { "Verified", "Reopened", "New" }, batch.Select(t => t.Status));

        // Header and mixed-content tasks are checked for what they name, not for HTTPS.
        var hsts = await engine.VerifySingleUrlAsync(site.Url("/fixed"), new IssueTaskItem { IssueName = "HSTS missing on https pages" });
        var mixed = await engine.VerifySingleUrlAsync(site.Url("/fixed"), new IssueTaskItem { IssueCode = "TECH-MIXED-002", IssueName = "Mixed content (HTTP on HTTPS page)" });
        Assert.Equal("Strict-Transport-Security header is missing", hsts.Message);
        Assert.True(mixed.IsResolved);

        // A site that does not answer is not verified.
        string downUrl;
        // Leaving the using block disposes the site, so the URL points at a server that no longer
        // listens. The fetch gets no status at all, reported as 0.
        using (var gone = new LocalSite()) downUrl = gone.Url("/fixed");
        var down = await engine.VerifySingleUrlAsync(downUrl, H1Task("Fixed"));
        Assert.Equal((false, 0), (down.IsResolved, down.StatusCode));
    }
}
