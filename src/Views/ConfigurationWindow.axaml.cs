/*
 * Refreshes the serial port list each time the port combo box is pressed, replacing the view
 * model's collection with the port names the system reports at that moment.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.ObjectModel;
using System.IO.Ports;
using TE1700ModbusClient.ViewModels;

namespace TE1700ModbusClient.Views
{
    public partial class ConfigurationWindow : Window
    {
        private ComboBox _serialPortComboBox = null;

        public ConfigurationWindow()
        {
            InitializeComponent();
           
            // Must run after InitializeComponent so the named ComboBox from the markup exists.
            _serialPortComboBox = this.FindControl<ComboBox>("ComPortComboBox");
            _serialPortComboBox.PointerPressed += SerialPortComboBox_PointerPressed;
        }

        /// <summary>
        /// Assumes DataContext is a ConfigurationWindowViewModel; otherwise the cast throws.
        /// </summary>
        private void SerialPortComboBox_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (_serialPortComboBox == null)
                return;

            ((ConfigurationWindowViewModel)this.DataContext).AvailablePorts = new ObservableCollection<string>(SerialPort.GetPortNames());

        }
    }
}
