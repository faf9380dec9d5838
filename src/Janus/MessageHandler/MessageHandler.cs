using System;
using System.Collections.Generic;
using System.Text;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;

namespace Janus.MessageHandler
{
    delegate void MessageTimedOutDelegate(MessageItem msg);

    /// <summary>
    /// Position of a message within a tagged block. NONE is the default the MessageItem
    /// constructors use.
    /// </summary>
    enum BlockTagsType
    {
        /// <summary>Single block.</summary>
        SINGLE,
        /// <summary>Block Start.</summary>
        BLOCKSTART,
        /// <summary>Block End.</summary>
        BLOCKEND,
        /// <summary>In Block.</summary>
        INBLOCK,
        /// <summary>No block.</summary>
        NONE
    }

    /// <summary>
    /// Connection states of a handler. COMPLETE_CONNECTION is its OPERATIONAL state.
    /// </summary>
    enum ConnectionState
    {
        COMPLETE_CONNECTION = 32767
    }

    /// <summary>
    /// Sends queued messages over a comms link one at a time, in the order queued and only while
    /// the state is OPERATIONAL, and hands what comes back to OnHandleInput. A message that gets no
    /// answer within its Timeout is sent again while its Retries last, else dropped. After a failed
    /// connect or a drop it connects again; queued messages wait for it.
    /// </summary>
    abstract class MessageHandler
    {
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        protected const int OPERATIONAL = (int)ConnectionState.COMPLETE_CONNECTION;
        /// <summary>
        /// The answer timeout, in ms, of a message whose Timeout is -1.
        /// </summary>
        protected const int DEFAULT_TIMEOUT = 5000;
        /// <summary>
        /// How long one connect attempt may take, in ms.
        /// </summary>
        protected int CONNECTION_TIMEOUT = 10000;
        /// <summary>
        /// Above 0, OnSendHeartbeat runs at the end of each period of this many ms in which nothing
        /// was received.
        /// </summary>
        protected int PING_TIME_PERIOD = 30000;
        protected Encoding ENCODING = Encoding.ASCII;
        /// <summary>
        /// Keeps each byte as one char.
        /// </summary>
        protected static readonly Encoding BYTE_ENCODING = Encoding.Latin1;

        /// <summary>
        /// Guards the queue and the state: the receive thread, the timers and callers all reach them.
        /// </summary>
        readonly object _lock = new object();
        readonly List<MessageItem> _queue = new List<MessageItem>();
        readonly Printer _debug;
        CommsInterface _comms;
        int _connectState;
        /// <summary>
        /// The message sent and not yet answered, if any.
        /// </summary>
        MessageItem _current;
        MessageItem _lastSent;
        int _retriesLeft;
        string _inputBuffer = "";
        AsyncTimer _answerTimer;
        readonly AsyncTimer _connectTimer = new AsyncTimer("connect");
        readonly AsyncTimer _reconnectTimer = new AsyncTimer("reconnect");
        readonly AsyncTimer _pingTimer = new AsyncTimer("ping");

        protected MessageHandler()
        {
            _debug = Manager.CreatePrinter(this, "MessageHandler");
            _connectTimer.Callback = OnConnectTimeout;
            _reconnectTimer.Callback = firedBy => OpenComms();
            _pingTimer.Callback = OnPingTimeout;
        }

        public int ConnectState
        {
            get { return _connectState; }
        }

        public void Initialize(CommsInterface comms)
        {
            _comms = comms;
            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromNetwork += OnReceivedFromNetwork;
        }

        public void OpenComms()
        {
            _connectTimer.Start(CONNECTION_TIMEOUT);
            _comms.Connect();
        }

        public void AddMessage(MessageItem msg)
        {
            lock (_lock)
            {
                msg.markAsQueued();
                _queue.Add(msg);
                SendNext();
            }
        }

        protected void SetConnectState(int state)
        {
            lock (_lock)
            {
                int oldState = _connectState;
                if (state == oldState)
                {
                    return;
                }
                _connectState = state;
                if (onConnectStateChanged != null)
                {
                    onConnectStateChanged(state, oldState);
                }
                SendNext();
            }
        }

        /// <summary>
        /// The last message sent has its answer: the next queued one goes out, or, with none
        /// queued, SendNextPoll is called.
        /// </summary>
        protected void NetworkResponseReceived()
        {
            lock (_lock)
            {
                StopAnswerTimer();
                _current = null;
                SendNextOrPoll();
            }
        }

        protected void HeartbeatReceived()
        {
            lock (_lock)
            {
                RestartPingTimer();
            }
        }

        protected void SendToNetwork(MessageItem msg)
        {
            _comms.SendData(ENCODING.GetBytes(msg.Message.ToString()));
        }

        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            SendToNetwork(msg);
        }

        /// <summary>
        /// Called when an answer leaves the queue empty.
        /// </summary>
        protected virtual void SendNextPoll()
        {
        }

        protected virtual void OnSendHeartbeat()
        {
        }

        protected virtual void OnConnected()
        {
            SetConnectState(OPERATIONAL);
        }

        protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            SetConnectState(0);
            keepDisconnected = false;
            reconnectTime = 5000;
        }

        /// <summary>
        /// Takes what it can from the input buffer and returns what remains: null keeps the whole
        /// buffer to wait for more data, any string replaces it. more asks for another call on what
        /// remains. lastSent is the last message sent, kept after its answer.
        /// </summary>
        protected abstract string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async);

        void SendNext()
        {
            if (_current != null || _connectState != OPERATIONAL || _queue.Count == 0)
            {
                return;
            }
            _current = _queue[0];
            _queue.RemoveAt(0);
            _retriesLeft = _current.Retries;
            Transmit();
        }

        void SendNextOrPoll()
        {
            if (_queue.Count == 0)
            {
                SendNextPoll();
            }
            else
            {
                SendNext();
            }
        }

        void Transmit()
        {
            _lastSent = _current;
            StopAnswerTimer();
            _answerTimer = new AsyncTimer("answer");
            _answerTimer.Callback = OnAnswerTimeout;
            _answerTimer.Start(_current.Timeout < 0 ? DEFAULT_TIMEOUT : _current.Timeout);
            OnSendMessageNow(_current);
        }

        void StopAnswerTimer()
        {
            if (_answerTimer != null)
            {
                _answerTimer.Stop();
                _answerTimer = null;
            }
        }

        void OnAnswerTimeout(AsyncTimer firedBy)
        {
            lock (_lock)
            {
                // A timer replaced while this one waited for the lock belongs to another send.
                if (firedBy != _answerTimer)
                {
                    return;
                }
                _answerTimer = null;
                _inputBuffer = "";
                if (_retriesLeft-- > 0)
                {
                    _debug.PrintLine("no answer, sending again: " + _current.Message);
                    Transmit();
                    return;
                }
                _debug.PrintLine("no answer, dropped: " + _current.Message);
                MessageItem timedOut = _current;
                _current = null;
                if (timedOut.OnTimeout != null)
                {
                    timedOut.OnTimeout(timedOut);
                }
                SendNextOrPoll();
            }
        }

        void OnReceivedFromNetwork(byte[] data)
        {
            lock (_lock)
            {
                RestartPingTimer();
                _inputBuffer += ENCODING.GetString(data);
                try
                {
                    bool more;
                    bool async;
                    do
                    {
                        string remains = OnHandleInput(_inputBuffer, _lastSent, out more, out async);
                        if (remains == null)
                        {
                            break;
                        }
                        _inputBuffer = remains;
                    }
                    while (more);
                }
                catch (Exception e)
                {
                    _debug.PrintLine("input dropped: " + e.Message);
                    _inputBuffer = "";
                }
            }
        }

        void OnConnectionStatusChanged(bool isConnected)
        {
            lock (_lock)
            {
                _connectTimer.Stop();
                _inputBuffer = "";
                if (isConnected)
                {
                    RestartPingTimer();
                    OnConnected();
                    return;
                }
                _pingTimer.Stop();
                StopAnswerTimer();
                if (_current != null)
                {
                    _queue.Insert(0, _current);
                    _current = null;
                }
                bool keepDisconnected;
                int reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);
                if (!keepDisconnected)
                {
                    _reconnectTimer.Start(reconnectTime);
                }
            }
        }

        void OnConnectTimeout(AsyncTimer firedBy)
        {
            if (!_comms.IsConnected)
            {
                _comms.Disconnect();
            }
        }

        void RestartPingTimer()
        {
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer.Start(PING_TIME_PERIOD);
            }
        }

        void OnPingTimeout(AsyncTimer firedBy)
        {
            lock (_lock)
            {
                OnSendHeartbeat();
                RestartPingTimer();
            }
        }
    }
}
