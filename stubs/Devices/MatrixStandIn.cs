// A stand-in for the AV-over-IP controller, not the device: it asks for a login, then answers each
// "\r\n"-terminated command with its echo line, its reply lines, a blank line and "$ ". It keeps its
// transmitters and receivers, and what each receiver shows, and answers from them.
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class MatrixStandIn : DeviceStandIn
    {
        class Device
        {
            public string Alias;
            public string Mac;
            public bool IsTransmitter;
            /// <summary>
            /// For a receiver, the alias of the transmitter it shows.
            /// </summary>
            public string Tx;
        }

        readonly string _password;
        readonly List<Device> _devices = new List<Device>
        {
            new Device { Alias = "IN1-BluRay", Mac = "00:1a:2b:00:00:01", IsTransmitter = true },
            new Device { Alias = "IN2-Sky", Mac = "00:1a:2b:00:00:02", IsTransmitter = true },
            new Device { Alias = "TX-3a", Mac = "00:1a:2b:00:00:3a", IsTransmitter = true },
            new Device { Alias = "OUT1-Lounge", Mac = "00:1a:2b:00:01:01", Tx = "IN1-BluRay" },
            new Device { Alias = "OUT2-Kitchen", Mac = "00:1a:2b:00:01:02", Tx = "IN2-Sky" },
            new Device { Alias = "RX-5f", Mac = "00:1a:2b:00:01:5f", Tx = "TX-3a" },
        };

        /// <summary>
        /// A null password lets any password in.
        /// </summary>
        public MatrixStandIn(int port, string password)
            : base(port)
        {
            _password = password;
        }

        protected override void Serve(NetworkStream stream)
        {
            Write(stream, "ComServer login: ");
            bool askedPassword = false;
            bool loggedIn = false;
            foreach (string line in Lines(stream, '\n'))
            {
                if (line.Length == 0)
                {
                    continue;
                }
                Log(line);
                if (loggedIn)
                {
                    string reply;
                    lock (_lock)
                    {
                        reply = Answer(line);
                    }
                    Write(stream, line + "\r\n" + reply + "\r\n$ ");
                }
                else if (!askedPassword)
                {
                    Write(stream, "Password: ");
                    askedPassword = true;
                }
                else if (_password == null || line == _password)
                {
                    Write(stream, "$ ");
                    loggedIn = true;
                }
                else
                {
                    Write(stream, "Login incorrect\r\n");
                    Thread.Sleep(1000);
                    Write(stream, "ComServer login: ");
                    askedPassword = false;
                }
            }
        }

        /// <summary>
        /// The reply lines of a command, each ending in "\r\n".
        /// </summary>
        string Answer(string command)
        {
            string[] words = command.Split(' ');
            if (command == "config get devicelist")
            {
                StringBuilder list = new StringBuilder();
                for (int n = 0; n < _devices.Count; n++)
                {
                    Device device = _devices[n];
                    list.Append(n + " = { id = \"" + device.Alias + "\" mac = \"" + device.Mac + "\" "
                        + (device.IsTransmitter ? "is_host = 1 online = 1 ch = \"1080p\" }" : "tx = \"" + device.Tx + "\" online = 1 }") + "\r\n");
                }
                return list.ToString();
            }
            if (command.StartsWith("config set device id ") && words.Length == 6)
            {
                Device device = _devices.FirstOrDefault(d => d.Mac == words[5]);
                if (device != null)
                {
                    foreach (Device receiver in _devices.Where(d => d.Tx == device.Alias))
                    {
                        receiver.Tx = words[4];
                    }
                    device.Alias = words[4];
                }
                return "";
            }
            if (command.StartsWith("matrix aset :video ") || command.StartsWith("matrix aset :audio "))
            {
                StringBuilder routes = new StringBuilder("matrix information:\r\n");
                foreach (string route in command.Substring("matrix aset :video ".Length).Split(','))
                {
                    string[] aliases = route.Trim().Split(' ');
                    foreach (Device receiver in _devices.Where(d => !d.IsTransmitter && aliases.Skip(1).Contains(d.Alias)))
                    {
                        receiver.Tx = aliases[0];
                        routes.Append(aliases[0] + " " + receiver.Alias + "\r\n");
                    }
                }
                return routes.ToString();
            }
            return "";
        }
    }
}
