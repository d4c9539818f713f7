/*
 * Signs a user in to Google for Search Console access and keeps a usable access token afterwards.
 * LoginWithGoogleAsync opens the browser at the authorization page and waits on a local
 * HttpListener for the redirect. It then exchanges the code at the token endpoint, reads the email
 * and saves everything to ApiSettings. GetValidAccessTokenAsync later reads those same settings
 * and refreshes through RequestTokenAsync when the token is near expiry; Disconnect clears them.
 * ApiSettings is the only shared state, so a sign-in must have saved the client ID and secret
 * before any refresh can work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Google sign-in for Search Console: the installed-app OAuth flow. The browser opens Google's
    /// authorization page with a loopback redirect to this machine, the returned code is exchanged
    /// for tokens, and the user's email is read. Tokens, expiry and email are kept in ApiSettings
    /// (GscAccessToken, GscRefreshToken, GscTokenExpiresUtc, GscUserEmail).
    /// </summary>
    public static class GoogleAuthService
    {
        private const string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenUrl = "https://oauth2.googleapis.com/token";
        private const string UserInfoUrl = "https://openidconnect.googleapis.com/v1/userinfo";
        private const string Scope = "https://www.googleapis.com/auth/webmasters.readonly openid email";

        /// <summary>
        /// One client serves the token, refresh and user-info calls. Its 30-second timeout throws:
        /// RequestTokenAsync turns that into a "Could not reach Google" message, and the email
        /// lookup ignores it.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Callers run Search Console queries side by side; only one of them refreshes the token.
        /// </summary>
        private static readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        public static bool IsAuthenticated => ApiSettings.Instance.HasGscAuth;

        public static string CurrentUserEmail => ApiSettings.Instance.GscUserEmail;

        /// <summary>
        /// Signs in through the browser and stores the tokens and email. The client ID and secret
        /// used are saved too, as refreshing needs them. Waits at most five minutes for the browser.
        /// </summary>
        public static async Task<GoogleAuthResult> LoginWithGoogleAsync(string clientId, string clientSecret)
        {
            // Trimming makes pasted credentials match what is saved and sent; null counts as
            // empty.
            clientId = clientId?.Trim() ?? "";
            clientSecret = clientSecret?.Trim() ?? "";
            if (clientId.Length == 0 || clientSecret.Length == 0)
                return new GoogleAuthResult { Error = "Enter the OAuth client ID and secret of your Google Cloud project first." };

            // Port 0 lets the OS choose a free loopback port. The probe is stopped at once so that
            // HttpListener can take that port for the redirect URI.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string redirectUri = $"http://127.0.0.1:{port}/";
            // A random value that Google sends back unchanged; the callback is accepted only when
            // it matches.
            string state = Guid.NewGuid().ToString("N");

            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();

            // access_type=offline asks for a refresh token, and prompt=consent shows the consent
            // screen again so a refresh token comes back even for an account that granted access
            // before.
            string authUrl = ServiceEndpoints.Resolve(AuthorizeUrl) +
                $"?client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&response_type=code&scope={Uri.EscapeDataString(Scope)}&access_type=offline&prompt=consent&state={state}";
            // UseShellExecute hands the URL to the default browser instead of trying to run it as
            // a program.
            Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });

            var contextTask = listener.GetContextAsync();
            // The wait for the browser is capped at five minutes. On timeout the method returns,
            // and disposing the listener stops it.
            if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(5))).ConfigureAwait(false) != contextTask)
                return new GoogleAuthResult { Error = "No answer from the browser sign-in within five minutes." };

            var context = await contextTask.ConfigureAwait(false);
            string? code = context.Request.QueryString["code"];
            string? error = context.Request.QueryString["error"];
            bool stateOk = context.Request.QueryString["state"] == state;
            // The browser gets this page before the outcome is checked and whatever that outcome
            // is, so the tab never waits for a reply.
            byte[] page = Encoding.UTF8.GetBytes("<html><body>Sign-in finished. You can close this window and return to SEOTool.</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page).ConfigureAwait(false);
            context.Response.Close();

            // Google's own error text, such as access_denied when the user declines, takes
            // precedence over the missing-code message.
            if (!string.IsNullOrEmpty(error)) return new GoogleAuthResult { Error = error };
            // A state mismatch is reported the same way as a missing code.
            if (string.IsNullOrEmpty(code) || !stateOk) return new GoogleAuthResult { Error = "Google returned no authorization code." };

            // The exchange must send the same redirect_uri that was in the authorization URL,
            // which is why redirectUri is reused here.
            var (tokens, tokenError) = await RequestTokenAsync(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code"
            }).ConfigureAwait(false);
            if (tokens == null) return new GoogleAuthResult { Error = tokenError };

            string email = "";
            // The email is optional: any failure of this lookup leaves it empty, and sign-in still
            // succeeds.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoints.Resolve(UserInfoUrl));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Value.AccessToken);
                using var resp = await _http.SendAsync(request).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("email", out var e)) email = e.GetString() ?? "";
            }
            catch { }

            var s = ApiSettings.Instance;
            s.GscClientId = clientId;
            s.GscClientSecret = clientSecret;
            s.GscAccessToken = tokens.Value.AccessToken;
            // An empty refresh_token in the reply keeps the one already stored rather than
            // blanking it.
            s.GscRefreshToken = string.IsNullOrEmpty(tokens.Value.RefreshToken) ? s.GscRefreshToken : tokens.Value.RefreshToken;
            s.GscTokenExpiresUtc = tokens.Value.ExpiresUtc;
            s.GscUserEmail = email;
            s.Save();
            return new GoogleAuthResult { Success = true, Email = email };
        }

        /// <summary>
        /// Forgets the tokens and the email.
        /// </summary>
        public static void Disconnect()
        {
            var s = ApiSettings.Instance;
            // Only the tokens, expiry and email are cleared; the client ID and secret stay. A
            // MinValue expiry makes any stored token count as expired.
            s.GscAccessToken = "";
            s.GscRefreshToken = "";
            s.GscTokenExpiresUtc = DateTime.MinValue;
            s.GscUserEmail = "";
            s.Save();
        }

        /// <summary>
        /// The stored access token while it has more than a minute left, else a refreshed one.
        /// "" when not signed in or when the refresh is refused.
        /// </summary>
        public static async Task<string> GetValidAccessTokenAsync()
        {
            // The lock also covers the expiry check. A caller that waited while another refreshed
            // therefore finds the new token in settings and returns it without a second refresh.
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var s = ApiSettings.Instance;
                // A one-minute margin applies: a token with 30 seconds left is refreshed now, so
                // it cannot lapse during the request that uses it.
                if (!string.IsNullOrEmpty(s.GscAccessToken) && s.GscTokenExpiresUtc > DateTime.UtcNow.AddMinutes(1))
                    return s.GscAccessToken;
                if (string.IsNullOrEmpty(s.GscRefreshToken)) return "";

                var (tokens, _) = await RequestTokenAsync(new Dictionary<string, string>
                {
                    ["refresh_token"] = s.GscRefreshToken,
                    ["client_id"] = s.GscClientId,
                    ["client_secret"] = s.GscClientSecret,
                    ["grant_type"] = "refresh_token"
                }).ConfigureAwait(false);
                // On a refused refresh the error text is dropped, the stored tokens stay as they
                // were, and the caller gets "".
                if (tokens == null) return "";

                s.GscAccessToken = tokens.Value.AccessToken;
                s.GscTokenExpiresUtc = tokens.Value.ExpiresUtc;
                // As at sign-in, the stored refresh token is replaced only when the reply carries
                // a new one.
                if (!string.IsNullOrEmpty(tokens.Value.RefreshToken)) s.GscRefreshToken = tokens.Value.RefreshToken;
                s.Save();
                return s.GscAccessToken;
            }
            finally
            {
                // Releasing in finally keeps a thrown exception from leaving the lock held and
                // blocking every later caller.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Posts to the token endpoint. Gives the tokens, or null and Google's error text.
        /// </summary>
        private static async Task<((string AccessToken, string RefreshToken, DateTime ExpiresUtc)?, string)> RequestTokenAsync(Dictionary<string, string> form)
        {
            try
            {
                // The token endpoint takes a form-encoded POST for both the code exchange and the
                // refresh grant.
                using var resp = await _http.PostAsync(ServiceEndpoints.Resolve(TokenUrl), new FormUrlEncodedContent(form)).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = doc.RootElement;
                // A success status without access_token is treated as a refusal too.
                if (!resp.IsSuccessStatusCode || !root.TryGetProperty("access_token", out var access))
                {
                    // Message precedence: error_description, then error, then the status code, for
                    // example "HTTP 400" when the body has neither field.
                    string msg = root.TryGetProperty("error_description", out var d) ? d.GetString() ?? ""
                               : root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : $"HTTP {(int)resp.StatusCode}";
                    return (null, $"Token request refused: {msg}");
                }
                // Without expires_in the token is assumed to last an hour. The expiry is stored as
                // an absolute UTC time: expires_in 3599 read now becomes now plus 3599 seconds.
                int expiresIn = root.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 3600;
                string refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? "" : "";
                return ((access.GetString() ?? "", refresh, DateTime.UtcNow.AddSeconds(expiresIn)), "");
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and a body that is not JSON all end here with the
                // exception's message.
                return (null, $"Could not reach Google: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Outcome of a Google sign-in: the account's email on success, else the error text.
    /// </summary>
    public class GoogleAuthResult
    {
        public bool Success { get; set; }
        public string Email { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
