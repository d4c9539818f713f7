using System.Collections.Generic;

namespace SEOTool.Models
{
    /// <summary>
    /// The Sitemap Generator's options, bound by its view.
    /// </summary>
    public class SitemapGenOptions
    {
        /// <summary>
        /// The crawl stops once this many pages have been fetched.
        /// </summary>
        public int MaxPages { get; set; } = 500;
        public bool RespectRobotsTxt { get; set; } = true;
        /// <summary>
        /// Adds each page's images as image:image entries.
        /// </summary>
        public bool IncludeImages { get; set; } = true;
        /// <summary>
        /// The changefreq written for every URL; empty leaves it out.
        /// </summary>
        public string ChangeFrequency { get; set; } = "weekly";
    }

    /// <summary>
    /// A generated sitemap in its three forms, with the pages it holds and those it left out.
    /// </summary>
    public class SitemapGenResult
    {
        public string XmlContent { get; set; } = "";
        public string TxtContent { get; set; } = "";
        public string HtmlContent { get; set; } = "";
        public List<SitemapUrlEntry> IncludedEntries { get; set; } = new();
        public List<SitemapExcludedEntry> ExcludedEntries { get; set; } = new();
        public int TotalIncluded => IncludedEntries.Count;
        public int TotalExcluded => ExcludedEntries.Count;
        public int TotalImages { get; set; }
        public double DurationSeconds { get; set; }
        public bool IsLocalhost { get; set; }
    }

    public class SitemapUrlEntry
    {
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public string LastModified { get; set; } = "";
        public List<string> ImageUrls { get; set; } = new();
    }

    public class SitemapExcludedEntry
    {
        public string Url { get; set; } = "";
        public string Reason { get; set; } = "";
    }
}
