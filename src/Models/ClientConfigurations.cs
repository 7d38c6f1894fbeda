using System.IO.Ports;

namespace TE1700ModbusClient.Models
{
    /// <summary>
    /// Holds serial and map settings; Port, DevId and ScanRateMs are not set by the constructor and
    /// must be assigned before use.
    /// </summary>
    public class ClientConfigurations
    {
        // Modbus Parameters
        public SerialPort Port;             // Serial port for Modbus communications
        public byte DevId;                  // Device Id of the modbus slave

        // Register map
        public ushort StartCoilAddr;        // First coil address
        public ushort NumCoils;             // Number of coils
        public ushort StartRegAddr;         // First holding register address
        public ushort NumRegs;              // Number of holding registers

        public int ScanRateMs;              // Modbus Master Steady State Scan Rate in milliseconds

        /// <summary>
        /// The coil and register ranges are fixed here; ModbusClient takes them as constructor
        /// arguments.
        /// </summary>
        public ClientConfigurations(ushort startCoilAddr, ushort numCoils, ushort startRegAddr, ushort numRegs)
        {
            StartCoilAddr = startCoilAddr;
            NumCoils = numCoils;
            StartRegAddr = startRegAddr;
            NumRegs = numRegs;
        }
    }
}
