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
    /// Competitor metrics of one domain. DataForSEO gives backlinks, referring domains and rank;
    /// OpenPageRank the rating when DataForSEO gave none. The ranking figures (organic keywords,
    /// top keyword) come, in the order of the competitor status label, from Bing Webmaster (for
    /// the user's own sites), ValueSERP/SerpApi, or the Bing search pages. Source lists the
    /// providers that filled the result.
    /// </summary>
    public class CompetitorService
    {
        private static readonly HttpClient _http = CreateHttpClient();
        private readonly ApiSettings _settings;

        public CompetitorService(ApiSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Never null: a domain no provider knows gives a result with its name and zeros.
        /// </summary>
        public async Task<CompetitorResult> AnalyzeDomainAsync(string domain)
        {
            // A bare domain or a full URL, as the backlink checker takes it.
            domain = domain.Trim().TrimEnd('/');
            if (domain.StartsWith("http://") || domain.StartsWith("https://")) domain = new Uri(domain).Host;

            var result = new CompetitorResult { Domain = domain };
            var sources = new List<string>();

            if (_settings.DataForSeoConfigured)
            {
                var overview = await new DataForSeoService(_settings.DataForSeoLogin, _settings.DataForSeoPassword).GetDomainOverviewAsync(domain);
                if (overview != null)
                {
                    result.Backlinks = overview.Backlinks;
                    result.ReferringDomains = overview.ReferringDomains;
                    result.DomainRating = overview.DomainRating;
                    sources.Add("DataForSEO");
                }
            }

            if (_settings.OpenPageRankConfigured && result.DomainRating == 0)
            {
                var ranks = await OpenPageRankService.GetRanksAsync(new List<string> { domain }, _settings.OpenPageRankApiKey);
                if (ranks.TryGetValue(domain, out var rank))
                {
                    result.DomainRating = rank.Rating;
                    sources.Add("OpenPageRank");
                }
            }

            if (_settings.BingApiConfigured && await FromBingAsync(result)) sources.Add("Bing");
            else if (_settings.ValueSerpConfigured && await FromSerpAsync(result)) sources.Add(_settings.HasValueSerp ? "ValueSERP" : "SerpApi");
            else if (await FromSearchPageAsync(result)) sources.Add("Web scraping");

            if (sources.Count > 0) result.Source = string.Join(" + ", sources);
            return result;
        }

        /// <summary>
        /// Bing Webmaster knows only the user's own sites: their queries, the one with most
        /// clicks, and the inbound links Bing reports when no backlinks are known yet.
        /// </summary>
        private async Task<bool> FromBingAsync(CompetitorResult result)
        {
            string key = _settings.BingApiKey;
            var site = (await BingWebmasterService.GetUserSitesAsync(key)).FirstOrDefault(s =>
                Uri.TryCreate(s, UriKind.Absolute, out var u) &&
                (u.Host.Equals(result.Domain, StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www." + result.Domain, StringComparison.OrdinalIgnoreCase)));
            if (site == null) return false;

            var queries = (await BingWebmasterService.GetQueryStatsAsync(site, key))
                .GroupBy(q => q.Query, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Query: g.Key, Clicks: g.Sum(q => q.Clicks), Impressions: g.Sum(q => q.Impressions)))
                .ToList();
            result.OrganicKeywords = queries.Count;
            result.TopKeyword = queries.OrderByDescending(q => q.Clicks).ThenByDescending(q => q.Impressions).FirstOrDefault().Query;
            if (result.Backlinks == 0) result.Backlinks = (await BingWebmasterService.GetReportedBacklinksAsync(site, key)).Count;
            return true;
        }

        /// <summary>
        /// The site: search of the domain: its indexed result count and the first result's title.
        /// </summary>
        private async Task<bool> FromSerpAsync(CompetitorResult result)
        {
            var serp = await new SerpService(_settings.ValueSerpKey, _settings.SerpApiKey).SearchAsync("site:" + result.Domain);
            if (serp == null || (serp.TotalResults == 0 && serp.OrganicResults.Count == 0)) return false;
            result.OrganicKeywords = (int)Math.Min(int.MaxValue, Math.Max(serp.TotalResults, serp.OrganicResults.Count));
            result.TopKeyword = serp.OrganicResults.OrderBy(o => o.Position).FirstOrDefault()?.Title ?? "";
            return true;
        }

        /// <summary>
        /// The Bing result page of the site: search: the results on it and the first one's title.
        /// </summary>
        private static async Task<bool> FromSearchPageAsync(CompetitorResult result)
        {
            try
            {
                var url = ServiceEndpoints.Resolve("https://www.bing.com/search?q=" + Uri.EscapeDataString("site:" + result.Domain) + "&count=50&setlang=en-US");
                var doc = new HtmlDocument();
                doc.LoadHtml(await _http.GetStringAsync(url));
                var titles = doc.DocumentNode.SelectNodes("//li[contains(@class,'b_algo')]//h2/a");
                if (titles == null || titles.Count == 0) return false;
                result.OrganicKeywords = titles.Count;
                result.TopKeyword = HtmlEntity.DeEntitize(titles[0].InnerText).Trim();
                return true;
            }
            catch (Exception) { return false; }
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; SEOTool/1.0)");
            return client;
        }
    }
}
