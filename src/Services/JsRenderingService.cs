using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using PuppeteerSharp;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Renders script-built pages in a headless Chromium (PuppeteerSharp) for the crawler's JS
    /// render modes, tells app shells from server-rendered pages, and installs the browser.
    /// The browser is the one InstallChromiumAsync downloads into the program's data folder, or
    /// the executable named by ApiSettings.ChromiumExecutablePath when that is set. One browser
    /// process is shared by every render and closed when the program exits.
    /// </summary>
    public static class JsRenderingService
    {
        private static readonly string _browserDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SEOTool",
            "Chromium");

        private static readonly string[] _launchArgs =
        {
            "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--no-first-run", "--disable-quic"
        };

        // Ids of the root elements that client-side frameworks mount into.
        private static readonly string[] _appShellRootIds = { "root", "app", "__next", "__nuxt", "___gatsby", "svelte", "main-app" };

        private static readonly SemaphoreSlim _launchLock = new SemaphoreSlim(1, 1);
        private static IBrowser? _browser;

        static JsRenderingService()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { _browser?.CloseAsync().Wait(5000); } catch { }
            };
        }

        /// <summary>
        /// True when a 2xx HTML page carries almost no visible text but an app-shell root or
        /// scripts, so its content is built by JavaScript in the browser.
        /// </summary>
        public static bool IsSpaCandidate(string html, int statusCode, string url)
        {
            if (statusCode < 200 || statusCode >= 300 || string.IsNullOrWhiteSpace(html)) return false;

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            int scriptCount = doc.DocumentNode.SelectNodes("//script")?.Count ?? 0;
            bool hasShellRoot = _appShellRootIds.Any(id => doc.GetElementbyId(id) != null)
                || doc.DocumentNode.SelectSingleNode("//*[@ng-app or @ng-version or @data-reactroot or @data-server-rendered]") != null;

            return VisibleTextLength(doc) < 200 && (hasShellRoot || scriptCount > 0);
        }

        /// <summary>
        /// Length of the body's visible text: script, style, template and noscript content does
        /// not count.
        /// </summary>
        private static int VisibleTextLength(HtmlDocument doc)
        {
            var root = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            return root.DescendantsAndSelf()
                .Where(n => n.NodeType == HtmlNodeType.Text
                    && !n.Ancestors().Any(a => a.Name is "script" or "style" or "template" or "noscript"))
                .Sum(n => HtmlEntity.DeEntitize(n.InnerText).Trim().Length);
        }

        /// <summary>
        /// Loads the page in headless Chromium, waits for the network to settle and returns the
        /// rendered DOM with its title, meta description, canonical, H1, links the raw HTML
        /// did not have, and console errors. A failed render comes back with IsSuccessful false
        /// and the error; cancellation throws.
        /// </summary>
        public static async Task<JsRenderResult> RenderPageAsync(string url, string html, int timeoutMs = 30000, CancellationToken ct = default)
        {
            var result = new JsRenderResult { Url = url, FinalUrl = url, RawHtmlLength = html?.Length ?? 0 };
            var stopwatch = Stopwatch.StartNew();
            IPage? page = null;
            try
            {
                var browser = await GetBrowserAsync(ct).ConfigureAwait(false);
                page = await browser.NewPageAsync().WaitAsync(ct).ConfigureAwait(false);

                var consoleErrors = new List<string>();
                page.Console += (_, e) => { if (e.Message.Type == ConsoleType.Error) lock (consoleErrors) consoleErrors.Add(e.Message.Text); };
                page.PageError += (_, e) => { lock (consoleErrors) consoleErrors.Add(e.Message); };

                var response = await page.GoToAsync(url, new NavigationOptions
                {
                    Timeout = timeoutMs,
                    WaitUntil = new[] { WaitUntilNavigation.Networkidle2 }
                }).WaitAsync(ct).ConfigureAwait(false);

                var facts = await page.EvaluateFunctionAsync<RenderedFacts>(@"() => ({
                    title: document.title || '',
                    description: document.querySelector('meta[name=""description"" i]')?.getAttribute('content') || '',
                    canonical: document.querySelector('link[rel=""canonical"" i]')?.href || '',
                    h1: document.querySelector('h1')?.innerText.trim() || '',
                    links: Array.from(document.querySelectorAll('a[href]'), a => a.href)
                })").WaitAsync(ct).ConfigureAwait(false);

                result.RenderedHtml = await page.GetContentAsync().WaitAsync(ct).ConfigureAwait(false);
                result.StatusCode = response != null ? (int)response.Status : 0;
                result.FinalUrl = page.Url;
                result.RenderedTitle = facts.Title ?? "";
                result.RenderedMetaDescription = facts.Description ?? "";
                result.RenderedCanonical = facts.Canonical ?? "";
                result.RenderedH1 = facts.H1 ?? "";
                result.RenderedHtmlLength = result.RenderedHtml.Length;
                lock (consoleErrors) result.ConsoleErrors = consoleErrors.ToList();

                // Compare the rendered page with the raw HTML the crawler fetched.
                var raw = new HtmlDocument();
                raw.LoadHtml(html ?? "");
                var baseUri = new Uri(url);
                var rawLinks = new HashSet<string>(
                    (raw.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
                        .Select(a => Uri.TryCreate(baseUri, HtmlEntity.DeEntitize(a.GetAttributeValue("href", "")), out var u) ? u.AbsoluteUri : "")
                        .Where(u => u.Length > 0),
                    StringComparer.Ordinal);
                result.DiscoveredDynamicLinks = (facts.Links ?? Array.Empty<string>())
                    .Where(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !rawLinks.Contains(l))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                string rawTitle = HtmlEntity.DeEntitize(raw.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "").Trim();
                string rawDescription = raw.DocumentNode.SelectSingleNode("//meta[translate(@name,'DESCRIPTION','description')='description']")?.GetAttributeValue("content", "") ?? "";
                bool rawHasCanonical = raw.DocumentNode.SelectSingleNode("//link[translate(@rel,'CANONICAL','canonical')='canonical']") != null;
                result.TitleInjectedByJs = result.RenderedTitle.Length > 0 && result.RenderedTitle.Trim() != rawTitle;
                result.MetaInjectedByJs = result.RenderedMetaDescription.Length > 0 && rawDescription.Length == 0;
                result.CanonicalInjectedByJs = result.RenderedCanonical.Length > 0 && !rawHasCanonical;
                // An app shell whose visible text appears only once its script has run.
                var rendered = new HtmlDocument();
                rendered.LoadHtml(result.RenderedHtml);
                result.IsClientRenderedOnly = IsSpaCandidate(html, result.StatusCode, url) && VisibleTextLength(rendered) > VisibleTextLength(raw);

                var diff = new List<string>();
                if (result.TitleInjectedByJs) diff.Add("Title injected via JS");
                if (result.MetaInjectedByJs) diff.Add("Meta description injected via JS");
                if (result.CanonicalInjectedByJs) diff.Add("Canonical injected via JS");
                if (result.DiscoveredDynamicLinks.Count > 0) diff.Add($"{result.DiscoveredDynamicLinks.Count} links added by JS");
                diff.Add($"HTML {result.RawHtmlLength:N0} → {result.RenderedHtmlLength:N0} chars");
                result.HydrationDiffSummary = string.Join("; ", diff);
                result.IsSuccessful = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.IsSuccessful = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                if (page != null)
                {
                    try { await page.CloseAsync().ConfigureAwait(false); } catch { }
                }
                result.RenderDurationMs = stopwatch.Elapsed.TotalMilliseconds;
            }
            return result;
        }

        /// <summary>
        /// True when the configured executable or a downloaded browser exists to launch.
        /// </summary>
        public static bool IsChromiumInstalled()
        {
            try
            {
                var path = GetExecutablePath();
                return !string.IsNullOrEmpty(path) && File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads PuppeteerSharp's Chrome into the program's data folder unless a browser is
        /// already there to launch. Progress and the failure reason go to progress; returns
        /// whether a browser is ready.
        /// </summary>
        public static async Task<bool> InstallChromiumAsync(Action<string> progress)
        {
            if (IsChromiumInstalled())
            {
                progress?.Invoke("Chromium already installed");
                return true;
            }
            try
            {
                progress?.Invoke("Downloading headless Chromium...");
                Directory.CreateDirectory(_browserDirectory);
                var fetcher = new BrowserFetcher(new BrowserFetcherOptions { Path = _browserDirectory, Browser = SupportedBrowser.Chrome });
                var installed = await fetcher.DownloadAsync().ConfigureAwait(false);
                bool ok = File.Exists(installed.GetExecutablePath());
                progress?.Invoke(ok ? "Chromium installed" : "Chromium download finished but no browser was found");
                return ok;
            }
            catch (Exception ex)
            {
                progress?.Invoke("Chromium download failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The configured executable, else the newest downloaded browser, else "".
        /// </summary>
        private static string GetExecutablePath()
        {
            var configured = ApiSettings.Instance.ChromiumExecutablePath;
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
            if (!Directory.Exists(_browserDirectory)) return "";

            var fetcher = new BrowserFetcher(new BrowserFetcherOptions { Path = _browserDirectory, Browser = SupportedBrowser.Chrome });
            return fetcher.GetInstalledBrowsers()
                .Where(b => b.Browser == SupportedBrowser.Chrome)
                .OrderByDescending(b => b.BuildId)
                .Select(b => b.GetExecutablePath())
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Launches the shared browser on first use, and again after it has closed or crashed.
        /// </summary>
        private static async Task<IBrowser> GetBrowserAsync(CancellationToken ct)
        {
            await _launchLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_browser == null || !_browser.IsConnected)
                {
                    var path = GetExecutablePath();
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                        throw new InvalidOperationException("Chromium is not installed");

                    _browser = await Puppeteer.LaunchAsync(new LaunchOptions
                    {
                        ExecutablePath = path,
                        Headless = true,
                        Args = _launchArgs
                    }).ConfigureAwait(false);
                }
                return _browser;
            }
            finally
            {
                _launchLock.Release();
            }
        }

        private sealed class RenderedFacts
        {
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public string Canonical { get; set; } = "";
            public string H1 { get; set; } = "";
            public string[] Links { get; set; } = Array.Empty<string>();
        }
    }
}
