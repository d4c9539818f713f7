using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class SeoScoreView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the markup; this view holds no logic.
        /// </summary>
        public SeoScoreView()
        {
            InitializeComponent();
        }
    }
}
