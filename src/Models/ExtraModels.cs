/*
 * Plain data holders with no behaviour: one for a competitor domain's metrics and one for a single
 * backlink record. Only Source has an initializer, so every other string starts as null until a
 * caller fills it.
 */
using System;
using System.Runtime.CompilerServices;

namespace SEOTool.Models;

public class CompetitorResult
{
    /// <summary>
    /// Stays "Estimated" unless the code that fills the result sets another source label.
    /// </summary>
    public string Source { get; set; } = "Estimated";
    public string Domain            { get; set; }
    public int    OrganicKeywords   { get; set; }
    public int    Backlinks         { get; set; }
    public int    ReferringDomains  { get; set; }
    public double DomainRating      { get; set; }
    public string TopKeyword        { get; set; }
}

public class BacklinkResult
{
    public string   SourceUrl    { get; set; }
    public string   TargetUrl    { get; set; }
    public int      DomainRating { get; set; }
    public int      UrlRating    { get; set; }
    public string   AnchorText   { get; set; }
    public string   LinkType     { get; set; }   // "dofollow" | "nofollow"
    public DateTime FirstSeen   { get; set; }
    public DateTime LastSeen     { get; set; }
    public string   Status       { get; set; }
}
