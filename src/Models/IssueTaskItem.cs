/*
 * Represents one audit issue as a trackable task. It combines fixed issue data from the audit,
 * editable workflow fields that notify bound views only on a real change, and display strings
 * derived from them. Changing Status also raises notifications for the badge, the colour and the
 * resolved flag, so a bound row redraws as one. UpdatedAt likewise refreshes its display text. The
 * plain auto-properties raise nothing, so changing Priority or AffectedCount after binding does
 * not refresh PriorityDisplay, PriorityColor or AffectedDisplay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SEOTool.Models
{
    public class IssueTaskItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public int Id { get; set; }
        public int SessionId { get; set; }
        public string IssueCode { get; set; } = "";
        public string IssueName { get; set; } = "";
        public string Category { get; set; } = "Technical SEO";
        public string Severity { get; set; } = "Notice";
        public int AffectedCount { get; set; }
        public double CoveragePercent { get; set; }
        public int Impact { get; set; } = 50;
        public int Priority { get; set; } = 50;
        public List<string> AffectedUrls { get; set; } = new List<string>();
        public string WhyItMatters { get; set; } = "";
        public string Recommendation { get; set; } = "";
        public string ImplementationArea { get; set; } = "Frontend";

        private string _status = "New";
        public string Status
        {
            get => _status;
            // The equality check suppresses redundant notifications. Any status string not listed
            // in the switches below shows as New in grey, although IsResolved still reads the raw
            // value.
            set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusBadge)); OnPropertyChanged(nameof(IsResolved)); OnPropertyChanged(nameof(StatusColor)); } }
        }

        private string _assignedTo = "Unassigned";
        public string AssignedTo
        {
            get => _assignedTo;
            // Like the other editable fields, it notifies only when the value actually differs, so
            // assigning the same text twice raises one event.
            set { if (_assignedTo != value) { _assignedTo = value; OnPropertyChanged(nameof(AssignedTo)); } }
        }

        private string _notes = "";
        public string Notes
        {
            get => _notes;
            set { if (_notes != value) { _notes = value; OnPropertyChanged(nameof(Notes)); } }
        }

        private string _verificationEvidence = "";
        public string VerificationEvidence
        {
            get => _verificationEvidence;
            set { if (_verificationEvidence != value) { _verificationEvidence = value; OnPropertyChanged(nameof(VerificationEvidence)); } }
        }

        private DateTime? _updatedAt;
        public DateTime? UpdatedAt
        {
            get => _updatedAt;
            // Compares nullable values, so setting null over null stays silent, while setting a
            // time where there was none refreshes UpdatedAtDisplay.
            set { if (_updatedAt != value) { _updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); OnPropertyChanged(nameof(UpdatedAtDisplay)); } }
        }

        public string VerificationRule { get; set; } = "";

        // Computed / Display properties
        public string PriorityDisplay => Priority >= 80 ? "🔥 Urgent" : (Priority >= 60 ? "⚡ High" : (Priority >= 40 ? "🔷 Medium" : "⚪ Low"));
        /// <summary>
        /// Uses the same thresholds as PriorityDisplay: 80 and above, 60–79, 40–59, below 40.
        /// Example: the default Priority of 50 falls in the 40 band, giving Medium and blue.
        /// </summary>
        public string PriorityColor => Priority >= 80 ? "#DC2626" : (Priority >= 60 ? "#D97706" : (Priority >= 40 ? "#2563EB" : "#64748B"));

        /// <summary>
        /// Matches status strings exactly and case-sensitively, so "verified" in lower case shows
        /// as New.
        /// </summary>
        public string StatusBadge => Status switch
        {
            "Verified"     => "✅ Verified",
            "Fixed"        => "🛠️ Fixed",
            "In Progress"  => "⏳ In Progress",
            "Planned"      => "📋 Planned",
            "Waiting"      => "⏸️ Waiting",
            "Verifying"    => "🔍 Verifying",
            "Reopened"     => "⚠️ Reopened",
            _              => "🆕 New"
        };

        public string StatusColor => Status switch
        {
            "Verified"     => "#16A34A",
            "Fixed"        => "#2563EB",
            "In Progress"  => "#D97706",
            "Planned"      => "#6366F1",
            "Waiting"      => "#8B5CF6",
            "Verifying"    => "#0284C7",
            "Reopened"     => "#DC2626",
            _              => "#64748B"
        };

        /// <summary>
        /// Fixed counts as resolved as well as Verified, while Verifying and Reopened do not.
        /// </summary>
        public bool IsResolved => Status == "Verified" || Status == "Fixed";

        /// <summary>
        /// Converts to local time before formatting, so 08:30 UTC shows as 14:00 on a UTC+5:30
        /// machine. A value of unspecified kind is treated as UTC by ToLocalTime.
        /// </summary>
        public string UpdatedAtDisplay => UpdatedAt.HasValue 
            ? UpdatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") 
            : "—";

        /// <summary>
        /// Example: 12 URLs at 3.456 gives "12 URLs (3.5%)". CoveragePercent is printed as it
        /// stands, so a 0–1 fraction such as 0.5 would read "0.5%".
        /// </summary>
        public string AffectedDisplay => $"{AffectedCount} URLs ({CoveragePercent:F1}%)";

        /// <summary>
        /// Gives an empty string rather than null when the list is empty. If AffectedUrls is set to
        /// null, reading this throws.
        /// </summary>
        public string FirstAffectedUrl => AffectedUrls.Count > 0 ? AffectedUrls[0] : "";
    }
}
