using System.Threading;
using Crestron.SimplSharp;
using Janus.Debug;

namespace Janus.Timer
{
    /// <summary>
    /// firedBy lets one callback tell which AsyncTimer fired.
    /// </summary>
    delegate void TimerCallback(AsyncTimer firedBy);
}

namespace Janus.Timer
{
    /// <summary>
    /// A one-shot timer: Start or CreateTimer arms it, replacing one already armed, and Callback is
    /// called with this timer when it fires, on a thread of the pool.
    /// </summary>
    class AsyncTimer
    {
        readonly object _lock = new object();
        readonly string _name;
        readonly Printer _debug;
        System.Threading.Timer _timer;
        /// <summary>
        /// Counts the arms and stops, so a shot that was replaced or stopped does not call back.
        /// </summary>
        int _armed;

        public TimerCallback Callback { get; set; }

        public AsyncTimer()
            : this("AsyncTimer")
        {
        }

        public AsyncTimer(string name)
        {
            _name = name;
            _debug = Manager.CreatePrinter(this);
        }

        public void Start(int milliseconds)
        {
            lock (_lock)
            {
                Stop();
                int armed = _armed;
                _timer = new System.Threading.Timer(state => Fire(armed), null, milliseconds, Timeout.Infinite);
            }
        }

        public void CreateTimer(int milliseconds)
        {
            Start(milliseconds);
        }

        public void Stop()
        {
            lock (_lock)
            {
                _armed++;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        void Fire(int armed)
        {
            lock (_lock)
            {
                if (armed != _armed)
                {
                    return;
                }
                Stop();
            }
            _debug.PrintLine(_name + " fired");
            TimerCallback callback = Callback;
            if (callback != null)
            {
                callback(this);
            }
        }
    }
}
