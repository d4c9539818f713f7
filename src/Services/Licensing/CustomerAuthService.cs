/*
 * Talks to the account endpoints of the licensing server and keeps one signed-in customer session
 * for the whole program. The single Instance loads the session saved as JSON in the user's
 * application-data folder when it is first used. Login and registration go through SignInAsync,
 * and profile updates go through UpdateProfileAsync; both hand their result to SetSession, which
 * writes the file, sets CurrentSession and raises SessionChanged. Logout deletes the file and
 * raises the event with null. Every POST goes through PostAsync, which turns network errors and
 * refusals into a (success, message, reply) triple instead of throwing, while the GET helpers fall
 * back to defaults on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Client of the customer account service (on the licensing server): sign-up, sign-in,
    /// profile, feedback, countries, broadcasts and the upgrade-button setting. The signed-in
    /// session is kept between starts in customer_session.json in the program's data folder.
    /// </summary>
    public class CustomerAuthService
    {
        /// <summary>
        /// Shared by every call. After 20 seconds a hung server surfaces as an exception, which
        /// PostAsync, GetListAsync and CheckUpgradeButtonConfigAsync catch and turn into a failure
        /// or a fallback value.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// DoNotVerify returns the path even before the folder exists; SetSession creates the
        /// SEOTool folder before it writes.
        /// </summary>
        private static readonly string SessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SEOTool", "customer_session.json");

        public static CustomerAuthService Instance { get; } = new CustomerAuthService();

        /// <summary>
        /// Null when no one is signed in. Its Token is sent as the bearer token by
        /// UpdateProfileAsync and SubmitFeedbackAsync.
        /// </summary>
        public CustomerSession? CurrentSession { get; private set; }

        /// <summary>
        /// Raised after every change of CurrentSession, with the new session or with null after
        /// Logout.
        /// </summary>
        public event Action<CustomerSession?> SessionChanged;

        private CustomerAuthService()
        {
            // A missing, unreadable or malformed file leaves the program signed out instead of
            // failing at start.
            try
            {
                if (File.Exists(SessionPath)) CurrentSession = JsonSerializer.Deserialize<CustomerSession>(File.ReadAllText(SessionPath));
            }
            catch { CurrentSession = null; }
        }

        /// <summary>
        /// Every path is appended to the licence client's endpoint plus /customer and then passed
        /// through ServiceEndpoints.Resolve, so /login becomes the default endpoint followed by
        /// /customer/login.
        /// </summary>
        private static string Endpoint(string path) => ServiceEndpoints.Resolve(LicenseClientService.GetDefaultEndpoint() + "/customer" + path);

        /// <summary>
        /// The countries offered when the service's list cannot be had.
        /// </summary>
        public static List<CountryOption> GetDefaultCountries() => new()
        {
            new CountryOption { Id = 1, Name = "India", Iso2 = "IN", Code = "+91" },
            new CountryOption { Id = 2, Name = "United States", Iso2 = "US", Code = "+1" },
            new CountryOption { Id = 3, Name = "United Kingdom", Iso2 = "GB", Code = "+44" },
            new CountryOption { Id = 4, Name = "Canada", Iso2 = "CA", Code = "+1" },
            new CountryOption { Id = 5, Name = "Australia", Iso2 = "AU", Code = "+61" },
            new CountryOption { Id = 6, Name = "United Arab Emirates", Iso2 = "AE", Code = "+971" },
            new CountryOption { Id = 7, Name = "Germany", Iso2 = "DE", Code = "+49" },
            new CountryOption { Id = 8, Name = "Singapore", Iso2 = "SG", Code = "+65" }
        };

        /// <summary>
        /// The service's country list, or the default list when it cannot be had.
        /// </summary>
        public async Task<List<CountryOption>> GetCountriesAsync()
        {
            // GetListAsync returns null on any failure and when the answer lacks a countries
            // property.
            var list = await GetListAsync<CountryOption>("/countries", "countries");
            // An empty list from the service counts as no answer, so the result always holds at
            // least the eight defaults.
            return list is { Count: > 0 } ? list : GetDefaultCountries();
        }

        /// <summary>
        /// Sends the device fingerprint with the credentials; SignInAsync handles the reply the
        /// same way as for registration.
        /// </summary>
        public Task<CustomerAuthResult> LoginAsync(string email, string password) =>
            SignInAsync("/login", new JsonObject
            {
                ["email"] = email,
                ["password"] = password,
                ["hwid"] = DeviceFingerprintService.GetDeviceFingerprint()
            });

        /// <summary>
        /// A null countryId is written as a JSON null beside the free-text country.
        /// </summary>
        public Task<CustomerAuthResult> RegisterAsync(string name, string email, string phone, string country, string password, int? countryId) =>
            SignInAsync("/register", new JsonObject
            {
                ["name"] = name,
                ["email"] = email,
                ["phone"] = phone,
                ["country"] = country,
                ["country_id"] = countryId,
                ["password"] = password,
                ["hwid"] = DeviceFingerprintService.GetDeviceFingerprint()
            });

        /// <summary>
        /// Saves the profile on the service and, when it agrees, in the kept session. A null
        /// newPassword leaves the password as it is.
        /// </summary>
        public async Task<CustomerAuthResult> UpdateProfileAsync(string name, string phone, string country, int? countryId, string? newPassword)
        {
            // The session is read once, so a Logout during the await does not change which token
            // is sent or which session the fields are copied from.
            var session = CurrentSession;
            // When no one is signed in, the method returns without making a request.
            if (session == null) return new CustomerAuthResult { Message = "Please sign in first." };

            var (ok, message, reply) = await PostAsync("/profile", new JsonObject
            {
                ["name"] = name,
                ["phone"] = phone,
                ["country"] = country,
                ["country_id"] = countryId,
                ["new_password"] = newPassword
            }, session.Token);
            // On failure the kept session stays exactly as it was.
            if (!ok) return new CustomerAuthResult { Message = message ?? "Profile update failed." };

            // Uses the customer record from the reply when there is one. Otherwise the session is
            // rebuilt from the submitted fields, keeping the old Email and Hwid, which this method
            // is not given.
            var updated = reply?["customer"]?.Deserialize<CustomerSession>() ?? new CustomerSession
            {
                Name = name, Email = session.Email, Phone = phone, Country = country, CountryId = countryId, Hwid = session.Hwid
            };
            // The existing token overwrites whatever the reply's record held, so later calls keep
            // sending the same bearer token.
            updated.Token = session.Token;
            SetSession(updated);
            return new CustomerAuthResult { Success = true, Message = message ?? "Profile updated." };
        }

        public async Task<CustomerAuthResult> SubmitFeedbackAsync(string category, string subject, string message)
        {
            // Works while signed out too: the name falls back to the operating-system user name,
            // the email to empty, and no bearer header is sent.
            var session = CurrentSession;
            var (ok, answer, _) = await PostAsync("/feedback", new JsonObject
            {
                ["category"] = category,
                ["subject"] = subject,
                ["message"] = message,
                ["name"] = session?.Name ?? Environment.UserName,
                ["email"] = session?.Email ?? "",
                ["hwid"] = DeviceFingerprintService.GetDeviceFingerprint()
            }, session?.Token);
            // The service's own message takes precedence over both default texts.
            return new CustomerAuthResult { Success = ok, Message = answer ?? (ok ? "Feedback sent. Thank you!" : "Feedback could not be sent.") };
        }

        /// <summary>
        /// Forgets the kept session.
        /// </summary>
        public void Logout()
        {
            // Deletion errors are swallowed; the in-memory session is cleared and listeners are
            // told either way.
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
            CurrentSession = null;
            SessionChanged?.Invoke(null);
        }

        /// <summary>
        /// Whether the service wants the upgrade button and licence banners shown; true when it
        /// cannot be asked.
        /// </summary>
        public async Task<bool> CheckUpgradeButtonConfigAsync()
        {
            try
            {
                // Any network, HTTP or parse failure ends in the catch and yields true.
                var node = JsonNode.Parse(await _httpClient.GetStringAsync(Endpoint("/config")));
                // A missing or null show_upgrade_button setting also counts as true.
                return (bool?)node?["show_upgrade_button"] ?? true;
            }
            catch { return true; }
        }

        /// <summary>
        /// The broadcasts active now, newest first as the service lists them; empty when it
        /// cannot be had.
        /// </summary>
        public async Task<List<BroadcastItem>> GetActiveBroadcastsAsync() =>
            await GetListAsync<BroadcastItem>("/broadcasts", "broadcasts") ?? new List<BroadcastItem>();

        /// <summary>
        /// Shared by login and register. Success needs both PostAsync's ok flag and a customer
        /// object in the reply; otherwise the service's message or a generic one is returned, and
        /// the old session stays.
        /// </summary>
        private async Task<CustomerAuthResult> SignInAsync(string path, JsonObject body)
        {
            var (ok, message, reply) = await PostAsync(path, body, null);
            var session = ok ? reply?["customer"]?.Deserialize<CustomerSession>() : null;
            if (session == null) return new CustomerAuthResult { Message = message ?? "Sign-in failed." };

            // reply cannot be null here because a session was read from it. A missing token is
            // stored as an empty string, which PostAsync treats as no token.
            session.Token = (string?)reply["token"] ?? "";
            // Uses this machine's fingerprint when the server's record carries none.
            if (string.IsNullOrWhiteSpace(session.Hwid)) session.Hwid = DeviceFingerprintService.GetDeviceFingerprint();
            SetSession(session);
            return new CustomerAuthResult { Success = true, Message = message ?? "Signed in." };
        }

        /// <summary>
        /// The file write is best-effort. If it fails, the session still holds for this run but is
        /// not restored at the next start. The file is written before CurrentSession is set, so
        /// SessionChanged handlers find the file already updated.
        /// </summary>
        private void SetSession(CustomerSession session)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
                File.WriteAllText(SessionPath, JsonSerializer.Serialize(session));
            }
            catch { }
            CurrentSession = session;
            SessionChanged?.Invoke(session);
        }

        /// <summary>
        /// Posts to the service: whether it agreed, its message and its whole answer. A service
        /// that cannot be reached gives a failure with the reason.
        /// </summary>
        private static async Task<(bool, string?, JsonNode?)> PostAsync(string path, JsonObject body, string? token)
        {
            try
            {
                // A new request is built for each call because the bearer header differs between
                // calls; the shared client's default headers are left alone.
                using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(path)) { Content = JsonContent.Create(body) };
                // A null or empty token sends no Authorization header at all.
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var response = await _httpClient.SendAsync(request);
                JsonNode? reply = null;
                // A body that is not JSON, such as an HTML error page, leaves reply null instead
                // of failing the call.
                try { reply = JsonNode.Parse(await response.Content.ReadAsStringAsync()); } catch (JsonException) { }
                // Needs both an HTTP success status and "success": true. For example, a 200
                // carrying {"success": false, "message": "Wrong password"} gives (false, "Wrong
                // password", reply).
                bool ok = response.IsSuccessStatusCode && ((bool?)reply?["success"] ?? false);
                // Without a message, a failure gets text built from the status, such as "The
                // account service answered 502 Bad Gateway.", and a success gets null so callers
                // supply their own text.
                string? message = (string?)reply?["message"] ?? (ok ? null : $"The account service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                return (ok, message, reply);
            }
            catch (Exception ex)
            {
                // Timeouts, DNS and connection errors arrive here with no reply node.
                return (false, "Could not reach the account service: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Reads one array property of a GET answer. A missing property gives null, and so does any
        /// network, non-success status or JSON error, because GetStringAsync throws on those and
        /// the catch swallows them.
        /// </summary>
        private static async Task<List<T>?> GetListAsync<T>(string path, string property)
        {
            try
            {
                var node = JsonNode.Parse(await _httpClient.GetStringAsync(Endpoint(path)));
                return node?[property]?.Deserialize<List<T>>();
            }
            catch { return null; }
        }
    }
}
