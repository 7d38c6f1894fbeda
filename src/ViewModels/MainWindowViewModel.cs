/*
 * Polls a Modbus-RTU device over a serial port on a dispatcher timer and turns its raw coils and
 * holding registers into display values for the main window. ConnectToClient opens the port,
 * waits, builds the client and starts the timer. Each tick reads both tables, then ExtractData
 * decodes them into MbData. The tick also handles a dropped port, timeouts and short address maps.
 * The button handlers pulse the clean trigger coil to request a self-clean or to step the LED run
 * mode. NumCoils and NumRegs are shared bounds that the connect logic, the tick, the error
 * handling and the guarded getters all read or change.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using TE1700ModbusClient.Models;
using TE1700ModbusClient.Views;
using Modbus.Device;
using Avalonia.Threading;
using Modbus.IO;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace TE1700ModbusClient.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {

        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Register address map
        /// </summary>
        public enum RegAddr : int
        {
            /// <summary>
            /// Members count up from zero in declaration order, and each value is used directly as
            /// an index into MbRegVals. Inserting or reordering a member shifts every later
            /// register. NUM_REG is the count of the others, 46.
            /// </summary>
            SLAVE_ID = 0,
            THERM_QC_TARGET_TEMP,
            THERM_QC_DURATION,
            THERM_QC_CURR_MIN,
            THERM_QC_CURR_MAX,
            CYCLE_QC_CYCLE_LIMIT,
            CYCLE_QC_STALL_LIMIT,
            CYCLE_QC_CYCLE_COUNT,
            CYCLE_QC_STALL_COUNT,
            EEPROM_MCU_PINOUT,
            EEPROM_THERM_DEV,
            EEPROM_MOTOR_TYPE,
            EEPROM_MOT_DRV,
            SYS_STATE,
            /// <summary>
            /// The high byte holds motor error bits and the low byte holds thermal error bits,
            /// split by GetMotorError and GetThermalError.
            /// </summary>
            SYS_ERROR_STATUS,
            MOTOR_STATE,
            THERM_STATE,
            /// <summary>
            /// Combined with CYCLE_COUNT_LSW by GetLifetimeCycles into one 32-bit count.
            /// </summary>
            CYCLE_COUNT_MSW,
            CYCLE_COUNT_LSW,              
            STALL_COUNT,
            CYCLE_TIMEOUT,
            TIMED_CLEAN_DELAY,
            LAST_CYCLE_TIME,
            CYCLE_POSITION,
            LOC_TEMP,
            RM1_TEMP,
            RM2_TEMP,
            CURRENT_THERM_LOAD,
            LED_TRIG_WINDOW_HIGH_THRESH,
            LED_TRIG_MAX_RISING_COUNT,
            POE_TRIG_WINDOW_HIGH_THRESH,
            POE_TRIG_MAX_RISING_COUNT,
            THERMAL_DUTY,
            SD_LAST_LOGFILE_SIZE,
            SD_2LAST_LOGFILE_SIZE,
            SD_3LAST_LOGFILE_SIZE,
            SD_LAST_LOGNUM,
            SD_DUMP_LOGNUM,
            SD_DUMP_FILE_COUNT,
            LED_RUN_MODE,
            LED_SHUTOFF_TRIG_MAX_RISING_COUNT,
            /// <summary>
            /// Index 41 lies past the baseline register count of 28, so every firmware-derived
            /// field reads as "Unknown" once the counts have fallen back.
            /// </summary>
            FW_VER_MAJOR,
            FW_VER_MINOR,
            FW_VER_PATCH,
            MB_VER_MAJOR,
            MB_VER_MINOR,
            NUM_REG
        }

        /// <summary>
        /// Coil address map
        /// </summary>
        public enum CoilAddr : int
        {
            /// <summary>
            /// Values count up from zero and index MbCoilVals directly. NUM_COIL is the count of
            /// the others, 29.
            /// </summary>
            DEV_MODE = 0,
            LOGS_ENABLE,
            RUN_THERM_QC,
            RUN_CYCLE_QC,
            SET_EEPROM,
            DETECT_SD,
            CLEAR_SD,
            RESET_CYCLES,
            RESET_LOGNUM,
            DEV_SUCCESS,
            DEV_ERROR,
            RUNNING_THERM_QC,
            RUNNING_CYCLE_QC,
            POWER_TYPE,
            POWER_LEVEL,
            SYS_RDY_STATUS,
            OPTICS_STATE,
            HEATING_STATE,
            SERIAL_TRIG_DISABLE,
            PRIME_TRIG_ENABLE,
            TIMED_CLEAN_ENABLE,
            /// <summary>
            /// Index 21, the coil pulsed by every trigger sequence in this class.
            /// </summary>
            CLEAN_TRIG,
            PRIME_TRIG,
            LAST_CYCLE_STATUS,
            CYCLE_LIMIT_WARN,
            /// <summary>
            /// Index 25 is the first coil past the baseline coil count of 25, so it is reported as
            /// null after a fallback.
            /// </summary>
            POE_DETECT_DISABLE,
            SD_PEAK,
            SD_DUMP_FILES,
            SD_DUMP_SINGLE,
            NUM_COIL
        }

        /// <summary>
        /// System, motor and thermal state values
        /// </summary>
        public enum SysState : int
        {
            /// <summary>
            /// Matched against the SYS_STATE register in GetSystemState. Any value outside these
            /// members is shown as "Unknown".
            /// </summary>
            INIT = 0,
            READY,
            CLEANING,
            DISABLED,
            ERROR
        }

        /// <summary>
        /// Matched against the MOTOR_STATE register in GetCleaningState. Unlisted values become
        /// "Unknown".
        /// </summary>
        public enum MotorState : int
        {
            INIT = 0,
            IDLE,
            RUNNING,
            CYCLE_TIMEOUT,
            MOT_ERROR
        }

        /// <summary>
        /// Matched against the THERM_STATE register in GetThermalState. Unlisted values become
        /// "Unknown".
        /// </summary>
        public enum ThermState : int
        {
            INIT = 0,
            IN_RANGE,
            UNDER_TEMP,
            OVER_TEMP,
            DISABLED,
            ERROR
        }

        /// <summary>
        /// Applied to the low byte of SYS_ERROR_STATUS. Bits 5 to 7 have no mask, so they add
        /// nothing to the text.
        /// </summary>
        private enum ThermalErrorMask : int
        {
            SENSOR_FAULT = 1 << 0,
            DRIVER_FAULT = 1 << 1,
            UNDER_TEMP = 1 << 2,
            OVER_TEMP = 1 << 3,
            ELEC_OVT_WARN = 1 << 4
        }

        /// <summary>
        /// Applied to the high byte of SYS_ERROR_STATUS. Bit 7 has no mask and is dropped.
        /// </summary>
        private enum MotorErrorMask : int
        {
            INIT_ERROR = 1 << 0,
            STALL = 1 << 1,
            OVER_CURRENT = 1 << 2,
            THERMAL_SHUTDOWN = 1 << 3,
            THERMAL_WARNING = 1 << 4,
            OPEN_COIL = 1 << 5,
            INSUFFICIENT_PWR = 1 << 6
        }

        /// <summary>
        /// Coil values from the last read
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<bool> _mbCoilVals;

        /// <summary>
        /// Holding register values from the last read
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<UInt16> _mbRegVals;

        /// <summary>
        /// The target mode that SetLedModeButtonPressed acts on. It is set from the device on the
        /// first poll after connecting and by RefreshLedModeButtonPressed.
        /// </summary>
        [ObservableProperty]
        private string? _selectedLedRunMode = null;

        /// <summary>
        /// Mirrors the DEV_MODE coil on every poll.
        /// </summary>
        [ObservableProperty]
        private Boolean _areDevOptionsAvailable = false;

        public string AppTitle => "ToughEye-1700 Modbus Client Tool";

        public string AppVersion => "1.1.0";

        public string AppTitleLabel => AppTitle + " v" + AppVersion;

        public string AppVersionLabel => "Version " + AppVersion;

        /// <summary>
        /// A new list is built on every get. Timer_Tick raises its change notification after each
        /// poll, so the choices follow the device's current mode.
        /// </summary>
        public ObservableCollection<string> LedRunModeItems => GetLedRunModeItems();

        /// <summary>
        /// Picks the modes offered for the current mode read from the device. The list is empty
        /// until a poll has decoded a mode.
        /// </summary>
        public ObservableCollection<string> GetLedRunModeItems()
        {
            string? currMode = MbData?.LedRunMode ?? "";
            ObservableCollection<string> availModes = new ObservableCollection<string>();

            if (string.IsNullOrEmpty(currMode)) return availModes;

            if (currMode == "Normal")
            {
                availModes = new ObservableCollection<string>() { "Normal", "Normally Disabled", "Shutoff" };
            }
            else if (currMode == "Normally Disabled")
            {
                availModes = new ObservableCollection<string>() { "Normal", "Normally Disabled", "Shutoff" };
            }
            else if (currMode == "Shutoff")
            {
                // From Shutoff, "Normally Disabled" is left out, which matches
                // SetLedModeButtonPressed ignoring that request.
                availModes = new ObservableCollection<string>() { "Normal", "Shutoff" };
            }
            else
            {
                availModes = new ObservableCollection<string>() { "Normal", "Normally Disabled", "Shutoff" };
            }

            return availModes;
        }

        [ObservableProperty]
        private Boolean _isConnectionButtonEnabled = true;

        [ObservableProperty]
        private string _statusLabel = "No connection";

        /// <summary>
        /// Assigned in ConnectToClient and null until then despite the suppression, so members
        /// reach it through ?. or after a null check.
        /// </summary>
        public Models.ModbusClient Client = null!;
        public ClientConfigurations ClientConfigurations = null!;

        /// <summary>
        /// Replaced with a new timer by ConfigureTimer on each connect.
        /// </summary>
        DispatcherTimer _timer = null!;

        /// <summary>
        /// Decoded values read from the device
        /// </summary>
        [ObservableProperty]
        private ModbusData _mbData = new ModbusData();

        /// <summary>
        /// How long the trigger coil is held true in each pulse, and also the self-clean hold time.
        /// </summary>
        private const int _ledTriggerSendDelayMs = 250;
        /// <summary>
        /// Nonzero only while a timeout is being handled. Timer_Tick skips reading while it is
        /// nonzero.
        /// </summary>
        private int _modbusExceptionCount = 0;

        [ObservableProperty]
        private String fwVersion = "";

        /// <summary>
        /// ?? binds tighter than ?:, so a null Client counts as not connected and shows "Connect".
        /// </summary>
        public string ConnectionButtonText => Client?.IsConnected() ?? false ? "Disconnect" : "Connect";

        public bool IsCleanButtonEnabled
        {
            get
            {
                // These computed properties raise no change notification by themselves.
                // ConnectToClient, OnClientDisconnected and Timer_Tick raise it by name, so a new
                // computed property must be added to those lists.
                return (Client?.IsConnected() ?? false) && MbData.SystemState == "ReadyToClean";
            }
        }

        public bool IsLedToggleButtonEnabled
        {
            get
            {
                return (Client?.IsConnected() ?? false) && IsLedUnit;
            }
        }

        /// <summary>
        /// The page is dimmed to 0.75 while no connection is open.
        /// </summary>
        public double MainPageOpacity => Client?.IsConnected() ?? false ? 1.0 : 0.75;
        /// <summary>
        /// Set on connect and cleared when Timer_Tick sees the port drop, so the drop is handled
        /// once.
        /// </summary>
        private bool _wasConnected = false;
        /// <summary>
        /// False until the first successful poll after a connect, which then sets the status and
        /// the LED selection.
        /// </summary>
        private bool _isInitialized = false;

        public bool IsLedUnit
        {
            get
            {
                // The last character of the hardware string marks an LED unit. A null string or the
                // "Unknown" string falls back to 'R' or 'n', so neither counts as LED.
                var hwVerSuffix = MbData?.HwVersion?[^1] ?? 'R';
                return hwVerSuffix == 'L';
            }
        }

        public string Rm1Text
        {
            get
            {
                // The label depends on IsLedUnit, so it changes once HwVersion is decoded.
                return IsLedUnit ? "LED Temp [C]" : "Optics Temp [C]";
            }
        }

        public string Rm2Text
        {
            get
            {
                // Non-LED units get an empty label.
                return IsLedUnit ? "LED-DRV Temp [C]" : "";
            }
        }               

        /// <summary>
        /// NumCoils and NumRegs are the bounds the guarded getters check. They start at the full
        /// maps, are raised again by GetFwVersion, are lowered to the baseline pair by
        /// SetModbusAddrCounts, and are reset on disconnect. The client itself takes its initial
        /// counts from ClientConfigurations.
        /// </summary>
        public ushort StartCoilAddr = 0;        
        public ushort NumCoils = (int)CoilAddr.NUM_COIL;
        /// <summary>
        /// The fallback counts used after an index or slave exception.
        /// </summary>
        public ushort NumCoilsBaselineVersion = 25;
        public ushort StartRegAddr = 0;              
        public ushort NumRegs = (int)RegAddr.NUM_REG;
        public ushort NumRegsBaselineVersion = 28;


        /// <summary>
        /// Does nothing. Client, ClientConfigurations and the timer are set up by ConnectToClient.
        /// </summary>
        public MainWindowViewModel()
        {

        }

        /// <summary>
        /// Opens the configured port, waits five seconds, and returns false if the port is not open
        /// by then. Otherwise it starts polling and returns true.
        /// </summary>
        public async Task<bool> ConnectToClient(ClientConfigurations clientConfigurations)
        {
            ClientConfigurations = clientConfigurations;
            ((ConfigurationWindowViewModel)App.WindowManager.ConfigurationWindow.DataContext).IsConnectButtonEnabled = false;
            ClientConfigurations.Port.Open();
            StatusLabel = "Establishing connection...";

            // Runs the fixed five-second wait on the thread pool, so the calling thread awaits it
            // instead of blocking.
            await Task.Run(() => Task.Delay(5000).Wait());

            // Check one more time that the serial port is open after trying to connect
            if (!ClientConfigurations.Port.IsOpen)
            {
                ((ConfigurationWindowViewModel)App.WindowManager.ConfigurationWindow.DataContext).IsConnectButtonEnabled = true;
                string errMsg = "Failed to connect to server";
                StatusLabel = errMsg;
                log.Error(errMsg);
                return false;
            }

            // ConfigureTimer starts the timer at once, before Client is replaced. On a first
            // connect, ticks in this gap see a null Client and return.
            ConfigureTimer(ClientConfigurations.ScanRateMs);           

            // The client takes its addresses and counts from the configuration, not from this
            // class's NumCoils and NumRegs.
            this.Client = new Models.ModbusClient(
                ClientConfigurations.Port,
                ClientConfigurations.DevId,
                ClientConfigurations.StartCoilAddr,
                ClientConfigurations.NumCoils,
                ClientConfigurations.StartRegAddr,
                ClientConfigurations.NumRegs);
            // Arms the drop detection in Timer_Tick.
            _wasConnected = true;

            // Refreshes the computed properties that depend on the connection.
            OnPropertyChanged("IsCleanButtonEnabled");
            OnPropertyChanged("IsLedToggleButtonEnabled");
            OnPropertyChanged("MainPageOpacity");
            OnPropertyChanged("ConnectionButtonText");
            _timer.Start();
            return true;
        }

        /// <summary>
        /// Sends the self-clean trigger
        /// </summary>        
        public void SelfCleanButtonPressed()
        {
            log.Info("Self-Clean requested. Sending Modbus command");
            // One trigger pulse, cleared after its hold time so that the next press is a rising edge.
            SendTriggerSequence(1, _ledTriggerSendDelayMs);
        }

        /// <summary>
        /// Sets the trigger coil. ResetTriggerCoil clears it again, and SendTriggerSequence pairs
        /// the two for each pulse.
        /// </summary>
        private void SendSingleTrigger()
        {
            Client.WriteSingleCoil((int)CoilAddr.CLEAN_TRIG, true);
        }

        private void ResetTriggerCoil()
        {
            Client.WriteSingleCoil((int)CoilAddr.CLEAN_TRIG, false);
        }

        /// <summary>
        /// Toggles the connection. When connected, it closes the port and reopens the configuration
        /// window only if the port really closed. When not connected, it opens the configuration
        /// window.
        /// </summary>
        public void ConnectionButtonPressed()
        {
            bool is_connected = Client?.IsConnected() ?? false;            

            if (is_connected)
            {
                log.Info("User requested to disconnect");
                
                // Disconnect client
                DisconnectPort();

                // Open the configuration screen once more
                if (ClientConfigurations != null && ClientConfigurations.Port != null && !ClientConfigurations.Port.IsOpen) OnClientDisconnected();
                else
                {
                    // The port is still open, so the configuration window is not reopened.
                    string errMsg = "Serial port could not be closed";
                    log.Error(errMsg);
                }
            }
            else
            {
                App.WindowManager.OpenConfigurationWindow();
            }
        }

        /// <summary>
        /// Turns the selected target into trigger pulses from the last decoded mode. Normal and
        /// Normally Disabled switch between each other with three pulses. Either mode goes to
        /// Shutoff with five pulses, and Shutoff returns to Normal with five pulses. Requests for
        /// the current mode, and Shutoff to Normally Disabled, are ignored.
        /// </summary>
        public void SetLedModeButtonPressed()
        {
            // A current mode of "Unknown" or "Uninitialized", or a null selection, matches no
            // branch below, so nothing is sent.
            string? currMode = MbData?.LedRunMode ?? "";

            /////////////////////////////////////////////////////////////////////////////////
            if (SelectedLedRunMode == "Normal")
            {
                log.Info($"Received request to set the LED Run Mode to Normal");                

                if(currMode == "Normal")
                {
                    log.Warn($"The current LED Run Mode is already Normal. Ignoring request");
                    return;
                }
                else if (currMode == "Normally Disabled")
                {
                    SendLedModeToggleTriggerSequence();
                }
                else if (currMode == "Shutoff")
                {
                    SendLedShutoffTriggerSequence();
                }
            }
            /////////////////////////////////////////////////////////////////////////////////
            else if (SelectedLedRunMode == "Normally Disabled")
            {
                log.Info($"Received request to set the LED Run Mode to Normally Disabled");

                if (currMode == "Normal")
                {
                    SendLedModeToggleTriggerSequence();
                }
                else if (currMode == "Normally Disabled")
                {
                    log.Warn($"The current LED Run Mode is already Normally Disabled. Ignoring request");
                    return;
                }
                else if (currMode == "Shutoff")
                {
                    // This transition is not offered, and GetLedRunModeItems leaves it out too.
                    log.Warn($"The current LED Run Mode is Shutoff. Ignoring request");                    
                    return;
                }
            }
            /////////////////////////////////////////////////////////////////////////////////
            else if (SelectedLedRunMode == "Shutoff")
            {
                log.Info($"Received request to set the LED Run Mode to Shutoff");

                if (currMode == "Normal")
                {
                    SendLedShutoffTriggerSequence();
                }
                else if (currMode == "Normally Disabled")
                {
                    SendLedShutoffTriggerSequence();
                }
                else if (currMode == "Shutoff")
                {
                    log.Warn($"The current LED Run Mode is already Shutoff. Ignoring request");
                    return;
                }
            }            
        }

        /// <summary>
        /// Resets the selection to the mode the device last reported. It does nothing before the
        /// first poll.
        /// </summary>
        public void RefreshLedModeButtonPressed()
        {
            string? currMode = MbData?.LedRunMode ?? "";
            if (string.IsNullOrEmpty(currMode)) return;

            // This is the pathway that Avalonia uses to update GUI components
            SelectedLedRunMode = currMode;
        }

        private void SendLedModeToggleTriggerSequence()
        {
            SendTriggerSequence(3, _ledTriggerSendDelayMs);
        }

        private void SendLedShutoffTriggerSequence()
        {
            SendTriggerSequence(5, _ledTriggerSendDelayMs);
        }

        /// <summary>
        /// Each pass sets the trigger coil, sleeps, then clears it, and the next set follows the
        /// clear at once. The calling thread is blocked for numTrig × delayMs, e.g. 5 × 250 = 1250
        /// ms for a shutoff sequence.
        /// </summary>
        private void SendTriggerSequence(int numTrig, int delayMs)
        {
            for (int ii = 0; ii < numTrig; ii++)
            {
                SendSingleTrigger();
                System.Threading.Thread.Sleep(delayMs);
                ResetTriggerCoil();
            }
        }

        /// <summary>
        /// Closes the configured port and stops polling. When the port is already closed it only
        /// logs, and the timer is left as it is.
        /// </summary>
        public void DisconnectPort()
        {
            if (ClientConfigurations == null || ClientConfigurations.Port == null) 
            {
                log.Error("Could not disconnect (client configurations or port were null)");
                return;
            }

            if (!ClientConfigurations.Port.IsOpen)
            {                
                log.Error("Client already disconnected");                
            }
            else
            {                
                ClientConfigurations.Port.Close();
                if (ClientConfigurations.Port.IsOpen)
                {
                    string errMsg = "Could not disconnect";                    
                    log.Error(errMsg);
                }                

                // The timer is stopped even when the close did not take effect.
                _timer.Stop();
            }
        }

        /// <summary>
        /// Returns the window to its unconnected state and reopens the configuration window. It is
        /// called both for a user disconnect and for a detected drop.
        /// </summary>
        private void OnClientDisconnected()
        {
            log.Info("Disconnected from Modbus-RTU server");

            StatusLabel = "No connection";
            OnPropertyChanged("IsCleanButtonEnabled");
            OnPropertyChanged("IsLedToggleButtonEnabled");
            OnPropertyChanged("MainPageOpacity");
            OnPropertyChanged("ConnectionButtonText");
            // Makes the next successful poll announce "Connected" again and resync the LED
            // selection.
            _isInitialized = false;
            // The next connect starts from the full maps again, whatever this device served.
            NumCoils = (int)CoilAddr.NUM_COIL;
            NumRegs = (int)RegAddr.NUM_REG;

            App.WindowManager?.OpenConfigurationWindow();
        }

        /// <summary>
        /// Creates a fresh timer each call, attaches Timer_Tick and starts it. The previous timer
        /// is stopped by DisconnectPort or by a detected drop.
        /// </summary>
        public void ConfigureTimer(int interval_ms)
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(interval_ms);
            _timer.Tick += Timer_Tick;
            _timer.Start();        
        }
        
        /// <summary>
        /// Runs on every timer tick. It detects a dropped port, reads both tables, decodes them and
        /// refreshes the bindings. It handles read failures by shrinking the maps or, on a timeout,
        /// by disconnecting.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            // Covers ticks before the first client is built.
            if (Client == null) return;

            // If the port drops without the user asking, the window is notified only once, because
            // _wasConnected is cleared here, and polling stops until the next connect.
            if (_wasConnected && !Client.IsConnected())
            {
                _wasConnected = false;
                _timer.Stop();
                OnClientDisconnected();
                return;
            }

            try
            {                
                // While a timeout dialog is awaited the count is 1, so ticks that arrive meanwhile
                // skip reading until it is reset.
                if (_modbusExceptionCount < 1)
                {
                    // New collections are assigned each tick so the generated setters raise change
                    // notifications.
                    MbCoilVals = new ObservableCollection<bool>(Client.ReadMultipleCoils());
                    MbRegVals = new ObservableCollection<UInt16>(Client.ReadHoldingRegisters());
                    // Runs only after both reads succeed, because it indexes both tables.
                    ExtractData();

                    OnPropertyChanged("LedRunModeItems");
                    OnPropertyChanged("IsCleanButtonEnabled");
                    OnPropertyChanged("IsLedToggleButtonEnabled");
                    OnPropertyChanged("IsLedUnit");
                    OnPropertyChanged("Rm1Text");
                    OnPropertyChanged("Rm2Text");                    

                    // Only the first successful poll after a connect does this.
                    if(!_isInitialized)
                    {
                        _isInitialized = true;
                        StatusLabel = "Connected";
                        log.Info("Connected to Modbus-RTU server");

                        // This is the pathway that Avalonia uses to update GUI components
                        SelectedLedRunMode = MbData?.LedRunMode ?? "";
                    }
                }                                
            }
            catch (Exception ex)
            {
                // Only index, slave and timeout exceptions are handled here. Any other exception
                // is logged and polling continues on the next tick.
                if (ex is IndexOutOfRangeException || ex is Modbus.SlaveException)
                {
                    log.Error(ex.Message);
                    log.Warn("Reverting to baseline Modbus-RTU addresses");
                    // Lowers both this class's bounds and the client's read counts, e.g. to 25
                    // coils and 28 registers, so the next tick requests fewer values.
                    SetModbusAddrCounts(NumCoilsBaselineVersion, NumRegsBaselineVersion);
                }
                else if (ex is not TimeoutException) log.Error(ex.Message);

                if (ex is TimeoutException)
                {
                    // Blocks reads on later ticks while the dialog below is open.
                    _modbusExceptionCount++;
                    StatusLabel = "Communication error";
                    log.Error(ex.Message);                    
                    // Awaiting the dialog yields the dispatcher, so further ticks can fire before
                    // the user dismisses it.
                    await MessageBox.Show(App.MainWindow, $"Error: {ex.Message}\nCheck Modbus and serial configurations as well as cabling and retry.", "", MessageBox.MessageBoxButtons.Ok);

                    // Only do this once in case of a loop of timeout errors - block retrying every time up to once
                    if (_modbusExceptionCount > 0)
                    {
                        // Closes the port and, if it closed, returns to the configuration window,
                        // as a user disconnect does.
                        DisconnectPort();

                        // Open the configuration screen once more
                        if (ClientConfigurations != null && ClientConfigurations.Port != null && !ClientConfigurations.Port.IsOpen) OnClientDisconnected();
                        else
                        {
                            string errMsg = "Serial port could not be closed";
                            await MessageBox.Show(App.MainWindow, errMsg, "", MessageBox.MessageBoxButtons.Ok);
                            log.Error(errMsg);
                        }

                        // Clears the gate so a later connection polls again.
                        _modbusExceptionCount = 0;
                    }
                }
            }
        }        

        /// <summary>
        /// Keeps this class's bounds and the client's read counts in step.
        /// </summary>
        private void SetModbusAddrCounts(ushort numCoils, ushort numRegs)
        {
            NumCoils = numCoils;
            NumRegs = numRegs;

            Client.SetCoilCount(NumCoils);
            Client.SetRegCount(NumRegs);
        }

        /// <summary>
        /// Decodes the last read into MbData. GetFwVersion runs early because it may raise NumCoils
        /// and NumRegs before the guarded getters check them. MotorError and ThermalError must be
        /// set before GetSystemState is followed by GetSystemError, which reads them.
        /// </summary>
        private void ExtractData()
        {
            // Coil index 0 lies within any count, so it needs no guard.
            AreDevOptionsAvailable = MbCoilVals[(int)CoilAddr.DEV_MODE];
            MbData.FwVersion = GetFwVersion();
            MbData.ModelVersion = GetModelVersion();
            MbData.HwVersion = GetHwVersion();
            MbData.DevId = GetDeviceId();
            MbData.MbVersion = GetMbVersion();
            MbData.PowerMethod = GetPowerMethod();
            MbData.PowerLevel = GetPowerLevel();                        
            
            MbData.SystemState = GetSystemState();
            MbData.CleaningState = GetCleaningState();
            MbData.ThermalState = GetThermalState();

            MbData.LifetimeCycles = GetLifetimeCycles();
            MbData.LastCycleTimeSec = GetLastCycleTime();
            MbData.CycleTimeoutSec = GetCycleTimeout();

            MbData.MotorError = GetMotorError();
            MbData.ThermalError = GetThermalError();            
            MbData.SystemError = GetSystemError();

            MbData.McuTempC = GetMcuTemp();
            MbData.Rm1TempC = GetRm1Temp();
            MbData.Rm2TempC = GetRm2Temp();
            MbData.ThermalDuty = GetThermalDuty();
            MbData.ThermalLoad = GetThermalLoad();

            MbData.LedRunMode = GetLedRunMode();
            MbData.LedToggleTrigCount = GetLedToggleTrigCount();
            MbData.LedShutoffTrigCount = GetLedShutoffTrigCount();

            MbData.PoeDetectStatus = GetPoeDetectStatus();
            MbData.PoeToggleTrigCount = GetPoeToggleTrigCount();
        }
        /// <summary>
        /// Each guarded getter returns null when its index is past NumRegs - 1. With the baseline
        /// of 28, index 29 gives 29 &gt; 27, so the result is null.
        /// </summary>
        private int? GetLedToggleTrigCount()
        {
            if ((int)RegAddr.LED_TRIG_MAX_RISING_COUNT > this.NumRegs - 1) return null;
            return MbRegVals[(int)RegAddr.LED_TRIG_MAX_RISING_COUNT];
        }
        private int? GetLedShutoffTrigCount()
        {
            if ((int)RegAddr.LED_SHUTOFF_TRIG_MAX_RISING_COUNT > this.NumRegs - 1) return null;
            return MbRegVals[(int)RegAddr.LED_SHUTOFF_TRIG_MAX_RISING_COUNT];
        }
        /// <summary>
        /// With the baseline of 25 coils, 25 &gt; 24, so the status is null.
        /// </summary>
        private string? GetPoeDetectStatus()
        {
            if ((int)CoilAddr.POE_DETECT_DISABLE > this.NumCoils - 1) return null;
            return MbCoilVals[(int)CoilAddr.POE_DETECT_DISABLE] ? "Disabled" : "Enabled";
        }
        private int? GetPoeToggleTrigCount()
        {
            if ((int)RegAddr.POE_TRIG_MAX_RISING_COUNT > this.NumRegs - 1) return null;
            return MbRegVals[(int)RegAddr.POE_TRIG_MAX_RISING_COUNT];
        }

        /// <summary>
        /// Gives "Unknown" when the register was not read, the mode names for 0 to 2, and
        /// "Uninitialized" for any other value.
        /// </summary>
        private string GetLedRunMode()
        {
            if ((int)RegAddr.LED_RUN_MODE > this.NumRegs - 1) return "Unknown";
            var ledRunMode = MbRegVals[(int)RegAddr.LED_RUN_MODE];

            switch (ledRunMode)
            {
                case 0:
                    return "Normal";
                case 1:
                    return "Normally Disabled";
                case 2:
                    return "Shutoff";
                default:
                    return "Uninitialized";
            }
        }

        /// <summary>
        /// True from firmware 3.3 on, including any newer major such as 4.0.
        /// </summary>
        private bool IsFwAtLeast3_3()
        {
            // && binds tighter than ||. For example, 3.2 gives false, 3.3 gives true and 2.9 gives
            // false. It indexes without a bounds check, so callers check FW_VER_MAJOR first.
            return MbRegVals[(int)RegAddr.FW_VER_MAJOR] > 3 || MbRegVals[(int)RegAddr.FW_VER_MAJOR] == 3 && MbRegVals[(int)RegAddr.FW_VER_MINOR] >= 3;
        }

        /// <summary>
        /// The model is "Standard" when EEPROM_THERM_DEV is zero and "Visible-Light" otherwise.
        /// </summary>
        private string GetModelVersion()
        {
            if ((int)RegAddr.FW_VER_MAJOR > this.NumRegs - 1) return "Unknown";
            // The EEPROM-derived fields are decoded only from firmware 3.3 on, the same rule
            // GetFwVersion uses to expand the read counts.
            if (!IsFwAtLeast3_3()) return "Unknown";

            return (MbRegVals[(int)RegAddr.EEPROM_THERM_DEV] == 0) ? "Standard" : "Visible-Light";
        }

        /// <summary>
        /// Builds a code from four EEPROM registers. IsLedUnit reads the last character of this
        /// code.
        /// </summary>
        private string GetHwVersion()
        {
            if ((int)RegAddr.FW_VER_MAJOR > this.NumRegs - 1) return "Unknown";
            if (!IsFwAtLeast3_3()) return "Unknown";

            // A ushort followed by a string concatenates, so the pinout appears as decimal text.
            var prefix = MbRegVals[(int)RegAddr.EEPROM_MCU_PINOUT];
            var mot_type = (MbRegVals[(int)RegAddr.EEPROM_MOTOR_TYPE] == 0) ? "4" : "7";
            var therm_dev = (MbRegVals[(int)RegAddr.EEPROM_THERM_DEV] == 0) ? "R" : "L";
            var mot_drv = (MbRegVals[(int)RegAddr.EEPROM_MOT_DRV] == 0) ? "A" : "-";

            // Produces the pinout number followed by the motor driver, motor type and thermal device
            // marks, e.g. pinout 12 with all three registers zero gives "12A4R".
            return prefix + mot_drv + mot_type + therm_dev;
        }

        private int GetLastCycleTime()
        {
            return MbRegVals[(int)RegAddr.LAST_CYCLE_TIME];
        }
        /// <summary>
        /// Reads MbData.MotorError and MbData.ThermalError, so it reflects this pass only when
        /// ExtractData has already set them.
        /// </summary>
        private string GetSystemError()
        {
            string error = "-";
            // These flags are true when the motor or thermal error text is not "None".
            bool motor_error = MbData.MotorError != "None";
            bool thermal_error = MbData.ThermalError != "None";

            // If one is active and the other isn't
            if (motor_error && !thermal_error) error = "Motor Error";
            else if (!motor_error && thermal_error) error = "Thermal Error";
            else if (motor_error && thermal_error) error = "Motor & Thermal Error";
            else error = "None";

            return error;
        }

        /// <summary>
        /// Returns null when the device id register is zero
        /// </summary>
        private byte? GetDeviceId()
        {
            // The byte cast keeps the low 8 bits, e.g. 0x0105 gives 5.
            var d = (byte)MbRegVals[(int)RegAddr.SLAVE_ID];
            return d != 0 ? d : null;
        }

        /// <summary>
        /// The short cast reads the register as signed, e.g. 65526 gives -10. The two remote
        /// temperatures below are read the same way.
        /// </summary>
        private short GetMcuTemp()
        {
            return (short)MbRegVals[(int)RegAddr.LOC_TEMP];
        }

        private short GetRm1Temp()
        {
            return (short)MbRegVals[(int)RegAddr.RM1_TEMP];
        }

        private short GetRm2Temp()
        {
            return (short)MbRegVals[(int)RegAddr.RM2_TEMP];
        }

        private int? GetThermalDuty()
        {
            // Index 32 is past the baseline of 28 registers, so the duty is null after a fallback.
            if ((int)RegAddr.THERMAL_DUTY > this.NumRegs - 1) return null;
            return MbRegVals[(int)RegAddr.THERMAL_DUTY];
        }
        private short? GetThermalLoad()
        {
            if ((int)RegAddr.CURRENT_THERM_LOAD > this.NumRegs - 1) return null;
            var val = (short)MbRegVals[(int)RegAddr.CURRENT_THERM_LOAD];            
            // && binds tighter than ||, so any nonzero magnitude below 100 is shown as 0. For
            // example, 57 and -99 give 0, while 100 and -150 stay as they are.
            if (val > 0 && val < 100 || val < 0 && val > -100) return 0;
            else return val;
        }

        /// <summary>
        /// For example, msw 2 and lsw 10 give 2 × 65536 + 10 = 131082.
        /// </summary>
        private int GetLifetimeCycles()
        {
            UInt16 msw = MbRegVals[(int)RegAddr.CYCLE_COUNT_MSW];
            UInt16 lsw = MbRegVals[(int)RegAddr.CYCLE_COUNT_LSW];

            return (msw << 16) + lsw;
        }

        private int GetCycleTimeout()
        {
            return MbRegVals[(int)RegAddr.CYCLE_TIMEOUT];
        }

        /// <summary>
        /// IsCleanButtonEnabled compares against the exact text "ReadyToClean", so renaming it
        /// changes that button.
        /// </summary>
        public string GetSystemState()
        {
            var curSysState = MbRegVals[(int)RegAddr.SYS_STATE];

            string state = "Unknown";
            switch (curSysState)
            {
                case (int)SysState.INIT:
                    state = "Initialization";
                    break;
                case (int)SysState.READY:
                    state = "ReadyToClean";
                    break;
                case (int)SysState.CLEANING:
                    state = "Cleaning";
                    break;
                case (int)SysState.DISABLED:
                    state = "CleanDisabled";
                    break;
                case (int)SysState.ERROR:
                    state = "Error";
                    break;
            }
            return state;            
        }

        public string GetCleaningState()
        {
            var val = MbRegVals[(int)RegAddr.MOTOR_STATE];
            string state = "Unknown";
            switch (val)
            {
                case (int)MotorState.INIT:
                    state = "Initialization";
                    break;
                case (int)MotorState.IDLE:
                    state = "Idle";
                    break;
                case (int)MotorState.RUNNING:
                    state = "Running";
                    break;
                case (int)MotorState.CYCLE_TIMEOUT:
                    state = "CycleTimeout";
                    break;
                case (int)MotorState.MOT_ERROR:
                    state = "Error";
                    break;
            }
            return state;            
        }
        public string GetThermalState()
        {
            var val = MbRegVals[(int)RegAddr.THERM_STATE];
            string state = "Unknown";
            switch (val)
            {                
                case (int)ThermState.INIT:
                    state = "Initialization";
                    break;
                case (int)ThermState.IN_RANGE:
                    state = "TempInRange";
                    break;
                case (int)ThermState.UNDER_TEMP:
                    state = "UnderTemp";
                    break;
                case (int)ThermState.OVER_TEMP:
                    state = "OverTemp";
                    break;
                case (int)ThermState.DISABLED:
                    state = "Disabled";
                    break;
                case (int)ThermState.ERROR:
                    state = "Error";
                    break;
            }
            return state;
        }

        private string GetMotorError()
        {
            // Takes the high byte, e.g. 0x0203 gives 0x02, which is "Stall".
            byte error = (byte)((MbRegVals[(int)RegAddr.SYS_ERROR_STATUS] >> 8) & 0b11111111);
            List<string> result = new();

            if((error & (int)MotorErrorMask.INIT_ERROR) != 0) result.Add("Init");
            if((error & (int)MotorErrorMask.STALL) != 0) result.Add("Stall");
            if((error & (int)MotorErrorMask.OVER_CURRENT) != 0) result.Add("OVC");
            if((error & (int)MotorErrorMask.THERMAL_SHUTDOWN) != 0) result.Add("TSD");
            if((error & (int)MotorErrorMask.THERMAL_WARNING) != 0) result.Add("TW");
            if((error & (int)MotorErrorMask.OPEN_COIL) != 0) result.Add("OPCL");
            if((error & (int)MotorErrorMask.INSUFFICIENT_PWR) != 0) result.Add("LPWR");

            // Names are joined with commas in mask order. No set bit gives "None", which
            // GetSystemError compares against.
            string error_str = String.Join(",", result);
            return string.IsNullOrEmpty(error_str) ? "None" : error_str;
        }

        private string GetThermalError()
        {
            // Takes the low byte, e.g. 0x0203 gives 0x03, which is "SENF,DRVF".
            byte error = (byte)(MbRegVals[(int)RegAddr.SYS_ERROR_STATUS] & 0b11111111);
            List<string> result = new();

            if ((error & (int)ThermalErrorMask.SENSOR_FAULT) != 0) result.Add("SENF");
            if ((error & (int)ThermalErrorMask.DRIVER_FAULT) != 0) result.Add("DRVF");
            if ((error & (int)ThermalErrorMask.UNDER_TEMP) != 0) result.Add("UNT");
            if ((error & (int)ThermalErrorMask.OVER_TEMP) != 0) result.Add("OVT");
            if ((error & (int)ThermalErrorMask.ELEC_OVT_WARN) != 0) result.Add("EOVT");

            string error_str = String.Join(",", result);
            return string.IsNullOrEmpty(error_str) ? "None" : error_str;
        }

        private string GetPowerMethod()
        {
            return MbCoilVals[(int)CoilAddr.POWER_TYPE] ? "PoE" : "DC";
        }
        private string GetPowerLevel()
        {
            // Decoded whatever the power method is, so a DC unit still shows a PoE level.
            return MbCoilVals[(int)CoilAddr.POWER_LEVEL] ? "PoE+ (25W)" : "PoE (12W)";            
        }

        /// <summary>
        /// Formats major.minor.patch from three registers. It returns "Unknown" when they are past
        /// the bounds or the major is 0 or 255.
        /// </summary>
        private string GetFwVersion()
        {
            if ((int)RegAddr.FW_VER_MAJOR > this.NumRegs - 1) return "Unknown";

            string major = MbRegVals[(int)RegAddr.FW_VER_MAJOR].ToString();
            string minor = MbRegVals[(int)RegAddr.FW_VER_MINOR].ToString();
            string patch = MbRegVals[(int)RegAddr.FW_VER_PATCH].ToString();
            if (string.IsNullOrEmpty(major) || string.IsNullOrEmpty(minor) || string.IsNullOrEmpty(patch)) return "Unknown";
            if (major == "0" || major == "255") return "Unknown";

            // These are relatively new, and older firmware versions will not have these first registers set properly
            if (IsFwAtLeast3_3())
            {
                NumCoils = (int)CoilAddr.NUM_COIL;
                NumRegs = (int)RegAddr.NUM_REG;
            }

            return $"{major}.{minor}.{patch}";
        }

        /// <summary>
        /// Index 44 is past the baseline count, so the Modbus version reads "Unknown" after a
        /// fallback. A major of 0 or 255 also gives "Unknown".
        /// </summary>
        private string GetMbVersion()
        {
            if ((int)RegAddr.MB_VER_MAJOR > this.NumRegs - 1) return "Unknown";

            string major = MbRegVals[(int)RegAddr.MB_VER_MAJOR].ToString();
            string minor = MbRegVals[(int)RegAddr.MB_VER_MINOR].ToString();
            if (major == "0" || major == "255") return "Unknown";

            return $"{major}.{minor}";
        }
    }
}
