// Stand-in for the ValueSERP API (api.valueserp.com), as SEOTool's SerpService and
// ApiConnectionTestService call it: /search and /account, with api_key in the query string.
// Data file section "valueSerp":
//   keys      {apiKey: status}   (see StandInData)
//   account   {plan, searches_remaining}
//   searches  {query: {organic_results: [{position, title, link, snippet, domain}],
//              search_information: {total_results}, ads, related_searches, answer_box, ...}}
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// ValueSERP: the search result page of the data file for the query, cut to num organic results.
/// </summary>
public class ValueSerpModule : IStandInModule
{
    public void Map(WebApplication app, JsonObject data)
    {
        var vs = StandInData.Section(data, "valueSerp");

        IResult? Refuse(HttpRequest req) => StandInData.KeyStatus(vs, req.Query["api_key"]) switch
        {
            200 => null,
            int status => StandInData.Json(new JsonObject
            {
                ["request_info"] = new JsonObject
                {
                    ["success"] = false,
                    ["message"] = status switch { 401 => "Invalid API key", 429 => "Too many requests", _ => "Internal error" }
                }
            }, status)
        };

        app.MapGet("/api.valueserp.com/account", (HttpRequest req) => Refuse(req) ??
            StandInData.Json(new JsonObject { ["request_info"] = new JsonObject { ["success"] = true }, ["account_info"] = StandInData.Copy(vs["account"]) ?? new JsonObject() }));

        app.MapGet("/api.valueserp.com/search", (HttpRequest req) => Refuse(req) ??
            StandInData.Json(SerpPage(vs, req.Query["q"].ToString(), req.Query["num"].ToString())));
    }

    /// <summary>The stored page for a query (an empty one when none), cut to num organic results.</summary>
    public static JsonObject SerpPage(JsonObject section, string query, string num)
    {
        var page = StandInData.Copy(section["searches"]?[query]) as JsonObject ?? new JsonObject();
        if (page["organic_results"] is JsonArray organic && int.TryParse(num, out int n))
            page["organic_results"] = new JsonArray(organic.Take(n).Select(StandInData.Copy).ToArray());
        return page;
    }
}
