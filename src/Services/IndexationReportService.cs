/*
 * Turns an indexation summary and the lists of indexed and not-indexed pages into one tabular
 * report, written through TabularReportWriter. The four single-format exports share Build, so they
 * hold the same facts and two tables. The full export writes all four formats into a fresh
 * temporary folder and zips that folder to the target path. It then deletes the folder whether or
 * not the export succeeded.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Writes an indexation report (Search Console or Bing): the summary, the indexed and the
    /// not-indexed pages, as Excel, PDF, HTML, CSV, or a ZIP holding all four.
    /// </summary>
    public static class IndexationReportService
    {
        public static Task ExportExcelAsync(string path, string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed) =>
            Task.Run(() => TabularReportWriter.WriteExcel(path, Build(source, site, summary, indexed, notIndexed)));

        public static Task ExportPdfAsync(string path, string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed) =>
            Task.Run(() => TabularReportWriter.WritePdf(path, Build(source, site, summary, indexed, notIndexed)));

        public static Task ExportHtmlAsync(string path, string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed) =>
            TabularReportWriter.WriteHtmlAsync(path, Build(source, site, summary, indexed, notIndexed));

        public static Task ExportCsvAsync(string path, string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed) =>
            TabularReportWriter.WriteCsvAsync(path, Build(source, site, summary, indexed, notIndexed));

        /// <summary>
        /// A ZIP with the report in each of the other four formats.
        /// </summary>
        public static async Task ExportFullZipAsync(string path, string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed)
        {
            // A new GUID-named folder for each call, so concurrent exports do not share files and
            // the ZIP holds only this call's four reports.
            string work = Path.Combine(Path.GetTempPath(), "indexation_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // The formats are written one after another. The ZIP is made only once all four
                // exist, and an exception from any of them skips it.
                await ExportExcelAsync(Path.Combine(work, "indexation_report.xlsx"), source, site, summary, indexed, notIndexed);
                await ExportPdfAsync(Path.Combine(work, "indexation_report.pdf"), source, site, summary, indexed, notIndexed);
                await ExportHtmlAsync(Path.Combine(work, "indexation_report.html"), source, site, summary, indexed, notIndexed);
                await ExportCsvAsync(Path.Combine(work, "indexation_report.csv"), source, site, summary, indexed, notIndexed);
                // CreateFromDirectory throws when the target file exists, so an earlier file at
                // path is removed first.
                if (File.Exists(path)) File.Delete(path);
                // The folder itself is not included, so the four report files sit at the root of
                // the ZIP.
                ZipFile.CreateFromDirectory(work, path);
            }
            finally
            {
                // The recursive delete removes the folder and whatever was written into it, even
                // after a failed export.
                Directory.Delete(work, true);
            }
        }

        private static TabularReport Build(string source, string site, IndexationSummary? summary, IEnumerable<IndexationItem> indexed, IEnumerable<IndexationItem> notIndexed)
        {
            // source names the search engine; it appears in the title and as the first fact.
            var report = new TabularReport { Title = $"{source} Indexation Report: {site}" };
            report.Facts.Add(("Source", source));
            report.Facts.Add(("Site", site));
            // Without a summary only Source and Site are listed as facts; both page tables are
            // still added.
            if (summary != null)
            {
                report.Facts.Add(("Discovered", summary.TotalDiscovered.ToString()));
                report.Facts.Add(("Indexed", summary.TotalIndexed.ToString()));
                report.Facts.Add(("Not indexed", summary.TotalNotIndexed.ToString()));
                report.Facts.Add(("Indexation rate", summary.IndexationRateDisplay));
            }
            report.Tables.Add(Pages("Indexed Pages", indexed));
            report.Tables.Add(Pages("Not Indexed Pages", notIndexed));
            return report;
        }

        private static ReportTable Pages(string name, IEnumerable<IndexationItem> items)
        {
            // Each row below must keep this header order, since values are matched to headers by
            // position only.
            var table = new ReportTable { Name = name, Headers = new[] { "URL", "Status", "Reason", "Last Seen", "Clicks", "Impressions", "Recommended Action" } };
            // A null list gives a table with headers and no rows.
            foreach (var i in items ?? Enumerable.Empty<IndexationItem>())
                table.Rows.Add(new object?[] { i.Url, i.Status, i.Reason, i.LastSeenDisplay, i.Clicks, i.Impressions, i.RecommendedAction });
            return table;
        }
    }
}
