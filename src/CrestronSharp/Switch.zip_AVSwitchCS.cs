/*
 * Drives a networked audio-video switching system over one TCP connection, turning numbered inputs
 * and outputs from the control program into device aliases and queued text commands. On each
 * connection it asks for the device list, and ProcessDeviceList sorts the entries into
 * transmitters and receivers by MAC address. ExtractAlias then maps names such as IN2 or OUT5 to
 * input and output numbers, after which switch feedback and pending serial settings are sent.
 * Control requests arrive as ';'-terminated text through AddTobuffer, SerialChg, SerialSettingsChg
 * and Favourites, and each keeps its own unterminated remainder between calls. Every outgoing
 * command goes through the shared message handler, and results come back through the public
 * delegates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions; // for Regex 

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;				// for FileStream and Directory
using Crestron.SimplSharp.CrestronXml;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.CrestronThread;

namespace CrestronSharp
{

    public class AVSwitchCS
    {
        const int CONNECT_TIMEOUT_TIME    = 15000;

        /// <summary>
        /// Debug channel registered under the name AVSwitchCS. ConsoleCommand passes "debug"
        /// console words to the same manager, which controls this output.
        /// </summary>
        Janus.Debug.Printer _debug;

        // event delegates
        public StringParamDelegate ConnectionStatusDelegate { get; set; }
        /// <summary>
        /// Receives 1 when the handler reports a complete connection and 0 when it reports state 0,
        /// through SendConnStatus.
        /// </summary>
        public IntParamDelegate ConnectionStateDelegate { get; set; }
        /// <summary>
        /// Called once at the end of every parsed device list with a sentence about alias validity.
        /// It is invoked without a null check, so it must be assigned before the first list
        /// arrives.
        /// </summary>
        public StringParamDelegate ConfigurationStatusDelegate { get; set; }
        /// <summary>
        /// Called with the input number and the name part after the dash, e.g. (1, "BluRay") for
        /// IN1-BluRay. This happens only when that number is first mapped in a list. It must be
        /// assigned before a list with a valid IN alias arrives.
        /// </summary>
        public IntAndStringDelegate AliasExtractInDelegate { get; set; }
        public IntAndStringDelegate AliasExtractOutDelegate { get; set; }
        /// <summary>
        /// Receives "SW out=in;" and the type "comb" from ProcessSwitchStatus, one call per output
        /// whose current source is a mapped input.
        /// </summary>
        public TwoStringParamDelegate SwitchFeedbackDelegate { get; set; }
        /// <summary>
        /// The video, audio and usb delegates receive whole received lines chosen by their first
        /// word in OnSwitchTableLine; unset ones are skipped.
        /// </summary>
        public StringParamDelegate VideoSwitchFeedbackDelegate { get; set; }
        public StringParamDelegate AudioSwitchFeedbackDelegate { get; set; }
        public StringParamDelegate UsbSwitchFeedbackDelegate { get; set; }

        /// <summary>
        /// Every outgoing command is queued through this handler. Its connect-state event drives
        /// ConnectionStateChanged, and its heartbeat interval comes from SetPollTime.
        /// </summary>
        CustomMessageHandler _msgHandler;

        /// <summary>
        /// Holds the text after the last ';' between SerialChg calls, so a command split over two
        /// calls is joined before it is parsed.
        /// </summary>
        private string _serialInputBuffer = "";
        /// <summary>
        /// Holds the unterminated tail between SerialSettingsChg calls, in the same way as
        /// _serialInputBuffer.
        /// </summary>
        private string _serialSettingsInputBuffer = "";

        /// <summary>
        /// Each switch type in AddTobuffer accumulates into its own buffer, so a partial "comb"
        /// command is never joined to "video" or "audio" text.
        /// </summary>
        private string _combSwitchBuffer = "";
        private string _audioSwitchBuffer = "";
        private string _videoSwitchBuffer = "";
        /// <summary>
        /// Unterminated video-wall text kept between AddTobuffer calls of type "vw".
        /// </summary>
        private string _vwBuffer = "";
        /// <summary>
        /// Shared by the "oneway" type and every type AddTobuffer does not name.
        /// </summary>
        private string _buffer = "";                                               // buffered commands to be sent

        /// <summary>
        /// Assembles received bytes; each complete message it reports is handled by
        /// OnSwitchTableLine.
        /// </summary>
        public RxDataHandler _rxDataHandler;
        private Janus.Comms.TCPSocketClient _tcp;

        private string _ipAddress;
        private int _port;
        /// <summary>
        /// Kept so ConnectionStateChanged can set the same heartbeat again after a disconnect.
        /// </summary>
        private ushort _pollTime;										           // in milliseconds

        /// <summary>
        /// Reset to 0 at the start of each device list and counted up for each entry whose id is
        /// not a usable IN#/OUT# alias.
        /// </summary>
        private int _invalidAliasCount;

        private Dictionary<int, object[]> _deviceStatuses;

        /// <summary>
        /// Created on the first Favourites call, so no storage file is opened until favourites are
        /// used.
        /// </summary>
        private TelneVo.Favourites _favs;

        /// <summary>
        /// Keyed by the number in the IN# alias. Each device list clears and refills it, and most
        /// number-based commands look their device up here.
        /// </summary>
        private Dictionary<int, MxNetDevice> _inputDevices;                            // devices discovered on LAN that are transmitters
        /// <summary>
        /// Keyed by the number in the OUT# alias, and rebuilt in the same way as _inputDevices.
        /// </summary>
        private Dictionary<int, MxNetDevice> _outputDevices;                           // devices discovered on LAN that are receivers
        /// <summary>
        /// Keyed by MAC address. A new list replaces the entry for each MAC it shows, but only
        /// Reinitialise removes entries.
        /// </summary>
        private Dictionary<string, MxNetDevice> _transmitters;                           // devices discovered on LAN that are transmitters with alias settings
        /// <summary>
        /// Receivers keyed by MAC address; entries are replaced and cleared like _transmitters.
        /// </summary>
        private Dictionary<string, MxNetDevice> _receivers;	    
        private Dictionary<string, string> _videoWalls;			    // friendly name to video wall id
        private Dictionary<string, string> _mScenes;                // macaddress to scene

        /// <summary>
        /// Settings command prefix per input number from SerialSettingsChg. It is sent to that
        /// transmitter by InitialiseSerialPorts.
        /// </summary>
        private Dictionary<int, string> _senderSettings;
        /// <summary>
        /// False until InitialiseSerialPorts has sent the settings for that input number to a
        /// mapped transmitter.
        /// </summary>
        private Dictionary<int, bool> _senderInitialised;
        /// <summary>
        /// Settings command prefix per output number, sent to the matching receiver by
        /// InitialiseSerialPorts.
        /// </summary>
        private Dictionary<int, string> _receiverSettings;
        /// <summary>
        /// False until the settings for that output number have been sent to a mapped receiver.
        /// </summary>
        private Dictionary<int, bool> _receiverInitialised;
        /// <summary>
        /// When true, ExtractInputAndOutputForSwitch sends one matrix command per media type
        /// covering all routes. When false, it sends one command per output.
        /// </summary>
        private bool _canUseMultiSwitch  = true;
        /// <summary>
        /// Delegate signatures used by the public callback properties; SimplSharpString carries
        /// text across to the control program.
        /// </summary>
        public delegate void IntAndStringDelegate(ushort value, SimplSharpString str);
        public delegate void IntParamDelegate(ushort value);
        public delegate void StringParamDelegate(SimplSharpString str);

        public delegate void TwoStringParamDelegate(SimplSharpString str1, SimplSharpString str2);

        /// <summary>
        /// Wires socket, handler and receive events before any connection exists, so nothing
        /// received or queued later is missed.
        /// </summary>
        public AVSwitchCS()
            : base()
        {
            _debug = Janus.Debug.Manager.CreateSubSystem("AVSwitchCS");

            _tcp = new Janus.Comms.TCPSocketClient();
            // Received bytes go to OnDataRX and sent byte counts to OnDataTX, both of which only
            // log or forward.
            _tcp.DataRX += new Janus.Comms.Socket.J_SocketRXEventHandler(OnDataRX);
            _tcp.DataTX += new Janus.Comms.Socket.J_SocketTXEventHandler(OnDataTX);

            _msgHandler = new CustomMessageHandler(this);
            // Connection changes reach ConnectionStateChanged, which starts device discovery on
            // connect.
            _msgHandler.onConnectStateChanged += new Janus.MessageHandler.MessageHandler.ConnectStateChangedEventHandler(ConnectionStateChanged);

            _rxDataHandler = new RxDataHandler();
            // Each complete received message is dispatched by its first word in OnSwitchTableLine.
            _rxDataHandler.CompleteMessageReceived += OnSwitchTableLine;

            _inputDevices = new Dictionary<int, MxNetDevice>();
            _outputDevices = new Dictionary<int, MxNetDevice>();
            _transmitters = new Dictionary<string, MxNetDevice>();
            _receivers = new Dictionary<string, MxNetDevice>();
            _senderSettings = new Dictionary<int, string>();
            _senderInitialised = new Dictionary<int, bool>();
            _receiverSettings = new Dictionary<int, string>();
            _receiverInitialised = new Dictionary<int, bool>();
            _deviceStatuses = new Dictionary<int, object[]>();
            _videoWalls = new Dictionary<string, string>();
            _mScenes = new Dictionary<string, string>();

            SendConnStatus("DISCONNECTED", 0);
        }

        /// <summary>
        /// The socket is initialised before the handler takes it, and only then are comms opened.
        /// The heartbeat is set last, from pollTime.
        /// </summary>
        public void CreateTCPConnection(string Ip_Address, ushort Port, ushort pollTime)
        {
            _ipAddress = Ip_Address.ToString();
            _debug.PrintLine("CreateTCPConnection ON " + _ipAddress + ":" + Port);
            _port = Port;
            // The third argument, 1024, is passed to the socket client along with the address and
            // port.
            _tcp.Initialise(_ipAddress, Port, 1024);

            _msgHandler.Initialize(_tcp);
            _msgHandler.OpenComms();

            _pollTime = pollTime;
            // Storing pollTime first lets ConnectionStateChanged set the same heartbeat again
            // after a disconnect.
            SetPollTime(pollTime);
        }

        public void SetPollTime(ushort pollTime)
        {
            _debug.PrintLine("SetPollTime, pollTime=" + pollTime);
            // The handler keeps the interval; this class does not time anything itself.
            _msgHandler.SetHeartbeat(pollTime);
        }

        /// <summary>
        /// Queues the same device list request as Reinitialise but clears nothing. The current
        /// mappings stay usable until ProcessDeviceList rebuilds the numbered dictionaries.
        /// </summary>
        public void SendHeartbeatEvent()
        {
            // The handler routes the reply to ProcessDeviceList under the key "$", so every
            // refresh goes through the full parse.
            var newMsg = new Janus.MessageHandler.MessageItem("config get devicelist", "getDeviceList")
                                   {
                                       ResponseExpectedWithFunction = new Dictionary<String, Action<String>>
                                                                      { { "$", ProcessDeviceList }},                                 };
            _msgHandler.AddMessage(newMsg);
        }

        private void OnDataRX(Janus.Comms.Socket socket, Byte[] theData)
        {
            _debug.PrintLine("Data received, theData=" + Encoding.ASCII.GetString(theData, 0, theData.Length));
            // Raw bytes are handed over as they arrive; splitting into lines is left to
            // RxDataHandler.
            _rxDataHandler.RxDataByte(theData);
        }

        /// <summary>
        /// Hands a line of a matrix table to the feedback delegate that its first word names.
        /// </summary>
        private void OnSwitchTableLine(string data)
        {
            StringParamDelegate feedback = null;
            // Only the text before the first space is compared, so "video ..." goes to the video
            // delegate. A line with no space is compared whole, and any other first word is
            // dropped.
            switch (data.Split(' ')[0])
            {
                case "video":
                    feedback = VideoSwitchFeedbackDelegate;
                    break;
                case "audio":
                    feedback = AudioSwitchFeedbackDelegate;
                    break;
                case "usb":
                    feedback = UsbSwitchFeedbackDelegate;
                    break;
            }
            if (feedback != null) feedback(data);
        }

        private void OnDataTX(Janus.Comms.Socket socket, int numOfBytes)
        {
            _debug.PrintLine("Data sent, numOfBytes=" + numOfBytes);
        }

        /// <summary>
        /// Builds the same "SW out=in;" form that AddTobuffer accepts. Output 3 showing input 2
        /// gives "SW 3=2;" with type "comb".
        /// </summary>
        private void ProcessSwitchStatus(int outputKey, int inputKey)
        {
            string type = "comb";
            string switchCommand = "";

            string switchCommandData = "SW ";

            switchCommandData += outputKey.ToString();
            switchCommandData += "=";
            switchCommandData += inputKey.ToString();

            switchCommand += switchCommandData + ";";

            if (switchCommand.Contains(";"))
            {
                // SwitchFeedbackDelegate is called without a null check, so it must be set before
                // a device list with matching pairs is parsed.
                SwitchFeedbackDelegate(switchCommand, type);
            }
        }

        private void ConnectionStateChanged(int newState, int oldState)
        {
            _debug.PrintLine("OnConnectStateChanged, oldState=" + oldState + ", newState=" + newState);
            // COMPLETE_CONNECTION and 0 are the handler's connected and disconnected states. Any
            // other value is only logged.
            if (newState == (int)Janus.MessageHandler.ConnectionState.COMPLETE_CONNECTION)
            {
                _debug.PrintLine("CONNECTED");
                SendConnStatus("CONNECTED", 1);
                // Every new connection clears the device maps and asks for a fresh list, so
                // numbers never point at devices from an earlier session.
                Reinitialise();
            }
            else if (newState == 0)
            {
                _debug.PrintLine("DISCONNECTED");
                SendConnStatus("DISCONNECTED", 0);
                // The heartbeat is set again with the last poll time after the handler reports the
                // disconnect.
                SetPollTime(_pollTime);
            }
        }

        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Both delegates are null-checked, so connection status can be reported before any
            // listener is assigned.
            if (ConnectionStatusDelegate != null) ConnectionStatusDelegate(connStatus);
            if (ConnectionStateDelegate != null) ConnectionStateDelegate(connState);
        }

        /// <summary>
        /// Clears all four device maps before asking for a new list. Serial settings and their sent
        /// flags are kept, so settings already sent are not sent again after a reconnect.
        /// </summary>
        public void Reinitialise()
        {
            _outputDevices.Clear();
            _inputDevices.Clear();
            _transmitters.Clear();
            _receivers.Clear();

            // The reply goes to ProcessDeviceList, which fills the maps cleared above.
            var newMsg = new Janus.MessageHandler.MessageItem("config get devicelist", "getDeviceList")
            {
                ResponseExpectedWithFunction = new Dictionary<String, Action<String>>
                                                                      { { "$", ProcessDeviceList }},
            };
            _msgHandler.AddMessage(newMsg);
        }

        /// <summary>
        /// Works from the MAC-keyed maps, so devices without a valid IN/OUT alias are rebooted too.
        /// Receivers are queued first, then transmitters, each addressed by its Alias.
        /// </summary>
        public void RebootAllDevices()
        {
            _debug.PrintLine("RebootAllDevices()");
            foreach (KeyValuePair<string, MxNetDevice> pair in _receivers)
            {
                string rebootCmd = "config set device reboot " + pair.Value.Alias;
                _debug.PrintLine("reboot command: " + rebootCmd);
                // The tag carries the full command text, so each reboot message has its own tag.
                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(rebootCmd, "REBOOT_OUTPUT" + rebootCmd));
            }

            foreach (KeyValuePair<string, MxNetDevice> pair in _transmitters)
            {
                string rebootCmd = "config set device reboot " + pair.Value.Alias;
                _debug.PrintLine("reboot command: " + rebootCmd);
                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(rebootCmd, "REBOOT_INPUT" + rebootCmd));
            }
        }

        /// <summary>
        /// Gives every device without an alias number the lowest free IN# or OUT# number, taken in
        /// MAC order. It then asks for the list again so the new names come back through
        /// ExtractAlias.
        /// </summary>
        public void AutoConfigureAliases()
        {

            _debug.PrintLine("AutoConfigureAliases()");
            
            // sort transmitters and receivers into alphabetical order by MAC address
            List<string> sortedTransmitters = new List<string>();
            List<string> sortedReceivers = new List<string>();

            foreach (KeyValuePair<string, MxNetDevice> pair in _transmitters)
            {
                // A Port of -1 is what this method treats as not yet numbered; such devices are
                // collected for renaming.
                if (pair.Value.Port == -1)
                {
                    _debug.PrintLine("autoconfig transmitter  port is -1");
                    sortedTransmitters.Add(pair.Key);
                }
                else if (!_inputDevices.ContainsKey(pair.Value.Port))
                {
                    _debug.PrintLine("autoconfig transmitter not in input devices");
                    // A numbered device missing from the map is added, so its number counts as
                    // taken when free numbers are chosen below.
                    _inputDevices[pair.Value.Port] = pair.Value;
                }
                else
                {
                    // A second device claiming a number already in the map keeps its name and is
                    // not renumbered.
                    _debug.PrintLine("autoconfig transmitter duplicate");
                }
            }

            foreach (KeyValuePair<string, MxNetDevice> pair in _receivers)
            {
                if (pair.Value.Port == -1)
                {
                    _debug.PrintLine("autoconfig receiver  port is -1");
                    sortedReceivers.Add(pair.Key);
                }
                else if (!_outputDevices.ContainsKey(pair.Value.Port))
                {
                    _debug.PrintLine("autoconfig receiver not in output devices");
                    _outputDevices[pair.Value.Port] = pair.Value;
                }
                else
                {
                    _debug.PrintLine("autoconfig receiver duplicate");
                }
            }

            // String sort of MAC addresses fixes the order in which numbers are handed out, so
            // repeated runs name devices the same way.
            sortedTransmitters.Sort();   
            sortedReceivers.Sort();


            // Worked example: with inputs 1 and 3 taken and unnamed transmitters A then B, A skips
            // 1 and becomes IN2, and i moves to 3. B skips 3 and becomes IN4.
            int i = 1; // index of next free input port

            foreach (string tx in sortedTransmitters)
            {

                while (_inputDevices.ContainsKey(i)) i++;

                string friendlyName = "IN" + i;

                // Renames the device with that MAC, e.g. "config set device id IN2 <mac>".
                string configCmd = "config set device id " + friendlyName + " " + tx;
                _debug.PrintLine("Set device alias command: " + configCmd);
                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(configCmd, "SET_DEVICE_NAME" + configCmd));
                i++;

            }

            // Output numbering restarts at 1 and is independent of input numbering.
            i = 1; // index of next free output port
            foreach (string rx in sortedReceivers)
            {

                while (_outputDevices.ContainsKey(i)) i++;

                string friendlyName = "OUT" + i;

                string configCmd = "config set device id " + friendlyName + " " + rx;
                _debug.PrintLine("Set device alias command: " + configCmd);
                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(configCmd, "SET_DEVICE_NAME" + configCmd));
                i++;

            }

            // The renames only take effect in the maps once this list reply is parsed.
            var newMsg = new Janus.MessageHandler.MessageItem("config get devicelist", "getDeviceList")
            {
                ResponseExpectedWithFunction = new Dictionary<String, Action<String>>
                                                                      { { "$", ProcessDeviceList }},
            };
            _msgHandler.AddMessage(newMsg);
        }
        // Extract device list from response to "config get devicelist" command
        private void ProcessDeviceList(string response)
        {
            _debug.PrintLine("ProcessDeviceList() " + response);

            string deviceListRaw = response;
            // Each match is "name = {...}": group 1 is the name and group 2 the braced block. The
            // block ends at the first '}', so a nested brace cuts it short.
            Regex deviceListRegex = new Regex(pattern: "([^\\s=]+) = ({[^}]+})");

            MatchCollection matches = deviceListRegex.Matches(deviceListRaw);

            _invalidAliasCount = 0;
            // Each list maps its own devices afresh, so no number keeps a device the list no
            // longer shows.
            _inputDevices.Clear();
            _outputDevices.Clear();

            foreach (Match m in matches)
            {
                // This name is only logged; the device's id is read from inside the block.
                var id = m.Groups[1].Value;
                _debug.PrintLine("matched device: " + id);
                var deviceInfo = m.Groups[2].Value;
                _debug.PrintLine("matched device: " + deviceInfo);

                // split into key/value pairs
                Regex pairsMatch = new Regex(pattern: "(\\S+) = ((\\d+)|\"([^\"]+)\")");
                MatchCollection infoMatches = pairsMatch.Matches(deviceInfo);

                var idInDeviceList = "";
                var macaddress = "";
                string txAlias = null;
                string videoResolution = null;
                string onlineTime = null;
                string txhost = null;
                string chaVal = null;
                string chvVal = null;

                // id, mac, tx, ch, ch_a and ch_v are read from the quoted group, while is_host and
                // online are read from the digit group. A value in the other form leaves the field
                // empty.
                foreach (Match kvpair in infoMatches)
                {
                    var key = kvpair.Groups[1].Value;
                    var unquotedVal = kvpair.Groups[3].Value;
                    var quotedVal = kvpair.Groups[4].Value;

                    switch (key)
                    {
                        case "id":
                            idInDeviceList = quotedVal;
                            break;
                        case "mac":
                            macaddress = quotedVal;
                            break;
                        case "tx":
                            txAlias = quotedVal;
                            break;
                        case "is_host":
                            txhost = unquotedVal;
                            break;
                        case "online":
                            onlineTime = unquotedVal;
                            break;
                        case "ch":
                            videoResolution = quotedVal;
                            break;
                        case "ch_a":
                            chaVal = quotedVal;
                            break;
                        case "ch_v":
                            chvVal = quotedVal;
                            break;
                    }
                }

                // Any numeric is_host value, 0 included, marks a transmitter; only its absence
                // makes a receiver.
                if (txhost != null)
                {
                    // it's a transmitter
                    _transmitters[macaddress] = new MxNetDevice(idInDeviceList, macaddress, txAlias, onlineTime, videoResolution, chaVal, chvVal);

                }
                else
                {
                    // it's a receiver
                    _receivers[macaddress] = new MxNetDevice(idInDeviceList, macaddress, txAlias, onlineTime, videoResolution, chaVal, chvVal);
                }

                // extract alias values from friendly names of devices
                bool isAliasValid = ExtractAlias(idInDeviceList, macaddress, txAlias);
                if (!isAliasValid)
                {
                    _invalidAliasCount++;
                }

            }

            // The message reports how many entries in this list had an unusable alias, e.g. "2
            // alias names are incorrectly configured."
            if (_invalidAliasCount == 0)
                ConfigurationStatusDelegate("All alias names are correctly configured.");
            else
                ConfigurationStatusDelegate(_invalidAliasCount + " alias names are incorrectly configured.");

            // Both steps read the numbered maps, so they run only after every entry has been
            // mapped.
            ExtractStatus();
            InitialiseSerialPorts();
        }

        /// <summary>
        /// The type picks a buffer and the handler for it. Text accumulates until a ';' arrives,
        /// and the handler returns the unterminated remainder. "SW 3=" followed by "2;" is
        /// therefore handled as one command.
        /// </summary>
        public void AddTobuffer(SimplSharpString cmd, SimplSharpString type)
        {
            var _cmd = cmd.ToString();
            var _type = type.ToString();
            _debug.PrintLine("AddTobuffer " + _type + " " + _cmd);
            if (_type == "comb")
            {
                _combSwitchBuffer += _cmd;

                if (_combSwitchBuffer.Contains(";"))
                {
                    // A return of "" (unknown input or output number) empties the buffer, dropping
                    // any text that followed.
                    _combSwitchBuffer = ExtractInputAndOutputForSwitch(_combSwitchBuffer, _type);
                }
            }
            else if (_type == "video")
            {
                _videoSwitchBuffer += _cmd;

                if (_videoSwitchBuffer.Contains(";"))
                {
                    _videoSwitchBuffer = ExtractInputAndOutputForSwitch(_videoSwitchBuffer, _type);
                }
            }
            else if (_type == "audio")
            {
                _audioSwitchBuffer += _cmd;

                if (_audioSwitchBuffer.Contains(";"))
                {
                    _audioSwitchBuffer = ExtractInputAndOutputForSwitch(_audioSwitchBuffer, _type);
                }
            }
            else if (_type == "vw")
            {
                _vwBuffer += _cmd;

                if (_vwBuffer.Contains(";"))
                {
                    // VideoWall handles every complete command and returns the tail after the last
                    // ';'.
                    _vwBuffer = VideoWall(_vwBuffer);
                }
            }
            else if (_type == "oneway")
            {
                _buffer += _cmd;

                if (_buffer.Contains(";"))
                {
                    // A failed one-way command is only logged, and _buffer keeps only the text after
                    // its last ';', so the command is not tried again with the next one.
                    try {
                        _buffer = OneWayCommand(_buffer);
                    } catch (Exception e)
                    {
                        // Dropping everything up to the last ';' leaves only the unterminated
                        // tail.
                        _buffer = _buffer.Substring(_buffer.LastIndexOf(';') + 1);
                        _debug.PrintLine("--------------caught exception {0}", e.Message);
                        _debug.PrintLine("++++++++++++++caught exception {0}", e.ToString());
                    }
                }
            }
            else
            {
                // Other types share _buffer with "oneway", but a failure here is passed on to the
                // caller after the buffer is trimmed.
                _buffer += _cmd;

                if (_buffer.Contains(";"))
                {
                    try {
                        _buffer = OneWayCommand(_buffer);
                    } catch
                    {
                        _buffer = _buffer.Substring(_buffer.LastIndexOf(';') + 1);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Moves every complete command out of buffer, turns each one into an input number and its
        /// output numbers, and queues matrix commands using aliases. It returns the unterminated
        /// tail, or "" when a number is unmapped.
        /// </summary>
        public string ExtractInputAndOutputForSwitch(string buffer, string type)
        {
            string switchCommand = "";
            int SemicolonIndex;
            // Each pass moves one ';'-terminated command into switchCommand, so "SW 3,4=2;SW
            // 5=1;SW 6" keeps "SW 6" in buffer.
            while (buffer.Contains(";"))
            {
                SemicolonIndex = buffer.IndexOf(';');
                switchCommand += buffer.Substring(0, SemicolonIndex + 1);
                buffer = buffer.Substring(SemicolonIndex + 1);
                _debug.PrintLine("++ExtractInputAndOutputForSwitch" + switchCommand.ToString());
            }

            // Trace of "SW 3,4=2;SW 5=1;": removing "SW " gives "3,4=2;5=1;". '=' and ',' become
            // spaces, giving "3 4 2;5 1;". ';' becomes ',' and the last comma is cut, giving "3 4
            // 2,5 1".
            if (switchCommand.Contains("SW "))
                switchCommand = switchCommand.Replace("SW ", "");
            if (switchCommand.Contains("="))
                switchCommand = switchCommand.Replace("=", " ");
            // Commas are turned into spaces before ';' is turned into ',', so after this step a
            // comma only separates whole commands.
            if (switchCommand.Contains(","))
                switchCommand = switchCommand.Replace(",", " ");
            if (switchCommand.Contains(";"))
                switchCommand = switchCommand.Replace(";", ",");
            if (switchCommand.EndsWith(","))
                switchCommand = switchCommand.Substring(0, switchCommand.Length - 1);
            // One entry per command. In each entry the last number is the input and the rest are
            // outputs.
            string[] switchDataSplit = switchCommand.Split(',');
            switchCommand = "";
            foreach (string _switchData in switchDataSplit)
            {
                MxNetDevice inputDevice = null;
                string inputAlias = null;
                string outputAlias = null;
                string[] sOut;
                // The input number is the last space-separated token, and the tokens before it are
                // outputs. For "3 4 2", input 2 is routed to outputs 3 and 4.
                // Convert.ToInt16 throws on a non-numeric token or one outside -32768..32767.
                if (_inputDevices.TryGetValue(Convert.ToInt16(_switchData.Split(' ').Last()), out inputDevice))
                {
                    _debug.PrintLine("++ExtractInputAndOutputForSwitch Input Device = " + inputDevice.Alias);
                    // In multi mode the text grows as "<input alias> <output alias> ..." per
                    // command, with groups joined by ','.
                    if (_canUseMultiSwitch)
                        switchCommand += inputDevice.Alias;
                    else
                        inputAlias = inputDevice.Alias;
                    sOut = _switchData.Split(' ');
                    // Drops the last token (the input) and keeps the output numbers in order.
                    sOut = sOut.Reverse().Skip(1).Reverse().ToArray();
                    foreach (string _switchDataOut in sOut)
                    {   
                        _debug.PrintLine("++ExtractInputAndOutputForSwitch sOut " + _switchDataOut);
                        MxNetDevice outputDevice;
                        // Each output number must be mapped; Convert.ToInt16 throws on non-numeric
                        // text.
                        if (_outputDevices.TryGetValue(Convert.ToInt16(_switchDataOut), out outputDevice))
                        {
                            _debug.PrintLine("++ExtractInputAndOutputForSwitch Output Device = " + outputDevice.Alias);

                            if (_canUseMultiSwitch)
                                switchCommand += " " + outputDevice.Alias;
                            else
                                outputAlias = outputDevice.Alias;
                        } else
                        {
                            _debug.PrintLine("++NO OUTPUT FOUND FOR " + _switchDataOut + "IN DICTIONARY");
                            // An unknown output stops the whole call. In multi mode nothing has
                            // been queued yet, while in single mode commands for earlier outputs
                            // have already been queued.
                            return "";
                        }
                        // A comma follows the last output of every group except the final group.
                        // The trace above yields "<in2> <out3> <out4>,<in1> <out5>".
                        if (_canUseMultiSwitch && _switchDataOut == sOut.Last() && _switchData != switchDataSplit.Last())
                        {
                            switchCommand += ",";
                        }
                        // Without multi-switch, one matrix command is sent per output once both
                        // aliases are known. outputAlias keeps the previous output, so each pass
                        // re-sends with the current output.
                        if (!_canUseMultiSwitch && (outputAlias != null) && (inputAlias != null))
                        {
                            _debug.PrintLine("++Switching command type " + type);
                            if (type == "comb" || type == "video")
                            {
                                switchCommand = "matrix aset :video " + inputAlias + " " + outputAlias;
                                _debug.PrintLine("++Switching command: " + switchCommand);
                                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(switchCommand, "SWITCH_OUT_VIDEO" + switchCommand));
                            }
                            if (type == "comb" || type == "audio")
                            {
                                switchCommand = "matrix aset :audio " + inputAlias + " " + outputAlias;
                                _debug.PrintLine("++Switching command: " + switchCommand);
                                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(switchCommand, "SWITCH_OUT_AUDIO" + switchCommand));
                            }
                        }
                    }
                }
                else
                {
                    _debug.PrintLine("++NO INPUT FOUND FOR " + _switchData.Split(' ').Last() + "IN DICTIONARY");
                    return "";
                }
            }

            // "comb" queues both the video and the audio command with the same route text; "video"
            // or "audio" queues only its own.
            if (_canUseMultiSwitch)
            {
                if (type == "comb" || type == "video")
                {
                    string _command = "matrix aset :video " + switchCommand;
                    _debug.PrintLine("Switching command: " + _command);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(_command, "SWITCH_OUT_VIDEO" + _command));
                }
                if (type == "comb" || type == "audio")
                {
                    string _command = "matrix aset :audio " + switchCommand;
                    _debug.PrintLine("Switching command: " + _command);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(_command, "SWITCH_OUT_AUDIO" + _command));
                }
            }
            

            // Only the unterminated tail is returned, so AddTobuffer keeps it for the next call.
            return buffer;
        }

        /// <summary>
        /// Accepts one or more comma-separated output numbers and resolves each mapped one to its
        /// alias. Convert.ToInt16 throws on an entry that is not a number.
        /// </summary>
        public void ExtractOutputForCEC(SimplSharpString outputs, SimplSharpString cmd)
        {
            var _cmd = cmd.ToString();
            var _outputs = outputs.ToString();
            string[] switchOutArray;
            if (_outputs.Contains(","))
                switchOutArray = _outputs.Split(',');
            else
            {
                switchOutArray = new string[1];
                switchOutArray[0] = _outputs;
            }
            _debug.PrintLine("ExtractInputAndOutputForSwitch sOutBuild " + switchOutArray.ToString());
            string output;
            foreach(string sOut in switchOutArray)
            {
                if (_outputDevices.Keys.Contains(Convert.ToInt16(sOut)))
                {
                    output = _outputDevices.Where(i => i.Key == Convert.ToInt16(sOut)).Select(i => i.Value.Alias).Single().ToString();
                    _debug.PrintLine("ExtractInputAndOutputForSwitch output" + output);
                }
                else
                    _debug.PrintLine("NO OUTPUT FOUND FOR " + sOut + "IN DICTIONARY");
            }        
        }

        /// <summary>
        /// For each comma-separated output number, queues "config set device audio input type
        /// &lt;cmd&gt; &lt;alias&gt;". For outputs "1,3" that is two commands, one per receiver.
        /// </summary>
        public void ExtractOutputForAudio(SimplSharpString outputs, SimplSharpString cmd)
        {
            var _cmd = cmd.ToString();
            var _outputs = outputs.ToString();
            string[] switchOutArray;
            if (_outputs.Contains(","))
                switchOutArray = _outputs.Split(',');
            else
            {
                switchOutArray = new string[1];
                switchOutArray[0] = _outputs;
            }
            _debug.PrintLine("ExtractInputAndOutputForSwitch sOutBuild " + switchOutArray.ToString());
            _debug.PrintLine("Cmd to append is: " + _cmd);
            string output;
            foreach (string sOut in switchOutArray)
            {
                // Unmapped numbers are logged and skipped, and the rest are still sent, unlike the
                // switch path, which stops at the first unknown one.
                if (_outputDevices.Keys.Contains(Convert.ToInt16(sOut)))
                {
                    output = _outputDevices.Where(i => i.Key == Convert.ToInt16(sOut)).Select(i => i.Value.Alias).Single().ToString();
                    _debug.PrintLine("ExtractInputAndOutputForSwitch output" + output);
                    // The command text ends in "\r\n", and its tag joins "AUDIO_", cmd and the
                    // alias.
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("config set device audio input type " + _cmd + " " + output + "\r\n", "AUDIO_" + _cmd + " " + output));
                }
                else
                    _debug.PrintLine("NO OUTPUT FOUND FOR " + sOut + "IN DICTIONARY");
            }
        }

        /// <summary>
        /// Expects space-separated fields: "VW add &lt;id&gt; &lt;x&gt; &lt;y&gt; &lt;input&gt; &lt;n&gt;
        /// &lt;outputs&gt;" or "VW change &lt;id&gt; &lt;newIn&gt; &lt;oldIn&gt;". Returns the text
        /// after the last ';'. On a missing output it returns "", which discards any commands still
        /// queued behind it.
        /// </summary>
        public string VideoWall(string inputBuffer)
        {
            string switchCommand = inputBuffer;
            int SemicolonIndex = switchCommand.IndexOf(';');
            // Each loop pass takes one ';'-terminated command. The remaining text moves on in
            // switchCommand, which is returned when no ';' is left.
            while (SemicolonIndex != -1)
            {
                string CommandData = switchCommand.Substring(0, SemicolonIndex);
                switchCommand = switchCommand.Substring(SemicolonIndex + 1);
                _debug.PrintLine("vw data " + switchCommand);
                _debug.PrintLine("vw _cmd " + CommandData);
                
                // Field 0 is the leading word, field 1 the action and field 2 the wall id; later
                // fields depend on the action.
                var CommandSplit = CommandData.Split(' ');
                int i = 0;
            
                if (CommandSplit[1] == "add")
                {
                    // Field 3 is the column count and field 4 the row count. Both go unchanged
                    // into the "vw add" command.
                    int xAxis = Convert.ToInt16(CommandSplit[3]);
                    int yAxis = Convert.ToInt16(CommandSplit[4]);
                    var outputsUnsplit = CommandSplit[7];
                    string[] outputs = outputsUnsplit.Split(',');

                    // The wall is removed before it is added, so a repeated add starts from an
                    // empty layout.
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw rm " + CommandSplit[2], "TAGremove" + CommandSplit[2]));
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw add " + CommandSplit[2] + " " + CommandSplit[3] + " " + CommandSplit[4], "TAGvwadd" + CommandSplit[2]));

                    // Rows run outer and columns inner, so outputs are used row by row. For a 2x2
                    // wall with outputs "1,2,3,4", row 1 is 1 then 2 and row 2 is 3 then 4.
                    for (int j = 1; j <= yAxis; j++)
                    {
                        for (int k = 1; k <= xAxis; k++)
                        {
                            // The outputs list must hold at least columns × rows numbers; i only
                            // moves on after a mapped output.
                            if (outputs[i] != null)
                            {

                                int _sOut = Convert.ToInt16(outputs[i]);

                                if (_outputDevices.ContainsKey(_sOut))
                                {
                                    if (j == 1)
                                    {
                                        // First-row cells carry field 6 as their last value, and
                                        // cells in later rows carry 0, in "vw rx <id>
                                        // <alias>:row:col:value".
                                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw rx " + CommandSplit[2] + " " + _outputDevices[_sOut].Alias + ":" + j + ":" + k + ":" + CommandSplit[6], "TAGaddRX" + CommandSplit[2] + _outputDevices[_sOut].Alias));
                                    }
                                    else
                                    {
                                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw rx " + CommandSplit[2] + " " + _outputDevices[_sOut].Alias + ":" + j + ":" + k + ":" + 0, "TAGaddRX" + CommandSplit[2] + _outputDevices[_sOut].Alias));
                                    }
                                    i++;
                                }
                                else
                                {
                                    _debug.PrintLine("NO KEY FOUND");
                                    return "";
                                }

                            } else
                            {
                                _debug.PrintLine("NO OUTPUT");
                                return "";
                            }
                        }
                    }

                    // An unmapped source input is only logged; the wall is still activated below,
                    // without a source.
                    var _input = Convert.ToInt16(CommandSplit[5]);
                    if (_inputDevices.ContainsKey(_input))
                    {
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw tx " + CommandSplit[2] + " " + _inputDevices[_input].Alias, "TAGvwChange " + CommandSplit[2]));
                    }
                    else
                    {
                        _debug.PrintLine("NO KEY FOUND");
                    }

                    // Activation comes last, after every receiver and the source are assigned.
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw active " + CommandSplit[2] + " force", "TAGvwactive" + CommandSplit[2]));

                } 
                else if (CommandSplit[1] == "change")
                {
                    var _input = Convert.ToInt16(CommandSplit[4]);
                    if (_inputDevices.ContainsKey(_input))
                    {
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw rmtx " + CommandSplit[2] + " " + _inputDevices[_input].Alias, "TAGvwChange " + CommandSplit[2]));
                    }
                    else
                    {
                        _debug.PrintLine("NO KEY FOUND");
                        return "";
                    }

                    _input = Convert.ToInt16(CommandSplit[3]);
                    if (_inputDevices.ContainsKey(_input))
                    {
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw tx " + CommandSplit[2] + " " + _inputDevices[_input].Alias, "TAGvwChange " + CommandSplit[2]));
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw active " + CommandSplit[2] + " force", "TAGvwactive" + CommandSplit[2]));
                    }
                    else
                    {
                        _debug.PrintLine("NO KEY FOUND");
                        return "";
                    }

                }
                else if (CommandSplit[1] == "gap")
                {
                    // Fields 3 to 6 are passed through unchanged, so the caller must supply all
                    // four.
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw gap " + CommandSplit[2] + " " + CommandSplit[3] + " " + CommandSplit[4] + " " + CommandSplit[5] + " " + CommandSplit[6] + " ", "TAGvwgap " + CommandSplit[2]));
                }
                else if (CommandSplit[1] == "remove")
                {
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("vw rm " + CommandSplit[2], "TAGremove" + CommandSplit[2]));
                }


                _debug.PrintLine("semicolonIndex " + SemicolonIndex);
                // An action other than add, change, gap or remove queues nothing, and the loop
                // moves to the next command.
                SemicolonIndex = switchCommand.IndexOf(';');
            
            }

            return switchCommand;
        }

        /// <summary>
        /// Parses "config set device rs232setting &lt;params&gt; INPUT_ALIAS[1,2]OUTPUT_ALIAS[3]"
        /// and stores the prefix for inputs 1 and 2 and output 3. Nothing is sent here;
        /// InitialiseSerialPorts sends it after the next device list.
        /// </summary>
        public void SerialSettingsChg(SimplSharpString inputBuffer)
        {
            _serialSettingsInputBuffer += inputBuffer.ToString();
            _debug.PrintLine("SerialSettingsChg: _serialSettingsInputBuffer increased to \"" + _serialSettingsInputBuffer + "\"");
            int semicolonIndex = _serialSettingsInputBuffer.IndexOf(';');
            while (semicolonIndex != -1)
            {
                string _cmd = _serialSettingsInputBuffer.Substring(0, semicolonIndex);
                _serialSettingsInputBuffer = _serialSettingsInputBuffer.Substring(semicolonIndex + 1);
                // The next ';' is found before the command is handled, so the loop always moves
                // on.
                semicolonIndex = _serialSettingsInputBuffer.IndexOf(';');
                // Commands lacking either tag or the rs232setting prefix are only logged.
                if (_cmd.StartsWith("config set device rs232setting ") && _cmd.IndexOf("INPUT_ALIAS[") != -1 && _cmd.IndexOf("OUTPUT_ALIAS[") != -1)
                {
                    // The prefix is everything before "INPUT_ALIAS[", including its trailing
                    // space.
                    string commandToSend = _cmd.Substring(0, _cmd.IndexOf("INPUT_ALIAS["));
                    // Inputs run from after "INPUT_ALIAS[" (12 characters) up to "]OUTPUT", so the
                    // two tags must follow each other directly.
                    string inputsString =
                        _cmd.Substring(_cmd.IndexOf("INPUT_ALIAS[") + 12, _cmd.IndexOf("]OUTPUT") - (_cmd.IndexOf("INPUT_ALIAS[") + 12));
                    // Outputs run from after "OUTPUT_ALIAS[" (13 characters) to one character
                    // before the end, so the command must end with ']'.
                    string outputsString =
                        _cmd.Substring(_cmd.IndexOf("OUTPUT_ALIAS[") + 13, _cmd.Length - 1 - (_cmd.IndexOf("OUTPUT_ALIAS[") + 13));

                    if (inputsString != null && (inputsString.Length > 0 || (outputsString != null && outputsString.Length > 0)))
                    {

                        if (inputsString != null && inputsString.Length > 0)
                        {
                            string[] inputs = inputsString.Split(',');
                            foreach (String input in inputs)
                            {
                                int inputKey = Convert.ToInt16(input);
                                _senderSettings[inputKey] = commandToSend;
                                // Setting the flag false makes InitialiseSerialPorts send the new
                                // settings even if older ones were sent before.
                                _senderInitialised[inputKey] = false;
                            }
                        }
                        if (outputsString != null && outputsString.Length > 0)
                        {
                            string[] outputs = outputsString.Split(',');
                            foreach (String output in outputs)
                            {
                                int outputKey = Convert.ToInt16(output);
                                _receiverSettings[outputKey] = commandToSend;
                                _receiverInitialised[outputKey] = false;
                            }
                        }

                        _debug.PrintLine("SerialSettingsChg: commandToSend=" + commandToSend);

                    }
                }
                else
                {
                    _debug.PrintLine("Ignoring " + _cmd);
                }
            }
        }

        /// <summary>
        /// Sends RS-232 mode and stored settings to each mapped device whose flag is false,
        /// addressed by MAC. Numbers not mapped yet keep their flag and are retried after a later
        /// device list.
        /// </summary>
        private void InitialiseSerialPorts()
        {
            _debug.PrintLine("InitialiseSerialPorts");
            // The keys are copied because the loop writes flags back into the same dictionary,
            // which would break an enumeration over its live Keys.
            List<int> sendersInitEnum = new List<int>(_senderInitialised.Keys);
            foreach (int i in sendersInitEnum)
            {
                if (_inputDevices.ContainsKey(i) && (!_senderInitialised[i]))
                {
                    // Mode is set before the settings command for the same device.
                    string cmd = "config set device rs232mode 2 " + _inputDevices[i].Mac;
                    _debug.PrintLine("InitialiseSerialPorts: commandToSend=" + cmd);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(cmd, "SET_RS232_MODE" + cmd));
                    cmd = _senderSettings[i] + " " + _inputDevices[i].Mac;
                    _debug.PrintLine("InitialiseSerialPorts: commandToSend=" + cmd);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(cmd, "SET_RS232_SETTINGS" + cmd));
                    // Marked sent only after both commands are queued, so a device is not
                    // configured twice.
                    _senderInitialised[i] = true;
                }
            }
            List<int> receiversInitEnum = new List<int>(_receiverInitialised.Keys);
            foreach (int i in receiversInitEnum)
            {
                if (_outputDevices.ContainsKey(i) && (!_receiverInitialised[i]))
                {
                    string cmd = "config set device rs232mode 2 " + _outputDevices[i].Mac;
                    _debug.PrintLine("InitialiseSerialPorts: commandToSend=" + cmd);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(cmd, "SET_RS232_MODE" + cmd));
                    cmd = _receiverSettings[i] + " " + _outputDevices[i].Mac;
                    _debug.PrintLine("InitialiseSerialPorts: commandToSend=" + cmd);
                    _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(cmd, "SET_RS232_SETTINGS" + cmd));
                    _receiverInitialised[i] = true;
                }
            }
            _debug.PrintLine("InitialiseSerialPorts end");

        }

        /// <summary>
        /// Expects "SERIAL_TX n text" or "SERIAL_RX n text", where TX targets input n and RX
        /// targets output n. The text is sent as space-separated two-digit hex bytes, so "AB"
        /// becomes "41 42 ". The text is all that follows the device number, spaces included. An
        /// unknown device returns at once, and any later commands stay in the buffer until the
        /// next call.
        /// </summary>
        public void SerialChg(SimplSharpString inputBuffer)
        {
            // Text after the last ';' stays buffered and joins the next call's input.
            _serialInputBuffer += inputBuffer.ToString();
            _debug.PrintLine("SerialChg: _serialInputBuffer increased to \"" + _serialInputBuffer + "\"");
            int SemicolonIndex = _serialInputBuffer.IndexOf(';');
            while (SemicolonIndex != -1)
            {
                string CommandData = _serialInputBuffer.Substring(0, SemicolonIndex);
                _serialInputBuffer = _serialInputBuffer.Substring(SemicolonIndex + 1);

                _debug.PrintLine("_serialInputBuffer " + _serialInputBuffer);
                _debug.PrintLine("_cmd " + CommandData);

                string serialData = "";

                // A command with fewer than two space-separated words throws at field 1.
                var CommandSplit = CommandData.Split(' ');
                string header = CommandSplit[0];
                string deviceNumber = CommandSplit[1];
                string msg = string.Join(" ", CommandSplit.Skip(2));

                _debug.PrintLine("header " + header);
                _debug.PrintLine("deviceNumber " + deviceNumber);
                _debug.PrintLine("msg " + msg);

                if (header == "SERIAL_TX")
                {
                    // this is serial data received from the control processor to be sent to a device (connected to that control
                    // processor) by the transmitter connected to that device, inputs[].
                    int deviceKey = Convert.ToInt16(deviceNumber);
                    if (_inputDevices.ContainsKey(deviceKey))
                    {
                        // Each character is cast to a byte, so only its low 8 bits are sent as two
                        // upper-case hex digits.
                        foreach (char c in msg) serialData += ((byte)c).ToString("X2") + " ";
                        _debug.PrintLine("formatted message " + serialData);
                        // Addressed by the transmitter's alias, with a tag naming the alias.
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("config set device rs232 2 " + serialData + " " + _inputDevices[deviceKey].Alias, "SERIAL_TX_" + _inputDevices[deviceKey].Alias));
                    }
                    else
                    {
                        _debug.PrintLine("NO KEY FOUND");
                        return;
                    }
                }
                else if (header == "SERIAL_RX")
                {
                    // this is serial data received from the control processor to be sent to a device (connected to that control
                    // processor) by the receiver connected to that device, outputs[].
                    int deviceKey = Convert.ToInt16(deviceNumber);
                    if (_outputDevices.ContainsKey(deviceKey))
                    {
                        // Same hex encoding as SERIAL_TX, sent to the receiver's alias.
                        foreach (char c in msg) serialData += ((byte)c).ToString("X2") + " ";
                        _debug.PrintLine("formatted message " + serialData);
                        _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem("config set device rs232 2 " + serialData + " " + _outputDevices[deviceKey].Alias, "SERIAL_RX_" + _outputDevices[deviceKey].Alias));
                    }
                    else
                    {
                        _debug.PrintLine("NO KEY FOUND");
                        return;
                    }
                }

                _debug.PrintLine("semicolonIndex " + SemicolonIndex);
                SemicolonIndex = _serialInputBuffer.IndexOf(';');
            }
        }

        /// <summary>
        /// Sends each ';'-terminated command with the INPUT_ALIAS[...] and OUTPUT_ALIAS[...] tags
        /// replaced by device aliases. It returns the unterminated tail. Convert.ToInt16 throws on
        /// a non-numeric number, and AddTobuffer handles that.
        /// </summary>
        public string OneWayCommand(string inputBuffer)
        {

            string CommandData;
            string switchCommand = inputBuffer;
            int SemicolonIndex = switchCommand.IndexOf(';');


            while (SemicolonIndex > -1)
            {
                CommandData = switchCommand.Substring(0, SemicolonIndex);


                switchCommand = switchCommand.Substring(SemicolonIndex + 1);

                string msgCmd = CommandData;
                string sInNumber = null;
                string sOutNumber = null;

                if (CommandData.IndexOf("INPUT_ALIAS[") > -1)
                {
                    msgCmd = CommandData.Substring(0, CommandData.IndexOf("INPUT_ALIAS[")); //set user alias user_index
                    // The numbers run from after "INPUT_ALIAS[" to the next ']'.
                    sInNumber = CommandData.Substring(CommandData.IndexOf("INPUT_ALIAS[") + 12, CommandData.IndexOf("]", CommandData.IndexOf("INPUT_ALIAS[") + 12) - (CommandData.IndexOf("INPUT_ALIAS[") + 12));

                    // A single unmapped number is logged, while unmapped numbers in a list are
                    // skipped without a log. Either way the command is still sent.
                    if (!sInNumber.Contains(','))
                    {
                        int iInNumber = Convert.ToInt16(sInNumber);
                        if (_inputDevices.ContainsKey(iInNumber))
                        {
                            // Aliases are appended after the prefix, each with a leading space.
                            // "cmd INPUT_ALIAS[1,2] x" therefore becomes "cmd  A1 A2 x", with the
                            // aliases of inputs 1 and 2.
                            msgCmd += " " + _inputDevices[iInNumber].Alias;
                        }
                        else
                        {
                            _debug.PrintLine("NO KEY FOUND");
                        }
                    }
                    else
                    {
                        string[] inputsSplit = sInNumber.Split(',');
                        foreach (string s in inputsSplit)
                        {
                            int iInNumber = Convert.ToInt16(s);
                            if (_inputDevices.ContainsKey(iInNumber))
                            {
                                msgCmd += " " + _inputDevices[iInNumber].Alias;
                            }
                        }
                    }

                    // Have to add the rest of the command at the end
                    // e.g. set user alias user_index:OUTPUT_ALIAS[1]:Remove alpha=1;
                    msgCmd = CommandData = msgCmd + CommandData.Substring(CommandData.IndexOf("]", CommandData.IndexOf("INPUT_ALIAS[") + 12) + 1);
                }

                if (CommandData.IndexOf("OUTPUT_ALIAS[") > -1)
                {
                    msgCmd = CommandData.Substring(0, CommandData.IndexOf("OUTPUT_ALIAS[")); //set user alias user_index
                    sOutNumber = CommandData.Substring(CommandData.IndexOf("OUTPUT_ALIAS[") + 13, CommandData.IndexOf("]", CommandData.IndexOf("OUTPUT_ALIAS[") + 13) - (CommandData.IndexOf("OUTPUT_ALIAS[") + 13));

                    if (!sOutNumber.Contains(','))
                    {
                        int iOutNumber = Convert.ToInt16(sOutNumber);
                        if (_outputDevices.ContainsKey(iOutNumber))
                        {
                            msgCmd += " " + _outputDevices[iOutNumber].Alias;
                        }
                        else
                        {
                            _debug.PrintLine("NO KEY FOUND");
                        }
                    }
                    else
                    {
                        string[] outputsSplit = sOutNumber.Split(',');
                        foreach (string s in outputsSplit)
                        {
                            int iOutNumber = Convert.ToInt16(s);
                            // In a list, an output is used only if its device and alias are both
                            // present.
                            if (_outputDevices.ContainsKey(iOutNumber) && _outputDevices[iOutNumber] != null && _outputDevices[iOutNumber].Alias != null)
                            {
                                msgCmd += " " + _outputDevices[iOutNumber].Alias;
                            }
                        }
                    }

                    // Have to add the rest of the command at the end
                    msgCmd += CommandData.Substring(CommandData.IndexOf("]", CommandData.IndexOf("OUTPUT_ALIAS[") + 13) + 1);
                }

                // Every command is queued, whether or not it had tags, tagged "TAG" plus its final
                // text.
                _msgHandler.AddMessage(new Janus.MessageHandler.MessageItem(msgCmd, "TAG" + msgCmd));

                SemicolonIndex = switchCommand.IndexOf(';');

            }

            _debug.PrintLine("return data len " + switchCommand.Length);

            return switchCommand;
        }

        /*
         * Handler for Favourites logic
         */
        public void Favourites(SimplSharpString cmd)
        {
            string _cmd = cmd.ToString();
            _debug.PrintLine(_cmd);

            if (_favs == null)
            {
                _favs = new TelneVo.Favourites();
                _favs.Initialise(@"\NVRAM\BookMark.txt");
            }

            // Containment rather than prefix is tested, so the command word may appear anywhere in
            // the text, and FAV_CREATE is checked first.
            if (_cmd.Contains("FAV_CREATE"))
            {
                // The key is the text between '=' and ';'. "FAV_CREATE 1,2=5;" saves under key 5,
                // and the ';' must be present.
                var key = Convert.ToInt16(_cmd.Substring(_cmd.IndexOf("=") + 1, _cmd.IndexOf(";") - (_cmd.IndexOf("=") + 1)));

                // Strip the command
                _cmd = _cmd.Substring(_cmd.IndexOf("FAV_CREATE") + 11, _cmd.IndexOf("=") - (_cmd.IndexOf("FAV_CREATE") + 11));
                string[] _outputsToUse = _cmd.Split(',');
                var sOut = Array.ConvertAll(_outputsToUse, x => int.Parse(x));
                // Numbers that are not mapped outputs are left out of the saved set.
                var outputs = _outputDevices.Where(d => sOut.Contains(d.Key)).ToDictionary(v => v.Key, v => v.Value);

                // Each mapped output is saved as "out - comb SW in;", in being the input it shows now.
                string saveStr = "";
                foreach (KeyValuePair<int, MxNetDevice> kvPair in outputs)
                {
                    // An output is saved with each input whose alias equals its current Tx. Output
                    // 1 showing input 2 gives "1 - comb SW 2;"; an output showing no mapped input
                    // saves nothing.
                    foreach (KeyValuePair<int, MxNetDevice> inputPair in _inputDevices.Where(d => d.Value.Alias == kvPair.Value.Tx))
                    {
                        saveStr = saveStr + kvPair.Key + " - comb SW " + inputPair.Key + ";";
                    }
                }

                _debug.PrintLine(saveStr);

                // Saved under key; what happens to an earlier entry with the same key is up to
                // TelneVo.Favourites.
                _favs.AddToFavourites(key, saveStr);

            }
            else if (_cmd.Contains("FAV_RECALL"))
            {
                var key = Convert.ToInt16(_cmd.Substring(_cmd.IndexOf("=") + 1, _cmd.IndexOf(";") - (_cmd.IndexOf("=") + 1)));

                _debug.PrintLine("FAV DATA key " + key);

                // A null result means nothing is replayed.
                string fav = _favs.RecallFavourite(key);

                _debug.PrintLine("FAV DATA " + fav);

                if (fav != null)
                {
                    // Splitting on ';' leaves an empty last part, which the check below skips.
                    string[] parts = fav.Split(';');
                   
                    foreach (string part in parts)
                    {
                        if (part != "" && part != null)
                        {
                            // Extract data
                            _debug.PrintLine("FAV DATA config " + part);

                            _debug.PrintLine("FAV DATA config index " + part.IndexOf("-"));


                            // Takes the text before " -", so "1 - comb SW 2" gives output 1.
                            var outputKey = Convert.ToInt16(part.Substring(0, part.IndexOf("-") - 1));

                            _debug.PrintLine("FAV DATA outputKey " + outputKey);

                            // Starts two characters after '-', giving "comb SW 2"; commas would
                            // separate several switches.
                            string[] switches = part.Substring(part.IndexOf("-") + 2, part.Length - (part.IndexOf("-") + 2)).Split(',');

                            _debug.PrintLine("FAV DATA switches " + switches.Length);

                            foreach (string s in switches)
                            {
                                _debug.PrintLine("FAV DATA config sw " + s);

                                // Fields are type, "SW" and input, rebuilt as "SW 1=2;" for output
                                // 1.
                                string command = s.Split(' ')[1] + " " + outputKey + "=" + s.Split(' ')[2] + ";";

                                // Called directly rather than through AddTobuffer, so the type
                                // buffers are not touched and the returned tail is not needed.
                                ExtractInputAndOutputForSwitch(command, s.Split(' ')[0]);

                                _debug.PrintLine("FAV DATA config sw " + s + "finshed");
                            }
                        }
                    }
                }
            }
        }
        // Extracts information from alias name and device numbers and stores these.
        // Valid aliases are IN or OUT followed by the device number and an optional -Name, e.g. IN1-BluRay or OUT2.
        private bool ExtractAlias(string id, string mac, string tx)
        {
            string aliasName = id;
            // Case-insensitive: group 1 is in or out, group 4 the number and group 6 the optional
            // name. "in3-Lobby" and "OUT12" match; "IN-3" and "IN3 Lobby" do not.
            string regexPattern = "^((in)|(out))([0-9]+)(-(\\S+))?$";
            Regex regex = new Regex(pattern: regexPattern, options: RegexOptions.IgnoreCase);
            Match matches = regex.Match(aliasName);
            // A receiver named IN# or a transmitter named OUT# is not a valid alias.
            bool isValid = matches.Success && (matches.Groups[1].ToString().ToLower() == "in" ? _transmitters : _receivers).ContainsKey(mac);
            if (isValid)
            {
                string type = matches.Groups[1].ToString();
                // The digits are converted as unsigned 16-bit, so a number above 65535 throws.
                ushort deviceNumber = Convert.ToUInt16(matches.Groups[4].ToString());
                // Empty when the alias has no -Name part, and sent that way to the delegate.
                string devName = matches.Groups[6].ToString();

                _debug.PrintLine("friendly name: " + devName + " len " + devName.Length);

                if (type.ToLower() == "in")
                {
                    // input here
                    // Every list makes new device objects: each gets its number, mapped or not, so
                    // AutoConfigureAliases does not take it for an unnamed one.
                    _transmitters[mac].Port = deviceNumber;
                    // The first device in list order to claim a number is mapped and reported. A
                    // later one with the same number keeps its Port but is neither mapped nor
                    // reported, and is still counted valid.
                    if (!_inputDevices.ContainsKey(deviceNumber))
                    {
                        _debug.PrintLine("ExtractAlias input tx deviceNumber {0} aliasName {1}", deviceNumber, aliasName);
                        _inputDevices.Add(deviceNumber, _transmitters[mac]);
                        // Called without a null check, once per number in each list, because the
                        // maps are cleared before every list.
                        AliasExtractInDelegate(deviceNumber, devName);
                    }
                } else
                {
                    // output here
                    _receivers[mac].Port = deviceNumber;
                    if (!_outputDevices.ContainsKey(deviceNumber))
                    {
                        _debug.PrintLine("ExtractAlias output rx deviceNumber {0} aliasName {1}", deviceNumber, aliasName);
                        _outputDevices.Add(deviceNumber, _receivers[mac]);
                        AliasExtractOutDelegate(deviceNumber, devName);
                    }

                }
            }
            else
            {
                // Printed once for every invalid entry, including a transmitter named OUT# or a
                // receiver named IN#.
                CrestronConsole.Print("Unexpected alias. Please ensure aliases follow the format IN#-Name or OUT#-Name, e.g. IN1-BluRay or OUT2-Lounge");
            }
            return isValid;
        }

        /// <summary>
        /// Reports the current route of each mapped output by matching its Tx value to a mapped
        /// input's Alias. Output 3 with Tx equal to input 2's alias gives "SW 3=2;".
        /// </summary>
        private void ExtractStatus()
        {
            _debug.PrintLine("ExtractStatus()");

            foreach (KeyValuePair<int, MxNetDevice> outputPair in _outputDevices)
            {
                int output = outputPair.Key;
                string txName = outputPair.Value.Tx;

                foreach (KeyValuePair<int, MxNetDevice> inputPair in _inputDevices)
                {
                    int input = inputPair.Key;
                    string inputName = inputPair.Value.Alias;

                    // An output whose Tx matches no mapped input produces no feedback. If two
                    // inputs share an alias, one call is made for each.
                    if (txName == inputName)
                    {
                        ProcessSwitchStatus(output, input);
                    }

                }
            }
            _debug.PrintLine("ExtractStatus() end");
        }

        // Console command for debug output
        public void ConsoleCommand(string command)
        {
            // A null command is ignored; any first word other than "debug" does nothing.
            if (command == null)
                return;

            string[] cmdSplit = command.Split(' ');

            if (cmdSplit[0] == "debug")
            {
                // All words, "debug" included, are passed on for the debug manager to interpret.
                Janus.Debug.Manager.ConsoleCommand(cmdSplit);
            }
        }

	    public void OnOperational()
	    {
	    }

    }
}
