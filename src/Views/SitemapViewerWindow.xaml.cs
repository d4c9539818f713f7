/*
 * Shows a site's sitemap in a dialog. Status, URL and issues are set at once; a background task
 * then loads the XML, builds a truncated preview and a URL list, and posts the results back to the
 * UI thread. The two private strings keep the full, untruncated text for the copy buttons, which
 * copy nothing until that task has finished. The generate button hands off to the main window's
 * view model and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;

namespace SEOTool.Views;

public partial class SitemapViewerWindow : Window
{
    /// <summary>
    /// Both fields start empty and are set only inside the dispatcher callback.
    /// </summary>
    private string _xmlContent = "";
    private string _urlListText = "";

    public SitemapViewerWindow(SiteInfo siteInfo)
    {
        InitializeComponent();

        StatusBadge.Text = siteInfo.SitemapStatus;
        StatusBadge.Foreground = siteInfo.SitemapExists
            ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"))
            : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));

        UrlText.Text = siteInfo.SitemapUrl ?? "(not found)";
        XmlPreviewText.Text = "⏳ Loading...";
        UrlListText.Text = "⏳ Loading...";
        UrlCountHeader.Text = "🔗  URLs in Sitemap";

        if (!string.IsNullOrWhiteSpace(siteInfo.SitemapIssues))
        {
            IssuesBorder.Visibility = Visibility.Visible;
            IssuesText.Text = siteInfo.SitemapIssues;
        }

        // These values are copied into locals before the task starts, but the task still reads
        // siteInfo.SitemapUrls directly.
        string? tempFile = siteInfo.SitemapTempFile;
        string rawContent = siteInfo.SitemapRawContent ?? "";
        _ = Task.Run(() =>
        {
            string xml = "";
            // The temp file is preferred. If it is missing, or reading it throws, the raw content
            // held on SiteInfo is used instead.
            if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
            {
                try { xml = File.ReadAllText(tempFile, Encoding.UTF8); }
                catch { xml = rawContent; }
            }
            else { xml = rawContent; }

            // For example, a 12,000-character document shows its first 8,000 characters followed
            // by a note giving "12,000 chars total".
            string xmlPreview = xml.Length > 8000
                ? xml[..8000] + $"\n\n... [{xml.Length:N0} chars total — use Copy XML for full content]"
                : xml;

            List<string> pageUrls;
            // URLs already collected on SiteInfo are used when present, and they are sorted.
            // Otherwise <loc> values are scraped from the XML, kept in document order and
            // de-duplicated ignoring case. Both branches leave out entries ending in .xml.
            if (siteInfo.SitemapUrls != null && siteInfo.SitemapUrls.Count > 0)
            {
                pageUrls = siteInfo.SitemapUrls
                    .Where(u => !u.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u)
                    .ToList();
            }
            else
            {
                var locRegex = new Regex(@"<loc>\s*(.*?)\s*</loc>");
                pageUrls = locRegex.Matches(xml)
                    .Cast<Match>()
                    .Select(m => m.Groups[1].Value.Trim())
                    .Where(u => u.Length > 0 && !u.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            string header = $"🔗  URLs in Sitemap ({pageUrls.Count})";
            string urlList = pageUrls.Count > 0
                ? string.Join("\n", pageUrls)
                : "(no <loc> entries found)";
            // With 3,500 URLs, only the first 3,000 are shown, followed by a note reading "3,500
            // URLs total". The empty-list message is a single line and is never truncated.
            var urlLines = urlList.Split('\n');
            if (urlLines.Length > 3000)
                urlList = string.Join("\n", urlLines.Take(3000)) + $"\n\n... [{urlLines.Length:N0} URLs total — use Copy URLs for full list]";

            string tempInfo = "";
            if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
            {
                var fi = new FileInfo(tempFile);
                // Gives the size in kilobytes to one decimal place; for example, 2,048 bytes gives
                // "2.0 KB".
                tempInfo = $"📁 {tempFile}  ({fi.Length / 1024.0:F1} KB)";
            }

            // Controls and fields are touched only here, on the UI thread, because the work above
            // runs on a pool thread.
            Dispatcher.InvokeAsync(() =>
            {
                _xmlContent = xml;
                // Joined from the full list, not from the 3,000-line display copy.
                _urlListText = string.Join("\n", pageUrls);
                XmlPreviewText.Text = string.IsNullOrWhiteSpace(xmlPreview) ? "(sitemap not found)" : xmlPreview;
                UrlCountHeader.Text = header;
                UrlListText.Text = urlList;
                if (!string.IsNullOrEmpty(tempInfo))
                {
                    TempFileText.Text = tempInfo;
                    TempFileText.Visibility = Visibility.Visible;
                }
            });
        });
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void CopyXml_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_xmlContent))
            Clipboard.SetText(_xmlContent);
    }

    private void CopyUrls_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_urlListText))
            Clipboard.SetText(_urlListText);
    }

    private void GenerateSitemap_Click(object sender, RoutedEventArgs e)
    {
        // Works only when the dialog's Owner is the MainWindow and its DataContext is a
        // MainViewModel. Otherwise the click does nothing and the dialog stays open.
        if (Owner is MainWindow mainWindow && mainWindow.DataContext is SEOTool.ViewModels.MainViewModel vm)
        {
            vm.OpenSitemapGeneratorFromAuditCommand.Execute(null);
            Close();
        }
    }
}
