/*
 * Declares a socket client contract that extends CommsInterface with endpoint details, socket
 * status and traffic events, asynchronous sending and connect-to-host calls, plus a string
 * delegate and a response handler interface.
 */
using Crestron.SimplSharp;
using Janus.Socket;
using SSSC = Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;



namespace Janus.Comms
{
    interface SocketClient : CommsInterface
    {
        int Port { get; }
        string RemoteAddress { get; }
        string LocalAddress { get; }
        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;

        void SendDataASync(byte[] theData);

        void ConnectTo(string host, int port, int bufferSize);
        void ConnectTo(string host, int port);
    }

    delegate void StringParamDelegate(SimplSharpString str);

    interface IServerRequestHandler
    {
        void HandleResponse(string response);
    }
}
