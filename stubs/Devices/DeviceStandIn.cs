// A device stand-in's listener on 127.0.0.1: it serves each client on a thread of its own and
// prints each command it receives. A stand-in, not a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public abstract class DeviceStandIn
    {
        protected readonly object _lock = new object();
        readonly List<string> _received = new List<string>();
        readonly List<TcpClient> _clients = new List<TcpClient>();
        TcpListener _listener;

        /// <summary>
        /// Port 0 takes a free port at the first Start, and keeps it for the next.
        /// </summary>
        protected DeviceStandIn(int port)
        {
            Port = port;
        }

        public int Port { get; private set; }

        /// <summary>
        /// The commands received so far, in order.
        /// </summary>
        public string[] Received
        {
            get { lock (_lock) { return _received.ToArray(); } }
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            TcpListener listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and drops every client.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_lock)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        protected abstract void Serve(NetworkStream stream);

        protected void Log(string command)
        {
            lock (_lock)
            {
                _received.Add(command);
            }
            Console.WriteLine(command);
        }

        protected static void Write(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The lines the client sends, each without its end and any '\r' or '\n' around it.
        /// </summary>
        protected static IEnumerable<string> Lines(NetworkStream stream, char end)
        {
            byte[] buffer = new byte[4096];
            string text = "";
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                text += Encoding.ASCII.GetString(buffer, 0, count);
                int index;
                while ((index = text.IndexOf(end)) != -1)
                {
                    yield return text.Substring(0, index).Trim('\r', '\n');
                    text = text.Substring(index + 1);
                }
            }
        }

        void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        void ServeClient(TcpClient client)
        {
            try
            {
                Serve(client.GetStream());
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            client.Close();
        }
    }
}
