/*
 * Headless tests that drive the app through Harness, one for each user job. OpenApp rebuilds App's
 * window and view model, PlugDevice puts a DeviceStandIn slave on the far end of a socat pty pair,
 * and Session reuses one connection while resetting the slave to the sample map. Tests change the
 * slave's coils and registers directly, then wait with Settle or WaitFor for the app's polling.
 * They check view model properties, the dialog, message boxes and the slave's recorded writes. All
 * tests share App's static windows and the one slave, so they rely on test parallelization being
 * disabled.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Xunit;
using static TE1700ModbusClient.Tests.Harness;
using RegAddr = TE1700ModbusClient.ViewModels.MainWindowViewModel.RegAddr;

namespace TE1700ModbusClient.Tests
{
    /// <summary>
    /// One test for each job the program offers.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// With no device plugged in, the fresh view model has no firmware version, and the
        /// configuration dialog is open and owned by the main window.
        /// </summary>
        [AvaloniaFact]
        public void Start_OpensMainWindowWithModalConfigurationDialog()
        {
            OpenApp();

            Assert.Equal("TE1700ModbusClient", App.MainWindow.Title);
            Assert.Equal("ToughEye-1700 Modbus Client Tool", Vm.AppTitle);
            Assert.Equal("Version 1.1.0", Vm.AppVersionLabel);
            Assert.Equal("No connection", Vm.StatusLabel);
            Assert.Null(Vm.MbData.FwVersion);
            Assert.True(Dialog!.IsVisible);
            Assert.Same(App.MainWindow, Dialog.Owner);
            Assert.False(Vm.IsConnectionButtonEnabled);

            // Closing the dialog without connecting enables the connection button again, so that
            // button follows the dialog and not a connection.
            Dialog.Close();
            Assert.True(Vm.IsConnectionButtonEnabled);
        }

        [AvaloniaFact]
        public void SerialPortList_FillsOnComboPress()
        {
            OpenApp();
            var combo = Dialog!.FindControl<ComboBox>("ComPortComboBox")!;
            // The port list is still null after the dialog opens and is filled only when the combo
            // is pressed.
            Assert.Null(DialogVm.AvailablePorts);

            // A left-button press is raised directly on the combo with no real pointer input; the
            // list then equals whatever SerialPort.GetPortNames returns at that moment.
            combo.RaiseEvent(new PointerPressedEventArgs(combo, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), Dialog,
                default, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

            Assert.Equal(SerialPort.GetPortNames(), DialogVm.AvailablePorts);
        }

        [AvaloniaFact]
        public void FormChecks_ShowHintsAndBlockConnect()
        {
            OpenApp();
            // The text boxes are indexed in logical-tree order, taken as device id, baud rate and
            // scan rate, so reordering them in the dialog breaks the checks below.
            var boxes = Dialog!.GetLogicalDescendants().OfType<TextBox>().ToArray();
            DialogVm.InputMbDevId = "0";
            DialogVm.InputBaudrate = "fast";
            DialogVm.InputMbScanRateMs = "50";

            Assert.Contains("COM port selection is required.", DataValidationErrors.GetErrors(Dialog.FindControl<ComboBox>("ComPortComboBox")!)!);
            Assert.Contains("Device ID must be between 1-255.", DataValidationErrors.GetErrors(boxes[0])!);
            Assert.Contains("Entry must be a valid integer.", DataValidationErrors.GetErrors(boxes[1])!);
            Assert.Contains("Scan rate must be at least 100ms.", DataValidationErrors.GetErrors(boxes[2])!);

            // With a port set, the refusal can come only from the other fields, and
            // ClientConfigurations staying null shows that nothing was applied.
            DialogVm.SerialPortName = AppPort;
            DialogVm.OnConnectButtonPressed();
            var box = OpenMessageBox(App.MainWindow);
            Assert.StartsWith("One or more fields are invalid", box.Text());
            box.Click("Ok");
            Assert.Null(Vm.ClientConfigurations);
            Assert.Equal("No connection", Vm.StatusLabel);

            // Integers that the port or the timer can't take are refused the same way.
            foreach (var (baudRate, scanRate) in new[] { ("0", "100"), ("38400", "-5") })
            {
                (DialogVm.InputMbDevId, DialogVm.InputBaudrate, DialogVm.InputMbScanRateMs) = ("1", baudRate, scanRate);
                // Each pass resets device id to 1, so only the listed baud or scan rate is at
                // fault.
                DialogVm.OnConnectButtonPressed();
                box = OpenMessageBox(App.MainWindow);
                Assert.StartsWith("One or more fields are invalid", box.Text());
                box.Click("Ok");
                Assert.Null(Vm.ClientConfigurations);
            }
        }

        [AvaloniaFact]
        public async Task Connect_ConnectsAndClosesDialog()
        {
            OpenApp();
            // PlugDevice starts socat only if it isn't running, then replaces the slave with a
            // fresh one serving the sample map.
            PlugDevice(SampleMap);
            DialogVm.SerialPortName = AppPort;

            DialogVm.OnConnectButtonPressed();
            // The status changes before the press returns, while the link comes up later, so the
            // wait allows 10 s instead of WaitFor's 3 s default.
            Assert.Equal("Establishing connection...", Vm.StatusLabel);
            await WaitFor(() => Vm.StatusLabel == "Connected", 10000);

            Assert.Null(Dialog);
            Assert.Equal(1.0, Vm.MainPageOpacity);
            Assert.Equal("Disconnect", Vm.ConnectionButtonText);
            Assert.True(Vm.IsConnectionButtonEnabled);
        }

        [AvaloniaFact]
        public async Task LiveView_ShowsDecodedDeviceState()
        {
            // Session restores the sample map's values, so each expected value here is sample.map
            // as the app decodes it.
            var vm = await Session();
            var d = vm.MbData;

            Assert.Equal(("Visible-Light", "12A4L", "3.4.1", (byte?)1, "2.1", "PoE", "PoE+ (25W)"),
                (d.ModelVersion, d.HwVersion, d.FwVersion, d.DevId, d.MbVersion, d.PowerMethod, d.PowerLevel));
            Assert.Equal(("ReadyToClean", "Idle", "TempInRange", "Normal"), (d.SystemState, d.CleaningState, d.ThermalState, d.LedRunMode));
            // LifetimeCycles joins two registers: the sample map holds 1 in the high word and 5 in
            // the low word, giving 1 × 65536 + 5 = 65541, and zeroing the high word in
            // Decoding_NumbersAndVersions leaves 5.
            Assert.Equal((65541, 3600, 30), (d.LifetimeCycles, d.LastCycleTimeSec, d.CycleTimeoutSec));
            Assert.Equal(("None", "None", "None"), (d.SystemError, d.MotorError, d.ThermalError));
            Assert.Equal(((short?)312, (short?)285, (short?)401, 20000, (short?)150), (d.McuTempC, d.Rm1TempC, d.Rm2TempC, d.ThermalDuty, d.ThermalLoad));
            Assert.Equal((true, "LED Temp [C]", "LED-DRV Temp [C]"), (vm.IsLedUnit, vm.Rm1Text, vm.Rm2Text));

            // Set writes the slave's array with no Modbus traffic, and Settle's 500 ms lets the
            // poll read the value back.
            Set(RegAddr.CYCLE_TIMEOUT, 45);
            await Settle();
            Assert.Equal(45, d.CycleTimeoutSec);
        }

        [AvaloniaFact]
        public async Task OlderFirmware_FallsBackToBaselineCounts()
        {
            // The map has 25 coils and 28 registers with only register 13 set; the app must accept
            // these smaller counts.
            var vm = await Connect("coils 25\nregisters 28\nregister 13 1\n");

            Assert.Equal((25, 28), (vm.NumCoils, vm.NumRegs));
            var d = vm.MbData;
            Assert.Equal("ReadyToClean", d.SystemState);
            Assert.All(new[] { d.FwVersion, d.MbVersion, d.ModelVersion, d.HwVersion, d.LedRunMode }, v => Assert.Equal("Unknown", v));
            Assert.Equal((null, null, null, null), (d.ThermalDuty, d.LedToggleTrigCount, d.PoeDetectStatus, d.PoeToggleTrigCount));

            // A newer device on the next connect is read in full again.
            vm.ConnectionButtonPressed();
            // The button press disconnects and reopens the dialog, which Reconnect fills; the
            // newer map's 29 coils and 46 registers must then be read, not the counts kept from
            // the older device.
            await Reconnect(SampleMap);
            Assert.Equal(("3.4.1", 29, 46), (vm.MbData.FwVersion, vm.NumCoils, vm.NumRegs));
        }

        [AvaloniaFact]
        public async Task CommunicationError_ShowsMessageAndReopensDialog()
        {
            var vm = await Session();
            // Stopping the slave leaves the pty pair up but silent, so the app's next request
            // times out.
            Slave.Stop();

            await WaitFor(() => vm.StatusLabel == "Communication error");
            var box = OpenMessageBox(App.MainWindow);
            Assert.Contains("The operation has timed out.", box.Text());
            box.Click("Ok");

            // After Ok the dialog returns with the port closed; because the status is no longer
            // Connected, the next Session call connects anew to a fresh slave.
            await WaitFor(() => Dialog != null);
            Assert.False(vm.ClientConfigurations.Port.IsOpen);
            Assert.Equal("No connection", vm.StatusLabel);
        }

        [AvaloniaFact]
        public async Task SelfClean_WritesCleanTrigger()
        {
            var vm = await Session();
            Assert.True(vm.IsCleanButtonEnabled);

            vm.SelfCleanButtonPressed();
            // The writes are checked with no wait, so both of them, coil 21 on and then off,
            // finish inside the button handler.
            Assert.Equal(new[] { "coil 21 = 1", "coil 21 = 0" }, Slave.Writes);

            Set(RegAddr.SYS_STATE, 2);
            await Settle();
            Assert.False(vm.IsCleanButtonEnabled);
        }

        [AvaloniaFact]
        public async Task Disconnect_ClosesPortAndReopensDialog()
        {
            var vm = await Session();

            // Disconnecting is synchronous: the port is closed and the dialog is open as soon as
            // the handler returns.
            vm.ConnectionButtonPressed();

            Assert.False(vm.ClientConfigurations.Port.IsOpen);
            Assert.Equal(("No connection", "Connect"), (vm.StatusLabel, vm.ConnectionButtonText));
            Assert.NotNull(Dialog);
        }

        [AvaloniaFact]
        public async Task LedRunMode_SendsPulsesAndRefreshes()
        {
            var vm = await Session();
            Assert.True(vm.IsLedToggleButtonEnabled);

            // From Normal, the sample map's mode, Normally Disabled takes three on/off pulses on
            // coil 21, the same coil self-clean uses.
            vm.SelectedLedRunMode = "Normally Disabled";
            vm.SetLedModeButtonPressed();
            Assert.Equal(Enumerable.Repeat(new[] { "coil 21 = 1", "coil 21 = 0" }, 3).SelectMany(w => w), Slave.Writes);

            // With the register at 2 the refresh adopts Shutoff, and from Shutoff only Normal and
            // Shutoff are offered.
            Set(RegAddr.LED_RUN_MODE, 2);
            await Settle();
            vm.RefreshLedModeButtonPressed();
            Assert.Equal("Shutoff", vm.SelectedLedRunMode);
            Assert.Equal(new[] { "Normal", "Shutoff" }, vm.LedRunModeItems);
        }

        [AvaloniaFact]
        public async Task DeveloperSettings_ShownWhileDevModeSet()
        {
            var vm = await Session();
            Assert.True(vm.AreDevOptionsAvailable);
            Assert.Equal((3, 5, "Enabled", 2), (vm.MbData.LedToggleTrigCount, vm.MbData.LedShutoffTrigCount, vm.MbData.PoeDetectStatus, vm.MbData.PoeToggleTrigCount));

            // The sample map sets coil 0, and clearing it must hide the developer options on the
            // next poll.
            Slave.Coils[0] = false;
            await Settle();
            Assert.False(vm.AreDevOptionsAvailable);
        }

        [AvaloniaFact]
        public async Task CloseMainWindow_ClosesPort()
        {
            var vm = await Session();

            App.MainWindow.Close();

            Assert.False(vm.ClientConfigurations.Port.IsOpen);
        }

        [AvaloniaFact]
        public async Task PortLost_ReopensDialog()
        {
            var vm = await Session();

            // Killing socat removes the pty under the open port; the master closes its port on the
            // resulting I/O error, and the app sees the loss through IsOpen.
            PullPort();

            await WaitFor(() => vm.StatusLabel == "No connection");
            Assert.NotNull(Dialog);
            Assert.Equal("Connect", vm.ConnectionButtonText);

            // After a reconnect one poll timer runs, not the old one beside the new.
            await Reconnect(SampleMap);
            // Reconnect restarts socat because it has exited. MbRegVals notifications over one
            // second count the polls, and a timer from the lost connection still running beside
            // the new one would push that count up.
            var reads = 0;
            vm.PropertyChanged += (_, e) => reads += e.PropertyName == "MbRegVals" ? 1 : 0;
            await Task.Delay(1000);
            Assert.InRange(reads, 1, 12);
        }
    }
}
