/*
 * Drives a multi-zone amplifier over a line-based TCP text protocol and mirrors its state onto
 * SIMPL join callbacks. init records the model, opens the connection through a
 * CrestronSharpMsgHandler, queues a first status poll and creates six timers. The public set*
 * methods check the zone and value for the model, build a command string and queue it with a tag.
 * Replies come back through OnCompleteMessageReceived and parseSystemStat, and both feed the
 * update* methods that fire the delegates. For volume, bass and treble, a local set shows the
 * requested value at once; for five seconds afterwards, amp reports are parked in per-zone target
 * arrays and shown by a three-second timer instead of straight away.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;                       	// For Basic SIMPL#Pro classes
using Crestron.SimplSharpPro.CrestronThread;        	// For Threading
using Crestron.SimplSharpPro.Diagnostics;		    	// For System Monitor Access
using Crestron.SimplSharpPro.DeviceSupport;         	// For Generic Device Support
using Crestron.SimplSharpPro.EthernetCommunication;

using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Queue;
using Janus.Timer;

namespace CrestronSharp
{
    /// <summary>
    /// Holds one amplifier link; every per-zone cache below has 16 slots indexed directly by zone
    /// number, so zones must stay within 0..15.
    /// </summary>
    public class CrestronSharpCS
    {

        #region Delegates

        /// <summary>
        /// In every signature the first argument is the join number; in the array forms the second
        /// is the zone and the third the value, e.g. (MUTE, 3, 1) mutes zone 3 on the panel.
        /// </summary>
        public delegate void TwoIntParamDelegate(uint value, uint value2);
        public delegate void StringIntParamDelegate(uint value, SimplSharpString str);
        public delegate void StringArrayParamDelegate(uint value, uint value2, SimplSharpString str);
        public delegate void IntArrayParamDelegate(uint value, uint value2, uint str);

        /// <summary>
        /// Assigned from the SIMPL side. SendConnStatus checks its two callbacks for null, but the
        /// array callbacks are invoked directly, so they must be set before any reply or CSV report
        /// is processed.
        /// </summary>
        public TwoIntParamDelegate AnalogOutCallbackFn { get; set; }
        public TwoIntParamDelegate DigitalOutCallbackFn { get; set; }
        public StringIntParamDelegate StrOutCallbackFn { get; set; }
        public StringArrayParamDelegate StrOutArrayCallbackFn { get; set; }
        public IntArrayParamDelegate AnalogOutArrayCallbackFn { get; set; }
        public IntArrayParamDelegate DigitalOutArrayCallbackFn { get; set; }

        #endregion

        #region Enums

        /// <summary>
        /// Unassigned members count on from 6, so BASS is 7, TREBLE 8 and SOURCE 9.
        /// </summary>
        public enum AnalogArrayJoin : int
        {
            VOLUME = 6,
            BASS,
            TREBLE,
            SOURCE
        }

        /// <summary>
        /// IN_GROUP_2..4 count on from 11, giving joins 12, 13 and 14; updateGroup drives all four
        /// together.
        /// </summary>
        public enum DigitalArrayJoin : int
        {
            POWER = 1,
            LOUDNESS = 5,
            MUTE = 10,
            IN_GROUP_1 = 11,
            IN_GROUP_2,
            IN_GROUP_3,
            IN_GROUP_4
        }

        public enum DigitalJoin : int
        {
            /// <summary>
            /// Single (non-array) joins, reported only through SendConnStatus.
            /// </summary>
            CONNECTED = 1
        }

        public enum SerialJoin : int
        {
            CONNECTION_STATUS = 1
        }

        /// <summary>
        /// The value passed to init as deviceModel must use these numbers; it also indexes
        /// MAX_ZONES, so D4600 is 1, M4800 2 and M6400 3.
        /// </summary>
        private enum Models : int
        {
            D4600 = 1,
            M4800,
            M6400
        }

        /// <summary>
        /// Source numbers for the bus and local inputs, placed above the numbered inputs 1..12 so
        /// the two ranges never collide on the SOURCE join.
        /// </summary>
        private enum Inputs : int
        {
            BUS_A = 13,
            BUS_B = 14,
            LOCAL = 15
        }

        /// <summary>
        /// The panel range is 0..100 with steps of 2 and no offset, so the same number is sent to
        /// the amp and shown.
        /// </summary>
        public enum Volumes : int
        {
            MIN = 0,			// value in centibels, i.e. 0 to -100dB
            MAX = 100,
            INCREMENT = 2,
            OFFSET = 0
        }

        /// <summary>
        /// The panel uses 0..20 while the amp takes and reports a signed value; OFFSET is
        /// subtracted when sending and added on receipt. Example: panel 6 is sent as -4, and a
        /// reply of "bass-4" is shown as 6.
        /// </summary>
        public enum Bass : int
        {
            MIN = 0,
            MAX = 20,
            INCREMENT = 1,
            OFFSET = 10
        }

        /// <summary>
        /// Same 0..20 panel scale and offset of 10 as Bass.
        /// </summary>
        public enum Treble : int
        {
            MIN = 0,
            MAX = 20,
            INCREMENT = 1,
            OFFSET = 10
        }

        /// <summary>
        /// One-based column positions in a system status CSV line, in the order processCsvLine
        /// counts the comma-terminated fields.
        /// </summary>
        private enum csvMap : int
        {
            NAME = 1,
            NUMBER = 2,
            POWER_STATE = 3,
            INPUT = 4,
            VOLUME = 5,
            BASS = 6,
            TREBLE = 7,
            EQ = 8,
            GROUP = 9,
            TEMP = 10,
            SIG_SENSE = 11
        }

        #endregion

        #region IVD DEBUG

        /// <summary>
        /// Name of the Printer created in the constructor.
        /// </summary>
        public string DebugSystem { get { return _debug.Name; } }

        #endregion

        #region Private VARS
        /// <summary>
        /// Indexed by model number; validZoneForModel reads it for every model except the M4800,
        /// which has its own list.
        /// </summary>
        private int[] MAX_ZONES = { 0, 8, 6, 10 }; // Zone's 0 for ref, 1 for 4600, 2 for 4800, 3 for 6400
        private SimplSharpString _strMessage = "";


        /// <summary>
        /// All six timers are created in init. The target timers apply parked amp reports three
        /// seconds after the last one; the throttle timers end the five-second window after a local
        /// set.
        /// </summary>
        private AsyncTimer targetVolumeTimer = null;
        private AsyncTimer throttleVolumeTimer = null;
        private AsyncTimer targetBassTimer = null;
        private AsyncTimer throttleBassTimer = null;
        private AsyncTimer targetTrebleTimer = null;
        private AsyncTimer throttleTrebleTimer = null;

        // Zone state caching
        private int[] zoneVolume = new int[16];
        /// <summary>
        /// The plain arrays hold what the panel shows and are the base for the step methods; the
        /// target arrays hold amp reports parked during a throttle window, where 0 means nothing is
        /// pending.
        /// </summary>
        private int[] zoneTargetVolume = new int[16];
        private int[] zoneBass = new int[16];
        private int[] zoneTargetBass = new int[16];
        private int[] zoneTreble = new int[16];
        private int[] zoneTargetTreble = new int[16];

        /// <summary>
        /// Group number per zone, 0 for none; only updateGroup writes it, so it reflects what the
        /// amp reported, and setSource and setGroup read it.
        /// </summary>
        private int[] zoneGroup = new int[16];

        private Printer _debug;
        private CrestronSharpMsgHandler _msgHandler;
        /// <summary>
        /// Stays null until the first state change, so the first successful connect is always
        /// reported, while a disconnect seen before any connect is not.
        /// </summary>
        private bool? _connected;

        // Amp specific params
        private int model;

        // Command Throttling
        private bool throttleVolume = false;
        /// <summary>
        /// Each flag is true while its throttle timer runs; the update* methods read it to choose
        /// between showing an amp report now and parking it as a target.
        /// </summary>
        private bool throttleBass = false;
        private bool throttleTreble = false;

        #endregion

        #region IVD Methods

        /// <summary>
        /// Tells whether one step in the given direction stays within min..max inclusive; any
        /// action other than "UP" counts as down. Example: current 98, increment 2, max 100 gives
        /// UP allowed (100), while current 100 refuses UP.
        /// </summary>
        public bool valueCheck(string action, double current, int max, int min, int increment)
        {
            if (action == "UP")
            {
                if (current + increment <= max)
                    return true;
            }
            else
            {
                if (current - increment >= min)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Integer form of the step check above; the step methods reach this one because their
        /// caches are int arrays.
        /// </summary>
        public bool valueCheck(string action, int current, int max, int min, int increment)
        {
            if (action == "UP")
            {
                if (current + increment <= max)
                    return true;
            }
            else
            {
                if (current - increment >= min)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive range check: both max and min themselves pass.
        /// </summary>
        public bool valueCheck(double value, int max, int min)
        {

            if (value <= max && value >= min)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Integer form used by setVolume, setBass and setTreble before anything is queued.
        /// </summary>
        public bool valueCheck(int value, int max, int min)
        {

            if (value <= max && value >= min)
            {
                return true;
            }
            return false;
        }

        private bool validateIPv4Address(string address)
        {
            Regex rxValidAddress = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");

            var match = rxValidAddress.Match(address);
            return match.Success;
        }

        /// <summary>
        /// Rules by model: the D4600 accepts only the three bus/local sources 13..15, the M6400 any
        /// source up to 10, and the M4800 sources up to 4 plus 9..12; an unknown model accepts
        /// nothing.
        /// </summary>
        private bool validSourceForModel(int source)
        {
            bool isValid = false;
            switch (this.model)
            {
                case (int)Models.D4600:
                    switch (source)
                    {
                        case (int)Inputs.BUS_A:
                        case (int)Inputs.BUS_B:
                        case (int)Inputs.LOCAL:
                            return true;
                    }
                    // D4600 sources outside the switch fall through to return isValid, which is
                    // still false.
                    break;
                case (int)Models.M6400:
                    if (source <= 10)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case (int)Models.M4800:
                    if (source <= 4)
                    {
                        return true;
                    }
                    else
                    {
                        if (source >= 9 && source <= 12)
                        {
                            return true;
                        }
                    }
                    break;
            }

            return isValid;
        }

        /// <summary>
        /// The M4800 accepts zones 1..4 and 9..10 only, since its zones 5 and 6 are presented as 9
        /// and 10; the other models accept any zone up to their MAX_ZONES entry, e.g. up to 10 on
        /// the M6400.
        /// </summary>
        private bool validZoneForModel(int zone)
        {
            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 9:
                    case 10:
                        return true;
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    default:
                        return false;
                }
            }
            else
            {
                // The model must be 0..3 for this index to exist in MAX_ZONES.
                if (zone <= MAX_ZONES[model])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Splits on spaces; only when the first word contains "debug" in any case is the whole
        /// word array handed to Manager.ConsoleCommand, and any other command is ignored.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            string[] parameters = cmd.ToString().Split(' ');

            if (parameters[0].ToLower().Contains("debug"))
            {
                Manager.ConsoleCommand(parameters);
                _debug.PrintLine("Debugging has been enabled");
            }
        }

        /// <summary>
        /// Queues a system status poll, a mute poll and one loudness query per zone 1..8. The
        /// POLL_MUTE and LOUDNESS_n tags chosen here are the ones OnCompleteMessageReceived tests
        /// when a reply does not match its regex.
        /// </summary>
        public void MessageSendHeartbeat()
        {
            _debug.PrintLine("MessageSendHeartbeat");

            sendToQueue("SYSTEMstat?", "POLL_SYSTEM");
            sendToQueue("MUTE?", "POLL_MUTE");

            for (int loop = 1; loop <= 8; loop++)
            {
                sendToQueue("Z" + loop.ToString() + "loudness?", "LOUDNESS_" + loop.ToString());
            }

        }

        /// <summary>
        /// On a badly shaped address this returns before anything is built, leaving the handler
        /// from the constructor in place. Otherwise it builds the socket client, a new handler,
        /// wires the state event, opens comms and queues the first heartbeat.
        /// </summary>
        private void CreateTCPConnection(string Ip_Address, ushort Port)
        {

            if (validateIPv4Address(Ip_Address) == false)
            {
                _debug.PrintLine("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }

            CrestronConsole.PrintLine("CreateTCPConnection,  " + Ip_Address + " port = " + Port.ToString());

            var _comms = new TCPSocketClient();
            _comms.Initialise(Ip_Address, Port, 32000);
            // Replaces the handler made in the constructor, so the event subscription and the
            // comms below belong to this new instance.
            _msgHandler = new CrestronSharpMsgHandler(this);

            // Subscribed before the comms are opened so that a state change raised while opening
            // still reaches ConnectionStateChanged.
            _msgHandler.onConnectStateChanged += new MessageHandler.ConnectStateChangedEventHandler(ConnectionStateChanged);
            _msgHandler.Initialize(_comms);

            _msgHandler.OpenComms();

            // kick off poll to update power status

            MessageSendHeartbeat();
        }

        #endregion

        #region SIMPL Functions


        /// <summary>
        /// Order matters: the model is stored first because the connection's first poll and all
        /// later validation read it, and the timers are created last. Example: pollTime 5 gives a
        /// PollTime of 300000 ms.
        /// </summary>
        public void init(string ipAddress, int port, int pollTime, int deviceModel)
        {
            // set max zones based on model, there are 6400 and 4800 variants..

            model = deviceModel;

            // The port is narrowed to ushort, so a value above 65535 wraps, e.g. 70000 becomes
            // 4464.
            CreateTCPConnection(ipAddress, (ushort)port);

            _msgHandler.PollTime = pollTime * 60000; // poll time is passed in minutes, convert to milliseconds

            //  Track target and actual volumes sent to the amp. This allows for the display of target volumes on the user interface
            // while waiting for the amp to actually change to the requested volume. Target volume is an analog join with same index as the volume
            // while the actual volume fb is the volume +100 and should not be used for feedback display. 
            this.targetVolumeTimer = new AsyncTimer("targertVolTimer");
            this.targetVolumeTimer.Callback = _onTargetVolumeTimer;

            // We throttle out volume commands for 5 seconds following the last volume change, and use the target volume in the interim.
            // this is to optimise the interface experience and to eliminate sending large volume of context messages when volume is changed
            // by hitting the UP/DOWN buttons. 
            this.throttleVolumeTimer = new AsyncTimer("throttleVolumeTimer");
            // Volume throttling needs both timers: the throttle timer decides whether reports are
            // parked, and the target timer decides when parked reports are shown.
            this.throttleVolumeTimer.Callback = _onThrottleVolumeTimer;

            // Timers ofr bass, same as volume.
            this.targetBassTimer = new AsyncTimer("targertBassTimer");
            this.targetBassTimer.Callback = _onTargetBassTimer;

            this.throttleBassTimer = new AsyncTimer("throttleBassTimer");
            this.throttleBassTimer.Callback = _onThrottleBassTimer;


            // timers for treble, as for volume
            this.targetTrebleTimer = new AsyncTimer("targertTrebleTimer");
            this.targetTrebleTimer.Callback = _onTargetTrebleTimer;

            this.throttleTrebleTimer = new AsyncTimer("throttleTrebleTimer");
            this.throttleTrebleTimer.Callback = _onThrottleTrebleTimer;
        }

        #endregion

        #region Comms Methods
        /// <summary>
        /// Appends the carriage return every command needs, so callers pass the bare command text;
        /// the tag travels with the message and is used to sort unmatched replies.
        /// </summary>
        void sendToQueue(string cmd, string tag)
        {
            _debug.PrintLine("sendtoQueue " + cmd);

            _msgHandler.AddMessage(new MessageItem(cmd+"\r", tag, 10000, 3));
        }

        /// <summary>
        /// Only COMPLETE_CONNECTION counts as connected and every other state as disconnected;
        /// SIMPL is told only when _connected actually flips, so repeated states send nothing.
        /// </summary>
        void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == (int)ConnectionState.COMPLETE_CONNECTION)
            {
                _debug.PrintLine("CONNECTED");
                if (_connected == false || _connected == null)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                }
            }
            else
            {
                _debug.PrintLine("DISCONNECTED");
                if (_connected == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }


        #endregion

        #region Complete Message Handler
        /// <summary>
        /// Called with each complete reply and the tag of the queued command. A reply matching the
        /// regex is split into prefix, zone, lowercase command and parameter and routed to an
        /// update method by command; a non-matching reply is handled by tag as a mute or loudness
        /// poll answer.
        /// </summary>
        internal void OnCompleteMessageReceived(string data, string tag)
        {
            _debug.PrintLine("OnCompleteMessageReceived :: " + data);

            //parse data
            // match against responses, store state in a cached dataset if required

            // check what we got, use regex to extract the zone number, the command, and the charlieX directive as appropriate
            // there are a number of possibile cmd strings, e.g. 
            // Z1on, Z1+45+7+0+0+1+0+0+1
            // Z4source,BX1a
            // Z1mute
            // Z3loudness on
            // Z5vol24
            // Z3bass-4
            // Z6treble4
            // Z4offline
            // Z3online
            // DXOardigvoltageok


            Match results = Regex.Match(data, @"(Z|GRP|DXO)(\w\d?)([a-z]+),?([A-Z0-9-]+)?([a-z])?");

            // Groups: 1 is Z, GRP or DXO; 2 is one word character plus an optional digit, so zones
            // 1..99 or a letter; 3 is the command; 4 is an uppercase/digit/minus parameter after
            // an optional comma; 5 is one lowercase letter appended to it. Example "Z4source,BX1a"
            // gives zone 4, cmd "source", param "BX1a".
            if (results.Success)
            {
                string type = results.Groups[1].Value;
                UInt16 zone = 0;
                string convertedZone = "";
                string cmd = results.Groups[3].Value;
                string param = "";


                // The parameter is only built when group 4 matched; a lone lowercase letter in
                // group 5 without group 4 is dropped.
                if (results.Groups[4].Value != "")
                {
                    param = results.Groups[4].Value;

                    _debug.PrintLine("Param :: " + param);

                    if (results.Groups[5].Value != "")
                    {
                        param += results.Groups[5].Value;
                    }
                }

                // A source reply from a DX-prefixed output keeps its letter in convertedZone and
                // leaves zone at 0, which updateSwitch later turns into zone 9..12; every other
                // reply needs a numeric zone for UInt16.Parse.
                if (cmd == "source")
                {
                    if (results.Groups[1].Value.IndexOf("DX") != -1)
                    {
                        convertedZone = results.Groups[2].Value;
                    }
                    else
                    {
                        zone = UInt16.Parse(results.Groups[2].Value);
                    }
                }
                else
                {
                    zone = UInt16.Parse(results.Groups[2].Value);
                }


                _debug.PrintLine("RX CMD :: type : " + type + " Zone : " + zone.ToString() + " Cmd : " + cmd);


                // Example "Z3bass-4": zone 3, param "-4", shown on the BASS join as -4 + 10 = 6.
                // Commands not listed are only logged.
                switch (cmd)
                {
                    case "on":
                        updatePower(zone, 1);
                        break;
                    case "off":
                        updatePower(zone, 0);
                        break;
                    case "mute":
                        // Mute state is not cached; it goes straight to the MUTE array join for
                        // the zone.
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 1);
                        break;
                    case "unmute":
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 0);
                        break;
                    case "vol":
                        // Volume passes through unchanged, since the volume scale has no offset.
                        updateVolume(zone, int.Parse(param));
                        break;
                    case "loudness":
                        // The state comes as a digit, "Z3loudness1", or as text, "Z3loudness on".
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), param == "" ? (data.EndsWith(" on") ? 1u : 0u) : UInt32.Parse(param));
                        break;
                    case "source":
                        // The whole parameter, such as "BX1a", is handed over for updateSwitch to
                        // split into family and input.
                        updateSwitch(zone, convertedZone, param);
                        break;
                    case "grp":
                        updateGroup(zone, int.Parse(param));
                        break;
                    case "bass":
                        updateBass(zone, int.Parse(param) + (int)Bass.OFFSET);
                        break;
                    case "treble":
                        updateTreble(zone, int.Parse(param) + (int)Treble.OFFSET);
                        break;
                    default:
                        _debug.PrintLine("RX CMD : Not Processed : " + cmd);
                        _debug.PrintLine("RX String : Not Processed : " + data);
                        break;
                }
            }
            else
            {
                // The mute poll answer is read as space-separated values, one per zone from zone
                // 1. The final element is never read; e.g. "0 1 0 " splits into four parts and
                // zones 1..3 get 0, 1 and 0.
                if (tag == "POLL_MUTE")
                {
                    _debug.PrintLine("Mute Poll Found :: " + tag);

                    string[] data_split = data.Split(' ');

                    for (int loop = 0; loop < data_split.Length - 1; loop++)
                    {
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(loop + 1), UInt32.Parse(data_split[loop]));
                    }
                }
                else if (tag.Contains("LOUDNESS"))
                {
                    // Tags of the form LOUDNESS_3 give zone 3; the reply counts as on only when it
                    // is exactly "on", and anything else as off.
                    tag = tag.Replace("LOUDNESS_", "");
                    int zone = int.Parse(tag);

                    _debug.PrintLine("LOUDNESS RX [" + zone.ToString() + "] :: " + data);

                    uint loud_val = data == "on" ? 1u : 0u;

                    DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), loud_val);

                }
            }
        }
        #endregion


        /// <summary>
        /// Creates the printer and a first handler so DebugSystem and _msgHandler are usable before
        /// init; CreateTCPConnection replaces the handler unless the address is refused.
        /// </summary>
        public CrestronSharpCS()
        {

            _debug = Manager.CreatePrinter(this);

            _msgHandler = new CrestronSharpMsgHandler(this);
        }

        /// <summary>
        /// Sends the text on serial join 1 and 1 or 0 on digital join 1; each callback is skipped
        /// when unassigned.
        /// </summary>
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            if (null != StrOutCallbackFn)
                StrOutCallbackFn((uint)SerialJoin.CONNECTION_STATUS, connStatus);

            if (null != DigitalOutCallbackFn)
                DigitalOutCallbackFn((uint)DigitalJoin.CONNECTED, connState);
        }

        /// <summary>
        /// Appends a final CRLF so the last line is also terminated, then cuts the text into CRLF
        /// lines numbered from 1 and passes each to processCsvLine. Input that already ends in CRLF
        /// yields one extra empty line, which processCsvLine ignores for lack of commas.
        /// </summary>
        public void parseSystemStat(string csv)
        {
            string delimStr = "\r\n";
            int lineNo = 0;

            string s1 = csv + delimStr;


            _debug.PrintLine("parseSystemStat :: " + csv.IndexOf(delimStr));

            while (s1.IndexOf(delimStr) != -1)
            {
                lineNo++;
                string s = s1.Substring(0, s1.IndexOf(delimStr));
                // Removes the line plus the two CRLF characters, so the next IndexOf starts at the
                // following line.
                s1 = s1.Remove(0, s.Length + 2);

                processCsvLine(lineNo, s);
            }


        }

        internal void processCsvLine(int lineNo, string line)
        {
            int elementNo = 0;
            string tok = ",";
            string element = "";

            // ignore first line
            if (lineNo != 1)
            {
                while (line.IndexOf(tok) != -1)
                {
                    elementNo++;
                    element = line.Substring(0, line.IndexOf(tok));
                    line = line.Remove(0, element.Length + 1);

                    _debug.PrintLine("csv line value [" + elementNo.ToString() + "] :: " + element);

                    updateFromCsv(lineNo - 1, elementNo, element);
                }
            }
        }

        /// <summary>
        /// Dispatches one CSV field by column number; NAME, NUMBER, EQ, TEMP and SIG_SENSE are read
        /// but not used. Numeric columns must parse as integers, and bass and treble get the same
        /// +10 offset as live replies.
        /// </summary>
        internal void updateFromCsv(int zone, int element, string value)
        {
            int intVal = 0;

            switch (element)
            {
                case (int)csvMap.NAME:
                    break;
                case (int)csvMap.NUMBER:
                    break;
                // Power counts as on only when "on" appears after the first character of the
                // field, so " on" reads as on while a field starting with "on" reads as off.
                case (int)csvMap.POWER_STATE:
                    // if the power off command is sent, the amp responds with 64
                    // send back true if we get an 'on'
                    updatePower(zone, value.IndexOf("on") > 0 ? 1 : 0);
                    break;
                case (int)csvMap.INPUT:
                    updateInputFromCsv(zone, value);
                    break;
                case (int)csvMap.VOLUME:
                    updateVolume(zone, int.Parse(value));
                    break;
                case (int)csvMap.BASS:
                    intVal = int.Parse(value);
                    intVal += (int)Bass.OFFSET;
                    updateBass(zone, intVal);
                    break;
                case (int)csvMap.TREBLE:
                    intVal = int.Parse(value);
                    intVal += (int)Treble.OFFSET;
                    updateTreble(zone, intVal);
                    break;
                case (int)csvMap.EQ:
                    break;
                case (int)csvMap.GROUP:
                    updateGroup(zone, int.Parse(value));
                    break;
                case (int)csvMap.TEMP:
                    break;
                case (int)csvMap.SIG_SENSE:
                    break;
            }
        }

        internal void updateInputFromCsv(int zone, string value)
        {
            string input = value.Replace(" ", "");
            switch (model)
            {
                case (int)Models.D4600:
                    input = input.Replace("MX", "BX");
                    break;
                case (int)Models.M4800:
                    switch (zone)
                    {
                        case 5:
                        case 6:
                            zone += 4;
                            break;

                    }
                    break;
            }

            string switchStr = input.Substring(0, 3);

            updateSwitch((ushort)zone, "", switchStr);
        }

        /// <summary>
        /// Maps a digital output letter to its panel zone: a and b give 9 and 10 on the M4800, a..d
        /// give 9..12 on the M6400, and anything else gives 0.
        /// </summary>
        internal int convertDigiZoneToZone(string digiZone)
        {

            switch (model)
            {
                case (int)Models.M4800:
                    switch (digiZone)
                    {
                        case "a":
                            return 9;
                        case "b":
                            return 10;
                    }
                    break;
                case (int)Models.M6400:
                    switch (digiZone)
                    {
                        case "a":
                            return 9;
                        case "b":
                            return 10;
                        case "c":
                            return 11;
                        case "d":
                            return 12;
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// The first two characters pick the switch family and an optional third picks the input.
        /// MX needs a digit third character, used directly as the source; DX a..d give 9..12; BX 1
        /// gives LOCAL, 2 or a gives BUS_A, 3 or b gives BUS_B; LX gives LOCAL. Any other family
        /// sends nothing.
        /// </summary>
        internal void updateSwitch(ushort zone, string digiZone, string switchInfo)
        {
            string param1 = switchInfo.Substring(0, 2);
            string param2 = "";

            // Zone 0 marks a reply from a lettered digital output, resolved through the model's
            // letter table.
            if (zone == 0)
            {
                zone = (ushort)convertDigiZoneToZone(digiZone);
            }

            // if we have a third character, then it is an input for these commands
            if (switchInfo.Length > 2)
            {
                param2 = switchInfo.Substring(2, 1);
            }

            _debug.PrintLine("updateSwitch [" + zone.ToString() + "] :: param1 : " + param1 + " param2 : " + param2);

            switch (param1)
            {
                case "MX":
                    AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), UInt16.Parse(param2));
                    break;
                case "DX":
                    switch (param2)
                    {
                        case "a":
                            if (model == (int)Models.M4800)
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
                            }
                            else
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
                            }
                            break;
                        case "b":
                            if (model == (int)Models.M4800)
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
                            }
                            else
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
                            }
                            break;
                        case "c":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 11);
                            break;
                        case "d":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 12);
                            break;
                    }
                    break;
                case "BX":
                    switch (param2)
                    {
                        case "1":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.LOCAL);
                            break;
                        case "2":
                        case "a":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.BUS_A);
                            break;
                        case "3":
                        case "b":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.BUS_B);
                            break;
                    }
                    break;
                case "LX":
                    AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.LOCAL);
                    break;
            }

        }

        /// <summary>
        /// Fires only when the group changes, setting at most one of the four group joins high;
        /// e.g. zone 3 moving to group 2 gives IN_GROUP_2 = 1 and the other three 0, and group 0
        /// clears all four.
        /// </summary>
        internal void updateGroup(int zone, int zoneInGroup)
        {
            if (zoneGroup[zone] != zoneInGroup)
            {
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_1, Convert.ToUInt32(zone), (uint)(zoneInGroup == 1 ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_2, Convert.ToUInt32(zone), (uint)(zoneInGroup == 2 ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_3, Convert.ToUInt32(zone), (uint)(zoneInGroup == 3 ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_4, Convert.ToUInt32(zone), (uint)(zoneInGroup == 4 ? 1 : 0));
                zoneGroup[zone] = zoneInGroup;
            }
        }

        /// <summary>
        /// During a throttle window the report is parked and the target timer restarted, so the
        /// panel keeps the locally requested value until reports stop for three seconds; otherwise
        /// it is shown at once.
        /// </summary>
        internal void updateVolume(int zone, int value)
        {
            _debug.PrintLine("updateVolume [" + zone + "] :: " + value.ToString());

            // update from rx - throttle this for 5 seconds. Reset the throttle counter on rx.
            if (throttleVolume)
            {
                zoneTargetVolume[zone] = value;
                _restartTargetVolumeTimer();
            }
            else
            {
                updateVolumeFb(zone, value);
            }

        }

        /// <summary>
        /// Same parking scheme as updateVolume, using the bass throttle flag and timers; the value
        /// already includes the +10 offset.
        /// </summary>
        internal void updateBass(int zone, int value)
        {
            _debug.PrintLine("updateBass [" + zone + "] :: " + value.ToString());
            if (throttleBass)
            {
                zoneTargetBass[zone] = value;
                _restartTargetBassTimer();
            }
            else
            {
                updateBassFb(zone, value);
            }
        }

        /// <summary>
        /// Same parking scheme as updateVolume, for treble on the 0..20 panel scale.
        /// </summary>
        internal void updateTreble(int zone, int value)
        {
            _debug.PrintLine("updateTreble [" + zone + "] :: " + value.ToString());
            if (throttleTreble)
            {
                zoneTargetTreble[zone] = value;
                _restartTargetTrebleTimer();
            }
            else
            {

                updateTrebleFb(zone, value);
            }
        }

        /// <summary>
        /// Inverse of setPower's mapping: on the M4800 the amp's zones 5 and 6 are shown on panel
        /// zones 9 and 10.
        /// </summary>
        internal void updatePower(int zone, int state)
        {
            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 5:
                    case 6:
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone + 4), (uint)state);
                        break;
                    default:
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
                        break;
                }
            }
            else
            {
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
            }

        }

        /// <summary>
        /// 1 gives "on"; every other value, including 0 and negatives, gives "off".
        /// </summary>
        public string getCmdState(int state)
        {
            // as with amp commands, send 1 for on, 0 for off
            string strState = state == 1 ? "on" : "off";

            return strState;
        }

        /// <summary>
        /// Writes the cache the step methods read and pushes the same value to the VOLUME join, so
        /// the two always agree.
        /// </summary>
        private void updateVolumeFb(int zone, int value)
        {
            // no throttle - set state varaible
            zoneVolume[zone] = value;

            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.VOLUME, Convert.ToUInt32(zone), (uint)value);
        }

        private void updateBassFb(int zone, int value)
        {
            // no throttle - set state varaible
            zoneBass[zone] = value;

            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.BASS, Convert.ToUInt32(zone), (uint)value);
        }

        private void updateTrebleFb(int zone, int value)
        {
            // no throttle - set state varaible
            zoneTreble[zone] = value;

            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.TREBLE, Convert.ToUInt32(zone), (uint)value);
        }
        #region Control Methods

        /// <summary>
        /// On the M4800 panel zones 9 and 10 are sent as amp zones 5 and 6, while validation and
        /// the tag still use the panel number. Example: M4800, zone 9, state 1, type "Z" queues
        /// "Z5on" tagged POWER9.
        /// </summary>
        public void setPower(int zone, int state, string type)
        {
            string cmd = "";
            _debug.PrintLine("setPower - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);

            // On the M4800, some zones are shown as 5, and 6 in the UI, second bank is 9 and 10 
            // oddities in that the MASTER and PARTY zone assigments are the same as BX1 and BX2
            // track all of the other zones at 5 and 6 for logical simplicity with that model amp

            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 9:
                        cmd = (type + (5).ToString() + getCmdState(state));
                        break;
                    case 10:
                        cmd = (type + (6).ToString() + getCmdState(state));
                        break;
                    default:
                        cmd = (type + (zone).ToString() + getCmdState(state));
                        break;
                }
            }
            else
            {
                cmd = (type + zone.ToString() + getCmdState(state));
            }

            // Validation runs after the command is built, so an invalid zone builds a string that
            // is then only logged.
            if (validZoneForModel(zone))
            {
                sendToQueue(cmd, "POWER" + zone.ToString());
            }
            else
            {
                _debug.PrintLine("setPower - Zone Invalid for Model : " + zone.ToString());
            }

        }

        /// <summary>
        /// The state number goes into the command as is, e.g. zone 3 state 1 gives "Z3loudness1";
        /// feedback waits for the reply.
        /// </summary>
        public void setLoudness(int zone, int state, string type)
        {
            _debug.PrintLine("setLoudness - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);
            if (validZoneForModel(zone))
            {
                string cmd = type + zone.ToString() + "loudness" + state.ToString();

                sendToQueue(cmd, "LOUDNESS" + zone.ToString());
            }
            else
            {

                _debug.PrintLine("setLoudness - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// After zone and range checks it queues e.g. "Z2setvol40", shows 40 at once and restarts
        /// the five-second throttle, so amp reports during the change are parked instead of pulling
        /// the display back.
        /// </summary>
        public void setVolume(int zone, int state, string type)
        {
            _debug.PrintLine("setVolume - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);            

            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Volumes.MAX, (int)Volumes.MIN))
                {
                    string cmd = type + zone.ToString() + "setvol" + state.ToString();

                    sendToQueue(cmd, "SET_VOLUME" + zone.ToString());
                    // update volume with the requested value

                    updateVolumeFb(zone, state);

                    // update throttle timer - restart countdown
                    _restartThrottleVolumeTimer();
                }
                else
                {
                    _debug.PrintLine("setVolume Out Of Range - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type); 
                }
            }
            else
            {
                _debug.PrintLine("setVolume - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// The 0..20 panel value is converted for the amp while the panel keeps its own scale:
        /// state 6 on zone 2 queues "Z2setbass-4" and shows 6.
        /// </summary>
        public void setBass(int zone, int state, string type)
        {
            _debug.PrintLine("setBass - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);

            int writeValue;

            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Bass.MAX, (int)Bass.MIN))
                {
                    writeValue = state - (int)Bass.OFFSET;
                    string cmd = type + zone.ToString() + "setbass" + writeValue.ToString();

                    sendToQueue(cmd, "SET_BASS" + zone.ToString());
                    // update volume with the requested value

                    updateBassFb(zone, state);
                    _restartThrottleBassTimer();
                }
                else
                {
                    _debug.PrintLine("setBass Out Of Range - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type); 
                }
            }
            else
            {
                _debug.PrintLine("setBass - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// Same conversion as setBass: state 15 on zone 1 queues "Z1settreble5" and shows 15.
        /// </summary>
        public void setTreble(int zone, int state, string type)
        {
            _debug.PrintLine("setTreble - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);
            int writeValue;

            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Treble.MAX, (int)Treble.MIN))
                {
                    writeValue = state - (int)Treble.OFFSET;
                    string cmd = type + zone.ToString() + "settreble" + writeValue.ToString();

                    sendToQueue(cmd, "SET_TREBLE" + zone.ToString());

                    updateTrebleFb(zone, state);
                    _restartThrottleTrebleTimer();
                }
                else
                {

                    _debug.PrintLine("setBass Out Of Range - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);
                }
            }
            else
            {
                _debug.PrintLine("setTreble - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// 1 mutes and any other value unmutes; nothing is shown locally, so the MUTE join changes
        /// only when the amp replies.
        /// </summary>
        public void setMute(int zone, int mute, string type)
        {

            _debug.PrintLine("setMute - zone: " + zone.ToString() + " state: " + mute.ToString() + " Type: " + type);

            string cmd;
            string state = mute == 1 ? "mute" : "unmute";

            if (validZoneForModel(zone))
            {
                cmd = type + zone.ToString() + state;
                sendToQueue(cmd, "SET_MUTE" + zone.ToString());
            }
            else
            {

                _debug.PrintLine("setMute - Zone Invalid for Model : " + zone.ToString());
            }

        }

        /// <summary>
        /// For type "Z" the next level comes from the cached zoneVolume, so it follows the last
        /// shown value, including local sets not yet confirmed. Example: at 98 UP gives 100; at 99
        /// UP would reach 101, so 100 is set instead. Any other type sends a GRP vol+ or vol-
        /// command for the given number.
        /// </summary>
        public void setVolumeStep(int zone, short state, string type)
        {
            _debug.PrintLine("setVolumeStep - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);
            string action = state == 1 ? "UP" : "DOWN";

            // we need to get the current volume for this zone
            // but only when up/down are received, and factoring the throttle timer

            if (type == "Z")
            {
                // State 1 means up and any other value down; a step that would leave 0..100 is
                // clamped to the nearer limit.
                if (valueCheck(action, zoneVolume[zone], (int)Volumes.MAX, (int)Volumes.MIN, (int)Volumes.INCREMENT))
                {
                    int newVol;
                    if (action == "UP")
                    {
                        newVol = zoneVolume[zone] + (int)Volumes.INCREMENT;
                        setVolume(zone, newVol, type);
                    }
                    else
                    {
                        newVol = zoneVolume[zone] - (int)Volumes.INCREMENT;
                        setVolume(zone, newVol, type);
                    }
                }
                else
                {
                    if (action == "UP")
                    {
                        setVolume(zone, (int)Volumes.MAX, type);
                    }
                    else
                    {
                        setVolume(zone, (int)Volumes.MIN, type);
                    }
                }
            }
            else
            {
                string cmd;

                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "vol+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "vol-";
                }

                if (validZoneForModel(zone))
                {
                    sendToQueue(cmd, "GRP_VOLUME");
                    // don't send a volume up/down for groups, there is no charlie command to pull group volume and no method
                    // to send g=x/4 for the target volume
                    // This means we'll need to bump each individual target volume when this is sent
                    // this can lead to odd behaviour where the target volume would be different when a zone is changed at an individual level, since
                    // the other zones in the group may not be at the same level
                    // this evil is slightly mitigated by the fact the command throttle timer is set to 5 seconds, and following a volume command to zone group, 
                    // the control interface is likely disabled, or will flip back to the current actual volume on release, pending the stability/responsivness
                    // of the dsp for incremental volume changes.
                }
                else
                {
                    _debug.PrintLine("setVolumeStep - Zone Invalid for Model : " + zone.ToString());
                }
            }

        }

        /// <summary>
        /// Same pattern as setVolumeStep on the 0..20 bass scale with steps of 1; e.g. at 20 UP
        /// sets 20 again.
        /// </summary>
        public void setBassStep(int zone, short state, string type)
        {
            _debug.PrintLine("setBassStep - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);
            string action = state == 1 ? "UP" : "DOWN";

            if (type == "Z")
            {
                if (valueCheck(action, zoneBass[zone], (int)Bass.MAX, (int)Bass.MIN, (int)Bass.INCREMENT))
                {
                    int newBass;
                    if (action == "UP")
                    {
                        newBass = zoneBass[zone] + (int)Bass.INCREMENT;
                        setBass(zone, newBass, type);
                    }
                    else
                    {
                        newBass = zoneBass[zone] - (int)Bass.INCREMENT;
                        setBass(zone, newBass, type);
                    }
                }
                else
                {
                    if (action == "UP")
                    {
                        setBass(zone, (int)Bass.MAX, type);
                    }
                    else
                    {
                        setBass(zone, (int)Bass.MIN, type);
                    }
                }
            }
            else
            {
                string cmd;

                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "bass+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "bass-";
                }

                if (validZoneForModel(zone))
                {
                    sendToQueue(cmd, "GRP_BASS");
                }
                else
                {
                    _debug.PrintLine("setGrpBase - Zone Invalid for Model : " + zone.ToString());
                }
            }
        }

        /// <summary>
        /// Same pattern as setBassStep for treble, clamped to 0..20.
        /// </summary>
        public void setTrebleStep(int zone, short state, string type)
        {
            _debug.PrintLine("setTrebleStep - zone: " + zone.ToString() + " state: " + state.ToString() + " Type: " + type);

            if (type == "Z")
            {
                string action = state == 1 ? "UP" : "DOWN";

                if (valueCheck(action, zoneTreble[zone], (int)Treble.MAX, (int)Treble.MIN, (int)Treble.INCREMENT))
                {
                    int newTreble;
                    if (action == "UP")
                    {
                        newTreble = zoneTreble[zone] + (int)Treble.INCREMENT;
                        setTreble(zone, newTreble, type);
                    }
                    else
                    {
                        newTreble = zoneTreble[zone] - (int)Treble.INCREMENT;
                        setTreble(zone, newTreble, type);
                    }
                }
                else
                {
                    if (action == "UP")
                    {
                        setTreble(zone, (int)Treble.MAX, type);
                    }
                    else
                    {
                        setTreble(zone, (int)Treble.MIN, type);
                    }
                }
            }
            else
            {
                string cmd;

                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "treble+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "treble-";
                }

                if (validZoneForModel(zone))
                {
                    sendToQueue(cmd, "GRP_TREBLE");
                }
                else
                {
                    _debug.PrintLine("setTrebleStep - Zone Invalid for Model : " + zone.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the amp identifier for an output zone (input false) or a source (input true). On
        /// the M4800 and M6400, numbers 9..12 map to lettered digital ids, DXOa..DXOd as outputs
        /// and DXa..DXd as inputs, and other numbers become "MX" + n or type + n. Returns "" when
        /// no rule matches, e.g. D4600 source 3.
        /// </summary>
        private string getSwitchId(int zone, string type, bool input)
        {
            switch (model)
            {
                case (int)Models.D4600:
                    if (!input)
                        return type + zone;

                    switch (zone)
                    {
                        case (int)Inputs.BUS_A:
                            return "DXa";
                        case (int)Inputs.BUS_B:
                            return "DXb";
                        case (int)Inputs.LOCAL:
                            return "LX";
                    }
                    break;

                case (int)Models.M4800:
                case (int)Models.M6400:
                    switch (zone)
                    {
                        case 9:
                            return input ? "DXa" : "DXOa";
                        case 10:
                            return input ? "DXb" : "DXOb";
                        case 11:
                            return input ? "DXc" : "DXOc";
                        case 12:
                            return input ? "DXd" : "DXOd";
                        default:
                            return input ? "MX" + zone : type + zone;
                    }
            }

            return "";
        }

        /// <summary>
        /// Both ids are built first and the command is queued only if zone and source are valid and
        /// the zone is not grouped, unless type is "GRP". Examples on the M6400: zone 2 source 9
        /// gives "Z2sourceDXa"; zone 9 source 3 gives "DXOasourceMX3".
        /// </summary>
        public void setSource(int zone, int source, string type)
        {
            string cmd;
            string sw = getSwitchId(zone, type, false);
            string sw2 = getSwitchId(source, type, true);

            if (validZoneForModel(zone) && validSourceForModel(source) && (zoneGroup[zone] == 0 || type == "GRP"))
            {
                cmd = sw + "source" + sw2;
                sendToQueue(cmd, "ZONE_SWITCH" + zone.ToString());
            }
            else
            {
                _debug.PrintLine("setSource - zone: " + zone.ToString() + " in group, not sending switch");
            }

        }

        /// <summary>
        /// Acts as a toggle: asking for the group the zone is already in sends incGRP0 to leave it,
        /// otherwise incGRP with the new group. Example: zone 3 in group 2 with group 2 requested
        /// queues "Z3incGRP0". zoneGroup itself changes only when the amp's reply reaches
        /// updateGroup.
        /// </summary>
        public void setGroup(int zone, short group)
        {
            string cmd;
            cmd = "Z" + zone.ToString() + "incGRP" + group.ToString();

            if (validZoneForModel(zone))
            {
                if (zoneGroup[zone] == group)
                {
                    cmd = "Z" + zone.ToString() + "incGRP0";
                }
                else
                {
                    cmd = "Z" + zone.ToString() + "incGRP" + group.ToString();
                }

                sendToQueue(cmd, "DIRECT_SEND");
            }
            else
            {
                _debug.PrintLine("setGroup - Zone Invalid for Model : " + zone.ToString());
            }

        }

        #endregion
        #region  TIMER CALLBACkS

        /// <summary>
        /// targetVolTimerCallback - After the volume throttle period ends - update the analog feedback using this timed callback. 
        /// this interval us set to 3 seconds to allow the volume change to complete,
        /// this callback is restarted on each volume up/down command
        /// </summary>
        ///
        private void _onTargetVolumeTimer(AsyncTimer firedBy)
        {
            // Zone 0 is skipped, so only slots 1..15 are ever applied.
            for (int i = 1; i < zoneTargetVolume.Length; i++)
            {
                // A zero target is treated as "nothing pending" and skipped, because the array
                // starts zeroed and each entry goes back to 0 once applied. So a genuine target
                // of 0 (volume minimum, or bass/treble at the bottom of the 0..20 UI scale) is
                // never applied from here.
                if (zoneTargetVolume[i] > 0)
                {
                    // only update if the value is != 0, this is effectively a null as the targetVol array is written to on up/down commands
                    updateVolumeFb((ushort)i, (ushort)zoneTargetVolume[i]);
                    zoneVolume[i] = zoneTargetVolume[i];
                    zoneTargetVolume[i] = 0;
                }
            }
        }

        /// <summary>
        /// Same as the volume callback for parked bass reports; each applied slot is reset to 0.
        /// </summary>
        private void _onTargetBassTimer(AsyncTimer firedBy)
        {
            for (int i = 1; i < zoneTargetBass.Length; i++)
            {
                if (zoneTargetBass[i] > 0)
                {
                    updateBassFb((ushort)i, (ushort)zoneTargetBass[i]);
                    zoneBass[i] = zoneTargetBass[i];
                    zoneTargetBass[i] = 0;
                }
            }
        }

        /// <summary>
        /// Same as the volume callback for parked treble reports.
        /// </summary>
        private void _onTargetTrebleTimer(AsyncTimer firedBy)
        {
            for (int i = 1; i < zoneTargetTreble.Length; i++)
            {
                if (zoneTargetTreble[i] > 0)
                {
                    updateTrebleFb((ushort)i, (ushort)zoneTargetTreble[i]);
                    zoneTreble[i] = zoneTargetTreble[i];
                    zoneTargetTreble[i] = 0;
                }
            }
        }
        // the following timer callbacks back off the command throttle pending a volume command

        private void _onThrottleVolumeTimer(AsyncTimer firedBy)
        {
            // After this, updateVolume shows amp reports directly; anything already parked is
            // still shown when the target timer fires.
            throttleVolume = false;
        }

        private void _onThrottleBassTimer(AsyncTimer firedBy)
        {
            throttleBass = false;
        }

        private void _onThrottleTrebleTimer(AsyncTimer firedBy)
        {
            throttleTreble = false;
        }


        /// <summary>
        /// The flag is raised before the timer is rearmed, and Stop before CreateTimer means each
        /// local set extends the window to five seconds after the latest one. Example: sets at 0 s
        /// and 3 s keep reports parked until 8 s.
        /// </summary>
        private void _restartThrottleVolumeTimer()
        {
            throttleVolume = true;
            throttleVolumeTimer.Stop();
            throttleVolumeTimer.CreateTimer(5000);      // fire off a new timer - throttle volume still going for targeted device - fire off a new timer to stay there for another X seconds
        }

        /// <summary>
        /// Rearmed on every parked report, so it fires three seconds after the last one; a report
        /// parked at 4.9 s into a throttle window is shown at about 7.9 s.
        /// </summary>
        private void _restartTargetVolumeTimer()
        {
            targetVolumeTimer.Stop();
            targetVolumeTimer.CreateTimer(3000);
        }

        /// <summary>
        /// Same rearming rule as the volume throttle, for bass.
        /// </summary>
        private void _restartThrottleBassTimer()
        {
            throttleBass = true;
            throttleBassTimer.Stop();
            throttleBassTimer.CreateTimer(5000);      // fire off a new timer - throttle volume still going for targeted device - fire off a new timer to stay there for another X seconds
        }

        /// <summary>
        /// Same rearming rule as the volume target timer, for bass.
        /// </summary>
        private void _restartTargetBassTimer()
        {
            targetBassTimer.Stop();
            targetBassTimer.CreateTimer(3000);
        }

        /// <summary>
        /// Same rearming rule as the volume throttle, for treble.
        /// </summary>
        private void _restartThrottleTrebleTimer()
        {
            throttleTreble = true;
            throttleTrebleTimer.Stop();
            throttleTrebleTimer.CreateTimer(5000);      // fire off a new timer - throttle volume still going for targeted device - fire off a new timer to stay there for another X seconds
        }

        /// <summary>
        /// Same rearming rule as the volume target timer, for treble.
        /// </summary>
        private void _restartTargetTrebleTimer()
        {
            targetTrebleTimer.Stop();
            targetTrebleTimer.CreateTimer(3000);
        }
        #endregion
    }


}
