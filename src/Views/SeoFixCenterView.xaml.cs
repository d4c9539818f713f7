using System.Windows.Controls;

namespace SEOTool.Views
{
    public partial class SeoFixCenterView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the markup; this view holds no logic.
        /// </summary>
        public SeoFixCenterView()
        {
            InitializeComponent();
        }
    }
}
