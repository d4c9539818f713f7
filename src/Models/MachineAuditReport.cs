/*
 * Holds the machine-readable audit result: run metadata, summary counts, a CI/CD quality gate,
 * category scores, optional lab performance averages, the issue list and one row per page. These
 * classes only store values and defaults. Nothing here computes a score or decides whether the
 * gate passes, so whatever fills the report must keep the gate fields consistent with each other.
 */
using System;
using System.Collections.Generic;

namespace SEOTool.Models
{
    /// <summary>
    /// Standardized, machine-readable audit output contract.
    /// Designed for CI/CD pipelines, downstream tooling, and enterprise auditing.
    /// </summary>
    public class MachineAuditReport
    {
        public string ToolName { get; set; } = "SEOTool Master System";
        public string Version { get; set; } = "2.0.0";
        /// <summary>
        /// SchemaVersion defaults to the JSON Schema draft-07 identifier URI, not to a version
        /// number of this contract.
        /// </summary>
        public string SchemaVersion { get; set; } = "http://json-schema.org/draft-07/schema#";
        /// <summary>
        /// Set in UTC when the object is constructed, not when it is serialized.
        /// </summary>
        public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
        public string BaseUrl { get; set; } = "";
        public double DurationSeconds { get; set; }

        public MachineSummary Summary { get; set; } = new();
        public MachineCiCdGate CiCdQualityGate { get; set; } = new();
        public MachineCategoryScores CategoryScores { get; set; } = new();
        /// <summary>
        /// Nullable and left null unless a caller assigns it, so consumers must handle a report
        /// with no performance block.
        /// </summary>
        public MachinePerformanceLab? PerformanceLab { get; set; }
        public List<IssueTaskItem> IssuesAndFixPlans { get; set; } = new();
        public List<MachinePageItem> Pages { get; set; } = new();
    }

    public class MachineSummary
    {
        public int OverallHealthScore { get; set; }
        public int TotalPagesAudited { get; set; }
        public int CriticalIssuesCount { get; set; }
        public int WarningIssuesCount { get; set; }
        public int NoticeIssuesCount { get; set; }
        public int PassedPagesCount { get; set; }
    }

    public class MachineCiCdGate
    {
        /// <summary>
        /// A new gate reads as passing with "PASSED" until a caller records a failure. Passed,
        /// CriticalViolationsFound, GateStatusMessage and FailureReasons must be updated together.
        /// </summary>
        public bool Passed { get; set; } = true;
        public int CriticalViolationsFound { get; set; } = 0;
        /// <summary>
        /// The 80 threshold and the zero-critical flag are stored settings only; no class here
        /// compares them against scores.
        /// </summary>
        public int MinimumScoreRequired { get; set; } = 80;
        public bool ZeroCriticalRequired { get; set; } = true;
        public string GateStatusMessage { get; set; } = "PASSED";
        public List<string> FailureReasons { get; set; } = new();
    }

    public class MachineCategoryScores
    {
        public int TechnicalScore { get; set; }
        public int ContentScore { get; set; }
        public int PerformanceScore { get; set; }
        public int LinkArchitectureScore { get; set; }
        public int SecurityScore { get; set; }
    }

    public class MachinePerformanceLab
    {
        public double AvgTtfbMs { get; set; }
        public double AvgFcpSec { get; set; }
        public double AvgLcpSec { get; set; }
        public double AvgCls { get; set; }
        public int PassRatePercent { get; set; }
        public int PayloadBudgetViolations { get; set; } = 0;
    }

    public class MachinePageItem
    {
        public string Url { get; set; } = "";
        public int StatusCode { get; set; }
        /// <summary>
        /// Severity is a free string; nothing enforces the four values listed beside it.
        /// </summary>
        public string Severity { get; set; } = "OK"; // OK, NOTICE, WARNING, CRITICAL
        public int HealthScore { get; set; }
        public string Title { get; set; } = "";
        public string H1 { get; set; } = "";
        public double LoadTimeSec { get; set; }
        public double TtfbMs { get; set; }
        public string CwvRating { get; set; } = "Good";
        public string Issues { get; set; } = "";
        public bool IsHttps { get; set; }
        public bool InSitemap { get; set; }
    }
}
