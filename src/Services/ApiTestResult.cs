/*
 * Carries the outcome of an API connection test. The success factory always sets Success true with
 * state Connected. The failure factory sets Success false with a state the caller chooses, and
 * leaves AccountDetails null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SEOTool.Models;

namespace SEOTool.Services
{
    public class ApiTestResult
    {
        public bool Success { get; set; }
        public ApiConnectionState State { get; set; }
        public string StatusTitle { get; set; } = "";
        public string Message { get; set; } = "";
        public string? AccountDetails { get; set; }

        public static ApiTestResult CreateSuccess(string title, string message, string? details = null)
        {
            return new ApiTestResult
            {
                Success = true,
                State = ApiConnectionState.Connected,
                StatusTitle = title,
                Message = message,
                AccountDetails = details
            };
        }

        public static ApiTestResult CreateFailure(ApiConnectionState state, string title, string message)
        {
            return new ApiTestResult
            {
                Success = false,
                State = state,
                StatusTitle = title,
                Message = message
            };
        }
    }

    /// <summary>
    /// CreateSuccess always assigns Connected. CreateFailure accepts any of these values, Connected
    /// included, so State alone does not decide Success.
    /// </summary>
    public enum ApiConnectionState { NotConfigured, Connected, AuthenticationFailed, ProviderError, NetworkError, RateLimited }
}
