/*
 * Code-behind for the sitemap generator panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class SitemapGeneratorView : UserControl
    {
        public SitemapGeneratorView()
        {
            InitializeComponent();
        }
    }
}
