/*
 * Headless tests of the rules behind the jobs. Decoding tests share Harness's Session, set slave
 * registers directly and wait one Settle for the next poll; the validation test runs with no UI,
 * and the message box test needs only a shown owner window.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TE1700ModbusClient.Validation;
using TE1700ModbusClient.Views;
using Xunit;
using static TE1700ModbusClient.Tests.Harness;
using static TE1700ModbusClient.Views.MessageBox;
using RegAddr = TE1700ModbusClient.ViewModels.MainWindowViewModel.RegAddr;

namespace TE1700ModbusClient.Tests
{
    /// <summary>
    /// The rules the jobs rest on: decoding, LED mode transitions, input and message box results.
    /// </summary>
    public class RuleTests
    {
        [AvaloniaFact]
        public async Task Decoding_HardwareVersionAndLedDetection()
        {
            // Firmware 3.4.1 from the sample map permits EEPROM decoding: pinout 7 with thermal
            // device 0 reads as 7-7R, a Standard model without LED, so the LED toggle is disabled
            // and the second temperature label is empty.
            var vm = await Session();
            Set(RegAddr.EEPROM_MCU_PINOUT, 7);
            Set(RegAddr.EEPROM_THERM_DEV, 0);
            Set(RegAddr.EEPROM_MOTOR_TYPE, 1);
            Set(RegAddr.EEPROM_MOT_DRV, 1);
            await Settle();
            Assert.Equal(("7-7R", "Standard"), (vm.MbData.HwVersion, vm.MbData.ModelVersion));
            Assert.Equal((false, false, "Optics Temp [C]", ""), (vm.IsLedUnit, vm.IsLedToggleButtonEnabled, vm.Rm1Text, vm.Rm2Text));

            // Below firmware 3.3 the EEPROM fields are not decoded, and "Unknown" is no LED unit.
            Set(RegAddr.EEPROM_THERM_DEV, 1);
            // Minor 2 turns 3.4.1 into 3.2.1, which is below 3.3, so thermal device 1 is not
            // decoded.
            Set(RegAddr.FW_VER_MINOR, 2);
            await Settle();
            Assert.Equal(("3.2.1", "Unknown", "Unknown", false), (vm.MbData.FwVersion, vm.MbData.HwVersion, vm.MbData.ModelVersion, vm.IsLedUnit));

            // From firmware 3.3 on, a newer major with a low minor included.
            Set(RegAddr.FW_VER_MAJOR, 4);
            await Settle();
            Assert.Equal(("4.2.1", "7-7L", "Visible-Light", true), (vm.MbData.FwVersion, vm.MbData.HwVersion, vm.MbData.ModelVersion, vm.IsLedUnit));
        }

        [AvaloniaFact]
        public async Task Decoding_StatesAndErrors()
        {
            var vm = await Session();
            Set(RegAddr.SYS_STATE, 9);
            Set(RegAddr.MOTOR_STATE, 3);
            Set(RegAddr.THERM_STATE, 5);
            // One word carries both error groups: 0x0203 sets motor and thermal flags, 0x4000 only
            // a motor flag, 0x0018 only thermal flags; SystemError names whichever groups have
            // flags.
            Set(RegAddr.SYS_ERROR_STATUS, 0x0203);
            await Settle();
            var d = vm.MbData;
            Assert.Equal(("Unknown", "CycleTimeout", "Error"), (d.SystemState, d.CleaningState, d.ThermalState));
            Assert.Equal(("Stall", "SENF,DRVF", "Motor & Thermal Error"), (d.MotorError, d.ThermalError, d.SystemError));

            Set(RegAddr.SYS_ERROR_STATUS, 0x4000);
            await Settle();
            Assert.Equal(("LPWR", "None", "Motor Error"), (d.MotorError, d.ThermalError, d.SystemError));

            Set(RegAddr.SYS_ERROR_STATUS, 0x0018);
            await Settle();
            Assert.Equal(("None", "OVT,EOVT", "Thermal Error"), (d.MotorError, d.ThermalError, d.SystemError));
        }

        [AvaloniaFact]
        public async Task Decoding_NumbersAndVersions()
        {
            var vm = await Session();
            // 0xFFF6 is 65526 unsigned but -10 as a signed 16-bit word, which is how the
            // temperature must be read; 0xFF9C below gives -100 the same way.
            Set(RegAddr.LOC_TEMP, 0xFFF6);
            Set(RegAddr.CURRENT_THERM_LOAD, 99);
            Set(RegAddr.CYCLE_COUNT_MSW, 0);
            // A firmware major of 255 or 0 and a Modbus major of 0 all read as Unknown.
            Set(RegAddr.FW_VER_MAJOR, 255);
            Set(RegAddr.MB_VER_MAJOR, 0);
            await Settle();
            var d = vm.MbData;
            Assert.Equal(((short?)-10, (short?)0, 5), (d.McuTempC, d.ThermalLoad, d.LifetimeCycles));
            Assert.Equal(("Unknown", "Unknown"), (d.FwVersion, d.MbVersion));

            Set(RegAddr.CURRENT_THERM_LOAD, 0xFF9C);
            Set(RegAddr.FW_VER_MAJOR, 0);
            await Settle();
            Assert.Equal((short?)-100, d.ThermalLoad);
            Assert.Equal("Unknown", d.FwVersion);
        }

        [AvaloniaFact]
        public async Task LedRunMode_TransitionsAndOfferedModes()
        {
            var vm = await Session();
            var all = new[] { "Normal", "Normally Disabled", "Shutoff" };
            // The zero-pulse cases fix the register values as 0 Normal, 1 Normally Disabled and 2
            // Shutoff; Normally Disabled from Shutoff isn't offered, so it sends nothing.
            var cases = new (int mode, string selected, int pulses)[]
            {
                (0, "Normal", 0), (0, "Shutoff", 5), (1, "Normal", 3), (1, "Normally Disabled", 0),
                (1, "Shutoff", 5), (2, "Normal", 5), (2, "Normally Disabled", 0), (2, "Shutoff", 0),
            };
            foreach (var (mode, selected, pulses) in cases)
            {
                Set(RegAddr.LED_RUN_MODE, mode);
                await Settle();
                // Cleared under the slave's lock, since its serving thread appends to Writes under
                // that same lock.
                lock (Slave.Writes) Slave.Writes.Clear();
                vm.SelectedLedRunMode = selected;
                vm.SetLedModeButtonPressed();
                // Each pulse is two writes, coil on and then off.
                Assert.Equal(pulses * 2, Slave.Writes.Count);
                Assert.Equal(mode == 2 ? new[] { "Normal", "Shutoff" } : all, vm.LedRunModeItems);
            }

            Set(RegAddr.LED_RUN_MODE, 7);
            await Settle();
            Assert.Equal("Uninitialized", vm.MbData.LedRunMode);
            Assert.Equal(all, vm.LedRunModeItems);
        }

        [Fact]
        public void ValidInteger_AcceptsOnlyIntText()
        {
            var attribute = new ValidIntegerAttribute();
            Assert.True(attribute.IsValid("-42"));
            // Decimals, empty text, null, letters and 99999999999, which is beyond int's range,
            // are all refused.
            Assert.All(new[] { "4.2", "", null, "99999999999", "x" }, v => Assert.False(attribute.IsValid(v)));
        }

        [AvaloniaFact]
        public async Task MessageBox_ResultsPerButtonSet()
        {
            var owner = new Window();
            owner.Show();
            // Closing without a click gives Cancel where the set has it, otherwise No, otherwise
            // Ok.
            var cases = new (MessageBoxButtons buttons, string? click, MessageBoxResult result)[]
            {
                (MessageBoxButtons.Ok, "Ok", MessageBoxResult.Ok), (MessageBoxButtons.Ok, null, MessageBoxResult.Ok),
                (MessageBoxButtons.OkCancel, "Ok", MessageBoxResult.Ok), (MessageBoxButtons.OkCancel, null, MessageBoxResult.Cancel),
                (MessageBoxButtons.YesNo, "Yes", MessageBoxResult.Yes), (MessageBoxButtons.YesNo, null, MessageBoxResult.No),
                (MessageBoxButtons.YesNoCancel, "No", MessageBoxResult.No), (MessageBoxButtons.YesNoCancel, null, MessageBoxResult.Cancel),
            };
            foreach (var (buttons, click, result) in cases)
            {
                var shown = MessageBox.Show(owner, "text", "title", buttons);
                var box = OpenMessageBox(owner);
                // Captions must be the enum name split at its capitals, in order, so YesNoCancel
                // gives Yes, No, Cancel.
                Assert.Equal(Regex.Matches(buttons.ToString(), "[A-Z][a-z]+").Select(m => m.Value),
                    box.FindControl<StackPanel>("Buttons")!.Children.Select(b => (string)((Button)b).Content!));
                if (click == null) box.Close(); else box.Click(click);
                Assert.Equal(result, await shown);
            }
        }
    }
}
