/*
 * Wraps the Google Search Console webmasters v3 API and the URL Inspection API behind static async
 * methods that return model lists or a single inspection result. Every public method first gets a
 * bearer token from GoogleAuthService. If that token is empty, or the site argument is blank where
 * checked, it returns an empty list or null without sending anything. Each request goes through
 * one shared HttpClient with its own Authorization header, and the JSON reply is walked with
 * JsonDocument into model objects. The three row queries share QueryApiAsync, which pages through
 * results, while the daily series is a single request. HTTP failures and exceptions raised inside
 * each try block are swallowed, so callers see empty, partial or null results rather than errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Google Search Console API service to retrieve query-level analytics, indexing sitemaps, and performance logs.
    /// </summary>
    public static class SearchConsoleService
    {
        /// <summary>
        /// Expression-bodied, so Resolve is called again on every read. Only GetVerifiedSitesAsync
        /// uses it; the other methods pass their own full URL strings through Resolve.
        /// </summary>
        private static string BaseApiUrl => ServiceEndpoints.Resolve("https://www.googleapis.com/webmasters/v3/sites");

        /// <summary>
        /// A single client instance serves all methods for the life of the process. Tokens are set
        /// per HttpRequestMessage rather than on DefaultRequestHeaders, so concurrent calls do not
        /// share or overwrite authorization state.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Retrieves a list of verified site properties associated with the logged-in Google account.
        /// </summary>
        public static async Task<List<GscSiteProperty>> GetVerifiedSitesAsync()
        {
            var results = new List<GscSiteProperty>();
            // The token fetch sits outside the try block, so an exception thrown here reaches the
            // caller instead of being swallowed like request and parse errors.
            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                // An unauthenticated caller gets the same empty list as an account with no
                // verified sites.
                return results; // Skip if not authenticated
            }

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, BaseApiUrl);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status is not distinguished from "no sites"; the body read
                    // above is simply discarded.
                    return results; // Return empty on api denial
                }

                // Malformed JSON throws here and lands in the empty catch, so the method then
                // returns whatever was collected, which is nothing at this point.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("siteEntry", out var entries) && entries.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in entries.EnumerateArray())
                    {
                        // A missing siteUrl, or one that is JSON null, becomes an empty string,
                        // and such entries are dropped by the check below. A non-string value
                        // makes GetString throw, which ends the loop through the catch.
                        string siteUrl = entry.TryGetProperty("siteUrl", out var urlProp) ? (urlProp.GetString() ?? "") : "";
                        // A missing permissionLevel defaults to "siteOwner", but one present as
                        // JSON null becomes an empty string instead.
                        string permLevel = entry.TryGetProperty("permissionLevel", out var permProp) ? (permProp.GetString() ?? "") : "siteOwner";
                        if (!string.IsNullOrEmpty(siteUrl))
                        {
                            results.Add(new GscSiteProperty
                            {
                                SiteUrl = siteUrl,
                                PermissionLevel = permLevel
                            });
                        }
                    }
                }
            }
            catch { }

            // Sorting happens after the catch, so even rows gathered before an exception come back
            // ordered by SiteUrl with the default string comparer.
            return results.OrderBy(s => s.SiteUrl).ToList();
        }

        /// <summary>
        /// Calls the searchAnalytics/query endpoint to get clicks, impressions, CTR, and positions grouped by query and page.
        /// </summary>
        public static async Task<List<GscSearchRow>> QuerySearchAnalyticsAsync(string siteUrl, DateTime startDate, DateTime endDate, int rowLimit = 1000)
        {
            // Asks for both query and page dimensions in that order, which is the two-key case
            // QueryApiAsync maps to Query then Page. The default of 1000 rows means two chunks are
            // never needed unless the caller raises it above 5000.
            return await QueryApiAsync(siteUrl, startDate, endDate, new[] { "query", "page" }, rowLimit).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls the searchAnalytics/query endpoint to get daily click, impression, CTR, and average position statistics.
        /// </summary>
        public static async Task<List<GscDailyMetric>> QueryDailyTimeSeriesAsync(string siteUrl, DateTime startDate, DateTime endDate)
        {
            var results = new List<GscDailyMetric>();
            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            // A blank siteUrl returns the empty list before any request is built.
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(siteUrl))
            {
                return results;
            }

            try
            {
                // The whole property string is percent-encoded, so its colons and slashes stay
                // inside a single path segment of the endpoint.
                string encodedSite = Uri.EscapeDataString(siteUrl);
                string endpoint = ServiceEndpoints.Resolve($"https://www.googleapis.com/webmasters/v3/sites/{encodedSite}/searchAnalytics/query");

                // This is one request with no startRow, so at most 500 daily rows come back
                // whatever the date range. aggregationType byProperty is sent only here; the other
                // queries leave it to the API.
                var requestPayload = new
                {
                    startDate = startDate.ToString("yyyy-MM-dd"),
                    endDate = endDate.ToString("yyyy-MM-dd"),
                    dimensions = new[] { "date" },
                    aggregationType = "byProperty",
                    dataState = "all",
                    rowLimit = 500,
                    type = "web"
                };

                string jsonPayload = JsonSerializer.Serialize(requestPayload);
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    return results;
                }

                // The document is disposed when the try block ends, after all JsonElement reads
                // are done.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in rowsElement.EnumerateArray())
                    {
                        var item = new GscDailyMetric();

                        // Parse dimension keys
                        if (row.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                        {
                            // The single "date" dimension puts the day as the first key. If keys
                            // is an empty array, FirstOrDefault yields a default JsonElement whose
                            // GetString throws, and the catch ends parsing.
                            string dateStr = keys.EnumerateArray().FirstOrDefault().GetString() ?? "";
                            item.DateString = dateStr;
                            // DateTime.TryParse uses the current culture. If parsing fails, Date
                            // keeps the model's default while DateString still holds the raw key.
                            if (DateTime.TryParse(dateStr, out var dt))
                            {
                                item.Date = dt;
                            }
                        }

                        // Parse metrics
                        if (row.TryGetProperty("clicks", out var clicksProp)) item.Clicks = clicksProp.GetInt32();
                        // GetInt32 throws on a non-integer value or one outside int range, which
                        // stops parsing through the catch. Rows added before that point are still
                        // returned.
                        if (row.TryGetProperty("impressions", out var impsProp)) item.Impressions = impsProp.GetInt32();
                        // CTR is stored exactly as the API sends it, a fraction and not a
                        // percentage, with no rounding.
                        if (row.TryGetProperty("ctr", out var ctrProp)) item.Ctr = ctrProp.GetDouble();
                        // Average position is rounded to one decimal place, for example 3.456
                        // becomes 3.5.
                        if (row.TryGetProperty("position", out var posProp)) item.Position = Math.Round(posProp.GetDouble(), 1);

                        // Every row is added, even one with no keys or metrics, so defaults can
                        // appear in the series.
                        results.Add(item);
                    }
                }
            }
            catch { }

            // Ordered by Date. Rows whose date failed to parse keep the default value and so sort
            // according to it.
            return results.OrderBy(x => x.Date).ToList();
        }

        /// <summary>
        /// Calls the searchAnalytics/query endpoint to get incoming queries grouped by search phrases.
        /// </summary>
        public static async Task<List<GscSearchRow>> QueryTopQueriesAsync(string siteUrl, DateTime startDate, DateTime endDate, int rowLimit = 500)
        {
            // Single "query" dimension, so each key fills Query only and Page stays at the model
            // default.
            return await QueryApiAsync(siteUrl, startDate, endDate, new[] { "query" }, rowLimit).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls the searchAnalytics/query endpoint to get the top pages grouped by page URL.
        /// </summary>
        public static async Task<List<GscSearchRow>> QueryTopPagesAsync(string siteUrl, DateTime startDate, DateTime endDate, int rowLimit = 500)
        {
            // Single "page" dimension, so each key fills Page only and Query stays at the model
            // default.
            return await QueryApiAsync(siteUrl, startDate, endDate, new[] { "page" }, rowLimit).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared paging engine for the row queries. It keeps posting requests with a growing
        /// startRow until it has the requested number of rows, the API returns a short or empty
        /// chunk, or an error occurs. Rows from chunks that succeeded earlier are kept in every
        /// case.
        /// </summary>
        private static async Task<List<GscSearchRow>> QueryApiAsync(string siteUrl, DateTime startDate, DateTime endDate, string[] dimensions, int rowLimit = 1000)
        {
            var results = new List<GscSearchRow>();
            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(siteUrl))
            {
                return results;
            }

            try
            {
                string encodedSite = Uri.EscapeDataString(siteUrl);
                string url = ServiceEndpoints.Resolve($"https://www.googleapis.com/webmasters/v3/sites/{encodedSite}/searchAnalytics/query");

                // Clamp the requested row count to 1..25000 and fetch it in chunks of at most 5000 rows
                int targetLimit = Math.Clamp(rowLimit, 1, 25000);
                // Worked example: rowLimit 12000 gives targetLimit 12000 and pageSize 5000.
                // Requests then go out as 5000 rows at start 0, 5000 at start 5000, and 2000 at
                // start 10000. A rowLimit of 0 or below is clamped to 1, which sends one request
                // for a single row.
                int pageSize = Math.Min(targetLimit, 5000);
                int currentStart = 0;

                // results.Count only grows, so the loop ends once the target is met even if every
                // chunk is full.
                while (results.Count < targetLimit)
                {
                    // Trims the final chunk to exactly what is still missing, so the total never
                    // exceeds targetLimit.
                    int currentLimit = Math.Min(pageSize, targetLimit - results.Count);

                    var requestPayload = new
                    {
                        startDate = startDate.ToString("yyyy-MM-dd"),
                        endDate = endDate.ToString("yyyy-MM-dd"),
                        dimensions = dimensions,
                        startRow = currentStart,
                        rowLimit = currentLimit,
                        dataState = "all",
                        type = "web"
                    };

                    string jsonPayload = JsonSerializer.Serialize(requestPayload);
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                    };
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                    // Each iteration builds a fresh HttpRequestMessage, because a request message
                    // cannot be sent twice.
                    var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Breaking here keeps the rows from earlier chunks. A failure on a later
                        // page therefore returns a partial list with no sign that it is
                        // incomplete.
                        break; // Exit on API error
                    }

                    // Counts rows in this chunk only, separately from results.Count, so it can be
                    // compared against what this request asked for.
                    int fetchedRowsCount = 0;
                    // Declared inside the loop body, so each chunk's document is disposed at the
                    // end of its iteration.
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var row in rowsElement.EnumerateArray())
                        {
                            var item = new GscSearchRow();

                            // Parse dimension keys
                            if (row.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                            {
                                var keysList = keys.EnumerateArray().Select(k => k.GetString() ?? "").ToList();
                                // Keys arrive in the same order as the requested dimensions. Any
                                // dimension array other than query+page, or a single "query" or
                                // "page", leaves both Query and Page at the model defaults.
                                if (dimensions.Length == 2 && keysList.Count >= 2)
                                {
                                    item.Query = keysList[0];
                                    item.Page = keysList[1];
                                }
                                else if (dimensions.Length == 1 && keysList.Count >= 1)
                                {
                                    if (dimensions[0] == "query") item.Query = keysList[0];
                                    else if (dimensions[0] == "page") item.Page = keysList[0];
                                }
                            }

                            // Parse metrics
                            if (row.TryGetProperty("clicks", out var clicksProp)) item.Clicks = clicksProp.GetInt32();
                            if (row.TryGetProperty("impressions", out var impsProp)) item.Impressions = impsProp.GetInt32();
                            if (row.TryGetProperty("ctr", out var ctrProp)) item.Ctr = ctrProp.GetDouble();
                            if (row.TryGetProperty("position", out var posProp)) item.Position = Math.Round(posProp.GetDouble(), 1);

                            results.Add(item);
                            fetchedRowsCount++;
                        }
                    }

                    // A chunk shorter than requested means the API has run out of rows. For
                    // example, asking for 5000 and receiving 3200 stops the loop. A reply with no
                    // "rows" property counts as zero and also stops it.
                    if (fetchedRowsCount == 0 || fetchedRowsCount < currentLimit)
                    {
                        break; // Reached end of actual rows or partial chunk returned
                    }

                    // At this point the chunk was full, so the next startRow moves past exactly
                    // the rows just received.
                    currentStart += fetchedRowsCount;
                }
            }
            catch { }

            // Unlike the sites and daily methods, rows keep the API's order and are not re-sorted
            // here.
            return results;
        }

        /// <summary>
        /// Retrieves the paths of the sitemaps submitted for the given site.
        /// </summary>
        public static async Task<List<string>> GetSitemapsAsync(string siteUrl)
        {
            // Returns only the path strings. GetSitemapDetailsAsync makes the same request and
            // also reads submission times and counts.
            var results = new List<string>();
            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(siteUrl))
            {
                return results;
            }

            try
            {
                string encodedSite = Uri.EscapeDataString(siteUrl);
                string url = ServiceEndpoints.Resolve($"https://www.googleapis.com/webmasters/v3/sites/{encodedSite}/sitemaps");

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A non-success status falls through to return the empty list.
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("sitemap", out var smMaps) && smMaps.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in smMaps.EnumerateArray())
                        {
                            if (item.TryGetProperty("path", out var pathProp))
                            {
                                // JSON null yields a null string, which is filtered out below. A
                                // non-string value throws, and the method returns the paths
                                // gathered before it.
                                string path = pathProp.GetString();
                                if (!string.IsNullOrEmpty(path))
                                {
                                    results.Add(path);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Retrieves detailed metadata for all submitted sitemaps including submission timestamps and indexed URL counts.
        /// </summary>
        public static async Task<List<GscSitemapInfo>> GetSitemapDetailsAsync(string siteUrl)
        {
            var results = new List<GscSitemapInfo>();
            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(siteUrl))
            {
                return results;
            }

            try
            {
                string encodedSite = Uri.EscapeDataString(siteUrl);
                string url = ServiceEndpoints.Resolve($"https://www.googleapis.com/webmasters/v3/sites/{encodedSite}/sitemaps");

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("sitemap", out var smMaps) && smMaps.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in smMaps.EnumerateArray())
                        {
                            var info = new GscSitemapInfo();
                            if (item.TryGetProperty("path", out var pathProp))
                            {
                                info.Path = pathProp.GetString() ?? "";
                            }

                            // An absent or unparsable lastSubmitted leaves the model default. A
                            // timestamp carrying an offset is converted to local time by
                            // DateTime.TryParse.
                            if (item.TryGetProperty("lastSubmitted", out var lastSubProp) && DateTime.TryParse(lastSubProp.GetString(), out var lastSub))
                            {
                                info.LastSubmitted = lastSub;
                            }

                            // Compute total submitted & indexed counts from contents
                            if (item.TryGetProperty("contents", out var contentsElement) && contentsElement.ValueKind == JsonValueKind.Array)
                            {
                                // Sums across every contents entry. For example, entries with
                                // submitted 120 and "30" give Submitted 150.
                                foreach (var content in contentsElement.EnumerateArray())
                                {
                                    if (content.TryGetProperty("submitted", out var subProp))
                                    {
                                        // Counts are accepted either as JSON numbers or as numeric
                                        // strings.
                                        if (subProp.ValueKind == JsonValueKind.Number && subProp.TryGetInt64(out long subVal))
                                        {
                                            info.Submitted += subVal;
                                        }
                                        else if (long.TryParse(subProp.GetString(), out long subValStr))
                                        {
                                            info.Submitted += subValStr;
                                        }
                                    }

                                    if (content.TryGetProperty("indexed", out var indProp))
                                    {
                                        if (indProp.ValueKind == JsonValueKind.Number && indProp.TryGetInt64(out long indVal))
                                        {
                                            info.Indexed += indVal;
                                        }
                                        else if (long.TryParse(indProp.GetString(), out long indValStr))
                                        {
                                            info.Indexed += indValStr;
                                        }
                                    }
                                }
                            }

                            // Entries without a path are dropped after their counts have been
                            // computed.
                            if (!string.IsNullOrEmpty(info.Path))
                            {
                                results.Add(info);
                            }
                        }
                    }
                }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Invokes the URL Inspection API to check the index status of the given URL.
        /// </summary>
        public static async Task<GscUrlInspectionResult?> InspectUrlAsync(string siteUrl, string inspectionUrl)
        {
            // Input is checked before the token is fetched, which is the reverse of the order in
            // the other methods. Blank input therefore never triggers authentication.
            if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(inspectionUrl))
            {
                return null;
            }

            string token = await GoogleAuthService.GetValidAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                return null; // Not authenticated
            }

            try
            {
                // Uses a different host and v1 path than the webmasters calls. The site goes in
                // the POST body rather than being encoded into the URL.
                string apiUrl = ServiceEndpoints.Resolve("https://searchconsole.googleapis.com/v1/urlInspection/index:inspect");
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // Both values are trimmed before sending, and the trimmed inspection URL is also
                // what the result model stores.
                var requestPayload = new
                {
                    inspectionUrl = inspectionUrl.Trim(),
                    siteUrl = siteUrl.Trim()
                };

                request.Content = new StringContent(JsonSerializer.Serialize(requestPayload), Encoding.UTF8, "application/json");

                var resp = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(json);
                    // A successful reply without inspectionResult falls through to the final null.
                    if (doc.RootElement.TryGetProperty("inspectionResult", out var inspResult))
                    {
                        var resultModel = new GscUrlInspectionResult
                        {
                            InspectionUrl = inspectionUrl.Trim()
                        };

                        // Parse inspectionResultLink
                        if (inspResult.TryGetProperty("inspectionResultLink", out var linkProp))
                        {
                            resultModel.InspectionResultLink = linkProp.GetString() ?? "";
                        }

                        // Parse indexStatusResult fields
                        if (inspResult.TryGetProperty("indexStatusResult", out var statusRes))
                        {
                            if (statusRes.TryGetProperty("verdict", out var verdictProp))
                            {
                                resultModel.Verdict = verdictProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("coverageState", out var coverageProp))
                            {
                                resultModel.CoverageState = coverageProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("robotsTxtState", out var robotsProp))
                            {
                                resultModel.RobotsTxtState = robotsProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("indexingState", out var idxProp))
                            {
                                resultModel.IndexingState = idxProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("pageFetchState", out var fetchProp))
                            {
                                resultModel.PageFetchState = fetchProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("googleCanonical", out var gCanonProp))
                            {
                                resultModel.GoogleCanonical = gCanonProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("userCanonical", out var uCanonProp))
                            {
                                resultModel.UserCanonical = uCanonProp.GetString() ?? "";
                            }

                            if (statusRes.TryGetProperty("crawledAs", out var crawlProp))
                            {
                                resultModel.CrawledAs = crawlProp.GetString() ?? "";
                            }

                            // Parsed with DateTime.TryParse, so an offset-bearing timestamp
                            // becomes local time, and a bad value leaves the default.
                            if (statusRes.TryGetProperty("lastCrawlTime", out var lastCrawlProp) && DateTime.TryParse(lastCrawlProp.GetString(), out var crawlTime))
                            {
                                resultModel.LastCrawlTime = crawlTime;
                            }
                        }

                        // Returned even when indexStatusResult is absent, in which case only
                        // InspectionUrl and possibly the link are filled.
                        return resultModel;
                    }
                }
            }
            catch { }

            // Null covers blank input, missing token, HTTP failure, missing inspectionResult and
            // any swallowed exception alike.
            return null;
        }
    }
}
