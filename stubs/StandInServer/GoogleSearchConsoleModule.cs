// Stand-in for Google Search Console (webmasters/v3: sites, searchAnalytics/query, sitemaps), its
// URL Inspection API, and Google's sign-in (authorize, token, userinfo), as SEOTool's
// SearchConsoleService and GoogleAuthService call them. Data file section "google":
//   clients        {clientId: clientSecret}
//   email          the signed-in account's email
//   accessTokens   [tokens already valid], refreshTokens [refresh tokens already valid]
//   sites          [{siteUrl, permissionLevel}]
//   rows           [{site, date "yyyy-MM-dd", query, page, clicks, impressions, position}]
//   sitemaps       {siteUrl: [{path, lastSubmitted, contents: [{type, submitted, indexed}]}]}
//   inspections    {inspectionUrl: {indexStatusResult: {...}, inspectionResultLink}}
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// Google Search Console, URL Inspection and the OAuth sign-in. Tokens issued by the token
/// endpoint are accepted by the API endpoints; any other bearer token gets 401.
/// </summary>
public class GoogleSearchConsoleModule : IStandInModule
{
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _codes = new(); // code → redirect_uri

    public void Map(WebApplication app, JsonObject data)
    {
        var g = StandInData.Section(data, "google");
        foreach (var t in StandInData.Items(g["accessTokens"])) _accessTokens[(string)t!] = true;
        foreach (var t in StandInData.Items(g["refreshTokens"])) _refreshTokens[(string)t!] = true;
        var clients = g["clients"] as JsonObject ?? new JsonObject();
        var sites = StandInData.Items(g["sites"]).ToList();
        bool HasSite(string site) => sites.Any(s => (string?)s["siteUrl"] == site);

        bool Authorized(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && _accessTokens.ContainsKey(auth[7..]);
        }
        IResult Unauthorized() => StandInData.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 401, ["message"] = "Request had invalid authentication credentials.", ["status"] = "UNAUTHENTICATED" } }, 401);
        IResult NoAccess(string site) => StandInData.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 403, ["message"] = $"User does not have sufficient permission for site '{site}'.", ["status"] = "PERMISSION_DENIED" } }, 403);

        // ── Sign-in ──
        app.MapGet("/accounts.google.com/o/oauth2/v2/auth", (HttpRequest req) =>
        {
            string clientId = req.Query["client_id"].ToString(), redirect = req.Query["redirect_uri"].ToString();
            if (!clients.ContainsKey(clientId)) return Results.Text("Error 401: invalid_client", statusCode: 401);
            if (!redirect.StartsWith("http://127.0.0.1:") && !redirect.StartsWith("http://localhost:"))
                return Results.Text("Error 400: invalid_request (redirect_uri)", statusCode: 400);
            string code = "code-" + Guid.NewGuid().ToString("N");
            _codes[code] = redirect;
            return Results.Redirect($"{redirect}?state={Uri.EscapeDataString(req.Query["state"].ToString())}&code={code}&scope={Uri.EscapeDataString(req.Query["scope"].ToString())}");
        });

        app.MapPost("/oauth2.googleapis.com/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string clientId = form["client_id"].ToString();
            if (!clients.ContainsKey(clientId) || (string?)clients[clientId] != form["client_secret"].ToString())
                return StandInData.Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = "The OAuth client was not found." }, 401);

            string? refresh = null;
            if (form["grant_type"] == "authorization_code")
            {
                if (!_codes.TryRemove(form["code"].ToString(), out var redirect) || redirect != form["redirect_uri"].ToString())
                    return StandInData.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Malformed auth code." }, 400);
                refresh = "refresh-" + Guid.NewGuid().ToString("N");
                _refreshTokens[refresh] = true;
            }
            else if (form["grant_type"] != "refresh_token" || !_refreshTokens.ContainsKey(form["refresh_token"].ToString()))
                return StandInData.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Token has been expired or revoked." }, 400);

            string access = "access-" + Guid.NewGuid().ToString("N");
            _accessTokens[access] = true;
            var body = new JsonObject { ["access_token"] = access, ["expires_in"] = 3599, ["token_type"] = "Bearer", ["scope"] = "https://www.googleapis.com/auth/webmasters.readonly openid email" };
            if (refresh != null) body["refresh_token"] = refresh;
            return StandInData.Json(body);
        });

        app.MapGet("/openidconnect.googleapis.com/v1/userinfo", (HttpRequest req) =>
            Authorized(req) ? StandInData.Json(new JsonObject { ["sub"] = "1", ["email"] = (string?)g["email"] ?? "", ["email_verified"] = true }) : Unauthorized());

        // ── Search Console ──
        app.MapGet("/www.googleapis.com/webmasters/v3/sites", (HttpRequest req) =>
            Authorized(req) ? StandInData.Json(new JsonObject { ["siteEntry"] = new JsonArray(sites.Select(StandInData.Copy).ToArray()) }) : Unauthorized());

        app.MapPost("/www.googleapis.com/webmasters/v3/sites/{site}/searchAnalytics/query", async (HttpRequest req, string site) =>
        {
            if (!Authorized(req)) return Unauthorized();
            site = Uri.UnescapeDataString(site);
            if (!HasSite(site)) return NoAccess(site);

            var q = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            string start = (string?)q["startDate"] ?? "", end = (string?)q["endDate"] ?? "";
            var dims = StandInData.Items(q["dimensions"]).Select(d => (string)d!).ToList();
            int startRow = (int?)q["startRow"] ?? 0, rowLimit = Math.Clamp((int?)q["rowLimit"] ?? 1000, 1, 25000);

            var rows = StandInData.Items(g["rows"])
                .Where(r => (string?)r["site"] == site && string.CompareOrdinal((string?)r["date"], start) >= 0 && string.CompareOrdinal((string?)r["date"], end) <= 0)
                .GroupBy(r => string.Join("\n", dims.Select(d => (string?)r[d] ?? "")))
                .Select(grp =>
                {
                    long clicks = grp.Sum(r => (long?)r["clicks"] ?? 0), imps = grp.Sum(r => (long?)r["impressions"] ?? 0);
                    double pos = imps > 0 ? grp.Sum(r => ((double?)r["position"] ?? 0) * ((long?)r["impressions"] ?? 0)) / imps : 0;
                    return new { Keys = dims.Count == 0 ? Array.Empty<string>() : grp.Key.Split('\n'), Clicks = clicks, Imps = imps, Pos = pos };
                })
                .OrderByDescending(r => r.Clicks).ThenByDescending(r => r.Imps).ThenBy(r => string.Join("\n", r.Keys), StringComparer.Ordinal)
                .Skip(startRow).Take(rowLimit)
                .Select(r => (JsonNode)new JsonObject
                {
                    ["keys"] = new JsonArray(r.Keys.Select(k => (JsonNode)JsonValue.Create(k)).ToArray()),
                    ["clicks"] = r.Clicks, ["impressions"] = r.Imps,
                    ["ctr"] = r.Imps > 0 ? (double)r.Clicks / r.Imps : 0, ["position"] = r.Pos
                }).ToArray();

            var body = new JsonObject { ["responseAggregationType"] = (string?)q["aggregationType"] ?? "byProperty" };
            if (rows.Length > 0) body["rows"] = new JsonArray(rows);
            return StandInData.Json(body);
        });

        app.MapGet("/www.googleapis.com/webmasters/v3/sites/{site}/sitemaps", (HttpRequest req, string site) =>
        {
            if (!Authorized(req)) return Unauthorized();
            site = Uri.UnescapeDataString(site);
            if (!HasSite(site)) return NoAccess(site);
            var maps = StandInData.Items(g["sitemaps"]?[site]).Select(StandInData.Copy).ToArray();
            return StandInData.Json(maps.Length > 0 ? new JsonObject { ["sitemap"] = new JsonArray(maps) } : new JsonObject());
        });

        // ── URL Inspection ──
        app.MapPost("/searchconsole.googleapis.com/v1/urlInspection/index:inspect", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Unauthorized();
            var q = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            string site = (string?)q["siteUrl"] ?? "", url = (string?)q["inspectionUrl"] ?? "";
            if (!HasSite(site)) return NoAccess(site);
            var result = StandInData.Copy(g["inspections"]?[url]) as JsonObject ?? new JsonObject
            {
                ["indexStatusResult"] = new JsonObject { ["verdict"] = "NEUTRAL", ["coverageState"] = "URL is unknown to Google" }
            };
            result["inspectionResultLink"] ??= $"https://search.google.com/search-console/inspect?resource_id={Uri.EscapeDataString(site)}&id={Uri.EscapeDataString(url)}";
            return StandInData.Json(new JsonObject { ["inspectionResult"] = result });
        });
    }
}
