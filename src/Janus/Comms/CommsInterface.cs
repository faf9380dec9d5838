/*
 * Declares the link contract that MessageHandler drives: connecting and disconnecting, sending raw
 * bytes, and events for connection changes and received bytes, which Initialize subscribes to.
 */
namespace Janus.Comms
{
    delegate void ConnectionStatusChangedEventHandler(bool isConnected);

    interface ExtendedCommsInterface : CommsInterface
    {
        void SendData(object msg);
    }

    delegate void ReceivedFromNetworkEventHandler(byte[] data);


    interface CommsInterface
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }

        void SendData(byte[] data);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

    }
}
