/*
 * Holds report-file metadata for display and a robots.txt evaluator. GeneratedReportRecord derives
 * a readable size and an icon from its stored fields. RobotsTxtRules is filled by Parse, which
 * groups lines by User-agent and keeps the groups for the target agent, or the wildcard groups if
 * none name it. Parse compiles each Allow or Disallow path into an anchored regex. IsDisallowed
 * then picks the longest matching pattern, and Allow wins a tie. An instance made with the plain
 * constructor has no rules and allows every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SEOTool.Models
{
    public class GeneratedReportRecord
    {
        public string Title { get; set; } = "";
        public string ReportType { get; set; } = ""; // PDF, HTML, JSON, CSV
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        
        public string FileSizeDisplay
        {
            get
            {
                // Units are binary: 1536 gives "1.5 KB" and 3145728 gives "3.00 MB".
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1048576) return $"{FileSizeBytes / 1024.0:F1} KB";
                return $"{FileSizeBytes / 1048576.0:F2} MB";
            }
        }

        public string Icon
        {
            get
            {
                // Matching is exact and case-sensitive. Any unlisted type, including the empty
                // default, gets the generic icon.
                return ReportType switch
                {
                    "Executive PDF" or "Developer PDF" or "PDF" => "📄",
                    "Executive HTML" or "Developer HTML" or "HTML" => "🌐",
                    "Developer Markdown" or "Markdown" => "📝",
                    "JSON" or "Machine JSON" => "🤖",
                    "CSV" or "CI/CD CSV" => "📋",
                    _ => "📑"
                };
            }
        }
    }

    /// <summary>
    /// Professional site-specific robots.txt parser, path matching evaluator, and conflicts checker.
    /// </summary>
    public class RobotsTxtRules
    {
        /// <summary>
        /// One Allow or Disallow line. Pattern keeps the raw path so that its length can rank
        /// competing matches.
        /// </summary>
        private class Rule
        {
            public string Pattern { get; set; } = "";
            public Regex? Regex { get; set; }
            public bool IsAllow { get; set; }
            /// <summary>
            /// Measures the raw robots path, not the generated regex, so each wildcard counts as
            /// one character.
            /// </summary>
            public int PatternLength => Pattern.Length;
        }

        private readonly List<Rule> _rules = new();

        /// <summary>
        /// Parses robots.txt lines, filtering for the specific user-agent or wildcard (*) rules.
        /// </summary>
        public static RobotsTxtRules Parse(string rawRobots, string targetAgent = "Googlebot")
        {
            var rules = new RobotsTxtRules();
            // Null or whitespace input returns an instance with no rules, which IsDisallowed
            // treats as allowing everything.
            if (string.IsNullOrWhiteSpace(rawRobots)) return rules;

            // Splitting on both \r and \n handles CRLF and LF endings. Blank lines are dropped
            // here, so they never end a group.
            var lines = rawRobots.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var targetRules = new List<List<string>>();
            var wildCardRules = new List<List<string>>();

            // currentGroup receives directive lines and is null under an unrelated agent. runGroup
            // is the shared list for the current run of consecutive User-agent lines.
            List<string>? currentGroup = null;
            List<string> runGroup = new();
            bool prevWasAgent = false;

            foreach (var lineRaw in lines)
            {
                string line = lineRaw.Trim();
                // Remove comments
                int commentIdx = line.IndexOf('#');
                if (commentIdx >= 0) line = line.Substring(0, commentIdx).Trim();
                if (string.IsNullOrEmpty(line)) continue;

                if (Regex.IsMatch(line, @"^User-[Aa]gent\s*:", RegexOptions.IgnoreCase))
                {
                    string agent = Regex.Replace(line, @"^User-[Aa]gent\s*:\s*", "", RegexOptions.IgnoreCase).Trim();
                    bool isTargetMatch = string.Equals(agent, targetAgent, StringComparison.OrdinalIgnoreCase);
                    bool isWildcard = (agent == "*");
                    // A User-agent line opens a new group only if the previous meaningful line was
                    // not also a User-agent line.
                    bool startsGroup = !prevWasAgent;
                    prevWasAgent = true;
                    if (startsGroup) runGroup = new List<string>();

                    if (isTargetMatch || isWildcard)
                    {
                        // A run shares one list, so "User-agent: Googlebot" followed by
                        // "User-agent: *" adds the same group to both lists. The Contains checks
                        // stop one list from holding a group twice.
                        currentGroup = runGroup;
                        // Consecutive User-agent lines share one group; lines before any group
                        // or under other agents are skipped.
                        if (isTargetMatch) { if (!targetRules.Contains(currentGroup)) targetRules.Add(currentGroup); }
                        else if (!wildCardRules.Contains(currentGroup)) wildCardRules.Add(currentGroup);
                    }
                    else
                    {
                        // Only the first agent line of a run clears currentGroup, so a match
                        // earlier in the same run is kept.
                        if (startsGroup) currentGroup = null;
                    }
                }
                else
                {
                    // Any directive ends the agent run. Lines that come before the first matching
                    // agent are dropped because currentGroup is still null.
                    prevWasAgent = false;
                    if (currentGroup != null) currentGroup.Add(line);
                }
            }

            // Priority: Target Agent rules override global wildcard rules
            var effectiveGroups = targetRules.Count > 0 ? targetRules : wildCardRules;
            // Target groups replace the wildcard groups instead of merging with them. If the
            // target agent has any group, rules written only under "*" are ignored.
            foreach (var group in effectiveGroups)
            {
                foreach (var line in group)
                {
                    // Sitemap, Crawl-delay and other directives match neither test and add no
                    // rule.
                    bool isAllow = Regex.IsMatch(line, @"^Allow\s*:", RegexOptions.IgnoreCase);
                    bool isDisallow = Regex.IsMatch(line, @"^Disallow\s*:", RegexOptions.IgnoreCase);

                    if (isAllow || isDisallow)
                    {
                        string path = Regex.Replace(line, @"^(Allow|Disallow)\s*:\s*", "", RegexOptions.IgnoreCase).Trim();
                        if (string.IsNullOrEmpty(path)) continue; // Empty Disallow means allow all

                        try
                        {
                            // Escaping and then reopening the wildcards turns "/private*.pdf$"
                            // into "/private.*\.pdf$". Here "*" becomes ".*" and "$" becomes an
                            // end anchor.
                            string regexPat = Regex.Escape(path).Replace(@"\*", ".*").Replace(@"\$", "$");
                            // The caret makes each rule a prefix match from the start of the path.
                            // Without it, "/admin" would also match "/x/admin".
                            if (!regexPat.StartsWith("^")) regexPat = "^" + regexPat;

                            // IgnoreCase means "/Admin" and "/admin" hit the same rules.
                            var rx = new Regex(regexPat, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                            rules._rules.Add(new Rule { Pattern = path, Regex = rx, IsAllow = isAllow });
                        }
                        catch { }
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// True if the URL or path is blocked by these parsed robots rules.
        /// </summary>
        public bool IsDisallowed(string urlOrPath)
        {
            // With no rules or empty input, every path is allowed.
            if (_rules.Count == 0 || string.IsNullOrEmpty(urlOrPath)) return false;

            string pathAndQuery = urlOrPath;
            // An absolute URL is cut down to its path and query, so the scheme and host play no
            // part. Relative input is used as given.
            if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out var u))
                pathAndQuery = u.PathAndQuery;

            // Adding a leading slash lets "page" match rules anchored at "/".
            if (!pathAndQuery.StartsWith("/")) pathAndQuery = "/" + pathAndQuery;

            // Find all matching rules
            var matches = _rules.Where(r => r.Regex != null && r.Regex.IsMatch(pathAndQuery)).ToList();
            if (matches.Count == 0) return false;

            // Longest matching rule takes priority; Allow vs Disallow ties resolved in favour of Allow
            var bestMatch = matches
                .OrderByDescending(r => r.PatternLength)
                .ThenByDescending(r => r.IsAllow ? 1 : 0)
                .First();

            // Example: with "Disallow: /shop" and "Allow: /shop/sale", the path "/shop/sale/item"
            // matches both. The Allow pattern is longer (10 against 5), so the result is false.
            return !bestMatch.IsAllow; // If disallowed by best rule, return true
        }

        /// <summary>
        /// Counts only rules whose regex was built; a path that failed to compile is silently
        /// skipped.
        /// </summary>
        public bool HasRules => _rules.Count > 0;
        public int RuleCount => _rules.Count;
    }
}
