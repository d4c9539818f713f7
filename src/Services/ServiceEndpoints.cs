using System;

namespace SEOTool.Services
{
    /// <summary>
    /// Where the outside web services are reached. When the SEOTOOL_SERVICE_BASE_URL environment
    /// variable is set (for example http://127.0.0.1:5199), every outside address goes to it
    /// instead, keeping the original host as the first path segment:
    /// https://host/path?q becomes {setting}/host/path?q. When it is not set, nothing changes.
    /// </summary>
    public static class ServiceEndpoints
    {
        public const string OverrideVariable = "SEOTOOL_SERVICE_BASE_URL";

        public static string Resolve(string url)
        {
            string? baseUrl = Environment.GetEnvironmentVariable(OverrideVariable);
            int schemeEnd = url?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            if (string.IsNullOrWhiteSpace(baseUrl) || schemeEnd < 0) return url!;
            return baseUrl.TrimEnd('/') + "/" + url!.Substring(schemeEnd + 3);
        }
    }
}
