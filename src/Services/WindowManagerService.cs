/*
 * Opens at most one configuration window as a dialog over the main window, and disables the main
 * view model's connection button until that window closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TE1700ModbusClient.ViewModels;
using TE1700ModbusClient.Views;

namespace TE1700ModbusClient.Services
{
    public class WindowManagerService : ObservableObject
    {
        public MainWindow MainWindow = null;
        public ConfigurationWindow ConfigurationWindow = null;

        public void OpenConfigurationWindow()
        {
            // A second call while a window is tracked does nothing.
            if (ConfigurationWindow != null) return;
            ConfigurationWindow = new ConfigurationWindow()
            {
                DataContext = new ConfigurationWindowViewModel()
            };
            ((ConfigurationWindowViewModel)ConfigurationWindow.DataContext).OnRequestClose += (s, e) =>
            {
                ConfigurationWindow?.Close();
                // Clearing the field lets the next call open a fresh window.
                ConfigurationWindow = null;
            };
            ConfigurationWindow.ShowDialog(MainWindow);
            ConfigurationWindow.Closed += ConfigurationWindow_Closed;
            ((MainWindowViewModel)App.MainWindow.DataContext).IsConnectionButtonEnabled = false;
        }

        private void ConfigurationWindow_Closed(object sender, System.EventArgs e)
        {
            // Re-enables the connection button that was disabled when the window opened.
            ConfigurationWindow = null;
            ((MainWindowViewModel)App.MainWindow.DataContext).IsConnectionButtonEnabled = true;
        }
    }
}
