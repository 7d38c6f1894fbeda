/*
 * Wraps an RTU serial Modbus master around one port and one slave id, reading and writing coils
 * and holding registers; block operations use the stored start addresses, while single-register
 * and single-coil writes take an explicit address.
 */
using Modbus.Device;
using System.IO.Ports;

namespace TE1700ModbusClient.Models
{
    public class ModbusClient
    {
        private IModbusSerialMaster _master;
        private SerialPort _serialPort;
        private byte _slaveId;
        private ushort _startCoilAddr;
        private ushort _coilCount;
        private ushort _startRegAddr;
        private ushort _regCount;

        public ModbusClient(SerialPort serialPort, byte slaveId, ushort startCoilAddr, ushort coilCount, ushort startRegAddr, ushort regCount)
        {
            _serialPort = serialPort;
            _slaveId = slaveId;
            _startCoilAddr = startCoilAddr;
            _coilCount = coilCount;
            _startRegAddr = startRegAddr;
            _regCount = regCount;
            // The master is built once over the given port; the port is not opened here.
            _master = ModbusSerialMaster.CreateRtu(serialPort);
        }

        public bool IsConnected()
        {
            // A null port reports disconnected rather than throwing.
            if (_serialPort == null) return false;
            return _serialPort.IsOpen;
        }

        /// <summary>
        /// Changes the count used by later ReadMultipleCoils calls only; WriteMultipleCoils sends
        /// as many coils as the array holds.
        /// </summary>
        public void SetCoilCount(ushort numCoils)
        {
            _coilCount = numCoils;
        }

        public void SetRegCount(ushort numRegs)
        {
            _regCount = numRegs;
        }

        public ushort[] ReadHoldingRegisters()
        {
            // For example, start 0x0000 and count 24 returns 24 values for registers
            // 0x0000-0x0017.
            return _master.ReadHoldingRegisters(_slaveId, _startRegAddr, _regCount);
        }

        public void WriteHoldingRegisters(ushort[] data)
        {
           _master.WriteMultipleRegisters(_slaveId, _startRegAddr, data);
        }

        public void WriteSingleHoldingRegister(ushort regAddr, ushort data)
        {
            _master.WriteSingleRegister(_slaveId, regAddr, data);
        }

        public bool[] ReadMultipleCoils()
        {
            return _master.ReadCoils(_slaveId, _startCoilAddr, _coilCount);
        }

        public void WriteMultipleCoils(bool[] data)
        {
            _master.WriteMultipleCoils(_slaveId, _startCoilAddr, data);
        }

        public void WriteSingleCoil(ushort coilAddr, bool data)
        {
            _master.WriteSingleCoil(_slaveId, coilAddr, data);
        }
    }
}
