/*
 * A resettable gate built on one ManualResetEvent that starts closed. Await blocks until Unlatch
 * opens the gate, and it stays open for all waiters until Latch closes it again.
 */
using System;
using System.Threading;

namespace Norvalin.Chai
{
	public class LatchImpl : ILatch
	{
		private string _latchName;

		private ManualResetEvent mre = new ManualResetEvent(false);
		
		public LatchImpl()
			: this(null)
		{
		}
		
		public LatchImpl(string name) 
		{
			_latchName = name;
		}

		public virtual void Latch()
		{
			mre.Reset();
		}


		public virtual void Unlatch()
		{
			mre.Set();
		}


		public virtual void Await()
		{
            try {
                if (!mre.WaitOne()) {
                    throw new Exception("Latch broken for '" + _latchName + "' !!!");
                }
            } catch (Exception) {
                throw new Exception("Latch broken for '" + _latchName + "' !!!");
            }
		}


		/// <summary>
		/// time is in milliseconds, so 250 becomes 2,500,000 ticks; a timeout or any failure in the
		/// wait throws the same exception naming the latch.
		/// </summary>
		public virtual void Await(long time)
		{
            try {
                TimeSpan span = new TimeSpan(time * TimeSpan.TicksPerMillisecond);
                if (!mre.WaitOne(span)) {
                    throw new Exception("Latch broken for '" + _latchName + "' !!!");
                }
            } catch (Exception) {
                throw new Exception("Latch broken for '" + _latchName + "' !!!");
            }
		}
	}
}
