/*
 * Writes the executive and developer PDFs and the full reporting suite under TestEnvironment.Root,
 * then reads each PDF back with iTextSharp's PdfReader. The tests check the page count and the
 * text drawn on the pages. Thirty tasks with long explanations push each PDF past one page. Only
 * plain strings such as names and scores are searched for, as they appear in the page content.
 */
using System.Text;
using iTextSharp.text.pdf;
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

/// <summary>The executive and developer PDFs and the full reporting suite, through the iText 7 replacement.</summary>
public class ReportingPdfTests
{
    private const string Site = "https://shop.example";

    /// <summary>
    /// The summary's score of 72 should appear in the executive PDF as "72/100".
    /// </summary>
    private static readonly AuditSummary Summary = new() { OverallScore = 72, TotalPages = 2, CriticalCount = 1, WarningCount = 1, OkCount = 0 };

    private static readonly SiteAuditResult[] Pages =
    {
        new() { Url = Site + "/", HealthScore = 80, StatusCode = 200, IsHttps = true, InSitemap = true },
        new() { Url = Site + "/gone", HealthScore = 40, StatusCode = 404, IsHttps = true }
    };

    /// <summary>Thirty tasks across the domains, each with its own short title and long texts, enough for several pages.</summary>
    private static List<IssueTaskItem> Tasks() => Enumerable.Range(1, 30).Select(i => new IssueTaskItem
    {
        IssueCode = $"SEO-{i:00}",
        IssueName = $"Task title {i:00}",
        Category = new[] { "Technical", "On-Page", "Content", "Security" }[i % 4],
        Severity = i % 3 == 0 ? "Critical" : "Warning",
        Priority = 50 + i,
        Impact = 40 + i,
        AffectedCount = i,
        WhyItMatters = string.Concat(Enumerable.Repeat("Search engines lose trust in pages like these. ", 6)),
        Recommendation = string.Concat(Enumerable.Repeat("Change the template and redeploy. ", 6)),
        VerificationRule = "Recrawl and check the response."
    }).ToList();

    /// <summary>The page count and the text drawn on every page, read back with iTextSharp's reader.</summary>
    internal static (int Pages, string Text) ReadPdf(string path)
    {
        var reader = new PdfReader(path);
        var text = new StringBuilder();
        // PDF pages are numbered from 1. Latin1 maps each content byte to exactly one character,
        // so the literal strings in the stream can be searched as text.
        for (int i = 1; i <= reader.NumberOfPages; i++) text.Append(Encoding.Latin1.GetString(reader.GetPageContent(i)));
        reader.Close();
        return (reader.NumberOfPages, text.ToString());
    }

    [Fact]
    public void ExecutiveAndDeveloperPdfsHoldSiteScoreAndTasks()
    {
        // CreateDirectory returns the existing folder if an earlier run left one.
        var dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "pdf")).FullName;
        var tasks = Tasks();
        string exec = Path.Combine(dir, "exec.pdf"), dev = Path.Combine(dir, "dev.pdf");

        ReportingHubService.ExportExecutivePdf(ReportingHubService.BuildExecutiveReport(Summary, Pages, tasks, Site), exec);
        ReportingHubService.ExportDeveloperPdf(ReportingHubService.BuildDeveloperReport(tasks, Site), dev);

        var (execPages, execText) = ReadPdf(exec);
        Assert.True(execPages > 1);
        Assert.Contains("Target Domain: " + Site, execText);
        Assert.Contains("72/100", execText);
        // The executive report lists the six highest-priority tasks.
        Assert.Contains("Task title 30", execText);
        // Priorities 51 to 80 make tasks 25 to 30 the six highest, so task 24 is the first one
        // left out.
        Assert.Contains("Task title 25", execText);
        Assert.DoesNotContain("Task title 24", execText);

        var (devPages, devText) = ReadPdf(dev);
        Assert.True(devPages > 1);
        // The header line names the site and the number of tasks, 30.
        Assert.Contains("Project: " + Site + " | Action Items: 30", devText);
        // The developer PDF lists every task, not only the top ones.
        Assert.All(tasks, t => Assert.Contains(t.IssueName, devText));
    }

    [Fact]
    public void FullReportingSuiteWritesItsSevenFiles()
    {
        // The test does not create this folder, so the suite must create it; otherwise GetFiles
        // throws.
        var dir = Path.Combine(TestEnvironment.Root, "suite", "reports");

        var records = ReportingHubService.RunFullReportingSuite(Summary, Pages, Tasks(), Site, dir);

        // Each record matches one written file, and each file has a size above zero.
        Assert.Equal(7, records.Count);
        Assert.Equal(7, Directory.GetFiles(dir).Length);
        Assert.All(records, r => Assert.True(r.FileSizeBytes > 0, r.FileName));
        // Because of the &&, ReadPdf is only called on the two .pdf files, and both of them have
        // pages.
        Assert.Equal(2, records.Count(r => r.FileName.EndsWith(".pdf") && ReadPdf(r.FilePath).Pages > 0));
    }
}
