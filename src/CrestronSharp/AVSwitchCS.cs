/*
 * Turns raw text from a line-based device link into callbacks, heartbeat events and per-line
 * messages. CustomMessageHandler walks a login sequence: a "ComServer login: " prompt sends a
 * username, a "Password: " prompt sends a password, and a "$ " prompt marks the link OPERATIONAL
 * and calls the parent's OnOperational. After that, text before the first '$' goes to every
 * callback on the last sent message. A poll timer separately calls the parent's
 * SendHeartbeatEvent. RxDataHandler gathers text chunks, cuts them at blank lines, and raises each
 * table line through CompleteMessageReceived, with a matrix-type prefix where one applies.
 */
using Crestron.SimplSharp;                          			// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;
using Janus;
using Janus.MessageHandler;
using System;
using System.Threading;

namespace CrestronSharp
{
    /// <summary>
    /// Stores one device's fields as the strings given. Port is not a constructor argument and
    /// starts at -1. Online, Ch, Ch_a and Ch_v are private and are only written by the constructor.
    /// </summary>
    internal class MxNetDevice
    {
        public string Alias { get; set; }
        public string Mac { get; set; }
        public string Tx { get; set; }
        private string Online { get; set; }
        private string Ch { get; set; }
        private string Ch_a { get; set; }
        private string Ch_v { get; set; }
        public int Port { get; set; }


        public MxNetDevice(string alias, string mac, string tx, string online, string ch, string ch_a, string ch_v)
        {
            this.Alias = alias;
            this.Mac = mac;
            this.Tx = tx;
            this.Online = online;
            this.Ch = ch;
            this.Ch_a = ch_a;
            this.Ch_v = ch_v;
            this.Port = -1;
        }
    }


    internal class Utility
    {

        /// <summary>
        /// Reads two bytes as little-endian, with bytes[0] as the low byte and bytes[1] as the high
        /// byte, so {0x34, 0x12} gives 0x1234. An array that is not exactly two bytes long also
        /// yields 0.
        /// </summary>
        public static UInt16 FormattedBytesToUInt16(byte[] bytes)
        {
            if (bytes.Length != 2)
                return 0;
            return (UInt16)((UInt16)bytes[0] + ((UInt16)bytes[1] << 8));
        }
        /// <summary>
        /// Inverse of FormattedBytesToUInt16: 0x1234 becomes {0x34, 0x12}, so a round trip gives
        /// back the original value.
        /// </summary>
        public static byte[] UInt16ToFormattedBytes(UInt16 value)
        {
            return new byte[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) };
        }
        /// <summary>
        /// Copies from start to the end of buffer; a start equal to buffer.Length yields an empty
        /// array.
        /// </summary>
        public static byte[] ByteSubstring(byte[] buffer, int start)
        {
            return ByteSubstring(buffer, start, buffer.Length - start);
        }
        /// <summary>
        /// Returns a new array, so writing to the result leaves buffer untouched. Buffer.BlockCopy
        /// throws if start plus length runs past the end of buffer.
        /// </summary>
        public static byte[] ByteSubstring(byte[] buffer, int start, int length)
        {
            byte[] tmp = new byte[length];
            Buffer.BlockCopy(buffer, start, tmp, 0, length);
            return tmp;
        }
    }

    #region Message Handler

    internal class CustomMessageHandler : MessageHandler
    {

        private const int CONNECTION_STATE_DISCONNECTED = 0;
        private const int CONNECTION_STATE_CONNECTED_TCP = 2;
        /// <summary>
        /// The login states follow the TCP state in order: 2 is connected, 3 means the username was
        /// sent and 4 means the password was sent. The login branch in OnHandleInput only runs
        /// while ConnectState is below OPERATIONAL, so these values must stay below it.
        /// </summary>
        private const int DERIVED_CONNECTION_STATE_SENT_USERNAME = CONNECTION_STATE_CONNECTED_TCP + 1;
        private const int DERIVED_CONNECTION_STATE_SENT_PASSWORD = DERIVED_CONNECTION_STATE_SENT_USERNAME + 1;

        private Janus.Debug.Printer _debug;

        private AVSwitchCS _parent;

        private Janus.Timer.AsyncTimer pollTimer;
        private int _pollTime;

        #region Constructor

        /// <summary>
        /// Sets the base-class timing fields and wires pollTimer to SendPoll. The timer is started
        /// only by SetHeartbeat, not here.
        /// </summary>
        public CustomMessageHandler(AVSwitchCS parent)
        {

            _debug = Janus.Debug.Manager.CreatePrinter(this, "mxnetcomms");

            _parent = parent;

            CONNECTION_TIMEOUT = 5000;
            PING_TIME_PERIOD = 0;
            pollTimer = new Janus.Timer.AsyncTimer();
            pollTimer.Callback = SendPoll;
        }

        public string DebugSystem { get { return _debug.Name; } }


        #endregion

        #region Overrides

        protected override void OnConnected()
        {
            _debug.PrintLine("onConnected()");
            SetConnectState(CONNECTION_STATE_CONNECTED_TCP);
        }

        protected override void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            _debug.PrintLine("onDisconnected()");
            // The state is read before the next line resets it. A link that had reached
            // TCP-connected or a later login state reconnects at once (0), while one that failed
            // before connecting waits 5000.
            reconnectTime = (ConnectState >= CONNECTION_STATE_CONNECTED_TCP) ? 0 : 5000; // reconnect anytime if were previously connected, otherwise respect timeout
            SetConnectState(CONNECTION_STATE_DISCONNECTED);
            keepDisconnected = false; //auto reconnect
        }

        protected override void OnSendHeartbeat()
        {
            base.OnSendHeartbeat();
        }


        /// <summary>
        /// Every outgoing message gets CRLF appended before SendToNetwork. The login replies in
        /// OnHandleInput call this method directly, so they get the same terminator.
        /// </summary>
        protected override void OnSendMessageNow(MessageItem msg)
        {

            //append carriage return and line feed
            _debug.PrintLine("TX: " + msg.Message.ToString());
            msg.Message = msg.Message.ToString() + "\r\n";

            SendToNetwork(msg);
        }

        /// <summary>
        /// With pollTime 100, _pollTime becomes 1000 for pollTimer.Start. Stopping first keeps an
        /// earlier schedule from running alongside the new one, and a pollTime of 0 leaves the
        /// timer stopped, which turns polling off.
        /// </summary>
        public void SetHeartbeat(UInt16 pollTime)
        {
            _pollTime = pollTime * 10;
            pollTimer.Stop();
            if (_pollTime > 0)
            {
                pollTimer.Start(_pollTime);
            }
        }

        /// <summary>
        /// Restarts the timer after each tick, so the heartbeat event repeats every _pollTime until
        /// SetHeartbeat(0) stops it.
        /// </summary>
        void SendPoll(Janus.Timer.AsyncTimer a)
        {
            _parent.SendHeartbeatEvent();
            pollTimer.Stop();
            pollTimer.Start(_pollTime);
        }

        private bool IsNullOrWhiteSpace(string inputString)
        {
            return (string.IsNullOrEmpty(inputString) || inputString.Trim().Length == 0);
        }

        /// <summary>
        /// Returns null when nothing was recognised. It returns an empty string when a login prompt
        /// or the "$ " prompt was handled. Once operational, it returns the text after the first
        /// '$'.
        /// </summary>
        protected override String OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            _debug.PrintLine("RX: " + inputBuffer);
            _debug.PrintLine("connectState  " + ConnectState); 
            more = false;
            async = false;
            String inputString = null;
            String outputBuffer = null;
            // Called for every input, including login prompts and text that is not parsed further.
            HeartbeatReceived();
            int p;
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"Login incorrect(.*)$");
            //handle successful login and failed...

            System.Text.RegularExpressions.MatchCollection matches = rx.Matches(inputBuffer);
            // A "Login incorrect" anywhere in the input drops the state back to TCP-connected, so
            // the username-prompt check below runs again in this same call.
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                _debug.PrintLine("Matched incorrect login");
                inputString = match.Groups[1].Value;
                SetConnectState(CONNECTION_STATE_CONNECTED_TCP);
            }

            if (ConnectState < OPERATIONAL)
            {

                //On initial connect we need to check if we need to send username, as well as password if we are not doing it automatically
                //lets check for a login and password prompt
                if (ConnectState <= CONNECTION_STATE_CONNECTED_TCP)
                {
                    _debug.PrintLine("check for ComServer");
                    // Each prompt is matched only within the current input, so a prompt split
                    // across two reads causes no reply until one read holds the whole prompt text.
                    rx = new System.Text.RegularExpressions.Regex(@"ComServer login: ");

                    matches = rx.Matches(inputBuffer);
                    //If we get a match, we have some more stuff to send
                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        outputBuffer = "";
                        OnSendMessageNow(new MessageItem("USERNAME_PLACEHOLDER"));
                        SetConnectState(DERIVED_CONNECTION_STATE_SENT_USERNAME);
                    }
                }
                else if (ConnectState == DERIVED_CONNECTION_STATE_SENT_USERNAME)
                {
                    _debug.PrintLine("check for Password");
                    rx = new System.Text.RegularExpressions.Regex(@"Password: ");
                    matches = rx.Matches(inputBuffer);
                    //If we get a match, we have some more stuff to send
                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        outputBuffer = "";
                        OnSendMessageNow(new MessageItem("PASSWORD_PLACEHOLDER"));
                        SetConnectState(DERIVED_CONNECTION_STATE_SENT_PASSWORD);
                    }
                }
                else if (ConnectState == DERIVED_CONNECTION_STATE_SENT_PASSWORD)
                {
                    _debug.PrintLine("check for dollar");
                    // The "$ " shell prompt after the password confirms the login. Only at this
                    // point does the state reach OPERATIONAL and the parent get notified.
                    if (inputBuffer.Contains("$ "))
                    {
                        outputBuffer = "";
                        SetConnectState(OPERATIONAL);
                        _parent.OnOperational();
                    }
                }
            }

            else
            {
                //Parse for response lines ending in $
                _debug.PrintLine("parsing response1");
                try
                {
                    _debug.PrintLine("parsing response2");
                    // Example: "ok\r\n$ more" gives inputString "ok\r\n" and outputBuffer " more".
                    // Input without a '$' returns null and fires no callback.
                    p = inputBuffer.IndexOf('$');
                    Console.WriteLine("dollar found at {0}", p);

                    if (p != -1)
                    {
                        inputString = inputBuffer.Substring(0, p);
                        outputBuffer = inputBuffer.Substring(p + 1);
                        _debug.PrintLine("parsing response3");

                        if (inputString != null)
                        {
                            // A bare CRLF before the '$' is an empty prompt line, so
                            // NetworkResponseReceived and the callbacks are skipped.
                            if (inputString != "\r\n")
                            {
                                NetworkResponseReceived();
                              
                                if (lastSent != null)
                                {
                                    if (lastSent.ResponseExpectedWithFunction != null)
                                    {
                                        // Every callback on the last sent message receives the
                                        // same response text. With no last sent message, the
                                        // response still reaches NetworkResponseReceived but goes
                                        // to no callback.
                                        foreach (var item in lastSent.ResponseExpectedWithFunction)
                                        {
                                            item.Value(inputString);
                                        }
                                    }
                                   
                                }
                            }
                        }
                    }                  
                }
                catch (Exception e)
                {
                    // Exceptions from callbacks or parsing are logged and swallowed, so the method
                    // still returns. By then outputBuffer may already hold the remainder.
                    _debug.PrintLine("caught exception {0}", e.ToString());
                }
                _debug.PrintLine("parsing response4");
            }
            _debug.PrintLine("parsing response5");
            return (outputBuffer);
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// receive all data transfered in one table
    /// </summary>
    public class RxDataHandler
    {
        /// <summary>
        /// Holds text not yet ended by "\r\n\r\n" and carries it over between RxData calls. It
        /// starts as null, and concatenating null with a string yields that string, so the first
        /// call works.
        /// </summary>
        private string _rxDataBuffer;
        private Janus.Debug.Printer _debug = Janus.Debug.Manager.CreateSubSystem("RxDataHandler");
        public delegate void CompleteMessageReceivedDelegate(string data);
        /// <summary>
        /// Each call carries one line that ends in "\n".
        /// </summary>
        public event CompleteMessageReceivedDelegate CompleteMessageReceived;
        public RxDataHandler()
        {
        }

        /// <summary>
        /// The bytes are logged as hex, then decoded as ASCII, which turns any byte above 0x7F into
        /// '?'.
        /// </summary>
        public void RxDataByte(byte[] rxDatum)
        {

            string hex = BitConverter.ToString(rxDatum);
             _debug.PrintLine("RxDataByte " + hex);
            RxData(System.Text.Encoding.ASCII.GetString(rxDatum, 0, rxDatum.Length));
        }

        public void RxData(string rxDatum)
        {
           
            _rxDataBuffer = _rxDataBuffer + rxDatum;
             _debug.PrintLine("_rxDataBuffer Before  _rxDataBuffer.length " + _rxDataBuffer.Length);
            _debug.PrintLine("rxData  New Data " + rxDatum);
             _debug.PrintLine("_rxDataBuffer After _rxDataBuffer.length " + _rxDataBuffer.Length);

            // Handles several tables in one chunk. The buffer "A\r\n\r\nB\r\n\r\nC" emits
            // "A\r\n\r\n" and "B\r\n\r\n" and keeps "C" for the next call.
            while (_rxDataBuffer.Contains("\r\n\r\n"))
            {
                // extract the table from the buffer
                int tablePos = _rxDataBuffer.IndexOf("\r\n\r\n");
                 _debug.PrintLine("_rxDataBuffer pos " + tablePos);
                // The extracted table keeps its four-character "\r\n\r\n" terminator, which
                // SplitTable later strips.
                string tab = _rxDataBuffer.Substring(0, tablePos + 4);
                _rxDataBuffer = _rxDataBuffer.Substring(tablePos + 4);

                 _debug.PrintLine(" Remain Data _rxDataBuffer.length  " + _rxDataBuffer.Length);
                SplitTable(tab);
            }

             _debug.PrintLine(" Remain _rxDataBuffer.length after loop " + _rxDataBuffer.Length);
        }

        private void SplitTable(string table)
        {
             _debug.PrintLine("SplitTable " + table);
            // A matrix table with "information" or "set" returns inside this branch, so it never
            // reaches the alias check below. A matrix table with neither keyword falls through to
            // that check.
            if (table.Contains("matrix"))
            {
                if ((table.Contains("information")) || (table.Contains("set")))
                {
                    string sendPrefix;
                    int bodyStart = 0;
                    // "information" wins when both keywords occur. The offsets 14 and 4 are the
                    // lengths of "information:\r\n" and "set ".
                    if (table.Contains("information"))
                    {
                        bodyStart = table.IndexOf("information:\r\n") + 14;
                    }
                    else
                    {
                        bodyStart = table.IndexOf("set ") + 4;
                    }
                    // A body start beyond the trailing four-character terminator means there are
                    // no body lines. A start exactly at the terminator gives an empty body, so the
                    // loop below emits nothing.
                    if (bodyStart > table.Length - 4)
                    {
                        // no answer, maybe error
                        return;
                    }
                    // The prefix comes from the first keyword found anywhere in the table, checked
                    // in the order video (either spelling), audio, usb. A table with none of them
                    // gets "comb".
                    if (table.Contains("vedio") || table.Contains("video"))
                    {
                        sendPrefix = "video";
                    }
                    else if (table.Contains("audio"))
                    {
                        sendPrefix = "audio";
                    }
                    else if (table.Contains("usb"))
                    {
                        sendPrefix = "usb";
                    }
                    else
                    {
                        sendPrefix = "comb";
                    }
                    table = table.Substring(bodyStart, table.Length - bodyStart - 4);

                    // Example: the body "L1\r\nL2" emits "video matrix get L1\r\n", then "video
                    // matrix get L2\r\n", because the last line gets "\r\n" added. The Length > 1
                    // test drops a single leftover character.
                    while (table.Length > 1)
                    {
                        string sendBody;
                        if (table.Contains("\n"))
                        {
                            int endIndex = table.IndexOf("\n");
                            sendBody = table.Substring(0, endIndex + 1);
                            table = table.Substring(endIndex + 1);
                        }
                        else
                        {
                            sendBody = table + "\r\n";
                            table = "";
                        }
                        CompleteMessageReceived(sendPrefix + " matrix get " + sendBody);
                    }
                    return;
                }
            }

            // value + alias is + name
            if (table.Contains("alias is"))
            {
                // Raises each line, including its "\n", as its own message. For "X alias is
                // Y\r\n\r\n" this emits "X alias is Y\r\n" and then the terminator's second "\r\n"
                // as a separate line. Tables matching neither branch are dropped.
                while (table.Contains("\n") && (table.Length > 1))
                {
                    int endIndex = table.IndexOf("\n");
                    string sendBodyString = table.Substring(0, endIndex + 1);
                    CompleteMessageReceived(sendBodyString);
                    table = table.Substring(endIndex + 1);
                }
            }
        }

    }
}
