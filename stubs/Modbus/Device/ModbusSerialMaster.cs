// Replacement for NModbus4, which is not served here: a Modbus RTU master on a serial port.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private readonly SerialPort _port;

        private ModbusSerialMaster(SerialPort port)
        {
            _port = port;
        }

        public static IModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        /// <summary>
        /// NModbus4 refuses a point count of zero or above 2000 with an ArgumentException before
        /// sending, and above 125 for register reads; this stub sends any count.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            RtuFrame.UnpackBits(Request(slaveAddress, 1, RtuFrame.FromWords(startAddress, numberOfPoints)), 1, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            RtuFrame.ToWords(Request(slaveAddress, 3, RtuFrame.FromWords(startAddress, numberOfPoints)), 1, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            Request(slaveAddress, 5, RtuFrame.FromWords(coilAddress, (ushort)(value ? 0xFF00 : 0)));

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            Request(slaveAddress, 6, RtuFrame.FromWords(registerAddress, value));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var bits = RtuFrame.PackBits(data);
            Request(slaveAddress, 15, RtuFrame.FromWords(startAddress, (ushort)data.Length).Append((byte)bits.Length).Concat(bits).ToArray());
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
            Request(slaveAddress, 16, RtuFrame.FromWords(startAddress, (ushort)data.Length)
                .Append((byte)(data.Length * 2)).Concat(RtuFrame.FromWords(data)).ToArray());

        /// <summary>
        /// Sends one request and returns the data of its response, without slave id, function
        /// code and CRC.
        /// </summary>
        private byte[] Request(byte slaveId, byte function, byte[] data)
        {
            byte[]? response;
            // Each request goes out once here, whereas NModbus4 by default retries a request up to
            // three times after a timeout or I/O error before throwing.
            try
            {
                _port.DiscardInBuffer();
                RtuFrame.Write(_port, slaveId, function, data);
                response = RtuFrame.ReadFrame(_port, false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // On Linux a port whose device went away still reads as open but completes no
                // further I/O; closing it lets the caller see the loss through IsOpen.
                _port.Close();
                throw;
            }
            if (response == null) throw new InvalidDataException("Invalid response frame");
            if (response[0] != slaveId) throw new InvalidDataException($"Response from slave {response[0]}, expected {slaveId}");
            if (response[1] == (function | 0x80))
                throw new SlaveException($"Function code {function}: slave exception code {response[2]}");
            if (response[1] != function) throw new InvalidDataException($"Response function code {response[1]}, expected {function}");
            return response[2..^2];
        }
    }
}
