using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Integer state held atomically; every successful change wakes threads waiting on this object.
    /// </summary>
    internal class StateMachine : KZObject
    {
        public static readonly int UNINITIALIZED = -1;

        private readonly AtomicInteger _state = new AtomicInteger(UNINITIALIZED);

        public StateMachine(int initialState)
        {
            _state.Set(initialState);
        }

        public int State
        {
            get
            {
                return _state.Get();
            }
        }

        /// <summary>
        /// Changes the state of this state machine and returns the old state. </summary>
        /// <param name="toState"> New state </param>
        /// <returns> Old state </returns>
        internal int TransitionTo(int toState)
        {
            // The state is swapped before the lock is taken, so waiters can see the new value
            // before they are woken.
            int fromState = _state.GetAndSet(toState);
            lock (this)
            {
                this.NotifyAll();
                return fromState;
            }
        }

        /// <summary>
        /// Changes the state of this state machine and returns true if the state machine is transitioned from
        /// the 'fromState' to the 'toState', false otherwise. </summary>
        /// <param name="fromState"> From state </param>
        /// <param name="toState"> To state </param>
        /// <returns> true if the state was changed, false otherwise </returns>
        internal bool TransitionIf(int fromState, int toState)
        {
            // Waiters are woken only when the compare-and-set succeeds.
            if (_state.CompareAndSet(fromState, toState))
            {
                lock (this)
                {
                    this.NotifyAll();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wait for the state machine to reach the given state. </summary>
        /// <param name="enteringState"> the state to wait to enter </param>
        internal void WaitFor(int enteringState)
        {
            lock (this)
            {
                while (_state.Get() != enteringState)
                {
                    // Waiting times out every second and checks the state again, so a missed
                    // wakeup delays a waiter by at most about a second.
                    this.Wait(1000);
                }
            }
        }

        /// <summary>
        /// Wait to exit the given state. </summary>
        /// <param name="leavingState"> the state to wait to leave </param>
        internal void WaitForExit(int leavingState)
        {
            lock (this)
            {
                while (_state.Get() == leavingState)
                {
                    this.Wait(1000);
                }
            }
        }
    }
}
