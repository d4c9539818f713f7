/*
 * Holds one page's Core Web Vitals timings plus its payload and request counts, and derives
 * everything else when read. Each metric gets a three-level rating from fixed thresholds. Each
 * rating then gives a badge colour, and sizes and timings become display strings. OverallStatus
 * combines only the LCP, CLS and TTFB ratings. SitePerformanceSummary holds site-wide averages and
 * page lists, and derives its pass rate and display strings the same way. Nothing is cached, so
 * changing a stored property changes every derived value on the next read.
 */
using System.Collections.Generic;

namespace SEOTool.Models
{
    public enum MetricRating { Good, NeedsImprovement, Poor }

    public class CoreWebVitalsResult
    {
        public string Url { get; set; } = "";
        public double TtfbMs { get; set; }
        public double FcpSec { get; set; }
        public double LcpSec { get; set; }
        public double ClsScore { get; set; }
        public int PerformanceScore { get; set; } // 0-100

        /// <summary>
        /// Each upper bound is inclusive. For example, 800 ms is Good, 800.1 ms is
        /// NeedsImprovement, and anything above 1800 ms is Poor. The three ratings below follow the
        /// same pattern.
        /// </summary>
        public MetricRating TtfbRating => TtfbMs <= 800 ? MetricRating.Good : TtfbMs <= 1800 ? MetricRating.NeedsImprovement : MetricRating.Poor;
        public MetricRating FcpRating => FcpSec <= 1.8 ? MetricRating.Good : FcpSec <= 3.0 ? MetricRating.NeedsImprovement : MetricRating.Poor;
        public MetricRating LcpRating => LcpSec <= 2.5 ? MetricRating.Good : LcpSec <= 4.0 ? MetricRating.NeedsImprovement : MetricRating.Poor;
        /// <summary>
        /// For example, 0.10 rates Good, 0.25 rates NeedsImprovement and 0.26 rates Poor.
        /// </summary>
        public MetricRating ClsRating => ClsScore <= 0.10 ? MetricRating.Good : ClsScore <= 0.25 ? MetricRating.NeedsImprovement : MetricRating.Poor;

        /// <summary>
        /// Only a Poor LCP or a Poor CLS fails the page. A non-Good TTFB can only lower the result
        /// to a warning, and FCP is ignored. For example, LCP 2.0 s, CLS 0.05 and TTFB 900 ms give
        /// "Needs Improvement".
        /// </summary>
        public string OverallStatus => (LcpRating == MetricRating.Poor || ClsRating == MetricRating.Poor) 
            ? "❌ Failed (Poor Vitals Detected)" 
            : (LcpRating != MetricRating.Good || ClsRating != MetricRating.Good || TtfbRating != MetricRating.Good)
                ? "⚠️ Needs Improvement" 
                : "✅ Passed (All Vitals Good)";

        public string TtfbDisplay => $"{TtfbMs:F0} ms";
        public string FcpDisplay => $"{FcpSec:F2} s";
        public string LcpDisplay => $"{LcpSec:F2} s";
        public string ClsDisplay => $"{ClsScore:F3}";

        public string TtfbBadgeColor => RatingColor(TtfbRating);
        public string FcpBadgeColor => RatingColor(FcpRating);
        public string LcpBadgeColor => RatingColor(LcpRating);
        public string ClsBadgeColor => RatingColor(ClsRating);

        public long HtmlSizeBytes { get; set; }
        public long CssSizeBytes { get; set; }
        public long JsSizeBytes { get; set; }
        public long ImageSizeBytes { get; set; }
        public long TotalPayloadBytes { get; set; }

        public string HtmlSizeDisplay => FormatBytes(HtmlSizeBytes);
        public string CssSizeDisplay => FormatBytes(CssSizeBytes);
        public string JsSizeDisplay => FormatBytes(JsSizeBytes);
        public string ImageSizeDisplay => FormatBytes(ImageSizeBytes);
        public string TotalPayloadDisplay => FormatBytes(TotalPayloadBytes);

        public int TotalRequests { get; set; }
        public int RenderBlockingCount { get; set; }
        public int UncompressedCount { get; set; }
        public int UnsizedImagesCount { get; set; }

        public List<PerformanceDiagnosticItem> Diagnostics { get; set; } = new List<PerformanceDiagnosticItem>();

        /// <summary>
        /// The comparison is strictly greater than 2,097,152 bytes, so a payload of exactly 2 MB
        /// stays within budget.
        /// </summary>
        public bool IsPayloadBudgetExceeded => TotalPayloadBytes > 2 * 1024 * 1024; // 2 MB
        public bool IsRequestBudgetExceeded => TotalRequests > 50;

        /// <summary>
        /// Every value other than Good or NeedsImprovement falls to the default arm. That includes
        /// Poor and any out-of-range cast.
        /// </summary>
        private static string RatingColor(MetricRating r) => r switch
        {
            MetricRating.Good => "#16A34A",
            MetricRating.NeedsImprovement => "#D97706",
            _ => "#DC2626"
        };

        /// <summary>
        /// Uses binary units. For example, 1536 gives "1.5 KB" and 1048576 gives "1.00 MB".
        /// Negative input takes the first branch, so -5 gives "-5 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F2} MB";
        }
    }

    public class PerformanceDiagnosticItem
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "Assets";
        public string Severity { get; set; } = "Notice";
        public bool Passed { get; set; }
        public string MetricAffected { get; set; } = "LCP";
        public string SavingsDisplay { get; set; } = "";
        public string Recommendation { get; set; } = "";
    }

    public class SitePerformanceSummary
    {
        public int TotalPages { get; set; }
        public double AverageTtfbMs { get; set; }
        public double AverageFcpSec { get; set; }
        public double AverageLcpSec { get; set; }
        public double AverageCls { get; set; }
        public double AverageLoadTimeSec { get; set; }
        public double TotalSiteWeightMb { get; set; }
        public int TotalRequests { get; set; }

        public int PagesPassingVitals { get; set; }
        /// <summary>
        /// The guard avoids division by zero when no pages exist. For example, 7 passing of 8 gives
        /// 87.5. The result is not clamped to 100.
        /// </summary>
        public double VitalsPassRate => TotalPages > 0 ? (PagesPassingVitals * 100.0 / TotalPages) : 0;

        public List<SiteAuditResult> SlowestPages { get; set; } = new List<SiteAuditResult>();
        public List<SiteAuditResult> HeaviestPages { get; set; } = new List<SiteAuditResult>();
        public List<SiteAuditResult> PoorClsPages { get; set; } = new List<SiteAuditResult>();

        public string AverageTtfbDisplay => $"{AverageTtfbMs:F0} ms";
        public string AverageFcpDisplay => $"{AverageFcpSec:F2} s";
        public string AverageLcpDisplay => $"{AverageLcpSec:F2} s";
        public string AverageClsDisplay => $"{AverageCls:F3}";
        public string VitalsPassRateDisplay => $"{VitalsPassRate:F1}%";
    }
}
