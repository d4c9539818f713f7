/*
 * Reads a Search Console indexing export, given either as a ZIP or as a single CSV, and turns it
 * into one result object that holds issue categories, non-indexed URLs and totals. ImportFromFile
 * picks the route by file extension. The ZIP and CSV routes both feed the same two row parsers,
 * which fill one shared CoverageImportResult. Each parser reads its column positions from the
 * header row and then adds one entry per data row. After parsing, the caller sets Success, the
 * not-indexed total and the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SEOTool.Models;

namespace SEOTool.Services;

public static class GscCoverageImportService
{
    /// <summary>
    /// Filled in place by the parsers. Success stays false and both lists stay empty unless at
    /// least one row was parsed.
    /// </summary>
    public class CoverageImportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int TotalIndexed { get; set; }
        public int TotalNotIndexed { get; set; }
        /// <summary>
        /// Holds both real URLs from a pages table and synthetic "Category: ..." entries, one per
        /// reason row from a reason table.
        /// </summary>
        public List<IndexationItem> NotIndexedPages { get; set; } = new();
        public List<GscReasonSummary> Reasons { get; set; } = new();
    }

    /// <summary>
    /// Imports a ZIP export from Google Search Console (Indexing -> Pages report).
    /// ZIP contains Table.csv (reason counts) and Pages.csv (URL lists).
    /// </summary>
    public static CoverageImportResult ImportFromFile(string filePath)
    {
        // Every early return hands back this object with Success false, so callers only need to
        // check Success and Message.
        var result = new CoverageImportResult();

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            result.Message = "Selected file does not exist.";
            return result;
        }

        try
        {
            // The choice is made on the extension alone, compared case-insensitively, so
            // "REPORT.ZIP" takes the ZIP route. The content is not inspected.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".zip")
            {
                return ImportFromZip(filePath);
            }
            else if (ext == ".csv")
            {
                return ImportFromCsv(filePath);
            }
            else
            {
                result.Message = "Unsupported format. Please select a .zip or .csv exported from Google Search Console.";
                return result;
            }
        }
        catch (Exception ex)
        {
            result.Message = $"Error reading GSC coverage report: {ex.Message}";
            return result;
        }
    }

    private static CoverageImportResult ImportFromZip(string zipPath)
    {
        var result = new CoverageImportResult();

        using var archive = ZipFile.OpenRead(zipPath);

        // FirstOrDefault takes the first entry in archive order that matches. The substring test
        // also accepts names such as "table (1).csv". Either entry may be missing, and each is
        // parsed only if it was found.
        var tableEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals("Table.csv", StringComparison.OrdinalIgnoreCase) || e.Name.Contains("table", StringComparison.OrdinalIgnoreCase));
        var pagesEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals("Pages.csv", StringComparison.OrdinalIgnoreCase) || e.Name.Contains("pages", StringComparison.OrdinalIgnoreCase));

        if (tableEntry != null)
        {
            using var stream = tableEntry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            ParseTableCsv(reader, result);
        }

        if (pagesEntry != null)
        {
            using var stream = pagesEntry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            ParsePagesCsv(reader, result);
        }

        if (result.Reasons.Count > 0 || result.NotIndexedPages.Count > 0)
        {
            result.Success = true;
            // The total comes from the reason counts, so reasons of 120 and 30 pages give 150. If
            // no count parsed above zero, it falls back to the list size, and that size includes
            // any category entries.
            result.TotalNotIndexed = result.Reasons.Sum(r => r.Pages);
            if (result.TotalNotIndexed == 0)
            {
                result.TotalNotIndexed = result.NotIndexedPages.Count;
            }
            result.Message = $"Successfully imported {result.Reasons.Count} indexing issue categories ({result.TotalNotIndexed:N0} non-indexed pages).";
        }
        else
        {
            result.Message = "Could not find valid Search Console coverage tables inside the ZIP file.";
        }

        return result;
    }

    private static CoverageImportResult ImportFromCsv(string csvPath)
    {
        var result = new CoverageImportResult();
        var content = File.ReadAllText(csvPath, Encoding.UTF8);

        // The header is read once here to choose a parser. The parser then gets a fresh reader
        // over the whole text, so it sees the header itself and takes its column indices from it.
        using var reader = new StringReader(content);
        var header = reader.ReadLine();
        if (header == null)
        {
            result.Message = "CSV file is empty.";
            return result;
        }

        // A header with "Reason" or "Pages" goes to the reason-table parser, even if it also
        // contains "URL". Only a header with "URL" and neither of those words goes to the URL
        // parser.
        if (header.Contains("Reason", StringComparison.OrdinalIgnoreCase) || header.Contains("Pages", StringComparison.OrdinalIgnoreCase))
        {
            using var r = new StringReader(content);
            ParseTableCsv(r, result);
        }
        else if (header.Contains("URL", StringComparison.OrdinalIgnoreCase))
        {
            using var r = new StringReader(content);
            ParsePagesCsv(r, result);
        }
        else
        {
            // A header with none of the keywords is still tried as a reason table, using that
            // parser's default column positions.
            using var r = new StringReader(content);
            ParseTableCsv(r, result);
        }

        if (result.Reasons.Count > 0 || result.NotIndexedPages.Count > 0)
        {
            result.Success = true;
            result.TotalNotIndexed = result.Reasons.Sum(r => r.Pages);
            if (result.TotalNotIndexed == 0)
            {
                result.TotalNotIndexed = result.NotIndexedPages.Count;
            }
            result.Message = $"Successfully imported GSC coverage CSV ({result.TotalNotIndexed:N0} non-indexed pages).";
        }
        else
        {
            result.Message = "No recognized GSC coverage data rows found in CSV.";
        }

        return result;
    }

    private static void ParseTableCsv(TextReader reader, CoverageImportResult result)
    {
        string? line;
        bool isFirstRow = true;
        // The defaults are used for any role whose name does not appear in the header. For
        // "Reason,Source,Validation,Trend,Pages", the indices become 0, 1, 2 and 4, and the Trend
        // column is ignored.
        int reasonColIdx = 0;
        int sourceColIdx = 1;
        int validationColIdx = 2;
        int pagesColIdx = 4;

        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var cols = ParseCsvRow(line);
            if (cols.Count == 0) continue;

            if (isFirstRow)
            {
                isFirstRow = false;
                // Identify columns from the header row
                for (int i = 0; i < cols.Count; i++)
                {
                    var colName = cols[i].Trim().ToLowerInvariant();
                    // The else-if chain gives each header cell at most one role, and the checks
                    // run in this order. A later cell matching the same role replaces the earlier
                    // index.
                    if (colName.Contains("reason")) reasonColIdx = i;
                    else if (colName.Contains("source")) sourceColIdx = i;
                    else if (colName.Contains("validation")) validationColIdx = i;
                    else if (colName.Contains("pages") || colName.Contains("count") || colName.Contains("affected")) pagesColIdx = i;
                }
                continue;
            }

            if (cols.Count > reasonColIdx)
            {
                // A row too short to reach the reason column, or one with an empty reason, adds
                // nothing.
                var reason = cols[reasonColIdx].Trim('"', ' ');
                if (string.IsNullOrWhiteSpace(reason)) continue;

                var source = cols.Count > sourceColIdx ? cols[sourceColIdx].Trim('"', ' ') : "Website";
                var validation = cols.Count > validationColIdx ? cols[validationColIdx].Trim('"', ' ') : "Failed";
                int pages = 0;
                if (cols.Count > pagesColIdx)
                {
                    // Thousands separators and spaces are removed first, so "1,234" becomes 1234.
                    // If the text still does not parse, TryParse leaves pages at 0 and the row is
                    // kept.
                    int.TryParse(cols[pagesColIdx].Replace(",", "").Replace(" ", "").Trim('"', ' '), out pages);
                }

                var remediation = GetRemediationForReason(reason);

                result.Reasons.Add(new GscReasonSummary
                {
                    Reason = reason,
                    Source = source,
                    Validation = validation,
                    Pages = pages,
                    RecommendedAction = remediation
                });

                // Add a summary entry to NotIndexedPages so UI can list reasons as categories if needed
                result.NotIndexedPages.Add(new IndexationItem
                {
                    Url = $"Category: {reason}",
                    IsIndexed = false,
                    Status = reason,
                    Reason = $"{pages:N0} pages ({source}) - Validation: {validation}",
                    Clicks = pages,
                    RecommendedAction = remediation
                });
            }
        }
    }

    private static void ParsePagesCsv(TextReader reader, CoverageImportResult result)
    {
        string? line;
        bool isFirstRow = true;
        int urlColIdx = 0;
        int lastCrawledColIdx = 1;
        int reasonColIdx = -1;

        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var cols = ParseCsvRow(line);
            if (cols.Count == 0) continue;

            if (isFirstRow)
            {
                isFirstRow = false;
                for (int i = 0; i < cols.Count; i++)
                {
                    var colName = cols[i].Trim().ToLowerInvariant();
                    // The last header cell containing "url" or "page" sets the URL column. The
                    // crawl column is matched on "crawl", "date" or "seen", and the status column
                    // on "reason", "issue" or "status". A reasonColIdx of -1 means no status
                    // column exists.
                    if (colName.Contains("url") || colName.Contains("page")) urlColIdx = i;
                    else if (colName.Contains("crawl") || colName.Contains("date") || colName.Contains("seen")) lastCrawledColIdx = i;
                    else if (colName.Contains("reason") || colName.Contains("issue") || colName.Contains("status")) reasonColIdx = i;
                }
                continue;
            }

            if (cols.Count > urlColIdx)
            {
                var url = cols[urlColIdx].Trim('"', ' ');
                // Only values starting with "http" count as URLs, so summary or footer rows with
                // other text in that column are skipped.
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;

                var lastCrawled = cols.Count > lastCrawledColIdx ? cols[lastCrawledColIdx].Trim('"', ' ') : "";
                // With no status column, each URL gets "Not Indexed". That falls through to the
                // generic advice unless "crawled" or "discovered" also appears.
                var status = reasonColIdx >= 0 && cols.Count > reasonColIdx ? cols[reasonColIdx].Trim('"', ' ') : "Not Indexed";

                result.NotIndexedPages.Add(new IndexationItem
                {
                    Url = url,
                    IsIndexed = false,
                    Status = status,
                    Reason = "Google Search Console flagged issue",
                    LastSeenDisplay = !string.IsNullOrWhiteSpace(lastCrawled) ? lastCrawled : "Recently",
                    RecommendedAction = GetRemediationForReason(status)
                });
            }
        }
    }

    public static string GetRemediationForReason(string reason)
    {
        // The checks run in order and the first matching substring wins. So "Duplicate without
        // user-selected canonical" gets the canonical advice, and "Crawled - currently not
        // indexed" matches only on the pair "crawled" plus "not indexed". Reason text with none of
        // the keywords gets the final general advice.
        var lower = reason.ToLowerInvariant();

        if (lower.Contains("canonical"))
        {
            return "Specify explicit self-referential or master canonical link tags in HTML <head>";
        }
        if (lower.Contains("redirect"))
        {
            return "Update internal links to point directly to final destination; verify 301 status";
        }
        if (lower.Contains("404") || lower.Contains("not found"))
        {
            return "Remove dead links from site or restore content; return 410 if permanently gone";
        }
        if (lower.Contains("5xx") || lower.Contains("server error"))
        {
            return "Investigate server uptime, PHP/backend logs, or database timeout errors";
        }
        // Both words must be present. "Crawled" alone, or "not indexed" alone, does not trigger
        // this advice.
        if (lower.Contains("crawled") && lower.Contains("not indexed"))
        {
            return "Enhance content depth, uniqueness, search intent satisfaction, and internal links";
        }
        if (lower.Contains("discovered") && lower.Contains("not indexed"))
        {
            return "Improve crawl budget, site speed, and add links from high-authority pages";
        }
        if (lower.Contains("robots.txt"))
        {
            return "Verify disallow rules in robots.txt if this URL should be discovered";
        }
        if (lower.Contains("noindex"))
        {
            return "Remove 'noindex' meta tag or X-Robots-Tag header if page should be in search results";
        }

        return "Audit page quality, technical directives, and search performance";
    }

    /// <summary>
    /// Splits one line on commas that are not inside double quotes. Quote characters switch the
    /// quoted state and are never copied into a field, so `"1,234",x` yields "1,234" and "x". Empty
    /// fields are kept, so "a,,b" gives three fields. Rows are split line by line, so a quoted
    /// value that spans several lines is not joined.
    /// </summary>
    private static List<string> ParseCsvRow(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var field = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
        }
        // The last field is added after the loop, so every line yields at least one field. An
        // empty line therefore returns one empty string rather than an empty list.
        result.Add(field.ToString());
        return result;
    }
}
