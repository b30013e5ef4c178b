/*
 * Hands out sequence numbers from a per-channel counter that starts at the constructor's value,
 * zero by default, and carries an optional parent channel.
 */
using System;
using Norvalin.Chai;

namespace Norvalin.HTML5.Impl
{
    internal class Channel
    {
        public const String HEADER_SEQUENCE = "X-Sequence-No";

        private Channel _parent;
        private AtomicLong _sequence;

        public Channel() : this(0)
        {
        }

        public Channel(long sequence)
        {
            _sequence = new AtomicLong(sequence);
        }

        public Channel Parent
        {
            get { return this._parent; }
            set { this._parent = value; }
        }

        /// <summary>
        /// Each call takes the next number from the counter set up in the constructor, so a channel
        /// built with 5 starts its numbering from there.
        /// </summary>
        public long NextSequence()
        {
            return _sequence.GetAndIncrement();
        }

        public override String ToString()
        {
            return "[" + GetType().Name + "]";
        }
    }
}
