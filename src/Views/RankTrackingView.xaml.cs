/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class RankTrackingView : UserControl
    {
        public RankTrackingView()
        {
            InitializeComponent();
        }
    }
}
