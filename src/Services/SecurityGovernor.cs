/*
 * Decides whether a URL may be fetched, returning false with a readable reason at the first check
 * that fails. Checks run in order: non-blank, absolute URI, and http or https scheme. Then, unless
 * the process-wide dev-mode switch is on, it rejects named loopback and metadata hosts, and
 * finally tests the host's IP addresses, parsed directly or resolved through DNS, against private
 * and loopback ranges.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SEOTool.Services
{
    public static class SecurityGovernor
    {
        /// <summary>
        /// Allows crawling of localhost and local dev environments.
        /// Disabled by default for production safety (SSRF protection).
        /// </summary>
        public static bool AllowLocalhostDevMode { get; set; } = false;

        /// <summary>
        /// Every path sets reason, which stays empty on success. The scheme check runs before the
        /// dev-mode bypass, so dev mode still refuses schemes other than http and https.
        /// </summary>
        public static bool IsSafeUrl(string url, out string reason)
        {
            reason = "";
            if (string.IsNullOrWhiteSpace(url))
            {
                reason = "URL cannot be empty.";
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                reason = "Malformed URL format.";
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                reason = $"Protocol '{uri.Scheme}' is prohibited for security.";
                return false;
            }

            if (AllowLocalhostDevMode)
                return true;

            // The host is lowercased before comparison, so "LOCALHOST" and any subdomain of
            // ".localhost" are both caught.
            var host = uri.Host.Trim().ToLowerInvariant();

            // Block common localhost aliases
            if (host == "localhost" || host.EndsWith(".localhost") || host == "loopback")
            {
                reason = "SSRF Protection: Localhost crawling is prohibited in Public Crawl mode.";
                return false;
            }

            // Block cloud metadata endpoints (AWS/GCP/Azure)
            if (host == "169.254.169.254" || host == "metadata.google.internal")
            {
                reason = "SSRF Protection: Cloud metadata endpoints are strictly blocked.";
                return false;
            }

            try
            {
                if (IPAddress.TryParse(host, out var directIp))
                {
                    if (IsPrivateOrLoopbackIp(directIp))
                    {
                        reason = $"SSRF Protection: Access to private IP address {directIp} is blocked.";
                        return false;
                    }
                }
                else
                {
                    // Every resolved address must pass, so one private address among several
                    // rejects the host. A failed lookup throws and lands in the catch below.
                    foreach (var ip in Dns.GetHostAddresses(host))
                    {
                        if (IsPrivateOrLoopbackIp(ip))
                        {
                            reason = $"SSRF Protection: Host '{host}' resolves to private address {ip}, which is prohibited.";
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The host could not be checked, so it is not treated as safe
                reason = $"SSRF Protection: Host '{host}' could not be verified.";
                return false;
            }

            return true;
        }

        private static bool IsPrivateOrLoopbackIp(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();

            if (IPAddress.IsLoopback(ip))
                return true;

            if (ip.AddressFamily == AddressFamily.InterNetwork) // IPv4
            {
                byte[] bytes = ip.GetAddressBytes();
                // 10.0.0.0/8
                if (bytes[0] == 10) return true;
                // 172.16.0.0/12
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                // 192.168.0.0/16
                if (bytes[0] == 192 && bytes[1] == 168) return true;
                // 169.254.0.0/16 (link-local)
                if (bytes[0] == 169 && bytes[1] == 254) return true;
                // 0.0.0.0
                if (bytes[0] == 0) return true;
            }
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6) // IPv6
            {
                if (ip.Equals(IPAddress.IPv6Loopback) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                    return true;
                // fc00::/7 (unique local addresses in IPv6)
                byte[] bytes = ip.GetAddressBytes();
                // Masking with 0xFE keeps the top seven bits, so first bytes 0xFC and 0xFD both
                // match fc00::/7. For example, fd12:: gives 0xFD & 0xFE = 0xFC.
                if ((bytes[0] & 0xFE) == 0xFC) return true;
            }

            return false;
        }
    }
}
