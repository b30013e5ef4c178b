/*
 * Lets one thread block until another supplies a result or a JMSException. A ManualResetEventSlim
 * stays set once it has fired, so every later Await returns at once and rethrows any stored
 * exception. GenericFuture adds a value that is stored before the event is set.
 */
using System;
using System.Threading;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// A result that another thread (the socket's) fills in: Await blocks until Fulfill, or throws
    /// what ThrowException gave.
    /// </summary>
    internal class GenericVoidFuture
    {
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        private JMSException _exception;

        public void Await()
        {
            // Finish runs after the wait so a failure given to ThrowException comes out of Await
            // in the waiting thread.
            _done.Wait();
            Finish();
        }

        /// <summary>
        /// Throws UnfulfilledFutureException when nothing came within the time.
        /// </summary>
        public void Await(long milliseconds)
        {
            // The timeout only raises UnfulfilledFutureException; the future can still be
            // fulfilled or failed later.
            if (!_done.Wait(TimeSpan.FromMilliseconds(milliseconds)))
            {
                throw new UnfulfilledFutureException("Timed out after " + milliseconds + " ms");
            }
            Finish();
        }

        private void Finish()
        {
            if (_exception != null)
            {
                throw _exception;
            }
        }

        public void Fulfill()
        {
            _done.Set();
        }

        public bool IsFulfilled()
        {
            return _done.IsSet;
        }

        public void ThrowException(JMSException e)
        {
            // The exception is stored before Set so the released waiter finds it in Finish.
            _exception = e;
            _done.Set();
        }
    }

    internal class GenericFuture<T> : GenericVoidFuture
    {
        private T _value;

        /// <summary>
        /// This hides, rather than overrides, the base Await, so a call through a GenericVoidFuture
        /// reference waits but returns no value.
        /// </summary>
        public new T Await()
        {
            base.Await();
            return _value;
        }

        public T Value
        {
            set
            {
                // The value is stored before Fulfill releases waiters, so Await never returns a
                // stale value.
                _value = value;
                Fulfill();
            }
        }
    }

    internal class UnfulfilledFutureException : JMSException
    {
        public UnfulfilledFutureException(string reason) : base(reason)
        {
        }
    }
}
