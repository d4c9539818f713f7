// Stand-in for SerpApi (serpapi.com/search.json), as SEOTool's SerpService calls it, with
// api_key in the query string. Data file section "serpApi":
//   keys      {apiKey: status}   (see StandInData)
//   searches  {query: {organic_results: [{position, title, link, snippet, displayed_link}],
//              search_information: {total_results}, ads, related_searches, answer_box, ...}}
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// SerpApi: the search result page of the data file for the query, cut to num organic results.
/// </summary>
public class SerpApiModule : IStandInModule
{
    public void Map(WebApplication app, JsonObject data)
    {
        var sa = StandInData.Section(data, "serpApi");
        app.MapGet("/serpapi.com/search.json", (HttpRequest req) => StandInData.KeyStatus(sa, req.Query["api_key"]) switch
        {
            200 => StandInData.Json(ValueSerpModule.SerpPage(sa, req.Query["q"].ToString(), req.Query["num"].ToString())),
            401 => StandInData.Json(new JsonObject { ["error"] = "Invalid API key. Your API key should be here: https://serpapi.com/manage-api-key" }, 401),
            int status => StandInData.Json(new JsonObject { ["error"] = status == 429 ? "Your account has run out of searches." : "Internal error." }, status)
        });
    }
}
