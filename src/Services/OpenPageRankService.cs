using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// OpenPageRank client: looks up the page rank of domains. Each rank is a tuple of the
    /// page_rank_decimal (0–10) and that value on a 0–100 scale, which callers read as the
    /// domain rating. The key is the one given, or else the saved OpenPageRankApiKey.
    /// </summary>
    public static class OpenPageRankService
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Rank of one domain with the saved key; (0, 0) when it has none.
        /// </summary>
        public static async Task<(double PageRank, double Rating)> GetRankAsync(string domain)
        {
            var ranks = await GetRanksAsync(new List<string> { domain }, null);
            return ranks.TryGetValue(domain, out var rank) ? rank : (0, 0);
        }

        /// <summary>
        /// Ranks keyed by host, asked 100 domains a request. Domains the service has no rank for,
        /// and every domain of a failed request, are missing from the result.
        /// </summary>
        public static async Task<Dictionary<string, (double PageRank, double Rating)>> GetRanksAsync(List<string> domains, string? apiKey)
        {
            var result = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
            string key = (apiKey ?? ApiSettings.Instance.OpenPageRankApiKey ?? "").Trim();

            foreach (var chunk in domains.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(100))
            {
                try
                {
                    var query = string.Join("&", chunk.Select((d, i) => $"domains[{i}]={Uri.EscapeDataString(d)}"));
                    using var req = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoints.Resolve("https://openpagerank.com/api/v1.0/getPageRank?" + query));
                    req.Headers.Add("API-OPR", key);
                    using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) continue;

                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!doc.RootElement.TryGetProperty("response", out var items)) continue;
                    foreach (var item in items.EnumerateArray())
                    {
                        if (item.TryGetProperty("status_code", out var sc) && sc.GetInt32() != 200) continue;
                        string domain = item.GetProperty("domain").GetString() ?? "";
                        double pr = item.TryGetProperty("page_rank_decimal", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
                        result[domain] = (pr, Math.Round(pr * 10));
                    }
                }
                catch (Exception) { }
            }
            return result;
        }
    }
}
