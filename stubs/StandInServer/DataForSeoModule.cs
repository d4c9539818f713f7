// Stand-in for the DataForSEO v3 API (api.dataforseo.com/v3), as SEOTool's DataForSeoService and
// ApiConnectionTestService call it: appendix/user_data, keywords_data/google_ads/search_volume/live,
// backlinks/backlinks/live, backlinks/domain_pages/live. Basic authentication.
// Data file section "dataForSeo":
//   keys       {"login:password": status}   (see StandInData)
//   money      the account balance
//   keywords   [{keyword, location_code, language_code, search_volume, cpc, competition_index,
//                monthly_searches: [{year, month, search_volume}]}]
//   backlinks  {target: [{url_from, url_to, anchor, dofollow, domain_from_rank, page_from_rank, first_seen, last_seen}]}
//   domains    {target: {total_count, referring_domains, domain_rank}}
using System.Text;
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// DataForSEO: each posted task gets one task in the reply, with the rows of the data file that
/// match it.
/// </summary>
public class DataForSeoModule : IStandInModule
{
    private const string Root = "/api.dataforseo.com/v3/";

    public void Map(WebApplication app, JsonObject data)
    {
        var dfs = StandInData.Section(data, "dataForSeo");

        IResult? Refuse(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            string? cred = null;
            try { if (auth.StartsWith("Basic ")) cred = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])); } catch (FormatException) { }
            return StandInData.KeyStatus(dfs, cred) switch
            {
                200 => null,
                401 => Reply(401, 40100, "You are not authorized to access this resource.", null),
                429 => Reply(429, 40202, "Rate limit per minute exceeded.", null),
                int other => Reply(other, 50000, "Internal error.", null)
            };
        }

        app.MapGet(Root + "appendix/user_data", (HttpRequest req) => Refuse(req) ??
            Reply(200, 20000, "Ok.", [new JsonArray(new JsonObject { ["money"] = StandInData.Copy(dfs["money"]) ?? JsonValue.Create(0) })]));

        // One task per posted item: the post body is an array of task objects.
        void MapTasks(string path, Func<JsonObject, JsonArray> answer) =>
            app.MapPost(Root + path, async (HttpRequest req) =>
            {
                if (Refuse(req) is IResult refused) return refused;
                var posted = (await JsonNode.ParseAsync(req.Body)) as JsonArray ?? new JsonArray();
                return Reply(200, 20000, "Ok.", posted.Select(t => answer(t!.AsObject())).ToArray());
            });

        MapTasks("keywords_data/google_ads/search_volume/live", t => new JsonArray(StandInData.Items(dfs["keywords"])
            .Where(k => string.Equals((string?)k["keyword"], (string?)t["keyword"], StringComparison.OrdinalIgnoreCase)
                        && ((int?)k["location_code"] ?? 2840) == ((int?)t["location_code"] ?? 2840)
                        && ((string?)k["language_code"] ?? "en") == ((string?)t["language_code"] ?? "en"))
            .Select(StandInData.Copy).ToArray()));

        MapTasks("backlinks/backlinks/live", t =>
        {
            var items = StandInData.Items(dfs["backlinks"]?[(string?)t["target"] ?? ""]).ToList();
            var page = items.Take((int?)t["limit"] ?? 100).Select(StandInData.Copy).ToArray();
            return [new JsonObject { ["target"] = (string?)t["target"], ["total_count"] = items.Count, ["items_count"] = page.Length, ["items"] = new JsonArray(page) }];
        });

        MapTasks("backlinks/domain_pages/live", t =>
            dfs["domains"]?[(string?)t["target"] ?? ""] is JsonObject d ? [StandInData.Copy(d)] : []);
    }

    /// <summary>The DataForSEO envelope: one task per result array given.</summary>
    private static IResult Reply(int http, int code, string message, JsonArray[]? taskResults)
    {
        var tasks = new JsonArray((taskResults ?? []).Select(r => (JsonNode)new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["status_code"] = 20000, ["status_message"] = "Ok.", ["result"] = r
        }).ToArray());
        return StandInData.Json(new JsonObject
        {
            ["version"] = "0.1.20250101", ["status_code"] = code, ["status_message"] = message,
            ["tasks_count"] = tasks.Count, ["tasks"] = tasks
        }, http);
    }
}
