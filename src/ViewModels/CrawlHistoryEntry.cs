/*
 * Holds the summary figures of one past crawl session for display. DurationDisplay formats the
 * seconds with one decimal, so 12.345 shows as "12.3s".
 */
using System;

namespace SEOTool.ViewModels
{
    public class CrawlHistoryEntry
    {
        public int SessionId { get; set; }
        public int ProjectId { get; set; }
        public string Url { get; set; } = "";
        public DateTime Date { get; set; }
        public int TotalPages { get; set; }
        public int OverallScore { get; set; }
        public int CriticalIssues { get; set; }
        public int WarningIssues { get; set; }
        public double DurationSeconds { get; set; }
        public string DurationDisplay => $"{DurationSeconds:F1}s";
    }
}
