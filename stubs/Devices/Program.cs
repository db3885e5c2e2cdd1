// Stand-in devices: starts the devices of devices.xml (or of the file named first) and runs until
// Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace TALDEZA.LanviNix.Devices
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml");
            var standIn = StandIn.Load(file);
            standIn.Start();
            foreach (var device in standIn.Devices)
            {
                Console.WriteLine($"{device.Ip,-12} {device.Type,-16} {device.HostName}");
            }
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            standIn.Stop();
        }
    }
}
