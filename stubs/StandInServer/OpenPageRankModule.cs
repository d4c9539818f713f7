// Stand-in for the OpenPageRank API (openpagerank.com/api/v1.0/getPageRank), as SEOTool's
// OpenPageRankService and ApiConnectionTestService call it: domains[0..n] in the query string,
// the key in the API-OPR header. Data file section "openPageRank":
//   keys   {apiKey: status}   (see StandInData)
//   ranks  {domain: page_rank_decimal (0-10)}
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// OpenPageRank: one entry a domain asked, in the order asked; domains without a rank get 404.
/// </summary>
public class OpenPageRankModule : IStandInModule
{
    public void Map(WebApplication app, JsonObject data)
    {
        var opr = StandInData.Section(data, "openPageRank");
        var ranks = opr["ranks"] as JsonObject ?? new JsonObject();
        // Global position: 1 for the highest page rank of the data file.
        var position = ranks.OrderByDescending(r => (double)r.Value!).Select((r, i) => (r.Key, i + 1)).ToDictionary(p => p.Key, p => p.Item2, StringComparer.OrdinalIgnoreCase);

        app.MapGet("/openpagerank.com/api/v1.0/getPageRank", (HttpRequest req) =>
        {
            int status = StandInData.KeyStatus(opr, req.Headers["API-OPR"]);
            if (status != 200)
                return StandInData.Json(new JsonObject { ["status_code"] = status, ["error"] = status switch { 401 => "Unauthorized", 429 => "Too many requests", _ => "Internal server error" } }, status);

            var domains = req.Query.Keys.Where(k => k.StartsWith("domains["))
                .OrderBy(k => int.TryParse(k[8..^1], out int i) ? i : int.MaxValue)
                .Select(k => req.Query[k].ToString());
            var response = domains.Select(d =>
            {
                var known = ranks.FirstOrDefault(r => string.Equals(r.Key, d, StringComparison.OrdinalIgnoreCase)).Value;
                double pr = known != null ? (double)known : 0;
                return (JsonNode)new JsonObject
                {
                    ["status_code"] = known != null ? 200 : 404, ["error"] = known != null ? "" : "Domain not found",
                    ["page_rank_integer"] = (int)Math.Round(pr), ["page_rank_decimal"] = pr,
                    ["rank"] = known != null ? position[d].ToString() : null, ["domain"] = d
                };
            }).ToArray();
            return StandInData.Json(new JsonObject { ["status_code"] = 200, ["response"] = new JsonArray(response), ["last_updated"] = "1st Jan 2026" });
        });
    }
}
