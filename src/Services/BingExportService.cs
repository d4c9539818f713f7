/*
 * Turns Bing Webmaster Tools totals and query rows into one tabular report and writes it through
 * TabularReportWriter as Excel, PDF or CSV. The Excel and PDF writers are synchronous, so those
 * exports run on the thread pool. CSV already has an async writer and is returned directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Writes Bing Webmaster Tools performance (totals, backlinks and search queries) as Excel,
    /// PDF or CSV.
    /// </summary>
    public static class BingExportService
    {
        public static Task ExportExcelAsync(string path, string site, string clicks, string impressions, int backlinks, IEnumerable<BingQueryRecord> queries) =>
            Task.Run(() => TabularReportWriter.WriteExcel(path, Build(site, clicks, impressions, backlinks, queries)));

        public static Task ExportPdfAsync(string path, string site, string clicks, string impressions, int backlinks, IEnumerable<BingQueryRecord> queries) =>
            Task.Run(() => TabularReportWriter.WritePdf(path, Build(site, clicks, impressions, backlinks, queries)));

        public static Task ExportCsvAsync(string path, string site, string clicks, string impressions, int backlinks, IEnumerable<BingQueryRecord> queries) =>
            TabularReportWriter.WriteCsvAsync(path, Build(site, clicks, impressions, backlinks, queries));

        /// <summary>
        /// Clicks and impressions arrive as ready-formatted strings and are shown as given; only
        /// the backlink count is turned into text here.
        /// </summary>
        private static TabularReport Build(string site, string clicks, string impressions, int backlinks, IEnumerable<BingQueryRecord> queries)
        {
            var report = new TabularReport { Title = "Bing Webmaster Tools Performance: " + site };
            report.Facts.Add(("Site", site));
            report.Facts.Add(("Clicks", clicks));
            report.Facts.Add(("Impressions", impressions));
            report.Facts.Add(("Backlinks", backlinks.ToString()));

            // Each row below must follow this header order, since columns are matched to headers
            // by position only.
            var table = new ReportTable { Name = "Search Queries", Headers = new[] { "Query", "Clicks", "Impressions", "CTR %", "Avg Position", "Date" } };
            // A null query list gives a Search Queries table with headers and no rows.
            foreach (var q in queries ?? Enumerable.Empty<BingQueryRecord>())
                table.Rows.Add(new object?[] { q.Query, q.Clicks, q.Impressions, q.Ctr, q.AvgPosition, q.Date });
            report.Tables.Add(table);
            return report;
        }
    }
}
