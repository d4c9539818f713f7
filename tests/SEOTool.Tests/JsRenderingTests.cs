/*
 * Covers the JavaScript rendering path in three parts. A static check flags pages that look like
 * an empty app shell. A headless Chromium render runs a page's scripts and reports what they
 * built, and the crawler uses that render in both modes. ScriptBuiltPage builds its title, heading
 * and two links only after DOMContentLoaded, so plain HTTP sees none of them. UseDebianChromium
 * must run before any render so that the service launches the installed browser.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

public class JsRenderingTests
{
    /// <summary>The Chromium the tests launch: Debian's package, which .ci/run installs.</summary>
    internal static void UseDebianChromium() => ApiSettings.Instance.ChromiumExecutablePath = "/usr/bin/chromium";

    /// <summary>A page whose title and links exist only once its script has run.</summary>
    internal const string ScriptBuiltPage = """
        <!DOCTYPE html><html><head><script>
        document.addEventListener('DOMContentLoaded', () => {
          document.title = 'Built by script';
          const root = document.getElementById('root');
          root.innerHTML = '<h1>Shop</h1><a href="/js-one">One</a> <a href="/js-two">Two</a>';
        });
        </script></head><body><div id="root"></div></body></html>
        """;

    [Fact]
    public void SpaCandidateIsAnEmptyAppShellNotAServerRenderedPage()
    {
        // The shell has a title and a script but an empty root div and a noscript notice, with no
        // readable text in the body.
        const string shell = """<html><head><title>App</title><script src="/app.js"></script></head><body><div id="root"></div><noscript>You need to enable JavaScript to run this app.</noscript></body></html>""";
        // The full page repeats one sentence ten times, so its body carries real server-rendered
        // text beside the same script tag.
        string full = $"""<html><head><title>Shop</title><script src="/app.js"></script></head><body><div id="__next"><h1>Shop</h1><p>{string.Join(" ", Enumerable.Repeat("Hand-made boxes shipped worldwide.", 10))}</p></div></body></html>""";

        Assert.True(JsRenderingService.IsSpaCandidate(shell, 200, "https://acme.test/"));
        Assert.False(JsRenderingService.IsSpaCandidate(full, 200, "https://acme.test/"));
        // Even an empty shell is not a candidate when the response has an error status.
        Assert.False(JsRenderingService.IsSpaCandidate(shell, 404, "https://acme.test/missing"));
    }

    [Fact]
    public async Task RenderedPageHasTheScriptBuiltTitleAndLinks()
    {
        UseDebianChromium();
        using var site = new LocalSite().Html("/", ScriptBuiltPage);

        var result = await JsRenderingService.RenderPageAsync(site.Url("/"), ScriptBuiltPage, 20000);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(200, result.StatusCode);
        Assert.Equal("Built by script", result.RenderedTitle);
        Assert.Equal("Shop", result.RenderedH1);
        // The source passed in has no title, so a title that appears after rendering counts as
        // injected by script.
        Assert.True(result.TitleInjectedByJs);
        Assert.True(result.IsClientRenderedOnly);
        // The script writes relative hrefs, and they must come back as absolute URLs on the served
        // site, in document order.
        Assert.Equal(new[] { site.Url("/js-one"), site.Url("/js-two") }, result.DynamicLinks);
        Assert.Contains("href=\"/js-two\"", result.RenderedHtml);
    }

    [Theory]
    [InlineData(JsRenderMode.AlwaysRender)]
    [InlineData(JsRenderMode.AutoSelective)]
    public async Task CrawlRendersTheScriptBuiltPageAndFollowsItsLinks(JsRenderMode mode)
    {
        UseDebianChromium();
        const string plain = "<html><head><title>Plain page</title></head><body><h1>Plain</h1><p>Served ready-made.</p></body></html>";
        using var site = new LocalSite().Html("/", ScriptBuiltPage).Html("/js-one", plain).Html("/js-two", plain);
        // A ConcurrentBag lets the callback add results without locking, whichever thread the
        // crawler calls it on.
        var crawler = new CrawlerService { JsRenderMode = mode };
        var results = new System.Collections.Concurrent.ConcurrentBag<SiteAuditResult>();

        // The crawl starts from the root with an empty HashSet and a SemaphoreSlim of 1. It must
        // still reach both script-only links, which appear nowhere in the served HTML.
        await crawler.SpiderAndAuditAsync(site.Url("/"), new HashSet<string>(), r => { results.Add(r); return Task.CompletedTask; },
            new SemaphoreSlim(1), CancellationToken.None);

        var home = Assert.Single(results, r => r.Url.TrimEnd('/') == site.BaseUrl);
        Assert.Equal("Built by script", home.Title);
        Assert.True(home.WasJsRendered);
        Assert.Contains("SEO Metadata Injected Exclusively via JS", home.Issues);
        Assert.Equal(2, home.JsDynamicLinksDiscovered);
        Assert.Contains(home.OutboundInternalLinkTargets, l => l.EndsWith("/js-one"));
        Assert.Contains(home.OutboundInternalLinkTargets, l => l.EndsWith("/js-two"));
        var one = Assert.Single(results, r => r.Url.EndsWith("/js-one"));
        Assert.Contains(results, r => r.Url.EndsWith("/js-two"));
        // The selective mode leaves a server-rendered page to plain HTTP.
        Assert.Equal(mode == JsRenderMode.AlwaysRender, one.WasJsRendered);
    }

    [Fact]
    public async Task UnreachablePageIsAFailedRenderNotAnException()
    {
        UseDebianChromium();
        string url;
        // Disposing the site frees its address, so the render hits a server that does not answer.
        // It must return Success false with a message rather than throw.
        using (var gone = new LocalSite()) url = gone.Url("/");

        var result = await JsRenderingService.RenderPageAsync(url, "", 10000);

        Assert.False(result.Success);
        Assert.NotEmpty(result.ErrorMessage);
    }
}
