using System;
using System.Collections.Generic;

namespace Janus.Debug
{
    /// <summary>
    /// Makes the debug printers and turns them on and off from the console. Every printer is off
    /// until "debug on" turns it on.
    /// </summary>
    static class Manager
    {
        static readonly object _lock = new object();
        static readonly Dictionary<string, PrinterData> _printers = new Dictionary<string, PrinterData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Whether printers made from now on print: the last "debug on|off" without a name.
        /// </summary>
        static bool _enableNew;

        /// <summary>
        /// A printer named after the owner's type.
        /// </summary>
        public static Printer CreatePrinter(object owner)
        {
            return CreateSubSystem(owner.GetType().Name);
        }

        public static Printer CreatePrinter(object owner, string name)
        {
            return CreateSubSystem(name);
        }

        public static Printer CreateSubSystem(string name)
        {
            lock (_lock)
            {
                PrinterData data;
                if (_printers.TryGetValue(name, out data))
                {
                    data.AddRef();
                }
                else
                {
                    data = new PrinterData(_enableNew);
                    _printers[name] = data;
                }
                return new Printer(name, data);
            }
        }

        /// <summary>
        /// "debug on|off" turns every printer on or off, those made later too; "debug on|off name"
        /// turns that printer alone.
        /// </summary>
        public static void ConsoleCommand(string[] words)
        {
            if (words.Length < 2 || (words[1].ToLower() != "on" && words[1].ToLower() != "off"))
            {
                return;
            }
            bool enable = words[1].ToLower() == "on";
            lock (_lock)
            {
                if (words.Length > 2)
                {
                    PrinterData data;
                    if (_printers.TryGetValue(words[2], out data))
                    {
                        data.SetEnabled(enable);
                    }
                    return;
                }
                _enableNew = enable;
                foreach (PrinterData data in _printers.Values)
                {
                    data.SetEnabled(enable);
                }
            }
        }
    }
}
