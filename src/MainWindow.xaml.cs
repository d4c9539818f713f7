using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using SEOTool.Models;
using SEOTool.ViewModels;
using SEOTool.Views;

namespace SEOTool
{
    /// <summary>
    /// The main window that hosts the program's tabs (DataContext a MainViewModel). It opens the
    /// windows the view model only asks for: API settings, settings, feedback and activation.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens SettingsWindow; a button in the settings tab raises it and it reaches this window.
        /// </summary>
        public static readonly RoutedCommand OpenSettingsWindowCommand = new RoutedCommand();

        public MainWindow()
        {
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(OpenSettingsWindowCommand,
                (_, _) => new SettingsWindow { Owner = this }.ShowDialog()));
            DataContextChanged += MainWindow_DataContextChanged;
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MainViewModel oldVm) oldVm.ApiSettingsRequested -= Vm_ApiSettingsRequested;
            if (e.NewValue is MainViewModel vm) vm.ApiSettingsRequested += Vm_ApiSettingsRequested;
        }

        /// <summary>
        /// The saved settings go back to the view model, which rebuilds its services with them.
        /// </summary>
        private void Vm_ApiSettingsRequested(object? sender, System.EventArgs e)
        {
            var window = new ApiSettingsWindow(ApiSettings.Instance) { Owner = this };
            if (window.ShowDialog() == true && DataContext is MainViewModel vm)
                vm.ApiSettings = window.Result;
        }

        private void DismissBroadcast_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MainViewModel)?.DismissBroadcast();
        }

        private void BroadcastAction_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && !string.IsNullOrEmpty(vm.BroadcastActionUrl))
                Process.Start(new ProcessStartInfo(vm.BroadcastActionUrl) { UseShellExecute = true });
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            new ActivationWindow { Owner = this }.ShowDialog();
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            new FeedbackWindow { Owner = this }.ShowDialog();
        }
    }
}
