using Crestron.SimplSharp;

namespace Janus.Debug
{
    /// <summary>
    /// A named debug printer. Printers of one name share one PrinterData, which says whether they
    /// print; Manager.ConsoleCommand turns them on and off.
    /// </summary>
    class Printer
    {
        readonly PrinterData _data;

        internal Printer(string name, PrinterData data)
        {
            Name = name;
            _data = data;
        }

        public string Name { get; private set; }

        public void PrintLine(string text)
        {
            if (_data.IsEnabled())
            {
                CrestronConsole.PrintLine(Name + ": " + text);
            }
        }

        public void PrintLine(string format, params object[] args)
        {
            PrintLine(string.Format(format, args));
        }
    }
}
