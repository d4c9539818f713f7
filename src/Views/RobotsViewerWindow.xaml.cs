/*
 * Shows the robots.txt details from a SiteInfo in a draggable window. The constructor copies the
 * raw content and the suggested fix into fields. It puts placeholders in the display for blank
 * values, colors the status badge, and shows either the issues text or the no-issues note. The
 * copy buttons put the stored field values on the clipboard, not the displayed text.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SEOTool.Models;

namespace SEOTool.Views
{
    public partial class RobotsViewerWindow : Window
    {
        /// <summary>
        /// Never null, because the constructor turns a null source into an empty string.
        /// </summary>
        private string _rawContent;
        private string _suggestedFix;

        public RobotsViewerWindow(SiteInfo siteInfo)
        {
            InitializeComponent();
            _rawContent = siteInfo.RobotsRawContent ?? "";
            _suggestedFix = siteInfo.RobotsSuggestedFix ?? "";

            TitleText.Text = $"robots.txt — {siteInfo.RobotsUrl}";
            StatusBadge.Text = siteInfo.RobotsStatus;
            // The badge is red when robots.txt is missing or its issues text contains "CRITICAL"
            // (a case-sensitive match), and green otherwise.
            StatusBadge.Foreground = siteInfo.RobotsExists
                ? (siteInfo.RobotsIssues?.Contains("CRITICAL") == true
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A")))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));

            UrlText.Text = siteInfo.RobotsUrl;
            // The placeholder is only shown on screen; _rawContent stays blank, so CopyRaw_Click
            // copies nothing.
            RawContentText.Text = string.IsNullOrWhiteSpace(_rawContent) ? "(empty / not found)" : _rawContent;
            SuggestedFixText.Text = string.IsNullOrWhiteSpace(_suggestedFix) ? "(no fix needed)" : _suggestedFix;

            if (string.IsNullOrWhiteSpace(siteInfo.RobotsIssues))
            {
                NoIssuesText.Visibility = Visibility.Visible;
                IssuesText.Visibility = Visibility.Collapsed;
            }
            else
            {
                IssuesText.Text = siteInfo.RobotsIssues;
                IssuesText.Visibility = Visibility.Visible;
                NoIssuesText.Visibility = Visibility.Collapsed;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag; DragMove needs the primary button held down.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void CopyRaw_Click(object sender, RoutedEventArgs e)
        {
            // A blank value leaves the clipboard as it was instead of clearing it.
            if (!string.IsNullOrWhiteSpace(_rawContent))
            {
                Clipboard.SetText(_rawContent);
            }
        }

        private void CopyFixed_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_suggestedFix))
            {
                Clipboard.SetText(_suggestedFix);
            }
        }
    }
}
