using System.Windows;
using SEOTool.Services;
using SEOTool.Services.Licensing;
using SEOTool.ViewModels;
using SEOTool.Views;

namespace SEOTool
{
    /// <summary>
    /// The program's start: shared styles (App.xaml), the saved theme, the licence check, the
    /// sign-in window when no account session is kept, then the main window with its view model.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // No window is open while the licence is checked or while the sign-in window is the
            // only one, so closing that one must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ThemeService.Initialize();

            await LicenseClientService.Instance.InitializeAsync();
            if (CustomerAuthService.Instance.CurrentSession == null && new LoginWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            var window = new MainWindow { DataContext = new MainViewModel() };
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            window.Show();
        }
    }
}
