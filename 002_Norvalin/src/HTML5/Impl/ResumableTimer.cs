/*
 * Stores a callback, its state, a delay and a repeat flag, and builds the System.Threading.Timer
 * only when Start runs; Cancel disposes it.
 */
using System.Threading;

namespace Norvalin.HTML5.Impl
{
    /// <summary>
    /// Calls back once after the delay from Start, or every delay when repeating, until Cancel.
    /// </summary>
    internal class ResumableTimer
    {
        private TimerCallback _callback;
        private object _state;
        private int _delay;
        private bool _repeating;
        private Timer _timer;

        public ResumableTimer(TimerCallback callback, object state, int delay, bool repeating)
        {
            _callback = callback;
            _state = state;
            _delay = delay;
            _repeating = repeating;
        }

        public void Start()
        {
            // A period of Timeout.Infinite makes the timer fire once; otherwise it fires every
            // _delay milliseconds after the first call.
            _timer = new Timer(_callback, _state, _delay, _repeating ? _delay : Timeout.Infinite);
        }

        public void Cancel()
        {
            // Before Start, _timer is null, so Cancel then does nothing.
            Timer timer = _timer;
            if (timer != null)
            {
                timer.Dispose();
            }
        }
    }
}
