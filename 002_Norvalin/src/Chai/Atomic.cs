/*
 * Counters and a flag that several threads can share. Each class wraps one field: plain reads and
 * writes go through Volatile, and each read-modify-write goes through a single Interlocked call,
 * so it takes one indivisible step.
 */
using System.Threading;

namespace Norvalin.Chai
{
    public class AtomicInteger
    {
        private int _value;

        public AtomicInteger(int value)
        {
            _value = value;
        }

        public int Get()
        {
            return Volatile.Read(ref _value);
        }

        public void Set(int value)
        {
            Volatile.Write(ref _value, value);
        }

        public int GetAndIncrement()
        {
            // Interlocked.Increment returns the new value, so subtracting 1 gives the value before
            // the call: with 5 stored, it stores 6 and returns 5.
            return Interlocked.Increment(ref _value) - 1;
        }

        public int GetAndDecrement()
        {
            // Adding 1 back turns Decrement's new value into the old one: with 5 stored, it stores
            // 4 and returns 5.
            return Interlocked.Decrement(ref _value) + 1;
        }

        public int GetAndSet(int value)
        {
            return Interlocked.Exchange(ref _value, value);
        }

        public bool CompareAndSet(int expect, int update)
        {
            // CompareExchange returns the value it found, so equality with expect means the update
            // was written.
            return Interlocked.CompareExchange(ref _value, update, expect) == expect;
        }
    }

    public class AtomicBoolean
    {
        /// <summary>
        /// The flag is stored as 0 or 1 in an int, because Interlocked has no bool overloads.
        /// </summary>
        private int _value;

        public AtomicBoolean() : this(false)
        {
        }

        public AtomicBoolean(bool value)
        {
            _value = value ? 1 : 0;
        }

        public bool Get()
        {
            return Volatile.Read(ref _value) != 0;
        }

        public void Set(bool value)
        {
            Volatile.Write(ref _value, value ? 1 : 0);
        }

        public bool CompareAndSet(bool expect, bool update)
        {
            int e = expect ? 1 : 0;
            return Interlocked.CompareExchange(ref _value, update ? 1 : 0, e) == e;
        }

        public bool GetAndSet(bool value)
        {
            // Returns the previous flag, so of several threads calling GetAndSet(true) on a false
            // flag, only one sees false.
            return Interlocked.Exchange(ref _value, value ? 1 : 0) != 0;
        }
    }

    internal class AtomicLong
    {
        private long _value;

        public AtomicLong(long value)
        {
            _value = value;
        }

        public long GetAndIncrement()
        {
            return Interlocked.Increment(ref _value) - 1;
        }
    }
}
