/*
 * Fetches one page of live search results for a query from one of two hosted search APIs and turns
 * the JSON reply into a SerpResult. SearchAsync picks the provider by which key is set. The
 * matching fetch method builds the request URL and downloads the body through the shared
 * HttpClient. A parser then copies organic results, totals, ad count, related searches and feature
 * flags into SerpResult and SerpItem objects. Each failure along this path, from a missing key to
 * a network error or unexpected JSON, ends as a null result rather than an exception.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SEOTool.Services
{
    /// <summary>
    /// SERP API provider — fetches live Google SERP data.
    /// Primary: ValueSerp. Used when no ValueSerp key is set: SerpAPI.
    /// </summary>
    public class SerpService
    {
        /// <summary>
        /// One client per service instance, used by both providers; the 20-second timeout set in
        /// the constructor applies to every request.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _valueSerpKey;
        private readonly string _serpApiKey;

        public SerpService(string valueSerpKey, string serpApiKey)
        {
            _valueSerpKey = valueSerpKey;
            _serpApiKey = serpApiKey;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>
        /// A key made only of spaces counts as absent, the same test SearchAsync uses to choose a
        /// provider.
        /// </summary>
        public bool HasAnyKey => !string.IsNullOrWhiteSpace(_valueSerpKey) || !string.IsNullOrWhiteSpace(_serpApiKey);

        /// <summary>
        /// Returns null when no key is set or when the chosen provider fails. The second key is
        /// used only when the first is blank, so if the first key is set and its request fails, the
        /// result is null and the second provider is not tried.
        /// </summary>
        public async Task<SerpResult?> SearchAsync(string query, string gl = "us", string hl = "en")
        {
            if (!string.IsNullOrWhiteSpace(_valueSerpKey))
                return await ValueSerpSearchAsync(query, gl, hl);
            if (!string.IsNullOrWhiteSpace(_serpApiKey))
                return await SerpApiSearchAsync(query, gl, hl);
            return null;
        }

        private async Task<SerpResult?> ValueSerpSearchAsync(string query, string gl, string hl)
        {
            try
            {
                // Only the query is escaped; gl and hl go into the URL as given, so they must
                // already be URL-safe codes such as "us" and "en".
                var url = ServiceEndpoints.Resolve($"https://api.valueserp.com/search?api_key={_valueSerpKey}&q={Uri.EscapeDataString(query)}&gl={gl}&hl={hl}&num=10&output=json");
                // GetStringAsync throws on a non-success status or a timeout, and the catch below
                // turns either into null.
                var response = await _http.GetStringAsync(url);
                return ParseValueSerpResponse(response);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Missing fields fall back to 0 or an empty string. A field of the wrong JSON kind, such
        /// as a string position or a non-array organic_results, throws instead, and the whole
        /// result becomes null, not just that item.
        /// </summary>
        private static SerpResult? ParseValueSerpResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var result = new SerpResult();

                // Organic results
                if (root.TryGetProperty("organic_results", out var organic))
                    foreach (var item in organic.EnumerateArray())
                        result.OrganicResults.Add(new SerpItem
                        {
                            Position = item.TryGetProperty("position", out var pos) ? pos.GetInt32() : 0,
                            Title = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                            Url = item.TryGetProperty("link", out var l) ? l.GetString() ?? "" : "",
                            Snippet = item.TryGetProperty("snippet", out var s) ? s.GetString() ?? "" : "",
                            Domain = item.TryGetProperty("domain", out var d) ? d.GetString() ?? "" : ""
                        });

                // Total results
                if (root.TryGetProperty("search_information", out var si))
                    if (si.TryGetProperty("total_results", out var tr))
                        result.TotalResults = tr.GetInt64();

                // Ads count
                if (root.TryGetProperty("ads", out var ads))
                    result.AdCount = ads.GetArrayLength();

                // Related searches
                if (root.TryGetProperty("related_searches", out var rs))
                    foreach (var item in rs.EnumerateArray())
                        if (item.TryGetProperty("query", out var q))
                            result.RelatedSearches.Add(q.GetString() ?? "");

                // SERP features
                result.HasFeaturedSnippet = root.TryGetProperty("answer_box", out _);
                // Feature flags test only that the property exists, so a present but null or empty
                // value still sets the flag to true.
                result.HasPaa = root.TryGetProperty("people_also_ask", out _);
                result.HasShopping = root.TryGetProperty("shopping_results", out _);

                return result;
            }
            catch { return null; }
        }

        private async Task<SerpResult?> SerpApiSearchAsync(string query, string gl, string hl)
        {
            try
            {
                var url = ServiceEndpoints.Resolve($"https://serpapi.com/search.json?api_key={_serpApiKey}&q={Uri.EscapeDataString(query)}&gl={gl}&hl={hl}&num=10");
                var response = await _http.GetStringAsync(url);
                return ParseSerpApiResponse(response);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Mirrors ParseValueSerpResponse with the same defaults and the same all-or-nothing
        /// failure, except that Domain is read from displayed_link, so its text takes whatever form
        /// that field has.
        /// </summary>
        private static SerpResult? ParseSerpApiResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var result = new SerpResult();

                if (root.TryGetProperty("organic_results", out var organic))
                    foreach (var item in organic.EnumerateArray())
                        result.OrganicResults.Add(new SerpItem
                        {
                            Position = item.TryGetProperty("position", out var pos) ? pos.GetInt32() : 0,
                            Title = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                            Url = item.TryGetProperty("link", out var l) ? l.GetString() ?? "" : "",
                            Snippet = item.TryGetProperty("snippet", out var s) ? s.GetString() ?? "" : "",
                            Domain = item.TryGetProperty("displayed_link", out var d) ? d.GetString() ?? "" : ""
                        });

                if (root.TryGetProperty("search_information", out var si))
                    if (si.TryGetProperty("total_results", out var tr))
                        result.TotalResults = tr.GetInt64();

                if (root.TryGetProperty("ads", out var ads))
                    result.AdCount = ads.GetArrayLength();

                // Items without a query property are skipped; a query whose value is JSON null is
                // added as an empty string.
                if (root.TryGetProperty("related_searches", out var rs))
                    foreach (var item in rs.EnumerateArray())
                        if (item.TryGetProperty("query", out var q))
                            result.RelatedSearches.Add(q.GetString() ?? "");

                result.HasFeaturedSnippet = root.TryGetProperty("answer_box", out _);
                result.HasPaa = root.TryGetProperty("people_also_ask", out _);
                result.HasShopping = root.TryGetProperty("shopping_results", out _);

                return result;
            }
            catch { return null; }
        }
    }

    public class SerpResult
    {
        public List<SerpItem> OrganicResults { get; set; } = new();
        /// <summary>
        /// Stays 0 when search_information or total_results is absent, so a zero here cannot be
        /// told apart from a missing count.
        /// </summary>
        public long TotalResults { get; set; }
        public int AdCount { get; set; }
        public List<string> RelatedSearches { get; set; } = new();
        public bool HasFeaturedSnippet { get; set; }
        public bool HasPaa { get; set; }
        public bool HasShopping { get; set; }
    }

    public class SerpItem
    {
        public int Position { get; set; }
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string Snippet { get; set; } = "";
        public string Domain { get; set; } = "";
    }
}
