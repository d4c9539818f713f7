using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Keyword research for a seed keyword. Providers are tried in the order the keyword status
    /// label gives them: DataForSEO, then ValueSERP/SerpApi, then Bing Webmaster, then the Bing
    /// search pages. The first one that returns rows fills the list; KeywordResult.Source names it.
    /// </summary>
    public class KeywordService
    {
        private static readonly HttpClient _http = CreateHttpClient();

        /// <summary>
        /// The seed and the usual modifiers around it, asked of DataForSEO and of the search pages.
        /// </summary>
        private static readonly string[] Variants =
        {
            "{0}", "best {0}", "top {0}", "{0} review", "{0} price", "buy {0}", "cheap {0}",
            "how to {0}", "what is {0}", "{0} guide"
        };

        private readonly ApiSettings _settings;

        public KeywordService(ApiSettings settings)
        {
            _settings = settings;
        }

        public async Task<List<KeywordResult>> ResearchKeywordsAsync(string seed)
        {
            var keywords = Variants.Select(v => string.Format(v, seed)).ToList();

            if (_settings.DataForSeoConfigured)
            {
                var dfs = new DataForSeoService(_settings.DataForSeoLogin, _settings.DataForSeoPassword);
                var rows = await dfs.GetKeywordDataAsync(keywords);
                foreach (var r in rows) r.Source = "DataForSEO";
                if (rows.Count > 0) return rows.OrderByDescending(r => r.SearchVolume).ToList();
            }

            if (_settings.ValueSerpConfigured)
            {
                // ValueSERP answers whenever its key is set; SerpApi only without it.
                var serp = await new SerpService(_settings.ValueSerpKey, _settings.SerpApiKey).SearchAsync(seed);
                if (serp != null)
                {
                    string source = _settings.HasValueSerp ? "ValueSERP" : "SerpApi";
                    // The seed gets its figures from its own result page; related searches are
                    // listed with their intent only, as no page of theirs was fetched.
                    var rows = new List<KeywordResult> { FromResultTitles(seed, serp.OrganicResults.Select(o => o.Title).ToList(), source) };
                    foreach (var related in serp.RelatedSearches.Where(q => !string.IsNullOrWhiteSpace(q)).Distinct(StringComparer.OrdinalIgnoreCase))
                        rows.Add(new KeywordResult { Keyword = related, Intent = DataForSeoService.DetectIntent(related), Source = source });
                    return rows;
                }
            }

            if (_settings.BingApiConfigured)
            {
                var rows = await BingQueriesAsync(seed);
                if (rows.Count > 0) return rows;
            }

            return await ScrapeSearchPagesAsync(keywords);
        }

        /// <summary>
        /// Queries of the user's own Bing sites that contain the seed, summed over the weeks Bing
        /// reports: impressions as the volume, and the clicks.
        /// </summary>
        private async Task<List<KeywordResult>> BingQueriesAsync(string seed)
        {
            var stats = new List<BingQueryRecord>();
            foreach (var site in await BingWebmasterService.GetUserSitesAsync(_settings.BingApiKey))
                stats.AddRange(await BingWebmasterService.GetQueryStatsAsync(site, _settings.BingApiKey));

            return stats
                .Where(q => q.Query.Contains(seed, StringComparison.OrdinalIgnoreCase))
                .GroupBy(q => q.Query, StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeywordResult
                {
                    Keyword = g.Key,
                    SearchVolume = g.Sum(q => q.Impressions),
                    Clicks = g.Sum(q => q.Clicks),
                    Intent = DataForSeoService.DetectIntent(g.Key),
                    Source = "Bing"
                })
                .OrderByDescending(r => r.SearchVolume)
                .ToList();
        }

        /// <summary>
        /// The Bing result page of each keyword; keywords whose page has no results are dropped.
        /// </summary>
        private static async Task<List<KeywordResult>> ScrapeSearchPagesAsync(List<string> keywords)
        {
            var rows = new List<KeywordResult>();
            foreach (var keyword in keywords)
            {
                try
                {
                    var url = ServiceEndpoints.Resolve("https://www.bing.com/search?q=" + Uri.EscapeDataString(keyword) + "&count=10&setlang=en-US");
                    var doc = new HtmlDocument();
                    doc.LoadHtml(await _http.GetStringAsync(url));
                    var titles = doc.DocumentNode.SelectNodes("//li[contains(@class,'b_algo')]//h2/a")?
                        .Select(a => HtmlEntity.DeEntitize(a.InnerText).Trim()).ToList();
                    if (titles != null && titles.Count > 0) rows.Add(FromResultTitles(keyword, titles, "Web scraping"));
                }
                catch (Exception) { }
            }
            return rows;
        }

        /// <summary>
        /// Difficulty from a result page: the share of result titles that hold the keyword
        /// (0–100), e.g. 2 of 4 gives 50. Competition is banded as DataForSEO's index is.
        /// </summary>
        private static KeywordResult FromResultTitles(string keyword, List<string> titles, string source)
        {
            double difficulty = titles.Count == 0 ? 0
                : Math.Round(100.0 * titles.Count(t => t.Contains(keyword, StringComparison.OrdinalIgnoreCase)) / titles.Count, 1);
            return new KeywordResult
            {
                Keyword = keyword,
                KeywordDifficulty = difficulty,
                Competition = DataForSeoService.MapCompetition(difficulty),
                Intent = DataForSeoService.DetectIntent(keyword),
                Source = source
            };
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; SEOTool/1.0)");
            return client;
        }
    }
}
