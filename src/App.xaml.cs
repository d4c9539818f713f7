using System.Windows;
using SEOTool.Services;
using SEOTool.ViewModels;

namespace SEOTool
{
    /// <summary>
    /// The program's start: shared styles (App.xaml), the saved theme, then the main window with
    /// its view model.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeService.Initialize();

            var window = new MainWindow { DataContext = new MainViewModel() };
            MainWindow = window;
            window.Show();
        }
    }
}
