// Stand-in for the Google and Bing search result pages (www.google.com/search, www.bing.com/search)
// that SEOTool's backlink checker (CrawlerService.FindBacklinksAsync) reads as HTML.
// Data file section "searchPages":
//   bing    {query: [{url, title, snippet}]}   e.g. "linkfromdomain:example.com", "\"example\" -\"example.com\""
//   google  {query: [{url, title, snippet}]}   e.g. "link:example.com"
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// Search pages: the results of the data file for the query, as much of the engine's markup as
/// the backlink checker reads, cut to count (Bing) or num (Google) results.
/// </summary>
public class SearchPagesModule : IStandInModule
{
    public void Map(WebApplication app, JsonObject data)
    {
        var pages = StandInData.Section(data, "searchPages");

        app.MapGet("/www.bing.com/search", (HttpRequest req) => Page(pages["bing"], req.Query["q"].ToString(), req.Query["count"].ToString(),
            (url, title, snippet) => $"<li class=\"b_algo\"><h2><a href=\"{url}\">{title}</a></h2><div class=\"b_caption\"><p>{snippet}</p></div></li>",
            "<ol id=\"b_results\">", "</ol>"));

        app.MapGet("/www.google.com/search", (HttpRequest req) => Page(pages["google"], req.Query["q"].ToString(), req.Query["num"].ToString(),
            (url, title, snippet) => $"<div class=\"g\"><a href=\"{url}\"><h3>{title}</h3></a><div class=\"VwiC3b\">{snippet}</div></div>",
            "<div id=\"search\">", "</div>"));
    }

    private static IResult Page(JsonNode? engine, string query, string count, Func<string, string, string, string> result, string open, string close)
    {
        var html = new StringBuilder("<!DOCTYPE html><html><head><title>").Append(WebUtility.HtmlEncode(query)).Append("</title></head><body>").Append(open);
        foreach (var r in StandInData.Items(engine?[query]).Take(int.TryParse(count, out int n) ? n : 10))
            html.Append(result(WebUtility.HtmlEncode((string?)r["url"] ?? ""), WebUtility.HtmlEncode((string?)r["title"] ?? ""), WebUtility.HtmlEncode((string?)r["snippet"] ?? "")));
        return Results.Content(html.Append(close).Append("</body></html>").ToString(), "text/html; charset=utf-8");
    }
}
