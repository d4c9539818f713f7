/*
 * Code-behind for the backlink checker view, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SEOTool.Views;

public partial class BacklinkCheckerView : UserControl
{
    public BacklinkCheckerView()
    {
        InitializeComponent();
    }
}
