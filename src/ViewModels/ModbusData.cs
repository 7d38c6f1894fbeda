using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace TE1700ModbusClient.ViewModels
{
    public partial class ModbusData : ObservableObject
    {
        // ModelVersion: holding registers 0x0000-0x0001, 8-byte null-terminated ASCII string
        [ObservableProperty]
        private string _modelVersion;

        // HwVersion: holding registers 0x0002-0x0003, 8-byte null-terminated ASCII string
        [ObservableProperty]
        private string _hwVersion;

        // FwVersion: holding registers 0x0004-0x0005, either 6-byte null-terminated ASCII version string (e.g. "v1.0.0\0") or 6-byte all-
        // NUL value if version string is missing. Read-only from master.
        [ObservableProperty]
        private string _fwVersion;

        // DevId: device id (number 0-255)
        [ObservableProperty]
        private byte? _devId;

        // MbVersion: Modbus map version
        [ObservableProperty]
        private string _mbVersion;

        // PowerMethod: holding register 0x000A byte 0
        [ObservableProperty]
        private string _powerMethod;

        // PowerLevel: holding register 0x000A byte 1
        [ObservableProperty]
        private string _powerLevel;

        // SystemState: holding register 0x000B byte 0
        [ObservableProperty]
        private string _systemState;

        // CleaningState: holding register 0x000B byte 1
        [ObservableProperty]
        private string _cleaningState;

        // ThermalState: holding register 0x000C byte 0
        [ObservableProperty]
        private string _thermalState;

        // LifetimeCycles: holding registers 0x000E-0x000F, uint32, total cycles run over device lifetime, NV-persistent
        [ObservableProperty]
        private int? _lifetimeCycles;

        // LastCycleTimeSec: holding register 0x0010, seconds since daily clock (midnight UTC), cleared at midnight
        [ObservableProperty]
        private int? _lastCycleTimeSec;

        // CycleTimeoutSec: holding register 0x0011, cycle completion timeout in seconds, NV-persistent
        [ObservableProperty]
        private int? _cycleTimeoutSec;

        // SystemError: current system error flags, not persisted
        [ObservableProperty]
        private string _systemError;

        // MotorError: current drive fault flags, not persisted
        [ObservableProperty]
        private string _motorError;

        // ThermalError: current thermal limit flags
        [ObservableProperty]
        private string _thermalError;

        // McuTempC: holding register 0x0013, MCU internal temperature in 0.1C units
        [ObservableProperty]
        private short? _mcuTempC;

        // Rm1TempC: holding register 0x0014, heatsink 1 temperature in 0.1C units
        [ObservableProperty]
        private short? _rm1TempC;

        // Rm2TempC: holding register 0x0015, heatsink 2 temperature in 0.1C units
        [ObservableProperty]
        private short? _rm2TempC;

        // ThermalDuty: holding register 0x0016, unitless duty cycle value 0-65535
        [ObservableProperty]
        private int? _thermalDuty;

        // ThermalLoad: holding register 0x0017, unitless PID difference value
        [ObservableProperty]
        private short? _thermalLoad;

        // Led RunMode
        [ObservableProperty]
        private string _ledRunMode;

        // Led Toggle count
        [ObservableProperty]
        private int? _ledToggleTrigCount;

        // Led Shutoff count
        [ObservableProperty]
        private int? _ledShutoffTrigCount;

        // PoeDetectStatus: holding register 0x001C byte 0, current PoE detect state (not persisted)
        [ObservableProperty]
        private string _poeDetectStatus;

        // PoeToggleTrigCount: holding register 0x001C MSByte (byte 1), cumulative PoE toggle trigger count (not persisted)
        [ObservableProperty]
        private int? _poeToggleTrigCount;
    }
}
