/*
 * Avalonia application class that loads its XAML, then on framework start creates a window manager
 * and a main window bound to a new MainWindowViewModel, and publishes both through static fields
 * that the rest of the program and the tests read.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TE1700ModbusClient.Services;
using TE1700ModbusClient.ViewModels;
using TE1700ModbusClient.Views;

namespace TE1700ModbusClient
{
    public partial class App : Application
    {
        public static WindowManagerService WindowManager = null!;
        public static MainWindow MainWindow = null!;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            WindowManager = new WindowManagerService();
            MainWindow = new MainWindow() { DataContext = new MainWindowViewModel() };
            WindowManager.MainWindow = MainWindow;
            // Without a classic desktop lifetime, as under the headless test platform, the window
            // is built but not shown here; Harness.OpenApp shows it.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = MainWindow;
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
