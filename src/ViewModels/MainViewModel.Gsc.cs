/*
 * Exports Google Search Console data in two shapes: an indexation report of indexed and
 * not-indexed pages, and a performance report of overview, queries, pages, opportunities and daily
 * metrics. Both methods follow one sequence. They refuse with an information box when there is
 * nothing to export, then turn the property URL into a file-name fragment with a timestamp.
 * Finally they map the format string to an extension, a file-dialog filter and an export delegate,
 * and hand all of these to ExportWorkflowService.ExecuteExportAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel
    {
        private async Task ExportGscIndexationAsync(string format)
        {
            // The export is blocked only when both lists are empty; one non-empty list is enough.
            if (GscIndexedPages.Count == 0 && GscNotIndexedPages.Count == 0)
            {
                System.Windows.MessageBox.Show("No indexation data available to export. Fetch Search Console data first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string site = SelectedGscProperty?.SiteUrl ?? "GSC";
            // Splitting on invalid file-name characters and concatenating the pieces deletes those
            // characters; on Windows ':' and '/' are among them, so "sc-domain:example.com"
            // becomes "sc-domainexample.com". Leading and trailing underscores are then trimmed.
            string sanitizedSite = string.Concat(site.Split(Path.GetInvalidFileNameChars()))
                .Replace(":", "_")
                .Replace("/", "_")
                .Trim('_');
            // A site made only of removed characters or underscores would leave an empty fragment,
            // so a fixed name is used instead.
            if (string.IsNullOrWhiteSpace(sanitizedSite))
            {
                sanitizedSite = "Site";
            }

            string dateStr = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // Any format string other than the four named ones, including null, falls through to
            // CSV.
            string extension = format switch
            {
                "Excel" => ".xlsx",
                "PDF" => ".pdf",
                "HTML" => ".html",
                "ZIP" => ".zip",
                _ => ".csv"
            };

            string filter = format switch
            {
                "Excel" => "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                "PDF" => "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*",
                "HTML" => "HTML Webpage (*.html)|*.html|All Files (*.*)|*.*",
                "ZIP" => "Full Report ZIP Archive (*.zip)|*.zip|All Files (*.*)|*.*",
                _ => "CSV File (*.csv)|*.csv|All Files (*.*)|*.*"
            };

            // The default name carries no extension; the extension is passed separately.
            string defaultName = $"BraveVex_GSC_Indexation_{sanitizedSite}_{dateStr}";

            // The lambdas read the view-model properties when they run, not when they are created,
            // so they export whatever the collections hold at that moment.
            Func<string, Task> exportAction = format switch
            {
                "Excel" => (path) => SEOTool.Services.IndexationReportService.ExportExcelAsync(path, "Google Search Console", site, GscIndexSummary, GscIndexedPages, GscNotIndexedPages),
                "PDF" => (path) => SEOTool.Services.IndexationReportService.ExportPdfAsync(path, "Google Search Console", site, GscIndexSummary, GscIndexedPages, GscNotIndexedPages),
                "HTML" => (path) => SEOTool.Services.IndexationReportService.ExportHtmlAsync(path, "Google Search Console", site, GscIndexSummary, GscIndexedPages, GscNotIndexedPages),
                "ZIP" => (path) => SEOTool.Services.IndexationReportService.ExportFullZipAsync(path, "Google Search Console", site, GscIndexSummary, GscIndexedPages, GscNotIndexedPages),
                _ => (path) => SEOTool.Services.IndexationReportService.ExportCsvAsync(path, "Google Search Console", site, GscIndexSummary, GscIndexedPages, GscNotIndexedPages)
            };

            await ExportWorkflowService.ExecuteExportAsync(defaultName, extension, filter, $"GSC Indexation Report ({format})", exportAction);
        }

        private async Task ExportGscAsync(string format)
        {
            // Overview data is required, plus either search rows or at least one daily metric; the
            // daily list itself may be null.
            if (GscOverview == null || (GscSearchRows.Count == 0 && (_latestGscDaily == null || _latestGscDaily.Count == 0)))
            {
                System.Windows.MessageBox.Show("No Google Search Console data available to export. Fetch Search Console data first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string site = SelectedGscProperty?.SiteUrl ?? "GSC";
            string sanitizedSite = string.Concat(site.Split(Path.GetInvalidFileNameChars()))
                .Replace(":", "_")
                .Replace("/", "_")
                .Trim('_');
            if (string.IsNullOrWhiteSpace(sanitizedSite)) sanitizedSite = "Site";

            string dateStr = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // This report has no ZIP option, so "ZIP" here produces a CSV file.
            string extension = format switch
            {
                "Excel" => ".xlsx",
                "PDF" => ".pdf",
                "HTML" => ".html",
                _ => ".csv"
            };

            string filter = format switch
            {
                "Excel" => "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                "PDF" => "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*",
                "HTML" => "HTML Report (*.html)|*.html|All Files (*.*)|*.*",
                _ => "CSV File (*.csv)|*.csv|All Files (*.*)|*.*"
            };

            // GscDateRange goes into the file name, so the file shows which period was exported.
            string defaultName = $"BraveVex_GSC_{sanitizedSite}_{GscDateRange}_{dateStr}";

            Func<string, Task> exportAction = format switch
            {
                "Excel" => (path) => SEOTool.Services.GscExportService.ExportExcelAsync(
                    path, GscOverview, _allGscTopQueries, _allGscTopPages, SearchOpportunities, _latestGscDaily ?? new List<GscDailyMetric>(), site, GscDateRange),
                "PDF" => (path) => SEOTool.Services.GscExportService.ExportPdfAsync(
                    path, GscOverview, _allGscTopQueries, _allGscTopPages, SearchOpportunities, _latestGscDaily ?? new List<GscDailyMetric>(), site, GscDateRange),
                "HTML" => (path) => SEOTool.Services.GscExportService.ExportHtmlAsync(
                    path, GscOverview, _allGscTopQueries, _allGscTopPages, SearchOpportunities, _latestGscDaily ?? new List<GscDailyMetric>(), site, GscDateRange),
                _ => (path) => SEOTool.Services.GscExportService.ExportCsvAsync(
                    path, GscOverview, _allGscTopQueries, _allGscTopPages, SearchOpportunities, _latestGscDaily ?? new List<GscDailyMetric>(), site, GscDateRange)
            };

            await ExportWorkflowService.ExecuteExportAsync(defaultName, extension, filter, $"Google Search Console ({format})", exportAction);
        }
    }
}
