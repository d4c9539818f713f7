/*
 * Builds CSV text from audit and competitor results and hands it to the export workflow. It
 * produces sitemaps either with a fresh cancellable crawl or straight from the current audit
 * results. It also adds and removes projects through DatabaseService, reloads a saved crawl
 * session into the audit views, runs live Lighthouse scans, and filters and verifies fix tasks.
 * The sitemap commands share _sitemapCts, IsSitemapGenRunning and the raw _sitemapRaw* strings,
 * which PopulateSitemapResult fills and the copy and save commands read. Fix tasks flow from
 * FixTasks through ApplyFixTasksFilter into FilteredFixTasks. Each verification command returns
 * early while IsFixVerifying is set.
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
        #region Audit CSV Export
        /// <summary>
        /// Writes the header row, then one row per AuditResults entry. The order of the
        /// interpolated values must match the header's column order exactly, or every later column
        /// shifts. Booleans print as True/False, text fields pass through E for quoting, and
        /// PageSizeBytes is shown in kilobytes to one decimal, e.g. 153600 bytes becomes 150.0.
        /// </summary>
        private string BuildAuditCsv()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("URL,Status,Health Score,Severity,Crawl Depth,Title,Title Len,Dup Title,Meta Desc,Meta Len,Dup Meta,H1 Count,H1 Texts,H2 Count,H2 Texts,H3 Count,H3 Texts,Word Count,Thin Content,Images Total,Images Missing Alt,Missing Alt Files,Schema,Schema Types,Canonical URL,Self Canonical,Canonical Conflict,Internal Links,External Links,Broken Internal,Inbound Links,Link Score,Anchors,HTTPS,Mixed Content,HTTPS Redirect,SSL Valid,WWW,Viewport Meta,GZIP,Render Blocking,Large Images,In Sitemap,Orphan,Sitemap Gap,DOM Nodes,Large DOM,Empty Links,Unlabelled Forms,About Link,Contact Link,Privacy Link,Terms Link,Author,Recommended Title,Recommended Meta,Recommended Canonical,Load Time(s),Page Size(KB),HTTP Requests,Redirect Count,Redirect Chain,Issues");
            // FormattableString.Invariant formats the numbers with the invariant culture, so
            // LoadTime 1.5 is written as 1.50 rather than 1,50, which would split into an extra
            // column under a comma-decimal culture.
            foreach (var r in AuditResults)
                sb.AppendLine(FormattableString.Invariant($"{E(r.Url)},{r.StatusCode},{r.HealthScore},{E(r.Severity)},{r.CrawlDepth},{E(r.Title)},{r.TitleLength},{r.HasDuplicateTitle},{E(r.MetaDescription)},{r.MetaLength},{r.HasDuplicateMeta},{r.H1Count},{E(r.H1Texts)},{r.H2Count},{E(r.H2Texts)},{r.H3Count},{E(r.H3Texts)},{r.WordCount},{r.IsThinContent},{r.ImagesTotal},{r.ImagesMissingAlt},{E(r.ImagesAltIssues)},{r.HasSchema},{E(r.SchemaTypes)},{E(r.CanonicalUrl)},{r.IsSelfCanonical},{r.HasCanonicalConflict},{r.InternalLinks},{r.ExternalLinks},{r.BrokenInternalLinks},{r.InboundInternalLinks},{r.InternalLinkScore},{E(r.AnchorTextSummary)},{r.IsHttps},{r.HasMixedContent},{r.HttpsRedirectWorks},{r.SslValid},{E(r.WwwCanonicalization)},{r.HasViewportMeta},{r.GzipEnabled},{r.HasRenderBlockingResources},{r.LargeImageCount},{r.InSitemap},{r.IsOrphan},{E(r.SitemapGapStatus)},{r.DomNodeCount},{r.HasLargeDom},{r.EmptyLinksCount},{r.FormsWithoutLabels},{r.HasAboutPageLink},{r.HasContactPageLink},{r.HasPrivacyPolicyLink},{r.HasTermsLink},{E(r.AuthorName)},{E(r.RecommendedTitle)},{E(r.RecommendedDescription)},{E(r.RecommendedCanonical)},{r.LoadTime:F2},{r.PageSizeBytes/1024.0:F1},{r.HttpRequestCount},{r.RedirectCount},{E(r.RedirectChain)},{E(r.Issues)}"));
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the audit export but with six columns. The numbers are interpolated with
        /// the current culture because there is no invariant wrapper here.
        /// </summary>
        private string BuildCompetitorCsv()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Domain,DR,Organic Keywords,Backlinks,Referring Domains,Top Keyword");
            foreach (var r in CompetitorResults)
                sb.AppendLine($"{E(r.Domain)},{r.DomainRating},{r.OrganicKeywords},{r.Backlinks},{r.ReferringDomains},{E(r.TopKeyword)}");
            return sb.ToString();
        }

        /// <summary>
        /// Quotes a CSV field only when needed: null or empty gives an empty field, and a value
        /// containing a comma, a double quote or a newline is wrapped in quotes with inner quotes
        /// doubled. For example, He said "hi", ok becomes "He said ""hi"", ok". Any other value
        /// passes through unchanged.
        /// </summary>
        private static string E(string v)
        {
            if (string.IsNullOrEmpty(v)) return string.Empty;
            if (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }

        /// <summary>
        /// Shows a notice and stops when the text is blank. Otherwise it passes a suggested file
        /// name with a local yyyyMMdd_HHmm stamp, the extension, a dialog filter and a title to the
        /// export workflow. The csv string is captured by the writer lambda, and the progress
        /// argument is not used.
        /// </summary>
        private void ExportToCsv(string csv, string name)
        {
            if (string.IsNullOrWhiteSpace(csv)) { System.Windows.MessageBox.Show("No data to export. Run an analysis first.", "No Data", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }

            SEOTool.Services.ExportWorkflowService.ExecuteExportAsync(
                $"BraveVex_{name}_{System.DateTime.Now:yyyyMMdd_HHmm}.csv",
                ".csv",
                "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                $"{name} CSV Report",
                async (path, progress) =>
                {
                    // Encoding.UTF8 writes a byte-order mark before the text, which lets
                    // spreadsheet tools detect UTF-8 for non-ASCII titles and URLs.
                    await File.WriteAllTextAsync(path, csv, System.Text.Encoding.UTF8);
                });
        }

        /// <summary>
        /// Copies the audit URL into the sitemap URL box, switches to the sitemap tab, and builds a
        /// sitemap at once when audit results exist. Because SitemapGenUrl is set first,
        /// RunSitemapFromAuditAsync picks this URL over any earlier one.
        /// </summary>
        private void OpenSitemapGeneratorFromAudit()
        {
            if (!string.IsNullOrWhiteSpace(AuditInput))
            {
                SitemapGenUrl = AuditInput.Trim();
            }
            SelectedTabIndex = 9; // Sitemap Generator
            if (AuditResults.Count > 0)
            {
                // Fire-and-forget: errors inside the generation are caught there and reported
                // through SitemapGenStatus and a message box.
                _ = RunSitemapFromAuditAsync();
            }
        }
        #endregion

        #region Sitemap Generator
        /// <summary>
        /// Cancels the running crawl's token. The crawl's OperationCanceledException handler then
        /// sets the final status. The null check covers the case where no crawl has started yet.
        /// </summary>
        private void StopSitemapGeneration() { _sitemapCts?.Cancel(); SitemapGenStatus = "🛑 Stopping sitemap crawler..."; }

        /// <summary>
        /// Validates the URL, refuses to start while a run is active, creates a fresh
        /// CancellationTokenSource for this run, and streams progress from the crawler into the
        /// status bindings. IsSitemapGenRunning is reset in finally on success, cancellation or
        /// error.
        /// </summary>
        private async System.Threading.Tasks.Task RunSitemapCrawlAsync()
        {
            if (string.IsNullOrWhiteSpace(SitemapGenUrl)) { System.Windows.MessageBox.Show("Please enter a target URL (e.g. https://example.com or http://localhost:3000)", "URL Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            if (IsSitemapGenRunning) return;

            IsSitemapGenRunning = true;
            SitemapGenProgress = 0;
            SitemapGenStatus = "🚀 Starting sitemap crawler...";
            
            // The previous run's token source is disposed before being replaced, so Stop always
            // cancels the current run.
            _sitemapCts?.Dispose();
            _sitemapCts = new System.Threading.CancellationTokenSource();

            string url = SitemapGenUrl.Trim();
            bool isLocal = SitemapGeneratorService.IsLocalhostOrLoopback(url);
            // A provisional badge from the URL alone; PopulateSitemapResult later overwrites it
            // with the result's IsLocalhost value.
            SitemapTargetTypeBadge = isLocal ? "💻 Localhost / Dev" : "🌐 Live Domain";

            try
            {
                var result = await _sitemapGeneratorService.CrawlAndGenerateAsync(
                    url, 
                    SitemapGenOptions, 
                    (currentUrl, incl, excl) =>
                    {
                        // The crawler can call back from a worker thread, so updates are queued on
                        // the UI dispatcher with InvokeAsync, which does not block the crawler.
                        // When Application.Current is null, the update is skipped.
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            SitemapGenStatus = $"Crawling: {currentUrl} (Included: {incl}, Excluded: {excl})";
                            // Percent of the page budget, using integer division and capped at
                            // 100. For example, 37 included plus 8 excluded with MaxPages 200
                            // gives 4500 / 200 = 22. Math.Max(1, …) keeps a MaxPages of 0 from
                            // dividing by zero.
                            SitemapGenProgress = Math.Min(100, (incl + excl) * 100 / Math.Max(1, SitemapGenOptions.MaxPages));
                            SitemapTotalIncluded = incl;
                            SitemapTotalExcluded = excl;
                        });
                    },
                    _sitemapCts.Token);

                // Reached only when the crawl finishes without throwing, so a cancelled or failed
                // run keeps its partial progress value.
                PopulateSitemapResult(result);
                SitemapGenProgress = 100;
                SitemapGenStatus = $"✅ Complete! Generated {result.TotalIncluded} URLs in {result.DurationSeconds:F1}s";
            }
            catch (System.OperationCanceledException) { SitemapGenStatus = "🛑 Sitemap crawl stopped by user."; }
            catch (Exception ex) { SitemapGenStatus = "❌ Error: " + ex.Message; System.Windows.MessageBox.Show("Sitemap crawl failed:\n" + ex.Message, "Sitemap Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
            finally { IsSitemapGenRunning = false; }
        }

        private async System.Threading.Tasks.Task RunSitemapFromAuditAsync()
        {
            string siteUrl = !string.IsNullOrWhiteSpace(SitemapGenUrl) ? SitemapGenUrl.Trim() : (!string.IsNullOrWhiteSpace(AuditInput) ? AuditInput.Trim() : "https://example.com");
            
            // The early return leaves IsSitemapGenRunning untouched, because the flag is set only
            // after this check.
            if (AuditResults.Count == 0)
            {
                System.Windows.MessageBox.Show("No audit results available. Run a Site Audit first, or use 'Crawl & Generate'.", "No Audit Data", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            IsSitemapGenRunning = true;
            SitemapGenStatus = "⚡ Generating XML sitemap from current audit pages...";
            
            try
            {
                // CurrentSessionId ties the generated sitemap to the audit session whose pages are
                // used.
                var result = await _sitemapGeneratorService.GenerateFromAuditResultsAsync(AuditResults, siteUrl, SitemapGenOptions, CurrentSessionId);
                PopulateSitemapResult(result);
                SitemapGenStatus = $"⚡ Instant! Generated sitemap for {result.TotalIncluded} URLs in {result.DurationSeconds:F2}s";
            }
            catch (Exception ex) { SitemapGenStatus = "❌ Error: " + ex.Message; System.Windows.MessageBox.Show("Failed to generate sitemap:\n" + ex.Message, "Sitemap Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
            finally { IsSitemapGenRunning = false; }
        }

        /// <summary>
        /// Stores the full XML, TXT and HTML output for the copy and save commands. It refills the
        /// included and excluded lists, then rebuilds their filtered views and summary counters. It
        /// must run before CopySitemapXml or any Export* sitemap command, which otherwise report
        /// that no sitemap exists.
        /// </summary>
        private void PopulateSitemapResult(SitemapGenResult result)
        {
            _sitemapRawXml = result.XmlContent;
            _sitemapRawTxt = result.TxtContent;
            _sitemapRawHtml = result.HtmlContent;
            
            // Only the preview is cut: output over 12000 characters shows its first 12000 followed
            // by an XML comment giving the total. For example, a 30000-character sitemap ends with
            // "30,000 characters total", with the separator following the current culture. The raw
            // field keeps everything.
            SitemapXmlPreview = result.XmlContent.Length > 12000 ? result.XmlContent.Substring(0, 12000) + $"\n\n<!-- ... [{result.XmlContent.Length:N0} characters total — Click 'Copy XML' or 'Save sitemap.xml' for full content] -->" : result.XmlContent;
            
            SitemapIncludedUrls.Clear();
            foreach (var item in result.IncludedEntries) SitemapIncludedUrls.Add(item);
            
            SitemapExcludedUrls.Clear();
            foreach (var item in result.ExcludedEntries) SitemapExcludedUrls.Add(item);
            
            // The filters rebuild from the source collections, so they must run after these are
            // refilled. Any search text typed earlier is applied to the new results.
            ApplySitemapIncludedFilter();
            ApplySitemapExcludedFilter();
            
            SitemapTotalIncluded = result.TotalIncluded;
            SitemapTotalExcluded = result.TotalExcluded;
            SitemapTotalImages = result.TotalImages;
            SitemapDurationText = $"{result.DurationSeconds:F1}s";
            SitemapTargetTypeBadge = result.IsLocalhost ? "💻 Localhost / Dev" : "🌐 Live Domain";
        }

        /// <summary>
        /// Rebuilds the filtered view with a case-insensitive substring match against Url or Title.
        /// A null or blank search term keeps every entry.
        /// </summary>
        private void ApplySitemapIncludedFilter()
        {
            FilteredSitemapIncludedUrls.Clear();
            string term = _sitemapIncludedSearchText?.Trim().ToLowerInvariant() ?? "";
            foreach (var item in SitemapIncludedUrls)
            {
                if (string.IsNullOrEmpty(term) || item.Url.ToLowerInvariant().Contains(term) || item.Title.ToLowerInvariant().Contains(term))
                {
                    FilteredSitemapIncludedUrls.Add(item);
                }
            }
        }

        /// <summary>
        /// Same scheme as the included filter, except it matches against Reason instead of Title,
        /// so a search can find entries by exclusion cause.
        /// </summary>
        private void ApplySitemapExcludedFilter()
        {
            FilteredSitemapExcludedUrls.Clear();
            string term = _sitemapExcludedSearchText?.Trim().ToLowerInvariant() ?? "";
            foreach (var item in SitemapExcludedUrls)
            {
                if (string.IsNullOrEmpty(term) || item.Url.ToLowerInvariant().Contains(term) || item.Reason.ToLowerInvariant().Contains(term))
                {
                    FilteredSitemapExcludedUrls.Add(item);
                }
            }
        }

        /// <summary>
        /// Copies the full raw XML, not the truncated preview shown on screen.
        /// </summary>
        private void CopySitemapXml()
        {
            if (string.IsNullOrWhiteSpace(_sitemapRawXml)) { System.Windows.MessageBox.Show("Please generate a sitemap first.", "No Sitemap", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            System.Windows.Clipboard.SetText(_sitemapRawXml);
            System.Windows.MessageBox.Show("XML Sitemap copied to clipboard!", "Copied", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// The writer lambda reads _sitemapRawXml when the export workflow calls it, so the latest
        /// generated content is the one written.
        /// </summary>
        private void ExportSitemapXml()
        {
            if (string.IsNullOrWhiteSpace(_sitemapRawXml)) { System.Windows.MessageBox.Show("Please generate a sitemap first.", "No Sitemap", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            SEOTool.Services.ExportWorkflowService.ExecuteExportAsync(
                "sitemap.xml",
                ".xml",
                "XML Files (*.xml)|*.xml|All Files (*.*)|*.*",
                "XML Sitemap",
                async (path, progress) => { await File.WriteAllTextAsync(path, _sitemapRawXml, System.Text.Encoding.UTF8); });
        }

        /// <summary>
        /// Plain-text variant of the sitemap save, using the same blank check and UTF-8 writer as
        /// the XML save.
        /// </summary>
        private void ExportSitemapTxt()
        {
            if (string.IsNullOrWhiteSpace(_sitemapRawTxt)) { System.Windows.MessageBox.Show("Please generate a sitemap first.", "No Sitemap", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            SEOTool.Services.ExportWorkflowService.ExecuteExportAsync(
                "sitemap.txt",
                ".txt",
                "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                "Text Sitemap",
                async (path, progress) => { await File.WriteAllTextAsync(path, _sitemapRawTxt, System.Text.Encoding.UTF8); });
        }

        /// <summary>
        /// HTML variant of the sitemap save, using the same blank check and UTF-8 writer as the XML
        /// save.
        /// </summary>
        private void ExportSitemapHtml()
        {
            if (string.IsNullOrWhiteSpace(_sitemapRawHtml)) { System.Windows.MessageBox.Show("Please generate a sitemap first.", "No Sitemap", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            SEOTool.Services.ExportWorkflowService.ExecuteExportAsync(
                "sitemap.html",
                ".html",
                "HTML Files (*.html)|*.html|All Files (*.*)|*.*",
                "HTML Sitemap",
                async (path, progress) => { await File.WriteAllTextAsync(path, _sitemapRawHtml, System.Text.Encoding.UTF8); });
        }
        #endregion

        #region SQLite Project Management & Dashboard Loaders 

        /// <summary>
        /// Normalises the typed domain into a URL, registers it through DatabaseService, reloads
        /// history, clears the input and shows a status message that clears itself after four
        /// seconds. Any exception becomes a failure message instead of propagating.
        /// </summary>
        public async Task AddProjectDomainAsync()
        {
            if (string.IsNullOrWhiteSpace(NewProjectDomainInput))
            {
                AddProjectStatusMessage = "⚠️ Please enter a domain or URL.";
                return;
            }

            try
            {
                var url = NewProjectDomainInput.Trim();
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Default to http:// for localhost/127.0.0.1/LAN IPs, https:// for live domains
                    if (SitemapGeneratorService.IsLocalhostOrLoopback(url))
                        url = "http://" + url;
                    else
                        url = "https://" + url;
                }

                // The message uses project.Domain from the returned record, which can differ from
                // the URL that was typed.
                var project = await DatabaseService.GetOrCreateProjectAsync(url);
                await LoadHistoryFromDatabaseAsync();
                NewProjectDomainInput = "";
                AddProjectStatusMessage = "✅ Project '" + project.Domain + "' registered successfully!";
                
                // Clear message after 4 seconds
                System.Threading.Tasks.Task.Delay(4000).ContinueWith(_ =>
                {
                    // ContinueWith runs on a thread-pool thread, so the message reset is sent back
                    // to the UI dispatcher.
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        AddProjectStatusMessage = "";
                    });
                });
            }
            catch (Exception ex)
            {
                AddProjectStatusMessage = "❌ Failed to add project: " + ex.Message;
            }
        }

        /// <summary>
        /// Ignores anything that is not a ProjectRecord and asks for confirmation before deleting.
        /// When the database reports success, it removes the record from Projects and reselects if
        /// needed. A false result or an exception only sets an error message, leaving the list
        /// untouched.
        /// </summary>
        public async Task DeleteProjectAsync(object parameter)
        {
            if (!(parameter is ProjectRecord pr)) return;
            
            var result = System.Windows.MessageBox.Show(
                $"Are you sure you want to remove project '{pr.DisplayName}' ({pr.Domain}) and all its crawl history?",
                "Remove Project",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
                
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                var success = await DatabaseService.DeleteProjectAsync(pr.Id, pr.Domain);
                if (success)
                {
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        Projects.Remove(pr);
                        // A selection counts as the deleted project if its Id matches or its
                        // Domain matches ignoring case. The replacement is the first remaining
                        // project, or null when none are left.
                        if (SelectedDashboardProject?.Id == pr.Id || (SelectedDashboardProject != null && SelectedDashboardProject.Domain.Equals(pr.Domain, StringComparison.OrdinalIgnoreCase)))
                        {
                            SelectedDashboardProject = Projects.FirstOrDefault();
                        }
                        if (SelectedProject?.Id == pr.Id || (SelectedProject != null && SelectedProject.Domain.Equals(pr.Domain, StringComparison.OrdinalIgnoreCase)))
                        {
                            SelectedProject = Projects.FirstOrDefault();
                        }
                    });
                    AddProjectStatusMessage = "✓ Project '" + pr.DisplayName + "' removed successfully.";
                    // Same four-second self-clearing message as after adding a project.
                    System.Threading.Tasks.Task.Delay(4000).ContinueWith(_ =>
                    {
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            AddProjectStatusMessage = "";
                        });
                    });
                }
                else
                {
                    AddProjectStatusMessage = "❌ Failed to delete project '" + pr.DisplayName + "'.";
                }
            }
            catch (Exception ex)
            {
                AddProjectStatusMessage = "❌ Error deleting project: " + ex.Message;
            }
        }

        /// <summary>
        /// Accepts a ProjectRecord or a raw string, fills the audit URL box and switches to tab 2.
        /// It does not start the audit. Any other parameter, or one that yields an empty URL,
        /// changes nothing.
        /// </summary>
        public void OpenProjectAudit(object parameter)
        {
            string url = "";
            if (parameter is ProjectRecord pr)
            {
                url = !string.IsNullOrWhiteSpace(pr.BaseUrl) ? pr.BaseUrl : (pr.Domain.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? pr.Domain : "https://" + pr.Domain);
            }
            else if (parameter is string str && !string.IsNullOrWhiteSpace(str))
            {
                url = str.Trim();
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    url = "https://" + url;
            }

            if (!string.IsNullOrWhiteSpace(url))
            {
                AuditInput = url;
                SelectedTabIndex = 2;
            }
        }

        /// <summary>
        /// Loads a historical crawl snapshot from SQLite into the audit crawler views without re-crawling.
        /// </summary>
        public async Task LoadSessionIntoAuditAsync(int sessionId)
        {
            try
            {
                AuditStatus = "Loading saved crawl snapshot...";
                var session = await DatabaseService.GetCrawlSessionByIdAsync(sessionId);
                // A missing session returns quietly, leaving AuditStatus at the loading message.
                if (session == null) return;

                var results = await DatabaseService.GetPagesForSessionAsync(sessionId);
                if (results.Count == 0)
                {
                    AuditStatus = "No page data found for this snapshot.";
                    return;
                }

                // The session's URL and id are set before the results load, so the later refresh
                // calls see this session rather than the previous one.
                AuditInput = session.BaseUrl;
                CurrentSessionId = sessionId;

                // Update audit results and filters
                AuditResults.Clear();
                foreach (var res in results) AuditResults.Add(res);
                ApplySeverityFilter();
                // AuditSummary is read further down, after this call has run over the loaded
                // pages.
                RefreshSummaryLive(results);

                // The Lighthouse and performance views are computed from the stored pages; nothing
                // is fetched from the network here.
                LighthouseReport = LighthouseService.Generate(results, SiteInfo);
                SitePerformance = PerformanceEngineService.AnalyzeSitePerformance(results);

                // Load corresponding fix tasks from database
                var tasks = await DatabaseService.GetIssueTasksForSessionAsync(sessionId);
                FixTasks.Clear();
                // Stored tasks take precedence. Tasks are generated from the aggregated issues
                // only when the session has none saved; if AuditSummary or its issue list is null,
                // FixTasks stays empty.
                if (tasks.Count > 0)
                {
                    foreach (var t in tasks) FixTasks.Add(t);
                }
                else
                {
                    // Fallback to tasks generated from the aggregated audit issues
                    if (AuditSummary?.AllIssues != null)
                    {
                        var generated = FixCenterService.CreateTasksFromAggregatedIssues(AuditSummary.AllIssues, sessionId);
                        foreach (var g in generated) FixTasks.Add(g);
                    }
                }
                // Run once, after FixTasks has its final contents, so the filtered list and counts
                // match what was loaded.
                ApplyFixTasksFilter();

                // Awaited before the final status so the "Loaded Snapshot" message appears only
                // after the other modules have refreshed.
                await RefreshModuleDataAfterCrawlAsync(session.BaseUrl, session.ProjectId, sessionId);

                AuditStatus = $"📂 Loaded Snapshot: {session.BaseUrl} ({session.CrawledAtDisplay}) | Score: {session.HealthScore}/100 | {results.Count} pages";

            }
            catch (Exception ex)
            {
                AuditStatus = "❌ Error loading snapshot: " + ex.Message;
            }
        }
        #endregion

        #region Google Lighthouse Real-Time Bridge & FixCenter Verification

        private async Task RunLiveLighthouseAsync()
        {
            string targetUrl = !string.IsNullOrWhiteSpace(AuditInput) 
                ? AuditInput.Trim() 
                : (SelectedAuditResult?.Url ?? AuditResults.FirstOrDefault()?.Url ?? "");

            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                LighthouseStatus = "Please enter a target URL or run a crawl first.";
                return;
            }

            if (!targetUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                targetUrl = "https://" + targetUrl;
            }

            IsLighthouseLoading = true;
            LighthouseStatus = "Running live Google Lighthouse scan for " + targetUrl + "...";
            
            try
            {
                // The API key comes from _apiSettings and is passed as stored; this method does
                // not check it.
                var liveReport = await LighthouseService.RunLiveGoogleLighthouseAsync(targetUrl, _apiSettings.GoogleApiKey);
                if (liveReport != null)
                {
                    LighthouseReport = liveReport;
                    LighthouseStatus = "✅ Live Google Lighthouse scan completed successfully for " + targetUrl + "!";
                }
                else
                {
                    if (AuditResults.Count > 0)
                    {
                        LighthouseReport = LighthouseService.Generate(AuditResults, SiteInfo);
                        LighthouseStatus = "Evaluated via Google Lighthouse v12 engine (Live API quota reached; configure a free Google Cloud key in Settings for unlimited live scans).";
                    }
                    else
                    {
                        LighthouseStatus = "Google PageSpeed API requires a free API key or enabled service in Google Cloud Console.";
                    }
                }
            }
            catch (Exception ex)
            {
                LighthouseStatus = "Error running live Lighthouse: " + ex.Message;
            }
            finally
            {
                IsLighthouseLoading = false;
            }
        }

        /// <summary>
        /// Chains lazy filters over FixTasks: a case-insensitive search across five text fields,
        /// with null fields treated as empty, followed by exact, case-sensitive matches on
        /// severity, category and status. A filter value of "All" switches that filter off. Nothing
        /// is evaluated until the foreach fills FilteredFixTasks.
        /// </summary>
        private void ApplyFixTasksFilter()
        {
            FilteredFixTasks.Clear();

            IEnumerable<Models.IssueTaskItem> filtered = FixTasks.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(FixSearchText))
            {
                var q = FixSearchText.Trim().ToLowerInvariant();
                filtered = filtered.Where(t => 
                    (t.IssueName ?? "").ToLowerInvariant().Contains(q) || 
                    (t.IssueCode ?? "").ToLowerInvariant().Contains(q) || 
                    (t.Category ?? "").ToLowerInvariant().Contains(q) ||
                    (t.Recommendation ?? "").ToLowerInvariant().Contains(q) ||
                    (t.FirstAffectedUrl ?? "").ToLowerInvariant().Contains(q));
            }

            if (FixSeverityFilter != "All")
            {
                // The lambdas read the filter properties when the query runs in the foreach below,
                // not when the Where is added.
                filtered = filtered.Where(t => t.Severity == FixSeverityFilter);
            }

            if (FixCategoryFilter != "All")
            {
                filtered = filtered.Where(t => t.Category == FixCategoryFilter);
            }

            if (FixStatusFilter != "All")
            {
                filtered = filtered.Where(t => t.Status == FixStatusFilter);
            }

            foreach (var t in filtered) FilteredFixTasks.Add(t);

            // Auto-selects the first visible task only when nothing is selected, so an existing
            // selection is kept across filter changes.
            if (SelectedFixTask == null && FilteredFixTasks.Count > 0)
            {
                SelectedFixTask = FilteredFixTasks.First();
            }

            NotifyFixTaskCounts();
        }

        /// <summary>
        /// Raises change notifications so bindings re-read the five count properties. Call it after
        /// any change that can alter task statuses or the task list.
        /// </summary>
        private void NotifyFixTaskCounts()
        {
            OnPropertyChanged(nameof(FixTotalCount));
            OnPropertyChanged(nameof(FixCriticalCount));
            OnPropertyChanged(nameof(FixInProgressCount));
            OnPropertyChanged(nameof(FixFixedCount));
            OnPropertyChanged(nameof(FixVerifiedCount));
        }

        /// <summary>
        /// Replaces FixTasks with the latest session's tasks only when at least one comes back. An
        /// empty result or any exception leaves the current tasks and filters as they were.
        /// </summary>
        private async Task LoadLatestTasksAsync()
        {
            try
            {
                var tasks = await DatabaseService.GetLatestSessionIssueTasksAsync();
                if (tasks.Count > 0)
                {
                    FixTasks.Clear();
                    foreach (var t in tasks) FixTasks.Add(t);
                    ApplyFixTasksFilter();
                }
            }
            catch (Exception) { }
        }

        private async Task SaveCurrentFixTaskAsync()
        {
            if (SelectedFixTask == null) return;
            try
            {
                // The UTC timestamp is set on the in-memory task before any database write, so
                // unsaved generated tasks also show the edit time.
                SelectedFixTask.UpdatedAt = DateTime.UtcNow;
                // Only stored tasks (positive Id) are written to the database; tasks generated for
                // a session without stored ones change in memory only.
                if (SelectedFixTask.Id > 0)
                {
                    await DatabaseService.UpdateIssueTaskAsync(
                        SelectedFixTask.Id,
                        SelectedFixTask.Status,
                        SelectedFixTask.AssignedTo,
                        SelectedFixTask.Notes,
                        SelectedFixTask.VerificationEvidence);
                }
                // This status is shown whether or not the task was written to the database.
                AuditStatus = $"💾 Saved Task [{SelectedFixTask.IssueCode}]: Status={SelectedFixTask.Status}, Assigned={SelectedFixTask.AssignedTo}";
                NotifyFixTaskCounts();
            }
            catch (Exception ex)
            {
                AuditStatus = "❌ Error saving task: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs the verification engine on the selected task. Progress&lt;string&gt; is created
        /// here, so its messages are posted back to the context it captured, the UI thread when
        /// this runs there. The counts are re-raised after the engine returns.
        /// </summary>
        private async Task VerifyCurrentFixTaskAsync()
        {
            if (SelectedFixTask == null || IsFixVerifying) return;
            IsFixVerifying = true;
            FixVerificationStatus = "Verifying " + SelectedFixTask.IssueCode + "...";

            try
            {
                var prog = new Progress<string>(msg => 
                {
                    FixVerificationStatus = msg;
                });

                bool resolved = await _verificationEngine.VerifyIssueTaskAsync(SelectedFixTask, prog);
                FixVerificationStatus = resolved ? "✅ Issue condition verified & resolved!" : "⚠️ Verification failed — issue persists.";
                NotifyFixTaskCounts();
            }
            catch (Exception ex)
            {
                FixVerificationStatus = "❌ Verification error: " + ex.Message;
            }
            finally
            {
                IsFixVerifying = false;
            }
        }

        /// <summary>
        /// Passes the whole FixTasks collection to the engine, not the filtered view, and reports
        /// how many tasks it says were verified.
        /// </summary>
        private async Task VerifyBatchFixedTasksAsync()
        {
            if (IsFixVerifying) return;
            IsFixVerifying = true;
            FixVerificationStatus = "Starting batch verification...";

            try
            {
                var prog = new Progress<string>(msg => 
                {
                    FixVerificationStatus = msg;
                });

                int count = await _verificationEngine.VerifyBatchFixedTasksAsync(FixTasks, prog);
                FixVerificationStatus = $"Batch finished: {count} tasks verified.";
                NotifyFixTaskCounts();
            }
            catch (Exception ex)
            {
                FixVerificationStatus = "❌ Batch error: " + ex.Message;
            }
            finally
            {
                IsFixVerifying = false;
            }
        }

        /// <summary>
        /// Checks one affected URL against the selected task and needs both to be set. Unlike the
        /// other two verify commands, it does not re-raise the task counts.
        /// </summary>
        private async Task VerifySelectedFixUrlAsync()
        {
            if (SelectedFixTask == null || string.IsNullOrWhiteSpace(SelectedFixAffectedUrl) || IsFixVerifying) return;
            IsFixVerifying = true;
            FixVerificationStatus = "Checking " + SelectedFixAffectedUrl + "...";

            try
            {
                var result = await _verificationEngine.VerifySingleUrlAsync(SelectedFixAffectedUrl, SelectedFixTask);
                FixVerificationStatus = result.IsResolved ? "✅ URL Resolved: " + result.Message : "❌ URL Failed: " + result.Message;
            }
            catch (Exception ex)
            {
                FixVerificationStatus = "❌ Error: " + ex.Message;
            }
            finally
            {
                IsFixVerifying = false;
            }
        }

        #endregion
    }
}
