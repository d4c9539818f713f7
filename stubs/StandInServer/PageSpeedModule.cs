// Stand-in for Google PageSpeed Insights (www.googleapis.com/pagespeedonline/v5/runPagespeed), as
// SEOTool's ApiConnectionTestService calls it: url, category and key in the query string.
// Data file section "pageSpeed":
//   keys   {apiKey: status}   (see StandInData; a wrong key gets 400, as Google answers it)
//   pages  {url: {categories: {performance: 0.93, accessibility: 0.88, ...}, audits: {...}}}
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// PageSpeed Insights: the Lighthouse scores of the data file for the URL, for the categories
/// asked (performance when none).
/// </summary>
public class PageSpeedModule : IStandInModule
{
    public void Map(WebApplication app, JsonObject data)
    {
        var ps = StandInData.Section(data, "pageSpeed");

        app.MapGet("/www.googleapis.com/pagespeedonline/v5/runPagespeed", (HttpRequest req) =>
        {
            int status = StandInData.KeyStatus(ps, req.Query["key"]);
            if (status == 401) return Error(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT");
            if (status == 429) return Error(429, "Quota exceeded for quota metric 'Queries' of service 'pagespeedonline.googleapis.com'.", "RESOURCE_EXHAUSTED");
            if (status != 200) return Error(status, "Internal error encountered.", "INTERNAL");

            string url = req.Query["url"].ToString();
            if (ps["pages"]?[url] is not JsonObject page)
                return Error(500, "Lighthouse returned error: FAILED_DOCUMENT_REQUEST. Lighthouse was unable to reliably load the page you requested.", "INTERNAL");

            var asked = req.Query["category"].Select(c => c!.ToLowerInvariant().Replace('_', '-')).DefaultIfEmpty("performance");
            var categories = new JsonObject();
            foreach (var c in asked.Distinct())
                if (page["categories"]?[c] is JsonNode score) categories[c] = new JsonObject { ["id"] = c, ["score"] = StandInData.Copy(score) };
            return StandInData.Json(new JsonObject
            {
                ["id"] = url,
                ["lighthouseResult"] = new JsonObject
                {
                    ["requestedUrl"] = url, ["finalUrl"] = url, ["categories"] = categories,
                    ["audits"] = StandInData.Copy(page["audits"]) ?? new JsonObject()
                }
            });
        });
    }

    private static IResult Error(int code, string message, string status)
        => StandInData.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }, code);
}
