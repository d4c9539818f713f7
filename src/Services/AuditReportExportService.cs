/*
 * Turns a site audit into one tabular report and hands it to TabularReportWriter, which writes it
 * as an Excel workbook or an HTML page. AuditReport.Build is the single place where pages and
 * aggregated issues become rows, so the Excel export, the HTML export and the automatic export
 * after an audit all show the same facts and tables. AutoExport picks the reports folder and names
 * the file after the site's host and a timestamp. It reports any failure only by returning an
 * empty path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// The site audit as an Excel workbook: a summary sheet, the pages with their issues, and
    /// the site's aggregated issues.
    /// </summary>
    public static partial class ExcelExportService
    {
        /// <summary>
        /// Builds the report and writes it on the calling thread; the dialog entry point wraps this
        /// call in Task.Run.
        /// </summary>
        public static void WriteWorkbook(string path, IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl) =>
            TabularReportWriter.WriteExcel(path, AuditReport.Build(results, summary, baseUrl));
    }

    /// <summary>
    /// The site audit as a self-contained HTML report; AutoExport writes one into the reports
    /// folder after every audit.
    /// </summary>
    public static partial class HtmlExportService
    {
        public static string BuildHtml(IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl) =>
            TabularReportWriter.BuildHtml(AuditReport.Build(results, summary, baseUrl));

        /// <summary>
        /// The reports folder: ApiSettings.ReportsExportDirectory, else Documents\SEOTool\Reports.
        /// </summary>
        public static string ReportsFolder => string.IsNullOrWhiteSpace(ApiSettings.Instance.ReportsExportDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SEOTool", "Reports")
            : ApiSettings.Instance.ReportsExportDirectory;

        /// <summary>
        /// Writes the report without a dialog into ReportsFolder and returns its path ("" when it
        /// could not be written).
        /// </summary>
        public static string AutoExport(IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl)
        {
            try
            {
                string dir = ReportsFolder;
                Directory.CreateDirectory(dir);
                string host = Uri.TryCreate(baseUrl.Contains("://") ? baseUrl : "https://" + baseUrl, UriKind.Absolute, out var uri) ? uri.Host : "site";
                // Seconds in the timestamp keep back-to-back audits from sharing a file name,
                // which WriteAllText would otherwise overwrite.
                string path = Path.Combine(dir, $"SEO_Audit_{host}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(path, BuildHtml(results, summary, baseUrl));
                return path;
            }
            catch (Exception)
            {
                // A folder that cannot be created, a failed write or an error while building the
                // report all end here, and the empty string is the only sign of it.
                return "";
            }
        }
    }

    internal static class AuditReport
    {
        public static TabularReport Build(IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl)
        {
            // Null results and a null summary become empty ones, so the report always has its
            // facts and both tables, with zero rows when there is nothing to show.
            var pages = results?.ToList() ?? new List<SiteAuditResult>();
            summary ??= new AuditSummary();
            var report = new TabularReport { Title = "SEO Site Audit: " + baseUrl };
            report.Facts.Add(("Site", baseUrl));
            // This is the local time at which the report is built, not the time the audit ran.
            report.Facts.Add(("Generated", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
            report.Facts.Add(("Overall score", $"{summary.OverallScore}/100"));
            report.Facts.Add(("Pages audited", pages.Count.ToString()));
            report.Facts.Add(("Critical", summary.CriticalCount.ToString()));
            report.Facts.Add(("Warnings", summary.WarningCount.ToString()));
            report.Facts.Add(("Notices", summary.NoticeCount.ToString()));
            report.Facts.Add(("Duplicate titles", summary.DuplicateTitleCount.ToString()));
            report.Facts.Add(("Duplicate meta descriptions", summary.DuplicateMetaCount.ToString()));

            // Each row array below must follow this header order column for column, because a
            // value is tied to its header only by its position.
            var pageTable = new ReportTable { Name = "Pages", Headers = new[] { "URL", "Status", "Health Score", "Severity", "Depth", "Title", "Meta Description", "H1 Count", "Word Count", "Load Time (s)", "Issues" } };
            foreach (var r in pages)
                pageTable.Rows.Add(new object?[] { r.Url, r.StatusCode, r.HealthScore, r.Severity, r.CrawlDepth, r.Title, r.MetaDescription, r.H1Count, r.WordCount, r.LoadTime, r.Issues });
            report.Tables.Add(pageTable);

            var issueTable = new ReportTable { Name = "Issues", Headers = new[] { "Code", "Issue", "Category", "Severity", "Affected Pages", "Recommendation" } };
            // A null AllIssues gives an Issues table with headers and no rows instead of an
            // exception.
            foreach (var i in summary.AllIssues ?? new List<AggregatedIssue>())
                issueTable.Rows.Add(new object?[] { i.IssueCode, i.IssueName, i.Category, i.Severity, i.AffectedCount, i.Recommendation });
            report.Tables.Add(issueTable);
            return report;
        }
    }
}
