/*
 * Tests two HTML parsers on literal strings, with no server or database. SchemaAnalysisService
 * pulls JSON-LD and microdata blocks out of a page and marks each one valid or invalid.
 * InternalLinksService turns anchors into links relative to a site. Those links then feed the
 * orphan and dead-end search and the anchor-text distribution.
 */
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

public class PageAnalysisTests
{
    [Fact]
    public void SchemasAreExtractedAndInvalidOnesFlagged()
    {
        // The page holds one valid JSON-LD block, one that is not JSON, and one microdata item, so
        // all three outcomes are tested on a single page.
        const string html = """
            <html><head>
            <script type="application/ld+json">{"@context":"https://schema.org","@type":"Organization","name":"Acme","url":"https://acme.test"}</script>
            <script type="application/ld+json">{ not json</script>
            </head><body><div itemscope itemtype="https://schema.org/Product"><span itemprop="name">Box</span></div></body></html>
            """;

        var schemas = SchemaAnalysisService.ExtractAndValidateSchemas("https://acme.test/", html);

        // The broken block is still reported, marked invalid, rather than dropped, which is why
        // the count is 3.
        Assert.Equal(3, schemas.Count);
        Assert.Contains(schemas, s => s.SchemaType == "Organization" && s.SchemaFormat == "JSON-LD" && s.IsValid);
        Assert.Contains(schemas, s => s.SchemaFormat == "JSON-LD" && !s.IsValid);
        Assert.Contains(schemas, s => s.SchemaType == "Product" && s.SchemaFormat == "Microdata");

        // A graph of entities, one of them typed with an array.
        var graph = Assert.Single(SchemaAnalysisService.ExtractAndValidateSchemas("https://acme.test/",
            """<script type="application/ld+json">{"@context":"https://schema.org","@graph":[{"@type":["Product","Thing"],"name":"Box"}]}</script>"""));
        // An array @type is joined with ", ". The entity inside @graph is reported as the one
        // schema, and the wrapper is not counted as a second.
        Assert.Equal(("Product, Thing", true), (graph.SchemaType, graph.IsValid));
    }

    [Fact]
    public void InternalLinksAreClassifiedAndOrphansFound()
    {
        var site = new Uri("https://acme.test/");
        const string html = """
            <a href="/about">About us</a><a href="/blog" rel="nofollow">Blog</a>
            <a href="https://other.test/x">Other</a><a href="#top">Top</a><a href="mailto:a@b">Mail</a>
            """;

        // Of the five anchors, the "#top" fragment and the mailto link are skipped, which leaves 3
        // links.
        var links = InternalLinksService.ExtractLinksFromHtml("https://acme.test/", html, site);
        // Orphans are listed pages that no link points to. Dead ends are listed pages with no
        // outgoing link among those given. All links here start at the root, so the root is an
        // orphan, "about" is a dead end, and "lost" is both.
        var (orphans, deadEnds) = InternalLinksService.IdentifyOrphanAndDeadEndPages(
            new[] { "https://acme.test/", "https://acme.test/about", "https://acme.test/lost" }, links);

        Assert.Equal(3, links.Count);
        Assert.Contains(links, l => l.TargetUrl == "https://acme.test/about" && l.IsInternal && l.IsFollow);
        Assert.Contains(links, l => l.TargetUrl == "https://acme.test/blog" && l.IsNofollow && !l.IsFollow);
        Assert.Contains(links, l => l.TargetUrl == "https://other.test/x" && !l.IsInternal);
        Assert.Equal(new[] { "https://acme.test/", "https://acme.test/lost" }, orphans);
        Assert.Equal(new[] { "https://acme.test/about", "https://acme.test/lost" }, deadEnds);
        // Each of the three links has a different anchor text, so each text gets 1 of 3 links,
        // which is 33.3 percent to one decimal place.
        Assert.Equal(33.3, InternalLinksService.ComputeAnchorDistribution(links)[0].Percentage);
        // A link relative to a page in a folder.
        var sibling = Assert.Single(InternalLinksService.ExtractLinksFromHtml("https://acme.test/blog/first", "<a href=\"second\">Next</a>", site));
        Assert.Equal("https://acme.test/blog/second", sibling.TargetUrl);
    }
}
