/*
 * Wraps several Bing Webmaster JSON endpoints as static async methods that return model objects.
 * Helpers store the API key with Windows DPAPI and parse Bing's date strings. Every endpoint
 * method first turns its key argument back to plain text with UnprotectApiKey, so callers may pass
 * either the protected or the plain form. Each request then waits on one shared semaphore, so at
 * most two requests run at once across all methods, and all requests go through one shared
 * HttpClient. Results are read from the "d" member of the JSON root. Any exception is caught,
 * leaving an empty or partly filled list, null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using SEOTool.Models;

namespace SEOTool.Services {
    public static class BingWebmasterService {
        /// <summary>
        /// Expression-bodied, so ServiceEndpoints.Resolve runs again each time a request URL is
        /// built rather than once when the type loads.
        /// </summary>
        private static string BaseApiUrl => ServiceEndpoints.Resolve("https://ssl.bing.com/webmaster/api.svc/json");
        /// <summary>
        /// One client is shared by all calls. A request slower than 25 seconds throws a
        /// cancellation exception, and each method's catch turns that into its empty or failed
        /// result.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(25) };
        /// <summary>
        /// Each method that sends a request takes a slot before sending and gives it back in
        /// finally, so a third concurrent request waits until one of the two in flight ends. Input
        /// checks run before the wait, so their early returns never hold a slot.
        /// </summary>
        private static readonly SemaphoreSlim _rateLimiter = new SemaphoreSlim(2, 2); // 2 concurrent calls

        /// <summary>
        /// Returns a base64 string of the key encrypted for the current user. A value that already
        /// decodes as base64 and decrypts under this user to non-empty bytes is returned unchanged,
        /// so saving an already protected key does not wrap it twice. Blank input gives an empty
        /// string.
        /// </summary>
        public static string ProtectApiKey(string rawKey) {
            if (string.IsNullOrWhiteSpace(rawKey)) return "";
            string key = rawKey.Trim();
            try {
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(key), null, DataProtectionScope.CurrentUser);
                if (bytes is { Length: > 0 }) return key;
            } catch { }
            try {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
            } catch {
                // If encryption itself throws, for example where DPAPI is not supported on the
                // platform, the trimmed plain key is returned so the caller still has a usable
                // value.
                return key;
            }
        }

        /// <summary>
        /// Inverse of ProtectApiKey: decodes base64, decrypts for the current user and trims. Any
        /// failure returns the trimmed input as is. This lets a key that was never protected pass
        /// straight through, and a protected value that cannot be decrypted, such as one saved by
        /// another user, also comes back unchanged.
        /// </summary>
        public static string UnprotectApiKey(string protectedKey) {
            if (string.IsNullOrWhiteSpace(protectedKey)) return "";
            string key = protectedKey.Trim();
            try {
                // The trailing Trim only matters for bytes protected elsewhere, since
                // ProtectApiKey trims before encrypting.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(key), null, DataProtectionScope.CurrentUser)).Trim();
            } catch {
                return key;
            }
        }

        /// <summary>
        /// Accepts Bing's "/Date(ms)/" form or any string DateTime.TryParse understands. Anything
        /// else, or blank input, gives null.
        /// </summary>
        public static DateTime? ParseBingDate(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Group 1 is the millisecond count since the Unix epoch. An optional +hhmm or -hhmm
            // offset is matched but ignored. A negative count has a leading minus the pattern
            // rejects, so it falls to the TryParse fallback.
            var match = Regex.Match(raw, @"/Date\((\d+)(?:[+-]\d+)?\)/");
            // For example, "/Date(1500+0100)/" gives 1500 ms after the epoch as a UTC DateTime,
            // with the +0100 discarded.
            if (match.Success && long.TryParse(match.Groups[1].Value, out long millis)) return DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime;
            // This fallback uses the current culture and keeps whatever Kind TryParse yields, so
            // these values are not guaranteed to be UTC like the ones above.
            if (DateTime.TryParse(raw, out DateTime dt)) return dt;
            return null;
        }

        /// <summary>
        /// Lists the site URLs registered for the key. Entries without a non-empty Url are skipped.
        /// A failed status, bad JSON or a missing "d" array all give an empty list.
        /// </summary>
        public static async Task<List<string>> GetUserSitesAsync(string apiKey) {
            var results = new List<string>();
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetUserSites?apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                // A non-success status is not an exception here; it simply leaves the list empty.
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Bing wraps response in "d" array
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        foreach (var site in dElement.EnumerateArray()) {
                            if (site.TryGetProperty("Url", out var urlProp)) {
                                var siteUrl = urlProp.GetString();
                                if (!string.IsNullOrEmpty(siteUrl)) results.Add(siteUrl);
                            }
                        }
                    }
                }
            } catch (Exception) {
                // swallow errors
            } finally {
                _rateLimiter.Release();
            }
            return results;
        }

        /// <summary>
        /// Returns one record per element of the "d" array, including ones with no Query. Missing
        /// fields keep the model's defaults. Records are appended as they are parsed, so an
        /// exception partway returns the records parsed before it, such as a non-integer Clicks
        /// value making GetInt32 throw.
        /// </summary>
        public static async Task<List<BingQueryRecord>> GetQueryStatsAsync(string siteUrl, string apiKey, bool forceRefresh = false) {
            var results = new List<BingQueryRecord>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                // Both the site URL and the key go through Uri.EscapeDataString so characters like
                // & or : cannot break the query string.
                string url = $"{BaseApiUrl}/GetQueryStats?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        foreach (var item in dElement.EnumerateArray()) {
                            var rec = new BingQueryRecord();
                            if (item.TryGetProperty("Query", out var qProp)) rec.Query = qProp.GetString() ?? "";
                            if (item.TryGetProperty("Impressions", out var impProp)) rec.Impressions = impProp.GetInt32();
                            if (item.TryGetProperty("Clicks", out var clkProp)) rec.Clicks = clkProp.GetInt32();
                            // AvgClickPosition wins when present; AvgImpressionPosition is used
                            // only when it is absent. Positions are rounded to one decimal and
                            // anything zero or negative becomes 0.0, e.g. 3.46 becomes 3.5.
                            if (item.TryGetProperty("AvgClickPosition", out var posProp)) {
                                double pos = posProp.GetDouble();
                                rec.AvgPosition = pos > 0 ? Math.Round(pos, 1) : 0.0;
                            } else if (item.TryGetProperty("AvgImpressionPosition", out var impPosProp)) {
                                double pos = impPosProp.GetDouble();
                                rec.AvgPosition = pos > 0 ? Math.Round(pos, 1) : 0.0;
                            }
                            if (item.TryGetProperty("Date", out var dateProp)) {
                                // GetString returns null for a JSON null, which ParseBingDate maps
                                // to null. A non-string Date throws and ends parsing through the
                                // catch.
                                rec.Date = ParseBingDate(dateProp.GetString());
                            }
                            results.Add(rec);
                        }
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            return results;
        }

        /// <summary>
        /// Builds one IndexationItem per distinct page URL, summing clicks and impressions over its
        /// kept rows, ordered by clicks and then impressions, both descending. Every item gets the
        /// same fixed status, reason and action text. Items are added only after the whole array is
        /// parsed, so any exception yields an empty list.
        /// </summary>
        public static async Task<List<IndexationItem>> GetPageStatsAsync(string siteUrl, string apiKey, DateTime? cutoff = null, bool forceRefresh = false) {
            var results = new List<IndexationItem>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetPageStats?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        var list = new List<(string Url, int Clicks, int Impressions, DateTime? Date)>();
                        foreach (var item in dElement.EnumerateArray()) {
                            string pageUrl = "";
                            // The page URL is taken from the element's Query property. Elements
                            // whose value is blank are dropped below.
                            if (item.TryGetProperty("Query", out var qProp)) pageUrl = qProp.GetString() ?? "";
                            
                            // Missing counts default to 0 and a missing Date to null, which the
                            // cutoff check treats as a row to keep.
                            int clicks = item.TryGetProperty("Clicks", out var clkProp) ? clkProp.GetInt32() : 0;
                            int imps = item.TryGetProperty("Impressions", out var impProp) ? impProp.GetInt32() : 0;
                            DateTime? dt = item.TryGetProperty("Date", out var dateProp) ? ParseBingDate(dateProp.GetString()) : null;

                            if (!string.IsNullOrWhiteSpace(pageUrl)) {
                                // Only rows dated strictly before cutoff are skipped. Rows with no
                                // parsable date are kept whatever the cutoff.
                                if (cutoff.HasValue && dt.HasValue && dt.Value < cutoff.Value) continue;
                                list.Add((pageUrl, clicks, imps, dt));
                            }
                        }

                        var grouped = list
                            .GroupBy(x => x.Url.Trim(), StringComparer.OrdinalIgnoreCase)
                            .Select(g => new IndexationItem {
                                Url = g.Key,
                                IsIndexed = true,
                                Status = "Indexed",
                                Reason = "Indexed in Bing Search",
                                Clicks = g.Sum(x => x.Clicks),
                                Impressions = g.Sum(x => x.Impressions),
                                LastSeenDisplay = g.Max(x => x.Date)?.ToString("yyyy-MM-dd") ?? "Recently",
                                RecommendedAction = "Maintain content freshness and internal links"
                            })
                            .OrderByDescending(x => x.Clicks)
                            .ThenByDescending(x => x.Impressions)
                            .ToList();
                        results.AddRange(grouped);
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            return results;
        }

        /// <summary>
        /// Returns one summary per element, and each counter missing from the element is 0. A
        /// missing or unparsable Date becomes the current UTC time, so such summaries sort as
        /// newest. Summaries parsed before an exception are still returned.
        /// </summary>
        public static async Task<List<BingCrawlSummary>> GetCrawlStatsAsync(string siteUrl, string apiKey, bool forceRefresh = false) {
            var results = new List<BingCrawlSummary>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetCrawlStats?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        foreach (var item in dElement.EnumerateArray()) {
                            var summary = new BingCrawlSummary {
                                InIndex = item.TryGetProperty("InIndex", out var p1) ? p1.GetInt32() : 0,
                                InLinks = item.TryGetProperty("InLinks", out var p2) ? p2.GetInt32() : 0,
                                CrawledPages = item.TryGetProperty("CrawledPages", out var p3) ? p3.GetInt32() : 0,
                                CrawlErrors = item.TryGetProperty("CrawlErrors", out var p4) ? p4.GetInt32() : 0,
                                BlockedByRobotsTxt = item.TryGetProperty("BlockedByRobotsTxt", out var p5) ? p5.GetInt32() : 0,
                                Code2xx = item.TryGetProperty("Code2xx", out var p6) ? p6.GetInt32() : 0,
                                Code301 = item.TryGetProperty("Code301", out var p7) ? p7.GetInt32() : 0,
                                Code302 = item.TryGetProperty("Code302", out var p8) ? p8.GetInt32() : 0,
                                Code4xx = item.TryGetProperty("Code4xx", out var p9) ? p9.GetInt32() : 0,
                                Code5xx = item.TryGetProperty("Code5xx", out var p10) ? p10.GetInt32() : 0,
                                DnsFailures = item.TryGetProperty("DnsFailures", out var p11) ? p11.GetInt32() : 0,
                                ConnectionTimeout = item.TryGetProperty("ConnectionTimeout", out var p12) ? p12.GetInt32() : 0,
                                ContainsMalware = item.TryGetProperty("ContainsMalware", out var p13) ? p13.GetInt32() : 0,
                                AllOtherCodes = item.TryGetProperty("AllOtherCodes", out var p14) ? p14.GetInt32() : 0,
                                Date = item.TryGetProperty("Date", out var p15) ? (ParseBingDate(p15.GetString()) ?? DateTime.UtcNow) : DateTime.UtcNow
                            };
                            results.Add(summary);
                        }
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            return results;
        }

        /// <summary>
        /// Returns crawl issue records, keeping only those with a non-blank Url. HttpCode, Issues
        /// and InLinks keep the model's defaults when absent, and records parsed before an
        /// exception are still returned.
        /// </summary>
        public static async Task<List<BingCrawlIssueRecord>> GetCrawlIssuesAsync(string siteUrl, string apiKey) {
            var results = new List<BingCrawlIssueRecord>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetCrawlIssues?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        foreach (var item in dElement.EnumerateArray()) {
                            var rec = new BingCrawlIssueRecord();
                            if (item.TryGetProperty("Url", out var p1)) rec.Url = p1.GetString() ?? "";
                            if (item.TryGetProperty("HttpCode", out var p2)) rec.HttpCode = p2.GetInt32();
                            if (item.TryGetProperty("Issues", out var p3)) rec.Issues = p3.GetString() ?? "";
                            if (item.TryGetProperty("InLinks", out var p4)) rec.InLinks = p4.GetInt32();
                            if (!string.IsNullOrWhiteSpace(rec.Url)) {
                                results.Add(rec);
                            }
                        }
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            return results;
        }

        /// <summary>
        /// Sends no request itself: it reads summaries through GetCrawlStatsAsync, which takes the
        /// semaphore on its own. It then picks the summary with the latest Date and returns that
        /// summary's InLinks count of labels "backlink-1", "backlink-2" and so on. An InLinks of 3
        /// yields three labels ending in "backlink-3", and no summaries give an empty list.
        /// </summary>
        public static async Task<List<string>> GetReportedBacklinksAsync(string siteUrl, string apiKey, bool forceRefresh = false) {
            var stats = await GetCrawlStatsAsync(siteUrl, apiKey, forceRefresh).ConfigureAwait(false);
            int inLinksCount = stats.OrderByDescending(x => x.Date).FirstOrDefault()?.InLinks ?? 0;
            var dummyLinks = new List<string>(inLinksCount);
            for (int i = 0; i < inLinksCount; i++) {
                dummyLinks.Add($"backlink-{i + 1}");
            }
            return dummyLinks;
        }

        /// <summary>
        /// Posts siteUrl and url as a JSON body, with the key in the query string. Returns true
        /// only for a success status. Blank inputs, a non-success status or any exception give
        /// false.
        /// </summary>
        public static async Task<bool> SubmitUrlAsync(string siteUrl, string urlToSubmit, string apiKey) {
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            // The key is unprotected before the checks, so a blank key yields false without
            // waiting on the semaphore.
            if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(urlToSubmit) || string.IsNullOrWhiteSpace(actualKey)) return false;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/SubmitUrl?apikey={Uri.EscapeDataString(actualKey)}";
                var payload = new { siteUrl = siteUrl.Trim(), url = urlToSubmit.Trim() };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            } catch (Exception) {
                return false;
            } finally {
                _rateLimiter.Release();
            }
        }

        /// <summary>
        /// Returns one point per dated element, with the time of day dropped and AvgPosition always
        /// 0.0, sorted by date ascending. Elements without a parsable Date are skipped.
        /// </summary>
        public static async Task<List<DailyPerformancePoint>> GetRankAndTrafficStatsAsync(string siteUrl, string apiKey, DateTime? cutoff = null, bool forceRefresh = false) {
            var results = new List<DailyPerformancePoint>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return results;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetRankAndTrafficStats?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Array) {
                        foreach (var item in dElement.EnumerateArray()) {
                            int clicks = item.TryGetProperty("Clicks", out var p1) ? p1.GetInt32() : 0;
                            int impressions = item.TryGetProperty("Impressions", out var p2) ? p2.GetInt32() : 0;
                            DateTime? dt = item.TryGetProperty("Date", out var p3) ? ParseBingDate(p3.GetString()) : null;
                            if (dt.HasValue) {
                                // The cutoff compares calendar dates only, so a cutoff at noon
                                // still keeps that day's point.
                                if (cutoff.HasValue && dt.Value.Date < cutoff.Value.Date) continue;
                                results.Add(new DailyPerformancePoint {
                                    Date = dt.Value.Date,
                                    Clicks = clicks,
                                    Impressions = impressions,
                                    AvgPosition = 0.0
                                });
                            }
                        }
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            // Sorting happens after finally, so points parsed before an exception are also
            // returned in date order.
            return results.OrderBy(x => x.Date).ToList();
        }

        /// <summary>
        /// Returns details for one URL. Gives null on a blank site or target URL, a blank key, a
        /// failed status, a "d" that is not a JSON object, or any exception.
        /// </summary>
        public static async Task<BingUrlInfo> GetUrlInfoAsync(string siteUrl, string targetUrl, string apiKey) {
            if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(targetUrl)) return null;
            string actualKey = UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(actualKey)) return null;

            await _rateLimiter.WaitAsync();
            try {
                string url = $"{BaseApiUrl}/GetUrlInfo?siteUrl={Uri.EscapeDataString(siteUrl.Trim())}&url={Uri.EscapeDataString(targetUrl.Trim())}&apikey={Uri.EscapeDataString(actualKey)}";
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Unlike the list endpoints, this response is read as a single object under
                    // "d".
                    if (root.TryGetProperty("d", out var dElement) && dElement.ValueKind == JsonValueKind.Object) {
                        // Url falls back to targetUrl when absent or null. IsPage is false when
                        // absent, status, counts and size are 0, and dates are null.
                        return new BingUrlInfo {
                            Url = dElement.TryGetProperty("Url", out var p1) ? (p1.GetString() ?? targetUrl) : targetUrl,
                            IsPage = dElement.TryGetProperty("IsPage", out var p2) && p2.GetBoolean(),
                            HttpStatus = dElement.TryGetProperty("HttpStatus", out var p3) ? p3.GetInt32() : 0,
                            AnchorCount = dElement.TryGetProperty("AnchorCount", out var p4) ? p4.GetInt32() : 0,
                            DocumentSize = dElement.TryGetProperty("DocumentSize", out var p5) ? p5.GetInt64() : 0,
                            DiscoveryDate = dElement.TryGetProperty("DiscoveryDate", out var p6) ? ParseBingDate(p6.GetString()) : null,
                            LastCrawledDate = dElement.TryGetProperty("LastCrawledDate", out var p7) ? ParseBingDate(p7.GetString()) : null
                        };
                    }
                }
            } catch (Exception) {
            } finally {
                _rateLimiter.Release();
            }
            // Reached by every path that did not return inside the try, including caught
            // exceptions.
            return null;
        }
    }
}
