using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// Program-wide preferences kept in the saved ApiSettings.
    /// </summary>
    public static class AppSettingsService
    {
        /// <summary>
        /// The saved theme choice: true for dark.
        /// </summary>
        public static bool LoadTheme() => ApiSettings.Instance.IsDarkTheme;

        public static void SaveTheme(bool dark)
        {
            ApiSettings.Instance.IsDarkTheme = dark;
            ApiSettings.Instance.Save();
        }
    }
}
