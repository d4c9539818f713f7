/*
 * Code-behind that only loads the link analysis view's XAML layout.
 */
using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class LinkAnalysisView : UserControl
    {
        public LinkAnalysisView()
        {
            InitializeComponent();
        }
    }
}
