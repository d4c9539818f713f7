using System;
using System.Collections.Generic;

namespace SEOTool.Models
{
    /// <summary>
    /// Developer Report Model — developer-focused implementation guide grouped by domain.
    /// Distinct from Executive Summary: zero marketing fluff, zero PageSpeed scores, zero donut charts.
    /// </summary>
    public class DeveloperReportModel
    {
        public string ProjectName { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// The counts are plain settable values, not recomputed from AllTasks, so whoever fills
        /// this model keeps them in step.
        /// </summary>
        public int TotalTasks { get; set; }
        public int UrgentCount { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int LowCount { get; set; }
        public int FixedCount { get; set; }
        public int VerifiedCount { get; set; }
        public List<DeveloperDomainGroup> DomainGroups { get; set; } = new();
        public List<IssueTaskItem> AllTasks { get; set; } = new();
    }

    public class DeveloperDomainGroup
    {
        public string DomainName { get; set; } = "";
        /// <summary>
        /// Gear icon is the fallback when a group is created without its own icon.
        /// </summary>
        public string Icon { get; set; } = "⚙️";
        public string Description { get; set; } = "";
        public List<IssueTaskItem> Tasks { get; set; } = new();
    }
}
