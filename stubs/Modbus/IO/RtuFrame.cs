// Replacement for NModbus4, which is not served here: Modbus RTU framing, shared by the master and
// the device stand-in.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Modbus.IO
{
    /// <summary>
    /// A frame is slave id, function code, data, then the CRC-16 low byte first. Words are sent high
    /// byte first and coils are packed least significant bit first.
    /// </summary>
    public static class RtuFrame
    {
        public static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static void Write(SerialPort port, byte slaveId, byte function, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = slaveId;
            frame[1] = function;
            data.CopyTo(frame, 2);
            var crc = Crc(frame, frame.Length - 2);
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
            port.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads one request or response, its length given by the function code. Returns null for
        /// an unknown function code or a CRC that does not match; the port's read timeout surfaces
        /// as TimeoutException.
        /// </summary>
        public static byte[]? ReadFrame(SerialPort port, bool isRequest)
        {
            var frame = new List<byte>();
            void Take(int count)
            {
                var buffer = new byte[count];
                for (int read = 0; read < count;) read += port.Read(buffer, read, count - read);
                frame.AddRange(buffer);
            }

            Take(2);
            int function = frame[1];
            if ((function & 0x80) != 0) Take(1);
            else if (function is 5 or 6 || function <= 4 && isRequest || function is 15 or 16 && !isRequest) Take(4);
            else if (function <= 4) { Take(1); Take(frame[2]); }
            else if (function is 15 or 16) { Take(5); Take(frame[6]); }
            else return null;
            Take(2);

            // The CRC over a frame including its own CRC is zero.
            var bytes = frame.ToArray();
            return Crc(bytes, bytes.Length) == 0 ? bytes : null;
        }

        public static byte[] FromWords(params ushort[] words)
        {
            var bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)(words[i] >> 8);
                bytes[2 * i + 1] = (byte)words[i];
            }
            return bytes;
        }

        public static ushort[] ToWords(byte[] bytes, int offset, int count)
        {
            var words = new ushort[count];
            for (int i = 0; i < count; i++) words[i] = (ushort)(bytes[offset + 2 * i] << 8 | bytes[offset + 2 * i + 1]);
            return words;
        }

        public static byte[] PackBits(bool[] bits)
        {
            var bytes = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            return bytes;
        }

        public static bool[] UnpackBits(byte[] bytes, int offset, int count)
        {
            var bits = new bool[count];
            for (int i = 0; i < count; i++) bits[i] = (bytes[offset + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }
    }
}
