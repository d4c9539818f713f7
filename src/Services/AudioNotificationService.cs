using System.Media;

namespace SEOTool.Services
{
    /// <summary>
    /// The sound alert played when a site audit completes (the "Sound Alert" setting). It uses
    /// the Windows system sounds, so it is compiled by the program only.
    /// </summary>
    public static class AudioNotificationService
    {
        /// <summary>
        /// Plays the Windows notification sound once. The audited site, page count and score
        /// are the audit's result; the sound is the same for every audit.
        /// </summary>
        public static void PlayAuditCompleteAlert(string? site, int pages, int score)
        {
            SystemSounds.Asterisk.Play();
        }
    }
}
