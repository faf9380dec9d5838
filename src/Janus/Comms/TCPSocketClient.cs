/*
 * This wraps a TcpClient so that connecting and reading run on a background thread, while sends
 * run on the caller's thread or the thread pool. Initialise or ConnectTo must set the host and
 * port before Connect. Connect swaps in a new TcpClient under the lock and starts Run on it. Run
 * connects, reports the status, then raises a copied byte array for each read until the stream
 * ends or fails, and finally reports a drop. StatusChanged drops reports from any TcpClient that
 * is no longer the current one, so a replaced link stays silent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Janus.Comms
{
    /// <summary>
    /// A TCP client link. Connect works on a thread of its own: it raises onConnectionStatusChanged
    /// on a connect, a failed connect and a drop, and each read, of at most bufferSize bytes, as
    /// DataRX and onReceivedFromNetwork.
    /// </summary>
    class TCPSocketClient : Socket, SocketClient
    {
        /// <summary>
        /// Guards the swap of _client in Connect and the comparison in StatusChanged.
        /// </summary>
        readonly object _lock = new object();
        string _host;
        int _port;
        /// <summary>
        /// Used until Initialise sets another value; ConnectTo(host, port) keeps whatever value is
        /// current.
        /// </summary>
        int _bufferSize = 1024;
        TcpClient _client;

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        public event J_SocketStatusChangeEventHandler SocketStatusChange;
        public event J_SocketRXEventHandler DataRX;
        public event J_SocketTXEventHandler DataTX;

        public int Port { get { return _port; } }

        public string RemoteAddress { get { return _host; } }

        public string LocalAddress
        {
            get { return IsConnected ? ((IPEndPoint)_client.Client.LocalEndPoint).Address.ToString() : ""; }
        }

        public bool IsConnected
        {
            get
            {
                // Read once into a local so that a swap by Connect between the null check and
                // Connected cannot change which client is tested.
                TcpClient client = _client;
                return client != null && client.Connected;
            }
        }

        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        public void ConnectTo(string host, int port, int bufferSize)
        {
            Initialise(host, port, bufferSize);
            Connect();
        }

        public void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, _bufferSize);
        }

        /// <summary>
        /// Closes the link there is and connects anew; the old link raises nothing more.
        /// </summary>
        public void Connect()
        {
            // Closing the old client makes its pending connect or read throw, so its Run thread
            // ends. Its drop is not raised, because _client already points to the new client.
            TcpClient client = new TcpClient();
            lock (_lock)
            {
                if (_client != null)
                {
                    _client.Close();
                }
                _client = client;
            }
            // A background thread does not keep the process alive.
            new Thread(() => Run(client)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the link, or gives up the connect under way; either is then raised as a drop.
        /// </summary>
        public void Disconnect()
        {
            // _client is left in place, so the Run thread still matches it in StatusChanged and
            // raises false.
            lock (_lock)
            {
                if (_client != null)
                {
                    _client.Close();
                }
            }
        }

        public void SendData(byte[] data)
        {
            TcpClient client = _client;
            // While not connected, the data is discarded and DataTX is not raised.
            if (client == null || !client.Connected)
            {
                return;
            }
            try
            {
                client.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Closing here makes the read in Run fail, and Run then reports the drop.
                client.Close();
                return;
            }
            if (DataTX != null)
            {
                DataTX(this, data.Length);
            }
        }

        public void SendDataASync(byte[] theData)
        {
            // Each call is queued separately, so the order in which queued sends reach the stream
            // is not fixed by the order of the calls.
            ThreadPool.QueueUserWorkItem(state => SendData(theData));
        }

        void Run(TcpClient client)
        {
            try
            {
                // A refused or unreachable host, or a Close from Connect or Disconnect during the
                // attempt, reports false and ends the thread.
                client.Connect(_host, _port);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                StatusChanged(client, false);
                return;
            }
            StatusChanged(client, true);
            try
            {
                NetworkStream stream = client.GetStream();
                // The size is read when the run starts, so a later Initialise affects only the
                // next Connect.
                byte[] buffer = new byte[_bufferSize];
                int count;
                // Read returns 0 when the remote end closes, which ends the loop like an error
                // does.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each read gets its own array, so handlers may keep it while the buffer is
                    // reused. With a 1024-byte buffer, 3000 bytes take at least three reads.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    if (DataRX != null)
                    {
                        DataRX(this, data);
                    }
                    if (onReceivedFromNetwork != null)
                    {
                        onReceivedFromNetwork(data);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            client.Close();
            StatusChanged(client, false);
        }

        void StatusChanged(TcpClient client, bool isConnected)
        {
            lock (_lock)
            {
                // The check is done under the lock, but the events are raised after it is
                // released, so a slow handler does not block Connect or Disconnect on other
                // threads.
                if (client != _client)
                {
                    return;
                }
            }
            // SocketStatusChange is raised before onConnectionStatusChanged.
            if (SocketStatusChange != null)
            {
                SocketStatusChange(this, isConnected);
            }
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(isConnected);
            }
        }
    }
}
