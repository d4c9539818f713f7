using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Rank Tracking & SERP Monitoring Orchestration — Feature 7 (v2.0)
    /// Manages keyword insertion, position history, and rank analytics.
    /// </summary>
    public static class RankTrackingService
    {
        public static async Task<List<RankKeywordItem>> GetKeywordsAsync(int projectId)
        {
            return await DatabaseService.GetRankKeywordsForProjectAsync(projectId);
        }

        /// <summary>
        /// keyword and domain are trimmed, so they must not be null. searchEngine and country are
        /// stored as given. Positions start at 0 until a check updates them.
        /// </summary>
        public static async Task<RankKeywordItem> AddKeywordAsync(int projectId, string keyword, string domain, string searchEngine = "Google", string country = "US")
        {
            var item = new RankKeywordItem
            {
                ProjectId = projectId,
                Keyword = keyword.Trim(),
                TargetDomain = domain.Trim(),
                SearchEngine = searchEngine,
                Country = country,
                CurrentPosition = 0,
                PreviousPosition = 0,
                CheckedAt = DateTime.UtcNow,
                SerpSource = "Direct / GSC Sync"
            };

            // The database returns the new key, which is copied back so the caller can update or
            // delete this item.
            item.Id = await DatabaseService.AddRankKeywordAsync(item);
            return item;
        }

        public static async Task DeleteKeywordAsync(int keywordId)
        {
            await DatabaseService.DeleteRankKeywordAsync(keywordId);
        }

        /// <summary>
        /// Passes the position straight through without any range check.
        /// </summary>
        public static async Task UpdatePositionAsync(int keywordId, int newPosition)
        {
            await DatabaseService.UpdateRankKeywordPositionAsync(keywordId, newPosition);
        }

        /// <summary>
        /// The project of the input's domain, the input read as a site audit reads it (no scheme:
        /// http:// for local hosts, https:// otherwise); created when it does not exist yet.
        /// </summary>
        public static Task<ProjectRecord> GetProjectForInputAsync(string input)
        {
            input = input.Trim();
            if (!input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                input = (SitemapGeneratorService.IsLocalhostOrLoopback(input) ? "http://" : "https://") + input;
            return DatabaseService.GetOrCreateProjectAsync(input);
        }

        /// <summary>
        /// Looks each keyword of the project up (its country as gl) and stores the position of the
        /// first organic result on its domain (with or without "www."), 0 when none is. A keyword
        /// the search gives no result for (no key, provider failure) keeps its stored position.
        /// </summary>
        public static async Task CheckPositionsAsync(int projectId, SerpService serp)
        {
            foreach (var k in await GetKeywordsAsync(projectId))
            {
                var result = await serp.SearchAsync(k.Keyword, k.Country.ToLowerInvariant());
                if (result == null) continue;
                var hit = result.OrganicResults.FirstOrDefault(r => Uri.TryCreate(r.Url, UriKind.Absolute, out var u) &&
                    (u.Host.Equals(k.TargetDomain, StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www." + k.TargetDomain, StringComparison.OrdinalIgnoreCase)));
                await UpdatePositionAsync(k.Id, hit?.Position ?? 0);
            }
        }
    }
}
