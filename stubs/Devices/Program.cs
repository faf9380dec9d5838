// Starts a device stand-in on 127.0.0.1 until it is stopped: "amp <port> [zones]" for the
// amplifier, "matrix <port> [password]" for the AV-over-IP controller. Stand-ins, not the devices.
using System;
using System.Threading;

namespace Devices
{
    static class Program
    {
        static int Main(string[] args)
        {
            DeviceStandIn device = null;
            if (args.Length >= 2 && args[0] == "amp")
            {
                device = new AmpStandIn(int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 8);
            }
            else if (args.Length >= 2 && args[0] == "matrix")
            {
                device = new MatrixStandIn(int.Parse(args[1]), args.Length > 2 ? args[2] : null);
            }
            if (device == null)
            {
                Console.Error.WriteLine("usage: Devices amp <port> [zones] | matrix <port> [password]");
                return 2;
            }
            device.Start();
            Console.WriteLine(args[0] + " stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
