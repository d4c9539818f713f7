/*
 * Turns Search Console performance data into one tabular report and writes it through
 * TabularReportWriter. The report holds summary facts and four tables: top queries, top pages,
 * opportunities and the daily series. The Excel and PDF writers are synchronous and run on the
 * thread pool, while HTML and CSV use the writer's async methods directly. Every export calls the
 * same Build, so all four formats carry the same rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Writes Search Console performance (overview, top queries and pages, opportunities, daily
    /// series) as Excel, PDF, HTML or CSV.
    /// </summary>
    public static class GscExportService
    {
        public static Task ExportExcelAsync(string path, GscOverviewSummary? overview, List<GscSearchRow> queries, List<GscSearchRow> pages, IEnumerable<SearchOpportunity> opportunities, List<GscDailyMetric> daily, string site, string dateRange) =>
            Task.Run(() => TabularReportWriter.WriteExcel(path, Build(overview, queries, pages, opportunities, daily, site, dateRange)));

        public static Task ExportPdfAsync(string path, GscOverviewSummary? overview, List<GscSearchRow> queries, List<GscSearchRow> pages, IEnumerable<SearchOpportunity> opportunities, List<GscDailyMetric> daily, string site, string dateRange) =>
            Task.Run(() => TabularReportWriter.WritePdf(path, Build(overview, queries, pages, opportunities, daily, site, dateRange)));

        public static Task ExportHtmlAsync(string path, GscOverviewSummary? overview, List<GscSearchRow> queries, List<GscSearchRow> pages, IEnumerable<SearchOpportunity> opportunities, List<GscDailyMetric> daily, string site, string dateRange) =>
            TabularReportWriter.WriteHtmlAsync(path, Build(overview, queries, pages, opportunities, daily, site, dateRange));

        public static Task ExportCsvAsync(string path, GscOverviewSummary? overview, List<GscSearchRow> queries, List<GscSearchRow> pages, IEnumerable<SearchOpportunity> opportunities, List<GscDailyMetric> daily, string site, string dateRange) =>
            TabularReportWriter.WriteCsvAsync(path, Build(overview, queries, pages, opportunities, daily, site, dateRange));

        private static TabularReport Build(GscOverviewSummary? overview, List<GscSearchRow> queries, List<GscSearchRow> pages, IEnumerable<SearchOpportunity> opportunities, List<GscDailyMetric> daily, string site, string dateRange)
        {
            var report = new TabularReport { Title = "Google Search Console Performance: " + site };
            report.Facts.Add(("Site", site));
            // The overview's own date-range text is preferred. The caller's dateRange is used only
            // when there is no overview, and in that case the totals facts below are left out as
            // well.
            report.Facts.Add(("Date range", overview?.DateRangeDisplay ?? dateRange));
            if (overview != null)
            {
                // N0 adds thousands separators with no decimals in the current culture, so 12345
                // becomes 12,345 in an English culture.
                report.Facts.Add(("Clicks", overview.TotalClicks.ToString("N0")));
                report.Facts.Add(("Impressions", overview.TotalImpressions.ToString("N0")));
                report.Facts.Add(("Average CTR", overview.CtrDisplay));
                report.Facts.Add(("Average position", overview.PositionDisplay));
            }

            // Queries and pages share one column layout. They differ only in the first header and
            // in which display field fills that column; a null list becomes an empty one.
            report.Tables.Add(SearchTable("Top Queries", "Query", queries ?? new(), r => r.QueryDisplay));
            report.Tables.Add(SearchTable("Top Pages", "Page", pages ?? new(), r => r.PageDisplay));

            // Each opportunity row below must keep this header order, since values are matched to
            // headers by position.
            var opps = new ReportTable { Name = "Opportunities", Headers = new[] { "Type", "Title", "Query", "URL", "Impressions", "Clicks", "CTR", "Position", "Priority", "Estimated Gain", "Recommendation" } };
            foreach (var o in opportunities ?? Enumerable.Empty<SearchOpportunity>())
                opps.Rows.Add(new object?[] { o.Type.ToString(), o.Title, o.TargetQuery, o.TargetUrl, o.Impressions, o.Clicks, o.CtrDisplay, o.CurrentPosition, o.PriorityScore, o.EstimatedTrafficGain, o.Recommendation });
            report.Tables.Add(opps);

            var days = new ReportTable { Name = "Daily Performance", Headers = new[] { "Date", "Clicks", "Impressions", "CTR", "Position" } };
            foreach (var d in daily ?? new())
                days.Rows.Add(new object?[] { d.Date, d.Clicks, d.Impressions, $"{d.Ctr * 100.0:F1}%", d.Position });
            report.Tables.Add(days);
            return report;
        }

        /// <summary>
        /// rows must not be null; Build passes an empty list in place of null. The key function
        /// supplies the first column's text for each row.
        /// </summary>
        private static ReportTable SearchTable(string name, string keyHeader, List<GscSearchRow> rows, System.Func<GscSearchRow, string> key)
        {
            var table = new ReportTable { Name = name, Headers = new[] { keyHeader, "Clicks", "Impressions", "CTR", "Position" } };
            foreach (var r in rows) table.Rows.Add(new object?[] { key(r), r.Clicks, r.Impressions, r.CtrDisplay, r.Position });
            return table;
        }
    }
}
