/*
 * Fetches, caches and evaluates robots.txt rules. GetOrFetchRobotsTxtAsync looks up a host's text
 * first in a process-wide in-memory dictionary, then through DatabaseService, and only then over
 * HTTP. It writes successful downloads back to both caches. ParseRobotsContent turns text into
 * flat per-agent rule rows plus a deduplicated sitemap list. TestUrlAccess re-parses the given
 * text on every call, picks the rows for one agent and resolves the URL against them with
 * PathMatchesRobotsPattern, keeping no state of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services
{
    public static class RobotsTxtService
    {
        /// <summary>
        /// Shared by all calls for the life of the process; hitting the 10-second timeout throws,
        /// and the fetch catches that and returns empty text.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        // Cache robots.txt text per domain host to avoid redundant requests
        private static readonly ConcurrentDictionary<string, string> _hostRobotsCache =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Loads and caches robots.txt text for a given base URL host.
        /// </summary>
        public static async Task<string> GetOrFetchRobotsTxtAsync(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return "";
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri)) return "";

            // The key is the host only, lowercased, so "Example.com" and "example.com" share one
            // entry; scheme and port are not part of it, so the same host on another port reuses
            // whatever was stored first.
            string hostKey = uri.Host.ToLowerInvariant();
            if (_hostRobotsCache.TryGetValue(hostKey, out string? cached))
            {
                return cached;
            }

            // Check persistent DB cache
            string dbCached = await DatabaseService.GetCachedRobotsAsync(hostKey);
            // A blank database entry counts as a miss, so a host saved with empty text is fetched
            // again once its in-memory entry is gone.
            if (!string.IsNullOrWhiteSpace(dbCached))
            {
                _hostRobotsCache[hostKey] = dbCached;
                return dbCached;
            }

            string robotsUrl = $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : $":{uri.Port}")}/robots.txt";
            try
            {
                var response = await _httpClient.GetAsync(robotsUrl);
                // Only a success status is cached; a 404, a 5xx, a timeout or a network error
                // falls through to the empty return without caching, so the next call for that
                // host tries the network again.
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    _hostRobotsCache[hostKey] = content;
                    await DatabaseService.SaveCachedRobotsAsync(hostKey, content);
                    return content;
                }
            }
            catch (Exception)
            {
                // Fallback to no restrictions
            }

            // Callers read empty text as "no restrictions": TestUrlAccess reports every URL as
            // allowed for it.
            return "";
        }

        /// <summary>
        /// Parses robots.txt content into a structured list of directives.
        /// Handles multiple user-agent blocks, comments, and case-insensitivity.
        /// </summary>
        public static (List<RobotsRuleItem> Rules, List<string> Sitemaps) ParseRobotsContent(string content)
        {
            var rules = new List<RobotsRuleItem>();
            var sitemaps = new List<string>();

            if (string.IsNullOrWhiteSpace(content)) return (rules, sitemaps);

            using var reader = new StringReader(content);
            string? line;
            // Until the first User-agent line, rules are attributed to "*", so a file starting
            // with "Disallow: /tmp" yields a "*" row for it.
            var currentUserAgents = new List<string> { "*" };
            // True only while the previous directive line was a User-agent line; it decides
            // whether a new User-agent line joins the current group or starts a fresh one.
            bool afterUserAgent = false;
            int lineCount = 0;

            while ((line = reader.ReadLine()) != null)
            {
                // Counts every physical line, blank and comment lines included, so LineNumber
                // matches the position in the original text.
                lineCount++;
                string cleanLine = line.Trim();

                // Remove trailing comments starting with #
                int commentIndex = cleanLine.IndexOf('#');
                if (commentIndex >= 0)
                {
                    // Everything from the first '#' onward is dropped, including a '#' inside a
                    // path value.
                    cleanLine = cleanLine.Substring(0, commentIndex).Trim();
                }

                if (string.IsNullOrWhiteSpace(cleanLine)) continue;

                int colonIndex = cleanLine.IndexOf(':');
                // Lines with no colon, or starting with one, are skipped entirely and leave
                // afterUserAgent unchanged.
                if (colonIndex > 0)
                {
                    string directive = cleanLine.Substring(0, colonIndex).Trim().ToLowerInvariant();
                    string value = cleanLine.Substring(colonIndex + 1).Trim();

                    switch (directive)
                    {
                        case "user-agent":
                            // Consecutive User-agent lines form one group, and each following rule
                            // is listed once for every agent of that group.
                            if (!afterUserAgent) currentUserAgents = new List<string>();
                            currentUserAgents.Add(value);
                            break;
                        case "allow":
                            rules.AddRange(currentUserAgents.Select(agent => new RobotsRuleItem
                            {
                                UserAgent = agent,
                                Directive = "Allow",
                                Path = value,
                                LineNumber = lineCount
                            }));
                            break;
                        case "disallow":
                            rules.AddRange(currentUserAgents.Select(agent => new RobotsRuleItem
                            {
                                UserAgent = agent,
                                Directive = "Disallow",
                                Path = value,
                                LineNumber = lineCount
                            }));
                            break;
                        // The delay is kept as text in Path; TestUrlAccess parses it as an integer
                        // later.
                        case "crawl-delay":
                            rules.AddRange(currentUserAgents.Select(agent => new RobotsRuleItem
                            {
                                UserAgent = agent,
                                Directive = "Crawl-delay",
                                Path = value,
                                LineNumber = lineCount
                            }));
                            break;
                        case "sitemap":
                            // Sitemaps are global rather than tied to an agent group, and exact
                            // (case-sensitive) duplicates are listed once.
                            if (!sitemaps.Contains(value)) sitemaps.Add(value);
                            break;
                    }
                    // Any directive line other than User-agent, unknown ones included, closes the
                    // group: "User-agent: a", "User-agent: b", "Disallow: /x" gives two rows, and
                    // a later User-agent line starts a new list.
                    afterUserAgent = directive == "user-agent";
                }
            }

            return (rules, sitemaps);
        }

        /// <summary>
        /// Simulates whether a given URL path is allowed to be crawled by a specific user-agent.
        /// Matches standard precedence rules: longest pattern match wins, Allow beats Disallow on ties.
        /// </summary>
        public static RobotsTestResult TestUrlAccess(string url, string userAgent, string robotsContent)
        {
            var result = new RobotsTestResult
            {
                Url = url,
                UserAgent = userAgent
            };

            if (string.IsNullOrWhiteSpace(robotsContent))
            {
                result.IsAllowed = true;
                result.MatchedRule = "No robots.txt (Allowed)";
                result.Reason = "Robots.txt is empty or missing.";
                return result;
            }

            // An unparseable or relative URL is reported as allowed rather than as an error.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                result.IsAllowed = true;
                result.MatchedRule = "Invalid URL";
                result.Reason = "Could not parse target URL path.";
                return result;
            }

            // Matching uses path plus query, e.g. "/search?q=1", without the fragment; the URL's
            // host is not compared with anything.
            string targetPath = uri.PathAndQuery;
            var (rules, _) = ParseRobotsContent(robotsContent);

            // Filter rules matching the user agent (specific or wildcard)
            var applicableRules = rules.FindAll(r => r.UserAgent.Equals(userAgent, StringComparison.OrdinalIgnoreCase));
            // Rows naming the agent (whole name, case-insensitive) replace the wildcard rows
            // entirely; "*" rows are used only when none name it, so a "Googlebot" group holding
            // just a Crawl-delay hides every "*" Disallow.
            if (applicableRules.Count == 0)
            {
                applicableRules = rules.FindAll(r => r.UserAgent == "*");
            }

            // Reached when the text has rules only for other agents, or nothing but sitemaps and
            // unrecognised lines.
            if (applicableRules.Count == 0)
            {
                result.IsAllowed = true;
                result.MatchedRule = "Default Allow";
                result.Reason = "No matching directives found for specified User-Agent.";
                return result;
            }

            // Look for crawl-delay
            var crawlDelayRule = applicableRules.Find(r => r.Directive == "Crawl-delay");
            // Only the first Crawl-delay row counts, and only whole numbers; "0.5" leaves
            // CrawlDelaySeconds unset.
            if (crawlDelayRule != null && int.TryParse(crawlDelayRule.Path, out int delay))
            {
                result.CrawlDelaySeconds = delay;
            }

            // Find best match (longest prefix match wins)
            int longestMatchLength = -1;
            // A longestMatchLength of -1 means nothing has matched yet; the result stays allowed
            // unless some Disallow pattern matches.
            bool isAllowed = true;
            string ruleMatched = "Default Allow";
            string matchedPattern = "";

            foreach (var rule in applicableRules)
            {
                if (rule.Directive != "Allow" && rule.Directive != "Disallow") continue;

                string pattern = rule.Path;
                // An empty value never matches a path; an empty Disallow only relabels ruleMatched
                // while nothing has matched, and isAllowed stays true.
                if (string.IsNullOrEmpty(pattern))
                {
                    // Empty disallow: allows all
                    if (rule.Directive == "Disallow" && longestMatchLength < 0)
                    {
                        isAllowed = true;
                        ruleMatched = "Disallow: (Empty = Allow)";
                    }
                    continue;
                }

                if (PathMatchesRobotsPattern(targetPath, pattern))
                {
                    // Length is the raw pattern length, '*' and '$' included. For "/private/page",
                    // "Disallow: /private" (8) beats "Allow: /" (1), so it is blocked; adding
                    // "Allow: /private" (8) ties and Allow wins, while among equal Disallows the
                    // first listed stays.
                    int currentLength = pattern.Length;
                    if (currentLength > longestMatchLength || (currentLength == longestMatchLength && rule.Directive == "Allow"))
                    {
                        longestMatchLength = currentLength;
                        isAllowed = (rule.Directive == "Allow");
                        ruleMatched = $"{rule.Directive}: {pattern} (Line {rule.LineNumber})";
                        matchedPattern = pattern;
                    }
                }
            }

            result.IsAllowed = isAllowed;
            result.MatchedRule = ruleMatched;
            if (isAllowed)
            {
                // A longestMatchLength of zero or more here means an Allow pattern won; otherwise
                // no pattern matched at all.
                result.Reason = longestMatchLength >= 0
                    ? $"Explicitly allowed by pattern '{matchedPattern}'"
                    : "Allowed by default (no disallow matched)";
            }
            else
            {
                result.Reason = $"Blocked by disallow pattern '{matchedPattern}'";
            }

            return result;
        }

        /// <summary>
        /// Converts standard robots.txt wildcard patterns (*, $) into regex match.
        /// </summary>
        private static bool PathMatchesRobotsPattern(string path, string pattern)
        {
            try
            {
                // Regex.Escape turns '*' into "\*", which becomes ".*"; the leading "^" anchors at
                // the start, so a pattern without '$' is a prefix match.
                string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*");
                if (pattern.EndsWith("$"))
                {
                    regexPattern = regexPattern.Substring(0, regexPattern.Length - 2) + "$";
                }

                // This regex comparison is case-sensitive.
                return System.Text.RegularExpressions.Regex.IsMatch(path, regexPattern);
            }
            catch
            {
                // Plain case-insensitive prefix comparison, used only when building or running the
                // regex throws.
                return path.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
