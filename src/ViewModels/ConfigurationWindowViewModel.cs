using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using TE1700ModbusClient.Models;
using TE1700ModbusClient.Validation;
using TE1700ModbusClient.Views;

namespace TE1700ModbusClient.ViewModels
{
    public partial class ConfigurationWindowViewModel : ViewModelBase
    {
        public event EventHandler? OnRequestClose;
        private Logger log = LogManager.GetCurrentClassLogger();
        public ClientConfigurations? ClientConfigurations = null;

        /// api to populate SerialPortName options
        [ObservableProperty]
        [Required(ErrorMessage = "COM port selection is required.")]
        private string? _serialPortName = null;

        [ObservableProperty]
        private ObservableCollection<string>? _availablePorts;

        /// api that has two-way binding with device id input
        [ObservableProperty]
        [Required(ErrorMessage = "Device ID field is required.")]
        [ValidInteger(ErrorMessage = "Device ID must be a valid integer.")]
        [Range(1, 255, ErrorMessage = "Device ID must be between 1-255.")]
        private string? _inputMbDevId = "1";
        
        /// api that has two-way binding with baud rate input
        [ObservableProperty]
        [Required(ErrorMessage = "Baud rate field is required.")]
        [ValidInteger(ErrorMessage = "Baud rate must be a valid integer.")]
        private string? _inputBaudrate = "38400";
        
        /// api that has two-way binding with modbus polling rate input
        [ObservableProperty]
        [Required(ErrorMessage = "Scanning rate field is required.")]
        [ValidInteger(ErrorMessage = "Scanning rate must be a valid integer.")]
        [Range(100, int.MaxValue, ErrorMessage = "Scan rate must be at least 100ms.")]
        private string? _inputMbScanRateMs = "100";
        
        /// api to disable the enabling of connect button
        [ObservableProperty]
        private bool _isConnectButtonEnabled = true;
        
        public async void OnConnectButtonPressed()
        {
            // stage configurations, and connect on success
            // req input validators are used to determine if configurations are valid
            var startCoilAddr = ((MainWindowViewModel)App.MainWindow.DataContext).StartCoilAddr;
            var numCoils = ((MainWindowViewModel)App.MainWindow.DataContext).NumCoils;
            var startRegAddr = ((MainWindowViewModel)App.MainWindow.DataContext).StartRegAddr;
            var numRegs = ((MainWindowViewModel)App.MainWindow.DataContext).NumRegs;
            // byte parsing caps the device ID at 0-255, and zero, the broadcast address, is
            // refused as the Range attribute refuses it.
            var validMbDevIdInput = byte.TryParse(InputMbDevId, out var mbDevId) && mbDevId > 0;
            // Baud rate has no range attribute; zero or negatives, which the SerialPort setter
            // throws on, are refused here.
            var validBaudrateInput = int.TryParse(InputBaudrate, out var baudRate) && baudRate > 0;
            // The 100 ms minimum from the Range attribute is not checked here, so smaller values
            // down to zero still connect; negatives, which the timer throws on, are refused.
            var validMbScanRateInput = int.TryParse(InputMbScanRateMs, out var scanRate) && scanRate >= 0;
            // Re-checks the inputs because validation attributes only flag errors and do not block
            // this handler.
            if (!validMbDevIdInput || !validBaudrateInput || !validMbScanRateInput || 
                string.IsNullOrEmpty(SerialPortName))
            {
                var msg = "One or more fields are invalid. Check the hints for each field and re-connect.";
                // Shown modally with the main window as owner; awaited so the handler stops only
                // after the user dismisses it.
                await MessageBox.Show(App.WindowManager.MainWindow, msg, 
                    "", MessageBox.MessageBoxButtons.Ok);
                return;
            } 
            // Coil and register ranges come from the main window view model, while port, ID and
            // scan rate come from this form.
            ClientConfigurations = new ClientConfigurations(startCoilAddr, numCoils, startRegAddr, numRegs)
            {
                DevId = mbDevId,
                Port = new SerialPort()
                {
                    BaudRate = baudRate,
                    PortName = SerialPortName,
                    ReadTimeout = 200,
                },
                ScanRateMs = scanRate
            };
            // The window closes only on a successful connection; on failure it stays open for the
            // user to retry.
            var connected = await ((MainWindowViewModel)App.MainWindow.DataContext).ConnectToClient(ClientConfigurations);
            if (connected)
            {
                OnRequestClose?.Invoke(this, new EventArgs());
            }
        }
    }
}
