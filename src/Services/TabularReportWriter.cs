using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace SEOTool.Services
{
    /// <summary>
    /// A report made of a title, a few headline facts and named tables, as the Search Console,
    /// indexation, Bing and audit exports build it.
    /// </summary>
    public class TabularReport
    {
        public string Title { get; set; } = "";
        public List<(string Label, string Value)> Facts { get; } = new();
        public List<ReportTable> Tables { get; } = new();
    }

    /// <summary>
    /// One table of a report. Cells keep their type (numbers stay numbers in Excel).
    /// </summary>
    public class ReportTable
    {
        public string Name { get; set; } = "";
        public string[] Headers { get; set; } = Array.Empty<string>();
        public List<object?[]> Rows { get; } = new();
    }

    /// <summary>
    /// Writes a TabularReport as CSV (UTF-8 with BOM, quoted fields), a self-contained HTML page,
    /// an Excel workbook (a summary sheet and a sheet per table) or a PDF.
    /// </summary>
    public static class TabularReportWriter
    {
        public static Task WriteCsvAsync(string path, TabularReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine(ReportingHubService.EscapeCsv(report.Title));
            foreach (var (label, value) in report.Facts) sb.AppendLine(ReportingHubService.EscapeCsv(label) + "," + ReportingHubService.EscapeCsv(value));
            foreach (var table in report.Tables)
            {
                sb.AppendLine();
                sb.AppendLine(ReportingHubService.EscapeCsv(table.Name));
                sb.AppendLine(string.Join(",", table.Headers.Select(ReportingHubService.EscapeCsv)));
                foreach (var row in table.Rows) sb.AppendLine(string.Join(",", row.Select(c => ReportingHubService.EscapeCsv(Text(c)))));
            }
            return File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
        }

        public static string BuildHtml(TabularReport report)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>").Append(H(report.Title)).Append("</title>\n")
              .Append("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#1e293b}table{border-collapse:collapse;width:100%;margin-bottom:24px}")
              .Append("th,td{border:1px solid #cbd5e1;padding:6px 8px;text-align:left;font-size:13px;vertical-align:top}th{background:#1e293b;color:#fff}")
              .Append(".facts td:first-child{font-weight:600;width:30%}</style></head><body>\n")
              .Append("<h1>").Append(H(report.Title)).Append("</h1>\n<table class=\"facts\">\n");
            foreach (var (label, value) in report.Facts) sb.Append("<tr><td>").Append(H(label)).Append("</td><td>").Append(H(value)).Append("</td></tr>\n");
            sb.Append("</table>\n");
            foreach (var table in report.Tables)
            {
                sb.Append("<h2>").Append(H(table.Name)).Append("</h2>\n<table>\n<tr>");
                foreach (var h in table.Headers) sb.Append("<th>").Append(H(h)).Append("</th>");
                sb.Append("</tr>\n");
                foreach (var row in table.Rows)
                {
                    sb.Append("<tr>");
                    foreach (var c in row) sb.Append("<td>").Append(H(Text(c))).Append("</td>");
                    sb.Append("</tr>\n");
                }
                sb.Append("</table>\n");
            }
            return sb.Append("</body></html>\n").ToString();
        }

        public static Task WriteHtmlAsync(string path, TabularReport report) =>
            File.WriteAllTextAsync(path, BuildHtml(report), new UTF8Encoding(false));

        public static void WriteExcel(string path, TabularReport report)
        {
            using var workbook = new XLWorkbook();
            var summary = workbook.Worksheets.Add("Summary");
            summary.Cell(1, 1).Value = report.Title;
            summary.Cell(1, 1).Style.Font.Bold = true;
            for (int i = 0; i < report.Facts.Count; i++)
            {
                summary.Cell(i + 3, 1).Value = report.Facts[i].Label;
                summary.Cell(i + 3, 2).Value = report.Facts[i].Value;
            }
            summary.Columns().AdjustToContents();

            foreach (var table in report.Tables)
            {
                var sheet = workbook.Worksheets.Add(SheetName(workbook, table.Name));
                for (int c = 0; c < table.Headers.Length; c++) sheet.Cell(1, c + 1).Value = table.Headers[c];
                sheet.Row(1).Style.Font.Bold = true;
                for (int r = 0; r < table.Rows.Count; r++)
                    for (int c = 0; c < table.Rows[r].Length; c++)
                        sheet.Cell(r + 2, c + 1).Value = table.Rows[r][c] switch
                        {
                            null => Blank.Value,
                            int n => n,
                            long n => n,
                            double d => d,
                            bool b => b,
                            DateTime dt => dt,
                            var other => Text(other)
                        };
                sheet.SheetView.FreezeRows(1);
            }
            workbook.SaveAs(path);
        }

        public static void WritePdf(string path, TabularReport report)
        {
            using var writer = new PdfWriter(new FileStream(path, FileMode.Create));
            using var pdf = new PdfDocument(writer);
            var doc = new Document(pdf, PageSize.A4);
            doc.SetMargins(36, 36, 36, 36);
            var accent = new DeviceRgb(30, 41, 59);
            var white = new DeviceRgb(255, 255, 255);

            doc.Add(new Paragraph(report.Title).SetFontSize(18).SetBold().SetFontColor(accent).SetMarginBottom(8));
            foreach (var (label, value) in report.Facts) doc.Add(new Paragraph(label + ": " + value).SetFontSize(10));

            foreach (var table in report.Tables)
            {
                doc.Add(new Paragraph(table.Name).SetFontSize(13).SetBold().SetFontColor(accent).SetMarginTop(14).SetMarginBottom(6));
                var pdfTable = new Table(UnitValue.CreatePercentArray(table.Headers.Select(_ => 1f).ToArray())).UseAllAvailableWidth();
                foreach (var h in table.Headers)
                    pdfTable.AddHeaderCell(new Cell().Add(new Paragraph(h).SetFontSize(8).SetBold().SetFontColor(white)).SetBackgroundColor(accent).SetPadding(3));
                foreach (var row in table.Rows)
                    foreach (var c in row)
                        pdfTable.AddCell(new Cell().Add(new Paragraph(Text(c)).SetFontSize(7.5f)).SetPadding(3));
                doc.Add(pdfTable);
            }
            doc.Close();
        }

        private static string Text(object? value) => value switch
        {
            null => "",
            double d => d.ToString("0.##", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };

        private static string H(string value) => WebUtility.HtmlEncode(value ?? "");

        private static string SheetName(XLWorkbook workbook, string name)
        {
            string clean = new string((name ?? "Sheet").Where(ch => "[]*?/\\:".IndexOf(ch) < 0).ToArray());
            clean = clean.Length > 28 ? clean[..28] : clean;
            string candidate = clean;
            for (int i = 2; workbook.Worksheets.Contains(candidate); i++) candidate = $"{clean} {i}";
            return candidate;
        }
    }
}
