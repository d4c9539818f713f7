using System.Windows;

namespace SEOTool
{
    /// <summary>
    /// The main window that hosts the program's tabs.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
