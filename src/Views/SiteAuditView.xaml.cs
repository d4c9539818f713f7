/*
 * Code-behind for the site audit panel. Button handlers open modal viewer dialogs over data read
 * from the MainViewModel in DataContext, and the radio buttons push a severity label into that
 * view model. Every handler does nothing if DataContext is not a MainViewModel or if the data it
 * needs is null.
 */
using System.Linq;
using System.Windows;
using SEOTool.Models;
using SEOTool.ViewModels;

namespace SEOTool.Views
{
    public partial class SiteAuditView : System.Windows.Controls.UserControl
    {
        public SiteAuditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog gets a ToList snapshot of the audit results, so it does not track later
        /// changes. openOnMetas picks descriptions over titles.
        /// </summary>
        private void BtnViewDupTitles_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.AuditResults != null)
            {
                // The owner is the window that hosts this control, so the modal dialog belongs to
                // that window.
                var window = new DuplicatesPopupWindow(vm.AuditResults.ToList(), openOnMetas: false, owner: Window.GetWindow(this));
                window.ShowDialog();
            }
        }

        private void BtnViewDupMetas_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.AuditResults != null)
            {
                // Opens the same dialog as the titles button, this time on descriptions.
                var window = new DuplicatesPopupWindow(vm.AuditResults.ToList(), openOnMetas: true, owner: Window.GetWindow(this));
                window.ShowDialog();
            }
        }

        private void ViewRobots_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.SiteInfo != null)
            {
                // The robots and sitemap viewers take the whole SiteInfo object and need a
                // non-null one, hence the check above.
                var window = new RobotsViewerWindow(vm.SiteInfo)
                {
                    Owner = Window.GetWindow(this),
                };
                window.ShowDialog();
            }
        }

        private void ViewSitemap_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.SiteInfo != null)
            {
                var window = new SitemapViewerWindow(vm.SiteInfo)
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            }
        }

        // ── Severity filter radio button handlers ──
        private void FilterAll_Checked(object sender, RoutedEventArgs e) => SetFilter("All");
        private void FilterCritical_Checked(object sender, RoutedEventArgs e) => SetFilter("Critical");
        private void FilterWarning_Checked(object sender, RoutedEventArgs e) => SetFilter("Warning");
        private void FilterNotice_Checked(object sender, RoutedEventArgs e) => SetFilter("Notice");
        private void FilterOk_Checked(object sender, RoutedEventArgs e) => SetFilter("OK");

        /// <summary>
        /// The label goes to SeverityFilter unchanged, so renaming one of the literal strings above
        /// changes the value the view model receives.
        /// </summary>
        private void SetFilter(string severity)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.SeverityFilter = severity;
            }
        }
    }
}
