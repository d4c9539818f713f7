/*
 * Gathers the images an audit found, downloads each one, and shrinks it to the width it was
 * displayed at when the file is wider. Each image is then re-encoded as WebP and stored in a new
 * ZIP under a path taken from its URL. The list comes from the in-memory results, or, when those
 * hold none, from the image records of the first crawl session the database returns for the site.
 * Progress is reported before each image and once at the end. A failure on one image only adds it
 * to the skipped list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SEOTool.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace SEOTool.Services
{
    /// <summary>
    /// Downloads the audit's images, re-encodes each to WebP (scaled down to the width it is
    /// shown at when it is larger) and writes them into a ZIP under their site paths.
    /// </summary>
    public static partial class ImageOptimizationExportService
    {
        /// <summary>
        /// Shared by all downloads; each fetch is limited to 30 seconds, and a timeout skips only
        /// that image.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Writes the ZIP and returns how many images went in and the URLs skipped with why.
        /// When the results carry no images (RunSiteAudit clears them after a crawl), the images
        /// stored by the site's latest crawl are taken instead.
        /// </summary>
        public static async Task<(int Exported, List<string> Skipped)> ExportToZipAsync(IEnumerable<SiteAuditResult> results, string baseUrl, string zipPath, IProgress<ImageExportProgress>? progress)
        {
            // Duplicates by SourceUrl are dropped and the first is kept, so an image used on
            // several pages is downloaded and packed once.
            var images = results.SelectMany(r => r.ImageAssets ?? new List<ImageAssetInfo>())
                .Where(i => !string.IsNullOrWhiteSpace(i.SourceUrl))
                .GroupBy(i => i.SourceUrl).Select(g => g.First()).ToList();
            if (images.Count == 0) images = await LoadStoredImagesAsync(baseUrl).ConfigureAwait(false);

            var skipped = new List<string>();
            int exported = 0;
            // Create mode needs a path where no file exists yet, which is why
            // ExportWithDialogAsync deletes any existing file first.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Entry names already used, compared without regard to case, so two images that
                // map to the same path stay separate entries.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < images.Count; i++)
                {
                    var asset = images[i];
                    // ProcessedCount counts the images handled before this one, so the first
                    // report reads 0 of N.
                    progress?.Report(new ImageExportProgress { ProcessedCount = i, TotalCount = images.Count, CurrentItem = asset.SourceUrl, StatusText = $"Optimising image {i + 1} of {images.Count}..." });
                    try
                    {
                        byte[] original = await _httpClient.GetByteArrayAsync(asset.SourceUrl).ConfigureAwait(false);
                        using var image = Image.Load(original);
                        // The image is only ever shrunk: one narrower than its shown width, or
                        // with no known width, keeps its size. Height 0 keeps the aspect ratio, so
                        // 1600×900 shown at 800 becomes 800×450.
                        if (asset.Width is int shownWidth && shownWidth > 0 && image.Width > shownWidth)
                            image.Mutate(x => x.Resize(shownWidth, 0));

                        // The stored relative path, or one derived from the URL, gets a .webp
                        // extension and forward slashes, the separator ZIP entry names use. For
                        // example, img\logo.png becomes img/logo.webp.
                        string entryName = Path.ChangeExtension(string.IsNullOrWhiteSpace(asset.RelativeOutputPath) ? RelativePath(asset.SourceUrl) : asset.RelativeOutputPath, ".webp").Replace('\\', '/');
                        // On a name clash a counter from 2 is appended to the current name. A
                        // second img/logo.webp becomes img/logo_2.webp, and a third tries
                        // img/logo_2.webp, finds it taken and ends as img/logo_2_3.webp.
                        for (int n = 2; !used.Add(entryName); n++) entryName = Path.ChangeExtension(entryName, null) + $"_{n}.webp";

                        // Entries are stored without compression because WebP data is already
                        // compressed.
                        using var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression).Open();
                        image.SaveAsWebp(entry, new WebpEncoder { Quality = 80 });
                        exported++;
                    }
                    catch (Exception ex)
                    {
                        skipped.Add($"{asset.SourceUrl}: {ex.Message}");
                    }
                }
            }

            progress?.Report(new ImageExportProgress
            {
                ProcessedCount = images.Count,
                TotalCount = images.Count,
                StatusText = skipped.Count == 0 ? $"Exported {exported} WebP images." : $"Exported {exported} WebP images; skipped {skipped.Count}: {string.Join("; ", skipped)}"
            });
            return (exported, skipped);
        }

        private static async Task<List<ImageAssetInfo>> LoadStoredImagesAsync(string baseUrl)
        {
            var sessions = await DatabaseService.GetCrawlSessionsForDomainAsync(baseUrl, 0).ConfigureAwait(false);
            if (sessions.Count == 0) return new List<ImageAssetInfo>();
            // Only the first session in the returned list is read. Width and height of 0 are
            // mapped to null below, so those images are never resized.
            var stored = await DatabaseService.GetImageAssetsForSessionAsync(sessions[0].Id).ConfigureAwait(false);
            return stored.GroupBy(s => s.ImageUrl).Select(g => g.First()).Select(s => new ImageAssetInfo
            {
                SourcePageUrl = s.PageUrl,
                SourceUrl = s.ImageUrl,
                Width = s.Width > 0 ? s.Width : null,
                Height = s.Height > 0 ? s.Height : null,
                RelativeOutputPath = RelativePath(s.ImageUrl)
            }).ToList();
        }

        /// <summary>
        /// Uses the URL's path with its outer slashes trimmed and percent-escapes decoded, so
        /// /img/My%20Photo.jpg becomes img/My Photo.jpg. The query string is ignored. A URL that
        /// does not parse, or whose path is only "/", gives "image".
        /// </summary>
        private static string RelativePath(string imageUrl) =>
            Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri) && uri.AbsolutePath.Trim('/') != "" ? Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')) : "image";
    }
}
