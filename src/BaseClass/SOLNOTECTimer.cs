using System;
using System.Threading;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Calls back after a number of seconds, once or every so many seconds.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        readonly Timer timer;

        /// <param name="callback">Runs on a pool thread.</param>
        /// <param name="seconds">Delay before the first call and between repeats.</param>
        /// <param name="repeat">Calls back every seconds, not once.</param>
        /// <param name="immediately">The first call comes at once.</param>
        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediately)
        {
            timer = new Timer(state => callback(), null, immediately ? 0 : seconds * 1000,
                repeat ? seconds * 1000 : Timeout.Infinite);
        }

        /// <summary>Cancels the calls still to come.</summary>
        public void Dispose() => timer.Dispose();
    }
}
