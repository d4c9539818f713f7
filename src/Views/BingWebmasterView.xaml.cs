/*
 * Code-behind for the Bing Webmaster view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace SEOTool.Views;

public partial class BingWebmasterView : UserControl
{
    public BingWebmasterView()
    {
        InitializeComponent();
    }
}
