// Stand-in for the device on the serial line, which can't be had here: a Modbus RTU slave that
// serves the coils and holding registers of a map file and records every write.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Modbus.IO;

namespace Device
{
    public class DeviceStandIn
    {
        public bool[] Coils = [];
        public ushort[] Registers = [];
        public readonly List<string> Writes = new();
        private readonly byte _slaveId;
        private SerialPort? _port;
        private Thread? _thread;
        private volatile bool _running;

        /// <summary>
        /// Map lines: "coils N" and "registers N" set the counts, "coil A V" and "register A V"
        /// set a value; everything else is zero.
        /// </summary>
        public DeviceStandIn(byte slaveId, string map)
        {
            _slaveId = slaveId;
            foreach (var line in map.Split('\n'))
            {
                var f = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                if (f[0] == "coils") Coils = new bool[int.Parse(f[1])];
                else if (f[0] == "registers") Registers = new ushort[int.Parse(f[1])];
                else if (f[0] == "coil") Coils[int.Parse(f[1])] = f[2] != "0";
                else if (f[0] == "register") Registers[int.Parse(f[1])] = ushort.Parse(f[2]);
                else throw new FormatException($"Unknown map line: {line}");
            }
        }

        public void Start(string portName)
        {
            _port = new SerialPort(portName) { ReadTimeout = 100 };
            _port.Open();
            _running = true;
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
            _port?.Close();
        }

        private void Serve()
        {
            while (_running)
            {
                byte[]? frame;
                try
                {
                    frame = RtuFrame.ReadFrame(_port!, true);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (_running) Console.WriteLine($"Port lost: {ex.Message}");
                    return;
                }
                // Frames with a bad CRC or for another slave get no answer.
                if (frame == null || frame[0] != _slaveId) continue;
                var (function, data) = Answer(frame[1], frame[2..^2]);
                RtuFrame.Write(_port!, _slaveId, function, data);
            }
        }

        private (byte, byte[]) Answer(byte function, byte[] request)
        {
            if (function is not (1 or 3 or 5 or 6 or 15 or 16)) return ((byte)(function | 0x80), [1]);
            bool isCoil = function is 1 or 5 or 15;
            int address = RtuFrame.ToWords(request, 0, 1)[0];
            int value = RtuFrame.ToWords(request, 2, 1)[0];
            int count = function is 5 or 6 ? 1 : value;
            // Only the map's bounds are checked here, while a slave keeping the Modbus
            // specification also answers exception code 3 to a quantity of zero or above the
            // limit, such as 2000 coils or 125 registers for reads.
            if (address + count > (isCoil ? Coils.Length : Registers.Length)) return ((byte)(function | 0x80), [2]);

            lock (Writes)
            {
                if (function == 1)
                {
                    var bits = RtuFrame.PackBits(Coils[address..(address + count)]);
                    return (function, [(byte)bits.Length, .. bits]);
                }
                if (function == 3) return (function, [(byte)(count * 2), .. RtuFrame.FromWords(Registers[address..(address + count)])]);
                // Any value other than 0xFF00 clears the coil here, whereas the Modbus
                // specification answers exception code 3 to values other than 0xFF00 and 0x0000.
                if (function == 5) Coils[address] = value == 0xFF00;
                else if (function == 6) Registers[address] = (ushort)value;
                else if (function == 15) RtuFrame.UnpackBits(request, 5, count).CopyTo(Coils, address);
                else RtuFrame.ToWords(request, 5, count).CopyTo(Registers, address);

                var entry = isCoil
                    ? $"coil {address} = {string.Join(",", Coils[address..(address + count)].Select(c => c ? 1 : 0))}"
                    : $"register {address} = {string.Join(",", Registers[address..(address + count)])}";
                Writes.Add(entry);
                Console.WriteLine(entry);
            }
            return (function, request[..4]);
        }
    }
}
