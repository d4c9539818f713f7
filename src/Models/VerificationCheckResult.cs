/*
 * Records the outcome of rechecking one URL for one issue code, with its HTTP status, message and
 * evidence text. CheckedAt defaults to the object's creation time in UTC.
 */
using System;

namespace SEOTool.Models
{
    public class VerificationCheckResult
    {
        public string Url { get; set; } = "";
        public string IssueCode { get; set; } = "";
        public string IssueName { get; set; } = "";
        public bool IsResolved { get; set; }
        public string Message { get; set; } = "";
        public int StatusCode { get; set; }
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
        public string Evidence { get; set; } = "";
    }
}
