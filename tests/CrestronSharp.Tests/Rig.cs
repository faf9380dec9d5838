using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Devices;

namespace CrestronSharp.Tests
{
    /// <summary>
    /// Waits for a condition that other threads bring about.
    /// </summary>
    static class Eventually
    {
        public static bool True(Func<bool> condition, int milliseconds = 10000)
        {
            for (int waited = 0; !condition(); waited += 50)
            {
                if (waited >= milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// A driver against a device stand-in: what the driver reports, collected as the host prints
    /// it, and what the stand-in receives. The stand-in stays up after the test: a driver connects
    /// again after a drop, and must not reach another test's stand-in on its port.
    /// </summary>
    abstract class Rig
    {
        readonly List<string> _feedback = new List<string>();

        protected abstract DeviceStandIn Device { get; }

        protected void Add(params object[] values)
        {
            lock (_feedback)
            {
                _feedback.Add(string.Join(" ", values));
            }
        }

        public int Count(string feedback)
        {
            return Count(f => f == feedback);
        }

        protected int Count(Func<string, bool> match)
        {
            lock (_feedback)
            {
                return _feedback.Count(match);
            }
        }

        public bool Reports(string feedback, int times = 1)
        {
            return Eventually.True(() => Count(feedback) >= times);
        }

        public bool Receives(string command, int times = 1)
        {
            return Eventually.True(() => Device.Received.Count(c => c == command) >= times);
        }
    }
}
