/*
 * Each method sends one authenticated request to a single provider and reduces the outcome to an
 * ApiTestResult carrying a connection state, a title, a message and optional details. Every Test
 * method follows the same order: reject blank input as NotConfigured before any network call,
 * build the URL through ServiceEndpoints.Resolve, send it on the shared HttpClient, map HTTP
 * status codes to failure states, then read the JSON body for a provider-specific success signal.
 * HTTP, parsing and other exceptions raised inside each try block become failure results rather
 * than propagating. MaskKey is a separate helper for displaying keys.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SEOTool.Services
{
    /// <summary>
    /// Service to perform API endpoint authentication ping tests.
    /// Verifies connections for DataForSEO, ValueSERP, OpenPageRank, Google PageSpeed Insights, and Bing Webmaster Tools.
    /// </summary>
    public static class ApiConnectionTestService
    {
        /// <summary>
        /// All test methods share this one instance, so its 15-second Timeout applies to every
        /// request; the "within 15 seconds" text in TestDataForSeoAsync must change with it.
        /// Credentials go on each HttpRequestMessage or URL, never on DefaultRequestHeaders, so
        /// concurrent tests do not see each other's keys.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Masks API keys securely for display in logs and UI (e.g. AbCd••••7890).
        /// </summary>
        public static string MaskKey(string rawKey)
        {
            // Null, empty or whitespace-only input returns the literal "None" rather than a mask.
            if (string.IsNullOrWhiteSpace(rawKey)) return "None";
            // Trimming before the length check keeps surrounding spaces from counting toward the
            // length or appearing in the prefix and suffix.
            rawKey = rawKey.Trim();
            // Keys of eight characters or fewer get a fixed mask, because a 4-character prefix
            // plus a 4-character suffix would otherwise expose the whole key; e.g. "12345678"
            // would print in full.
            if (rawKey.Length <= 8) return "••••••••";

            // Example: "AbCdEfGh7890" (12 characters) gives prefix "AbCd" and suffix "7890",
            // returned as "AbCd••••7890"; the middle is always four dots whatever the key length.
            string prefix = rawKey.Substring(0, 4);
            string suffix = rawKey.Substring(rawKey.Length - 4, 4);
            return $"{prefix}••••{suffix}";
        }

        /// <summary>
        /// Tests DataForSEO credentials by querying user account details (/v3/appendix/user_data).
        /// </summary>
        public static async Task<ApiTestResult> TestDataForSeoAsync(string login, string password)
        {
            // The blank check runs on the untrimmed values, and both values are trimmed only when
            // the credential is built below.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                return ApiTestResult.CreateFailure(
                    ApiConnectionState.NotConfigured,
                    "Credentials Missing",
                    "Please enter both DataForSEO login email and password.");
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoints.Resolve("https://api.dataforseo.com/v3/appendix/user_data"));
                var cred = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login.Trim()}:{password.Trim()}"));
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", cred);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // 401 and 403 are tested before IsSuccessStatusCode so that they map to
                // AuthenticationFailed instead of the generic ProviderError below.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    return ApiTestResult.CreateFailure(
                        ApiConnectionState.AuthenticationFailed,
                        "Authentication Failed",
                        "DataForSEO rejected the login or password. Please verify credentials in your dashboard.");
                }

                if (!resp.IsSuccessStatusCode)
                {
                    return ApiTestResult.CreateFailure(
                        ApiConnectionState.ProviderError,
                        $"Server Error (HTTP {(int)resp.StatusCode})",
                        $"DataForSEO server responded with an error. Please try again later.");
                }

                // A body that is not valid JSON throws here and ends in the general catch as an
                // "Unexpected Error" ProviderError.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // HTTP success alone is not enough: the body's status_code must equal 20000. A
                // non-numeric status_code makes GetInt32 throw into the general catch.
                if (root.TryGetProperty("status_code", out var statusCode) && statusCode.GetInt32() == 20000)
                {
                    string details = "";
                    // The balance is read from tasks[0].result[0].money; if any level is missing
                    // or empty, details stays "" and the result is still a success.
                    if (root.TryGetProperty("tasks", out var tasks) && tasks.GetArrayLength() > 0)
                    {
                        var task = tasks[0];
                        if (task.TryGetProperty("result", out var results) && results.GetArrayLength() > 0)
                        {
                            var res = results[0];
                            if (res.TryGetProperty("money", out var money))
                            {
                                // The "$" is literal text and F2 rounds to two decimals using the
                                // current culture, so money 12.5 gives "Account balance: $12.50"
                                // (the separator may differ by culture).
                                details = $"Account balance: ${money.GetDouble():F2}";
                            }
                        }
                    }
                    return ApiTestResult.CreateSuccess("Connected to DataForSEO", "Credentials authenticated successfully.", details);
                }
                else
                {
                    // Uses status_message when present, "Authentication error" when it is JSON
                    // null, and "Unknown status" when status_code or the message is absent.
                    string msg = root.TryGetProperty("status_message", out var statusMsg) ? (statusMsg.GetString() ?? "Authentication error") : "Unknown status";
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Verification Failed", $"DataForSEO returned: {msg}");
                }
            }
            catch (HttpRequestException ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Network Connection Error", $"Could not reach DataForSEO: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Connection Timeout", "DataForSEO server did not respond within 15 seconds.");
            }
            catch (Exception ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Unexpected Error", ex.Message);
            }
        }

        /// <summary>
        /// Tests ValueSERP key via the account endpoint.
        /// </summary>
        public static async Task<ApiTestResult> TestValueSerpAsync(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return ApiTestResult.CreateFailure(
                    ApiConnectionState.NotConfigured,
                    "API Key Missing",
                    "Please enter your ValueSERP API key.");
            }

            try
            {
                // The key is trimmed and URL-escaped so characters such as "&" or "+" cannot break
                // the query string.
                string url = ServiceEndpoints.Resolve($"https://api.valueserp.com/account?api_key={Uri.EscapeDataString(apiKey.Trim())}");
                using var resp = await _http.GetAsync(url).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Same order as DataForSEO: 401/403 become AuthenticationFailed, and any other
                // non-2xx status becomes ProviderError.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Authentication Failed", "ValueSERP rejected the API key. Please check your dashboard.");
                }

                if (!resp.IsSuccessStatusCode)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, $"HTTP {(int)resp.StatusCode}", "ValueSERP server responded with an error.");
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // ValueSERP can report failure inside a 2xx body. Only an explicit
                // request_info.success of false fails here; a missing request_info or success
                // field falls through to success.
                if (root.TryGetProperty("request_info", out var reqInfo) && reqInfo.TryGetProperty("success", out var success) && !success.GetBoolean())
                {
                    // Falls back to "Invalid key" for a null message and to "Authentication
                    // failed" when the message property is absent.
                    string msg = reqInfo.TryGetProperty("message", out var m) ? (m.GetString() ?? "Invalid key") : "Authentication failed";
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "ValueSERP Error", msg);
                }

                // Details are built in two steps: plan "basic" with 40 remaining gives "Plan:
                // basic, Remaining: 40", while remaining without a plan yields text that starts
                // with ", Remaining:".
                string details = "";
                if (root.TryGetProperty("account_info", out var account))
                {
                    if (account.TryGetProperty("plan", out var plan)) details = $"Plan: {plan.GetString()}";
                    if (account.TryGetProperty("searches_remaining", out var rem)) details += $", Remaining: {rem.GetInt32()}";
                }

                return ApiTestResult.CreateSuccess("Connected to ValueSERP", "API key authenticated successfully.", details);
            }
            catch (HttpRequestException ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Network Error", $"Could not reach ValueSERP: {ex.Message}");
            }
            catch (Exception ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Unexpected Error", ex.Message);
            }
        }

        /// <summary>
        /// Tests OpenPageRank API key using a live domain check request.
        /// </summary>
        public static async Task<ApiTestResult> TestOpenPageRankAsync(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return ApiTestResult.CreateFailure(
                    ApiConnectionState.NotConfigured,
                    "API Key Missing",
                    "Please enter your OpenPageRank API key.");
            }

            try
            {
                // Perform a dummy domain lookup test (google.com)
                string url = ServiceEndpoints.Resolve("https://openpagerank.com/api/v1.0/getPageRank?domains[0]=google.com");
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // OpenPageRank takes the key in the API-OPR request header rather than in the
                // query string.
                req.Headers.Add("API-OPR", apiKey.Trim());

                using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Only 401, 403 and 429 are checked by status. Other non-2xx responses go on to
                // JSON parsing and are judged by the body's status_code.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Authentication Failed", "OpenPageRank API key is invalid or inactive.");
                }
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.RateLimited, "Rate Limited", "OpenPageRank daily request limit exceeded.");
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Success requires the body's status_code to be exactly 200; no details are
                // returned.
                if (root.TryGetProperty("status_code", out var status) && status.GetInt32() == 200)
                {
                    return ApiTestResult.CreateSuccess("Connected to OpenPageRank", "API key authenticated successfully and returned valid domain authority metrics.", null);
                }
                else
                {
                    // Prefers the body's "error" text ("Error" if it is JSON null); otherwise
                    // builds the message from the status element itself.
                    string msg = root.TryGetProperty("error", out var err) ? (err.GetString() ?? "Error") : $"Status {status}";
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "OpenPageRank Error", msg);
                }
            }
            catch (HttpRequestException ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Network Error", $"Could not reach OpenPageRank: {ex.Message}");
            }
            catch (Exception ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Unexpected Error", ex.Message);
            }
        }

        /// <summary>
        /// Tests Bing Webmaster Tools API key by fetching user sites.
        /// </summary>
        public static async Task<ApiTestResult> TestBingWebmasterAsync(string apiKey)
        {
            // Null input becomes "", and the trimmed value passes through
            // BingWebmasterService.UnprotectApiKey before the blank check. The check therefore
            // applies to the returned key, and this call runs outside the try block.
            string cleanKey = BingWebmasterService.UnprotectApiKey(apiKey?.Trim() ?? "");
            if (string.IsNullOrWhiteSpace(cleanKey))
            {
                return ApiTestResult.CreateFailure(
                    ApiConnectionState.NotConfigured,
                    "API Key Missing",
                    "Please enter your Bing Webmaster Tools API key.");
            }

            try
            {
                string url = ServiceEndpoints.Resolve($"https://ssl.bing.com/webmaster/api.svc/json/GetUserSites?apikey={Uri.EscapeDataString(cleanKey)}");
                using var resp = await _http.GetAsync(url).ConfigureAwait(false);

                // Unlike the other providers, 400 also counts as a rejected key here, alongside
                // 401 and 403.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.BadRequest)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Authentication Failed", "Bing Webmaster API rejected this key. Generate an API Key in Bing Webmaster Tools → Settings → API Access.");
                }

                if (!resp.IsSuccessStatusCode)
                {
                    return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, $"HTTP {(int)resp.StatusCode}", "Bing Webmaster server returned an error.");
                }

                // The body is read only after the status checks, so error responses are never
                // parsed.
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                // A valid response must have a root "d" property that is a JSON array; its length
                // is the site count.
                if (doc.RootElement.TryGetProperty("d", out var d) && d.ValueKind == JsonValueKind.Array)
                {
                    int siteCount = d.GetArrayLength();
                    // Zero sites still counts as success with a note; 3 sites gives "Connected!
                    // Found 3 verified web properties."
                    string details = siteCount == 0 ? "Valid key (No verified websites found on this Bing account yet)" : $"Connected! Found {siteCount} verified web properties.";
                    return ApiTestResult.CreateSuccess("Connected to Bing Webmaster", "Bing Webmaster API key authenticated successfully.", details);
                }

                // A 2xx response without the "d" array is treated as a provider fault, not as an
                // authentication failure.
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Invalid Response", "Bing API did not return expected site array.");
            }
            catch (HttpRequestException ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Network Error", $"Could not reach Bing Webmaster API: {ex.Message}");
            }
            catch (Exception ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Unexpected Error", ex.Message);
            }
        }

        /// <summary>
        /// Tests Google PageSpeed Insights API key using a live test request with a dummy URL.
        /// </summary>
        public static async Task<ApiTestResult> TestGooglePageSpeedKeyAsync(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return ApiTestResult.CreateFailure(
                    ApiConnectionState.NotConfigured,
                    "API Key Missing",
                    "Please enter your Google PageSpeed Insights API key.");
            }

            try
            {
                // Perform a simple ping for example.com to check Google API auth
                string url = ServiceEndpoints.Resolve($"https://www.googleapis.com/pagespeedonline/v5/runPagespeed?url=https://example.com&category=PERFORMANCE&key={Uri.EscapeDataString(apiKey.Trim())}");
                using var resp = await _http.GetAsync(url).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // For 400 and 403, Google's error.message is preferred as the failure text. A
                // non-JSON error body throws in Parse and lands in the general catch.
                if (resp.StatusCode == HttpStatusCode.BadRequest || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg))
                    {
                        return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Google API Error", msg.GetString() ?? "Invalid API key");
                    }
                    return ApiTestResult.CreateFailure(ApiConnectionState.AuthenticationFailed, "Authentication Failed", "Google rejected the API key.");
                }

                // Any 2xx status counts as success without reading the body; 401 and 429 are not
                // checked separately and reach the generic HTTP failure below.
                if (resp.IsSuccessStatusCode)
                {
                    return ApiTestResult.CreateSuccess("Connected to Google PageSpeed", "Google PageSpeed Insights API key authenticated successfully.", null);
                }

                // Every remaining non-2xx status, such as 500, is reported as a ProviderError
                // titled with the numeric code, e.g. "HTTP 500".
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, $"HTTP {(int)resp.StatusCode}", "Google API returned an unexpected error.");
            }
            catch (HttpRequestException ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.NetworkError, "Network Error", $"Could not reach Google API: {ex.Message}");
            }
            catch (Exception ex)
            {
                return ApiTestResult.CreateFailure(ApiConnectionState.ProviderError, "Unexpected Error", ex.Message);
            }
        }
    }
}
