/*
 * Tests ReportingHubService, which works in two steps. Build methods collect a summary, pages and
 * Fix Center tasks into a report, and Generate methods render it as HTML, JSON or CSV. The fixture
 * has one healthy page in the sitemap and one 404 page. The tasks are created by FixCenterService
 * the same way the application creates them.
 */
using System.Text.Json;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>The reporting hub's executive HTML, CI/CD JSON with its quality gate, and issues CSV (the PDFs are in ReportingPdfTests).</summary>
public class ReportingHubTests
{
    /// <summary>
    /// The site uses plain http, which is why the executive report shows the insecure-HTTP risk
    /// line.
    /// </summary>
    private const string Site = "http://shop.example";

    private static readonly SiteAuditResult[] Pages =
    {
        new() { Url = Site + "/", StatusCode = 200, HealthScore = 90, InSitemap = true },
        new() { Url = Site + "/gone", StatusCode = 404, HealthScore = 20 }
    };

    /// <summary>Tasks as the Fix Center makes them from a summary's issues.</summary>
    private static List<IssueTaskItem> Tasks() => FixCenterService.CreateTasksFromAggregatedIssues(new[]
    {
        new AggregatedIssue { IssueName = "Broken page (404)", Severity = "Critical", Priority = 0, AffectedCount = 1, AffectedUrls = { Site + "/gone" } },
        new AggregatedIssue { IssueName = "Missing \"alt\", text", Severity = "Notice", Priority = 0, AffectedCount = 2 },
    });

    [Fact]
    public void ExecutiveHtmlHoldsScoresRisksAndTopIssues()
    {
        var summary = new AuditSummary { OverallScore = 64, TotalPages = 2, CriticalCount = 1, OkCount = 1 };

        // The report is built first and then rendered; Generate only formats what Build collected.
        string html = ReportingHubService.GenerateExecutiveHtml(ReportingHubService.BuildExecutiveReport(summary, Pages, Tasks(), Site));

        Assert.Contains("<title>Executive SEO Intelligence Report — shop.example</title>", html);
        // The score shown is the summary's OverallScore, 64.
        Assert.Contains("<div class=\"score-val\">64</div>", html);
        Assert.Contains("Baseline / No Change", html);
        // The count of broken URLs, 1, comes from the single 404 page in Pages.
        Assert.Contains("Detected sitemap gaps and 1 broken URLs", html);
        Assert.Contains("Insecure HTTP assets or missing HTTPS encryption detected.", html);
        Assert.Contains("Broken page (404)", html);
        // Only critical, warning and high-priority tasks are top issues.
        Assert.DoesNotContain("Missing &quot;alt&quot;", html);
    }

    [Fact]
    public void DeveloperReportGroupsRegistryTasksByTheirArea()
    {
        // The view model gives each aggregated issue its registry area, such as "Backend / Routing".
        var issues = new[] { "Broken page (404)", "Missing \"alt\", text" }.Select(name => IssueRegistry.GetDefinition(name))
            .Select(def => new AggregatedIssue { IssueName = def.Name, Severity = def.Severity, ImplementationArea = def.ImplementationArea, AffectedCount = 1 });

        var report = ReportingHubService.BuildDeveloperReport(FixCenterService.CreateTasksFromAggregatedIssues(issues), Site);

        // Both registry issues have a named area, so no group called General appears.
        Assert.DoesNotContain(report.DomainGroups, g => g.DomainName.Contains("General"));
        // The tasks are spread over area groups, and both of them are still there.
        Assert.Equal(2, report.DomainGroups.Sum(g => g.Tasks.Count));
    }

    /// <summary>
    /// Each row gives the score, the critical count, whether criticals fail the gate, and the
    /// expected result, against a threshold of 80. For example, 85 with 2 criticals still passes
    /// when criticals are ignored.
    /// </summary>
    [Theory]
    [InlineData(85, 0, true, true)]
    [InlineData(85, 2, true, false)]
    [InlineData(85, 2, false, true)]
    [InlineData(70, 2, true, false)]
    public void MachineJsonGatePassesOnlyAboveTheThresholdWithoutCriticals(int score, int criticals, bool zeroCritical, bool passes)
    {
        var summary = new AuditSummary { OverallScore = score, TotalPages = 2, CriticalCount = criticals };

        using var json = JsonDocument.Parse(ReportingHubService.GenerateMachineJson(
            ReportingHubService.BuildMachineAuditReport(summary, Pages, Tasks(), Site, 80, zeroCritical)));

        var gate = json.RootElement.GetProperty("CiCdQualityGate");
        Assert.Equal(passes, gate.GetProperty("Passed").GetBoolean());
        // There is one failure reason per rule broken. A score of 70 with 2 criticals and the rule
        // on gives two reasons.
        Assert.Equal((score < 80 ? 1 : 0) + (zeroCritical && criticals > 0 ? 1 : 0), gate.GetProperty("FailureReasons").GetArrayLength());
        Assert.StartsWith(passes ? "PASSED" : "FAILED", gate.GetProperty("GateStatusMessage").GetString());
        // The JSON holds one fix plan for each task.
        Assert.Equal(2, json.RootElement.GetProperty("IssuesAndFixPlans").GetArrayLength());
        // Without Core Web Vitals data there is no performance lab section.
        Assert.False(json.RootElement.TryGetProperty("PerformanceLab", out _));
    }

    [Fact]
    public void CicdCsvHasOneQuotedRowPerTask()
    {
        // TrimEnd removes the final newline, so Split does not produce an empty last line: a
        // header plus two task rows.
        var lines = ReportingHubService.GenerateCicdIssuesCsv(Tasks()).TrimEnd().Split(Environment.NewLine);

        Assert.Equal(3, lines.Length);
        Assert.StartsWith("IssueCode,IssueName,", lines[0]);
        // The first row starts with the code the Fix Center gave the 404 issue, followed by its
        // name.
        Assert.StartsWith("\"TECH-404-003\",\"Broken page (404)\",", lines[1]);
        // Numbers are written without quotes and text fields with quotes; the affected URL is the
        // one given on the aggregated issue.
        Assert.Contains($",90,\"Frontend\",\"New\",1,\"{Site}/gone\",", lines[1]);
        // Quotes inside a field are doubled, and the comma stays inside the quoted field.
        Assert.Contains(",\"Missing \"\"alt\"\", text\",", lines[2]);
    }
}
