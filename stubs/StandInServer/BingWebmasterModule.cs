// Stand-in for the Bing Webmaster API (ssl.bing.com/webmaster/api.svc/json), as SEOTool's
// BingWebmasterService and ApiConnectionTestService call it: GetUserSites, GetQueryStats,
// GetPageStats, GetRankAndTrafficStats, GetCrawlStats, GetCrawlIssues, GetUrlInfo, SubmitUrl.
// Data file section "bing":
//   keys            {apiKey: status}   (see StandInData)
//   sites           ["https://example.com/"]
//   queryStats, pageStats, rankAndTraffic, crawlStats, crawlIssues
//                   {siteUrl: [rows as Bing sends them; dates may be ISO, sent as /Date(ms)/]}
//   urlInfo         {url: {IsPage, HttpStatus, AnchorCount, DocumentSize, DiscoveryDate, LastCrawledDate}}
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// Bing Webmaster API: every call is answered under "d", for the sites of the data file only.
/// </summary>
public class BingWebmasterModule : IStandInModule
{
    private const string Root = "/ssl.bing.com/webmaster/api.svc/json/";

    public void Map(WebApplication app, JsonObject data)
    {
        var bing = StandInData.Section(data, "bing");
        var sites = StandInData.Items(bing["sites"]).Select(s => (string)s!).ToList();

        // The key check, then the site check; null when the request may go on.
        IResult? Refuse(HttpRequest req, string? site)
        {
            int status = StandInData.KeyStatus(bing, req.Query["apikey"]);
            if (status == 401) return Error(401, 3, "InvalidApiKey");
            if (status != 200) return Error(status, 1, "InternalError");
            return site != null && !sites.Contains(site) ? Error(400, 14, "NotAuthorized") : null;
        }

        app.MapGet(Root + "GetUserSites", (HttpRequest req) => Refuse(req, null) ??
            D(new JsonArray(sites.Select(s => (JsonNode)new JsonObject { ["Url"] = s, ["IsVerified"] = true }).ToArray())));

        foreach (var (method, section) in new[] { ("GetQueryStats", "queryStats"), ("GetPageStats", "pageStats"), ("GetRankAndTrafficStats", "rankAndTraffic"), ("GetCrawlStats", "crawlStats"), ("GetCrawlIssues", "crawlIssues") })
        {
            app.MapGet(Root + method, (HttpRequest req) =>
            {
                string site = req.Query["siteUrl"].ToString();
                return Refuse(req, site) ?? D(new JsonArray(StandInData.Items(bing[section]?[site]).Select(BingDates).ToArray()));
            });
        }

        app.MapGet(Root + "GetUrlInfo", (HttpRequest req) =>
        {
            string site = req.Query["siteUrl"].ToString(), url = req.Query["url"].ToString();
            if (Refuse(req, site) is IResult refused) return refused;
            var info = bing["urlInfo"]?[url] is JsonNode found ? BingDates(found) : null;
            if (info != null) info["Url"] = url;
            return D(info);
        });

        app.MapPost(Root + "SubmitUrl", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            string site = (string?)body["siteUrl"] ?? "", url = (string?)body["url"] ?? "";
            if (Refuse(req, site) is IResult refused) return refused;
            if (!url.StartsWith(site.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return Error(400, 7, "InvalidUrl");
            return D(null);
        });
    }

    private static IResult D(JsonNode? d) => StandInData.Json(new JsonObject { ["d"] = d });

    private static IResult Error(int status, int code, string name)
        => StandInData.Json(new JsonObject { ["ErrorCode"] = code, ["Message"] = "ERROR!!! " + name }, status);

    /// <summary>A copy of a row with its ISO dates written the way Bing sends them, /Date(ms)/.</summary>
    private static JsonNode BingDates(JsonNode row)
    {
        var copy = StandInData.Copy(row)!.AsObject();
        foreach (var (name, value) in copy.ToList())
        {
            if (name.EndsWith("Date") && value is JsonValue v && v.TryGetValue(out string? text) && DateTimeOffset.TryParse(text, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
                copy[name] = $"/Date({when.ToUnixTimeMilliseconds()})/";
        }
        return copy;
    }
}
