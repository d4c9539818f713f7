using System.Windows;
using SEOTool.Services;

namespace SEOTool
{
    /// <summary>
    /// The program's start: shared styles (App.xaml), the saved theme, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeService.Initialize();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
