using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HtmlAgilityPack;
using SEOTool.Models;
using SEOTool.Services.Licensing;

namespace SEOTool.Services
{
    /// <summary>
    /// Proves that the user controls a website: the home page must carry
    /// &lt;meta name="seotool-site-verification" content="{token}"&gt;.
    /// </summary>
    public static class WebsiteOwnershipService
    {
        public const string MetaTagName = "seotool-site-verification";
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The token for a domain on this computer; the same on every start, so a tag once placed
        /// keeps matching.
        /// </summary>
        public static string GenerateVerificationToken(string domain)
        {
            string seed = (domain ?? "").Trim().ToLowerInvariant() + "|" + DeviceFingerprintService.GetDeviceFingerprint();
            return "seotool-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)), 0, 12).ToLowerInvariant();
        }

        /// <summary>
        /// Checks the site at url by the given method; the status's CheckLog tells each step and,
        /// on failure, the reason.
        /// </summary>
        public static async Task<WebsiteVerificationStatus> VerifyOwnershipAsync(int projectId, string url, VerificationMethod method, string token)
        {
            var status = new WebsiteVerificationStatus { ProjectId = projectId, BaseUrl = url, VerificationToken = token, Method = method };
            var log = new StringBuilder();

            string raw = (url ?? "").Trim();
            if (!raw.Contains("://")) raw = "https://" + raw;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri site))
            {
                status.CheckLog = $"'{url}' is not a valid website address.";
                return status;
            }
            if (method != VerificationMethod.MetaTag)
            {
                status.CheckLog = $"Verification by {method} is not available; add the meta tag and verify by MetaTag.";
                return status;
            }

            string home = site.GetLeftPart(UriPartial.Authority) + "/";
            log.AppendLine($"Fetching home page {home}");
            try
            {
                using var response = await _httpClient.GetAsync(home);
                log.AppendLine($"Answered {(int)response.StatusCode} {response.ReasonPhrase}");
                if (!response.IsSuccessStatusCode)
                {
                    log.Append("The home page could not be read, so the meta tag could not be checked.");
                    status.CheckLog = log.ToString();
                    return status;
                }

                var doc = new HtmlDocument();
                doc.LoadHtml(await response.Content.ReadAsStringAsync());
                var contents = (doc.DocumentNode.SelectNodes("//meta[@name]") ?? Enumerable.Empty<HtmlNode>())
                    .Where(m => string.Equals(m.GetAttributeValue("name", "").Trim(), MetaTagName, StringComparison.OrdinalIgnoreCase))
                    .Select(m => m.GetAttributeValue("content", "").Trim())
                    .ToList();

                if (contents.Contains(token))
                {
                    status.IsVerified = true;
                    status.VerifiedAt = DateTime.UtcNow;
                    log.Append($"Found <meta name=\"{MetaTagName}\"> with the verification token.");
                }
                else if (contents.Count > 0)
                {
                    log.Append($"Found <meta name=\"{MetaTagName}\"> but its content '{contents[0]}' is not the verification token '{token}'.");
                }
                else
                {
                    log.Append($"No <meta name=\"{MetaTagName}\" content=\"{token}\"> tag on the home page.");
                }
            }
            catch (Exception ex)
            {
                log.Append("The home page could not be fetched: " + ex.Message);
            }

            status.CheckLog = log.ToString();
            return status;
        }
    }
}
