/*
 * Code-behind that only loads the image SEO view's XAML layout.
 */
using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class ImageSeoView : UserControl
    {
        public ImageSeoView()
        {
            InitializeComponent();
        }
    }
}
