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
