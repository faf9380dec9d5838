// Stand-in for the control processor's SDK (Crestron.SimplSharp): a plain replacement with only
// what src/ calls, so that the library builds and runs on an ordinary machine.
using System;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string that the processor's program hands to and from the library.
    /// </summary>
    public class SimplSharpString
    {
        readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    /// <summary>
    /// The processor's console, here standard output.
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        public static void Print(string text)
        {
            Console.Write(text);
        }
    }
}
