/*
 * Holds data shapes for search-console and Bing query results, each with display-only properties
 * that format the stored numbers for UI binding. GscSiteProperty tells domain properties from
 * URL-prefix ones by the "sc-domain:" prefix. GscSearchRow, SearchOpportunity and
 * GscOverviewSummary store CTR as a fraction and show it as a percentage. BingQueryItem derives
 * its CTR from clicks and impressions instead. Nothing here validates, clamps or aggregates
 * values.
 */
using System;
using System.Collections.Generic;

namespace SEOTool.Models
{
    public class GscSiteProperty
    {
        public string SiteUrl { get; set; } = "";
        public string PermissionLevel { get; set; } = "siteOwner";
        /// <summary>
        /// "sc-domain:example.com" shows as "🌐 example.com (Domain)". Replace removes every
        /// occurrence of the prefix text, not only the leading one.
        /// </summary>
        public string DisplayName => SiteUrl.StartsWith("sc-domain:") 
            ? $"🌐 {SiteUrl.Replace("sc-domain:", "")} (Domain)" 
            : $"🔗 {SiteUrl} (URL prefix)";
        
        /// <summary>
        /// Returning DisplayName lets list controls that render items through ToString show the
        /// friendly label.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class GscSearchRow
    {
        public string Query { get; set; } = "";
        public string Page { get; set; } = "";
        public int Clicks { get; set; }
        public int Impressions { get; set; }
        /// <summary>
        /// Stored as a fraction, so 0.125 shows as "12.5%" through CtrDisplay.
        /// </summary>
        public double Ctr { get; set; } // 0.0 - 1.0
        public double Position { get; set; }
        public string CtrDisplay => $"{Ctr * 100.0:F1}%";
        public string PositionDisplay => $"{Position:F1}";
        public string QueryDisplay => string.IsNullOrEmpty(Query) ? "(All Queries)" : Query;
        public string PageDisplay => string.IsNullOrEmpty(Page) ? "(All Pages)" : Page;
    }

    public enum SearchOpportunityType
    {
        StrikeDistance,    // Position 8-20
        LowCtrTitleMeta,   // Position < 7 but CTR is far below organic benchmark
        HighTrafficDefect, // Position < 5 but High Impressions
        Cannibalization    // Multiple pages ranked for the same query
    }

    public class SearchOpportunity
    {
        /// <summary>
        /// Each instance gets a fresh 32-hex-digit GUID with no hyphens, so two opportunities built
        /// from the same data still differ by Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public SearchOpportunityType Type { get; set; }
        public string Title { get; set; } = "";
        public string TargetQuery { get; set; } = "";
        public string TargetUrl { get; set; } = "";
        public int Impressions { get; set; }
        public int Clicks { get; set; }
        public double CurrentCtr { get; set; }
        public double CurrentPosition { get; set; }
        public string Recommendation { get; set; } = "";
        /// <summary>
        /// The default of 50 sits in the 1-100 range noted beside it, but no code here keeps
        /// assigned values inside that range.
        /// </summary>
        public int PriorityScore { get; set; } = 50; // 1-100
        public int EstimatedTrafficGain { get; set; }

        /// <summary>
        /// The discard arm is reached only by values outside the four named members, such as a cast
        /// integer.
        /// </summary>
        public string TypeBadge => Type switch
        {
            SearchOpportunityType.StrikeDistance => "🎯 Page 2 Strike",
            SearchOpportunityType.LowCtrTitleMeta => "⚡ Low CTR Fix",
            SearchOpportunityType.Cannibalization => "⚔️ Cannibalization",
            SearchOpportunityType.HighTrafficDefect => "🚨 Revenue Risk",
            _ => "💡 Opportunity"
        };

        public string TypeColor => Type switch
        {
            SearchOpportunityType.StrikeDistance => "#2563EB", // Blue
            SearchOpportunityType.LowCtrTitleMeta => "#D97706", // Amber
            SearchOpportunityType.Cannibalization => "#DC2626", // Red
            SearchOpportunityType.HighTrafficDefect => "#7C3AED", // Purple
            _ => "#16A34A" // Green
        };

        public string CtrDisplay => $"{CurrentCtr * 100.0:F1}%";
        public string PositionDisplay => $"{CurrentPosition:F1}";
        /// <summary>
        /// N0 rounds to a whole number with culture-dependent group separators, so 12500 gives
        /// "+12,500 clicks/mo" under an English culture.
        /// </summary>
        public string EstimatedGainDisplay => $"+{EstimatedTrafficGain:N0} clicks/mo";
    }

    public class GscDailyMetric
    {
        public string DateString { get; set; } = "";
        public DateTime Date { get; set; }
        /// <summary>
        /// Uses only Date, not DateString, so a metric whose Date was never set shows "1/1".
        /// </summary>
        public string DateDisplay => Date.ToString("M/d");
        public int Clicks { get; set; }
        public int Impressions { get; set; }
        public double Ctr { get; set; }
        public double Position { get; set; }
    }

    public class GscOverviewSummary
    {
        public string SiteUrl { get; set; } = "";
        public string DateRangeDisplay { get; set; } = "Last 28 Days";
        public int TotalClicks { get; set; }
        public int TotalImpressions { get; set; }
        public double AverageCtr { get; set; }
        public double AveragePosition { get; set; }
        public int TotalQueriesCount { get; set; }
        public int TotalPagesCount { get; set; }
        public int OpportunityCount { get; set; }

        public List<GscDailyMetric> DailyMetrics { get; set; } = new();
        public string AggregationMethod { get; set; } = "Property-Level Aggregation (Fresh Data Included)";
        public string CompletenessNotice { get; set; } = "Totals reflect site-wide property metrics from Google Search Console. Keyword and page breakdowns exclude queries omitted by Google privacy thresholds.";
        public string SearchType { get; set; } = "Web";
        public DateTime RetrievalTimestamp { get; set; } = DateTime.UtcNow;


        /// <summary>
        /// Both branches at 1,000 and above use one decimal: 12340 gives "12.3K" and 1500 gives
        /// "1.5K". Below 1,000 the value prints whole with separators.
        /// </summary>
        public string ClicksDisplay => TotalClicks >= 10000 ? $"{TotalClicks / 1000.0:F1}K" : (TotalClicks >= 1000 ? $"{TotalClicks / 1000.0:F1}K" : TotalClicks.ToString("N0"));
        /// <summary>
        /// Unlike clicks, impressions drop the decimal from 10,000 up: 45600 gives "46K" while 4560
        /// gives "4.6K".
        /// </summary>
        public string ImpressionsDisplay => TotalImpressions >= 10000 ? $"{TotalImpressions / 1000.0:F0}K" : (TotalImpressions >= 1000 ? $"{TotalImpressions / 1000.0:F1}K" : TotalImpressions.ToString("N0"));
        public string CtrDisplay => $"{AverageCtr * 100.0:F1}%";
        public string PositionDisplay => $"{AveragePosition:F1}";
        
        /// <summary>
        /// These exact forms keep full counts where the abbreviated K forms lose precision.
        /// </summary>
        public string ExactClicksDisplay => $"{TotalClicks:N0} clicks";
        public string ExactImpressionsDisplay => $"{TotalImpressions:N0} impressions";
    }

    public class BingQueryItem
    {
        public string Query { get; set; } = "";
        public int Impressions { get; set; }
        public int Clicks { get; set; }
        public double AvgPosition { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// CTR comes from the counts, and zero impressions is guarded against. For example, 3
        /// clicks over 40 impressions gives "7.5%".
        /// </summary>
        public string CtrDisplay => Impressions > 0 ? $"{((Clicks * 100.0) / Impressions):F1}%" : "0.0%";
        public string PositionDisplay => $"{AvgPosition:F1}";
    }


}
