/*
 * Code-behind for the dashboard view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace SEOTool.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
