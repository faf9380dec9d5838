// A stand-in for the multi-zone amplifier, not the device: it keeps each zone's state and answers
// from it. A command ends in '\r'; the answer is the command's echo, '\r' included, then its lines,
// each ending in "\r\n", in one write. A GRP<n> command changes every zone in group n and answers a
// line a zone, as that zone's own command would. What it does not know it answers "xx".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices
{
    public class AmpStandIn : DeviceStandIn
    {
        class Zone
        {
            public bool Power;
            public string Source = "MX1";
            public int Volume = 20;
            public int Bass;
            public int Treble;
            public bool Mute;
            public bool Loudness;
            public int Group;
        }

        readonly int _zoneCount;
        /// <summary>
        /// The zones Z1..Zn, and the digital outputs DXOa..DXOd, which have only a source.
        /// </summary>
        readonly Dictionary<string, Zone> _zones = new Dictionary<string, Zone>();

        public AmpStandIn(int port, int zones)
            : base(port)
        {
            _zoneCount = zones;
            for (int zone = 1; zone <= zones; zone++)
            {
                _zones["Z" + zone] = new Zone();
            }
            foreach (char output in "abcd")
            {
                _zones["DXO" + output] = new Zone();
            }
        }

        protected override void Serve(NetworkStream stream)
        {
            foreach (string command in Lines(stream, '\r'))
            {
                Log(command);
                string answer;
                lock (_lock)
                {
                    answer = Answer(command);
                }
                Write(stream, command + "\r" + answer);
            }
        }

        string Answer(string command)
        {
            if (command == "SYSTEMstat?")
            {
                StringBuilder table = new StringBuilder("System status\r\n\r\nZone, Number, Power, Input, Volume, Bass, Treble, EQ, Group, Temp, Sense,\r\n");
                for (int number = 1; number <= _zoneCount; number++)
                {
                    Zone zone = _zones["Z" + number];
                    // The table gives each input in three characters: the local input LX as BX1.
                    table.Append("Zone " + number + ", " + number + ", " + (zone.Power ? "on" : "off") + ", " + (zone.Source == "LX" ? "BX1" : zone.Source) + ", " + zone.Volume + ", "
                        + zone.Bass + ", " + zone.Treble + ", 0, " + zone.Group + ", 30, 1,\r\n");
                }
                return table.ToString();
            }
            if (command == "MUTE?")
            {
                return string.Concat(Enumerable.Range(1, _zoneCount).Select(number => (_zones["Z" + number].Mute ? "1" : "0") + " ")) + "\r\n";
            }

            Match match = Regex.Match(command, "^GRP(\\d+)(vol|bass|treble)([+-])$");
            if (match.Success)
            {
                string setting = match.Groups[2].Value;
                int step = match.Groups[3].Value == "+" ? 1 : -1;
                return ForGroup(int.Parse(match.Groups[1].Value), zone => setting + Step(zone, setting, step));
            }
            match = Regex.Match(command, "^(Z\\d+|DXO[a-d]|GRP\\d+)(on|off|mute|unmute|loudness\\?|loudness[01]|setvol|setbass|settreble|incGRP|source)(.*)$");
            if (!match.Success)
            {
                return "xx\r\n";
            }
            string name = match.Groups[1].Value;
            string verb = match.Groups[2].Value;
            string value = match.Groups[3].Value;
            bool takesValue = verb == "setvol" || verb == "setbass" || verb == "settreble" || verb == "incGRP" || verb == "source";
            if (takesValue == (value.Length == 0) || (name.StartsWith("DXO") && verb != "source")
                || (name.StartsWith("GRP") && (verb == "loudness?" || verb == "incGRP")))
            {
                return "xx\r\n";
            }
            if (name.StartsWith("GRP"))
            {
                return ForGroup(int.Parse(name.Substring(3)), zone => Change(zone, verb, value));
            }
            Zone target;
            if (!_zones.TryGetValue(name, out target))
            {
                return "xx\r\n";
            }
            if (verb == "loudness?")
            {
                return (target.Loudness ? "on" : "off") + "\r\n";
            }
            string change = Change(target, verb, value);
            return change == null ? "xx\r\n" : name + change + "\r\n";
        }

        /// <summary>
        /// Applies the verb and its value to the zone; returns the answer that follows the zone's
        /// name, or null when the value is not one the verb takes.
        /// </summary>
        static string Change(Zone target, string verb, string value)
        {
            switch (verb)
            {
                case "on":
                case "off":
                    target.Power = verb == "on";
                    return verb;
                case "mute":
                case "unmute":
                    target.Mute = verb == "mute";
                    return verb;
                case "loudness0":
                case "loudness1":
                    target.Loudness = verb == "loudness1";
                    return verb;
                case "source":
                    if (!Regex.IsMatch(value, "^(MX\\d+|DX[a-d]|LX|BX\\d+)$"))
                    {
                        return null;
                    }
                    target.Source = value;
                    return "source" + value;
            }
            int level;
            if (!int.TryParse(value, out level))
            {
                return null;
            }
            switch (verb)
            {
                case "setvol":
                    target.Volume = Math.Clamp(level, 0, 100);
                    return "vol" + target.Volume;
                case "setbass":
                    target.Bass = Math.Clamp(level, -10, 10);
                    return "bass" + target.Bass;
                case "settreble":
                    target.Treble = Math.Clamp(level, -10, 10);
                    return "treble" + target.Treble;
                default:
                    target.Group = level;
                    return "grp" + level;
            }
        }

        /// <summary>
        /// Changes every zone in the group, the answer a line a zone: "Z&lt;n&gt;" and what the
        /// change returns; "xx" when the change refuses its value, which it does at the first zone.
        /// </summary>
        string ForGroup(int group, Func<Zone, string> change)
        {
            StringBuilder answer = new StringBuilder();
            for (int number = 1; number <= _zoneCount; number++)
            {
                Zone zone = _zones["Z" + number];
                if (zone.Group == group)
                {
                    string line = change(zone);
                    if (line == null)
                    {
                        return "xx\r\n";
                    }
                    answer.Append("Z" + number + line + "\r\n");
                }
            }
            return answer.ToString();
        }

        /// <summary>
        /// One step up or down of the zone's volume, bass or treble; returns the new value.
        /// </summary>
        static int Step(Zone zone, string setting, int step)
        {
            if (setting == "vol")
            {
                return zone.Volume = Math.Clamp(zone.Volume + step, 0, 100);
            }
            if (setting == "bass")
            {
                return zone.Bass = Math.Clamp(zone.Bass + step, -10, 10);
            }
            return zone.Treble = Math.Clamp(zone.Treble + step, -10, 10);
        }
    }
}
