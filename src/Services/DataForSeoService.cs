/*
 * Wraps three endpoints of a keyword and backlink data API. Each request method posts a JSON array
 * of task objects and maps the response's tasks[].result arrays into model objects. The
 * constructor configures one HttpClient with Basic credentials, a JSON Accept header and a 30
 * second timeout, and every request method shares that client. Each method returns early on a
 * non-success status and swallows any exception, so callers get an empty list or null instead of
 * an error. Keyword results are then enriched locally by static helpers that bucket competition,
 * classify the monthly trend and guess search intent from the keyword's words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// DataForSEO API integration
    /// https://dataforseo.com/apis
    /// </summary>
    public class DataForSeoService
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Expression-bodied, so each request builds its URL from whatever Resolve returns at the
        /// moment it is read.
        /// </summary>
        private static string BaseUrl => ServiceEndpoints.Resolve("https://api.dataforseo.com/v3");

        public DataForSeoService(string login, string password)
        {
            _http = new HttpClient();
            // Basic credentials are the Base64 of the UTF-8 text login:password, sent on every
            // request through the default headers.
            var auth = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{login}:{password}"));
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
            _http.DefaultRequestHeaders.Add("Accept", "application/json");
            // A request that runs longer than 30 seconds throws, and each method's catch block
            // turns that into an empty list or null.
            _http.Timeout = TimeSpan.FromSeconds(30);
        }

        // ── Keyword Research ──────────────────────────────────────
        /// <summary>
        /// Get keyword data: volume, CPC, difficulty, trend
        /// </summary>
        public async Task<List<KeywordResult>> GetKeywordDataAsync(
            List<string> keywords, string location = "2840", string language = "en")
        {
            var results = new List<KeywordResult>();

            // Any exception ends processing and returns whatever results were added so far. This
            // covers int.Parse failing on a non-numeric location and a response without a tasks
            // property.
            try
            {
                // Prepare request
                var payload = keywords.Take(100).Select(kw => new
                {
                    keyword = kw,
                    location_code = int.Parse(location),
                    language_code = language
                }).ToList();

                // Only the first 100 keywords are sent, one object per keyword, each carrying the
                // same parsed location code and language.
                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(
                    $"{BaseUrl}/keywords_data/google_ads/search_volume/live",
                    content);

                // A non-success status returns the empty list without reading the body.
                if (!response.IsSuccessStatusCode) return results;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                var tasks = doc.RootElement.GetProperty("tasks").EnumerateArray();
                foreach (var task in tasks)
                {
                    // Tasks without a result property are skipped, so the other tasks' keywords
                    // are still collected.
                    if (!task.TryGetProperty("result", out var resultArr)) continue;
                    foreach (var item in resultArr.EnumerateArray())
                    {
                        var keyword = item.GetProperty("keyword").GetString() ?? "";
                        // Competition falls back to an index of 50, so a missing competition_index
                        // reads as Medium while KeywordDifficulty reads 0. For example, an index
                        // of 72.46 gives High and a difficulty of 72.5. Clicks are 60% of volume
                        // truncated to an int, so a volume of 999 gives 599.
                        results.Add(new KeywordResult
                        {
                            Keyword = keyword,
                            SearchVolume = item.TryGetProperty("search_volume", out var vol) && vol.ValueKind == JsonValueKind.Number ? vol.GetInt32() : 0,
                            CPC = item.TryGetProperty("cpc", out var cpc) && cpc.ValueKind == JsonValueKind.Number ? Math.Round(cpc.GetDouble(), 2) : 0,
                            Competition = MapCompetition(
                                item.TryGetProperty("competition_index", out var comp) && comp.ValueKind == JsonValueKind.Number ? comp.GetDouble() : 50),
                            KeywordDifficulty = item.TryGetProperty("competition_index", out var diff) && diff.ValueKind == JsonValueKind.Number
                                ? Math.Round(diff.GetDouble(), 1) : 0,
                            Trend = ExtractTrend(item),
                            Intent = DetectIntent(keyword),
                            Clicks = item.TryGetProperty("search_volume", out var v2) && v2.ValueKind == JsonValueKind.Number
                                ? (int)(v2.GetInt32() * 0.6) : 0
                        });
                    }
                }
            }
            catch (Exception) { }

            return results;
        }

        // ── Backlink Analysis ─────────────────────────────────────
        /// <summary>
        /// Get backlinks for a domain
        /// </summary>
        public async Task<List<BacklinkResult>> GetBacklinksAsync(string domain)
        {
            var backlinks = new List<BacklinkResult>();

            // As with keywords, any exception returns the backlinks gathered so far.
            try
            {
                // A single task asks for up to 100 backlinks for the domain, with mode as_is.
                var payload = new[]
                {
                    new { target = domain, limit = 100, mode = "as_is" }
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(
                    $"{BaseUrl}/backlinks/backlinks/live", content);

                if (!response.IsSuccessStatusCode) return backlinks;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                var tasks = doc.RootElement.GetProperty("tasks").EnumerateArray();
                foreach (var task in tasks)
                {
                    if (!task.TryGetProperty("result", out var result)) continue;
                    foreach (var r in result.EnumerateArray())
                    {
                        // Result entries without an items array contribute nothing.
                        if (!r.TryGetProperty("items", out var items)) continue;
                        foreach (var item in items.EnumerateArray())
                        {
                            // A missing dofollow flag counts as dofollow, and a missing or null
                            // date falls back to the current time. Every link is marked Active.
                            backlinks.Add(new BacklinkResult
                            {
                                SourceUrl = item.TryGetProperty("url_from", out var src) ? src.GetString() ?? "" : "",
                                TargetUrl = item.TryGetProperty("url_to", out var tgt) ? tgt.GetString() ?? "" : "",
                                AnchorText = item.TryGetProperty("anchor", out var anc) ? anc.GetString() ?? "" : "",
                                LinkType = item.TryGetProperty("dofollow", out var df)
                                    ? (df.GetBoolean() ? "dofollow" : "nofollow") : "dofollow",
                                DomainRating = item.TryGetProperty("domain_from_rank", out var dr)
                                    ? dr.GetInt32() : 0,
                                UrlRating = item.TryGetProperty("page_from_rank", out var ur)
                                    ? ur.GetInt32() : 0,
                                FirstSeen = item.TryGetProperty("first_seen", out var fs)
                                    ? DateTime.Parse(fs.GetString() ?? DateTime.Now.ToString()) : DateTime.Now,
                                LastSeen = item.TryGetProperty("last_seen", out var ls)
                                    ? DateTime.Parse(ls.GetString() ?? DateTime.Now.ToString()) : DateTime.Now,
                                Status = "Active"
                            });
                        }
                    }
                }
            }
            catch (Exception) { }

            return backlinks;
        }

        // ── Competitor Domain Overview ────────────────────────────
        public async Task<CompetitorResult?> GetDomainOverviewAsync(string domain)
        {
            // Any exception, including a missing tasks property, falls through to the null return.
            try
            {
                var payload = new[] { new { target = domain } };
                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(
                    $"{BaseUrl}/backlinks/domain_pages/live", content);

                if (!response.IsSuccessStatusCode) return null;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                var tasks = doc.RootElement.GetProperty("tasks").EnumerateArray();
                foreach (var task in tasks)
                {
                    if (!task.TryGetProperty("result", out var result)) continue;
                    // Returns on the first result entry of the first task that has one, so later
                    // tasks and entries are ignored.
                    foreach (var r in result.EnumerateArray())
                    {
                        return new CompetitorResult
                        {
                            Domain = domain,
                            Backlinks = r.TryGetProperty("total_count", out var tc)
                                ? tc.GetInt32() : 0,
                            ReferringDomains = r.TryGetProperty("referring_domains", out var rd)
                                ? rd.GetInt32() : 0,
                            DomainRating = r.TryGetProperty("domain_rank", out var dr)
                                ? Math.Round(dr.GetDouble(), 1) : 0
                        };
                    }
                }
            }
            catch (Exception) { }

            // Reached when no task carries a non-empty result, or after an exception.
            return null;
        }

        // ── Private helpers ───────────────────────────────────────
        internal static string MapCompetition(double index)
        {
            // Thresholds are exclusive upper bounds: 32.9 gives Low, 33 and 65.9 give Medium, and
            // 66 gives High.
            return index < 33 ? "Low" : index < 66 ? "Medium" : "High";
        }

        private static string ExtractTrend(JsonElement item)
        {
            // Compare the first three monthly volumes with the next three
            if (!item.TryGetProperty("monthly_searches", out var months) || months.ValueKind != JsonValueKind.Array) return "Stable";
            // Entries without a numeric search_volume count as 0, which keeps their positions and
            // pulls the averages down.
            var vols = months.EnumerateArray()
                .Select(m => m.TryGetProperty("search_volume", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0)
                .ToList();
            // With fewer than four months there is no second group to compare against.
            if (vols.Count < 4) return "Stable";
            var first3 = vols.Take(3).Average();
            // With four or five entries, the second group averages only what remains. For example,
            // [100,100,100,80] compares 100 with 80.
            var last3 = vols.Skip(3).Take(3).Average();
            // Continuing that example, 100 is greater than 80 × 1.15 = 92, so the result is
            // Rising.
            if (first3 > last3 * 1.15) return "Rising";
            // For example, 100 against 120 gives 100 < 102, so Declining. Ratios within the ±15%
            // band fall through to Stable.
            if (first3 < last3 * 0.85) return "Declining";
            return "Stable";
        }

        internal static string DetectIntent(string kw)
        {
            // Lowercasing lets the case-sensitive patterns below match keywords written in any
            // case.
            var lower = kw.ToLower();
            // Checks run in order and the first match wins, so "how to buy" is Informational. The
            // \b word boundaries stop "buyer" from matching buy.
            if (System.Text.RegularExpressions.Regex.IsMatch(lower,
                @"\b(how|what|why|when|guide|learn)\b")) return "Informational";
            if (System.Text.RegularExpressions.Regex.IsMatch(lower,
                @"\b(buy|price|cost|order|cheap)\b")) return "Transactional";
            if (System.Text.RegularExpressions.Regex.IsMatch(lower,
                @"\b(best|top|review|vs|compare)\b")) return "Commercial";
            // A keyword containing none of the listed words defaults to Informational.
            return "Informational";
        }
    }
}
