// Stand-in for the device on the serial line, which can't be had here.
// Usage: Device <serial port> [slave id, default 1] [map file, default sample.map beside it]
using System;
using System.IO;
using System.Threading;

namespace Device
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var slaveId = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            var map = File.ReadAllText(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "sample.map"));
            new DeviceStandIn(slaveId, map).Start(args[0]);
            Console.WriteLine($"Device stand-in: slave {slaveId} on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
