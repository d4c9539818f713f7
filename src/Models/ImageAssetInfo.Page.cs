namespace SEOTool.Models
{
    /// <summary>
    /// One entry per image found on a page; PageFacts.ImageAssets holds the list for that page.
    /// </summary>
    public class ImageAssetInfo
    {
        public string Src { get; set; } = "";
        public string OriginalFileName { get; set; } = "";
        public bool IsMissingAlt { get; set; }
        public bool IsNotWebP { get; set; }
        public bool HasDimensions { get; set; }
        public bool IsLazyLoaded { get; set; }
        public bool IsDecorative { get; set; }
        public string DecorativeReason { get; set; } = "";
        public long FileSizeBytes { get; set; }
    }
}
