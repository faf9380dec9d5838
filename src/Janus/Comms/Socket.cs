namespace Janus.Comms
{
    /// <summary>
    /// The base of socket comms, holding the delegates of their events.
    /// </summary>
    abstract class Socket
    {
        public delegate void J_SocketStatusChangeEventHandler(Socket socket, bool isConnected);
        public delegate void J_SocketRXEventHandler(Socket socket, byte[] data);
        public delegate void J_SocketTXEventHandler(Socket socket, int numOfBytes);
    }
}

// Server.cs imports this namespace; nothing in it is used yet.
namespace Janus.Socket
{
}
