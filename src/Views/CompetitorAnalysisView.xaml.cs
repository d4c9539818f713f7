/*
 * Code-behind for the competitor analysis view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace SEOTool.Views;

public partial class CompetitorAnalysisView : UserControl
{
    public CompetitorAnalysisView()
    {
        InitializeComponent();
    }
}
