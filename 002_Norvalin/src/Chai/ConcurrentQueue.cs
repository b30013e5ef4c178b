using System;
using System.Threading;

namespace Norvalin.Chai {
	/// <summary>
	/// Linked list with a sentinel head. Producers hold only putLock and consumers only takeLock,
	/// so one put and one take can run at once; count is the shared size.
	/// </summary>
	public class ConcurrentQueue<T> : IBlockingQueue<T>
	{
		/// <summary>
		/// Never set and shared by all instances; it serves only as a short timed sleep between
		/// retries.
		/// </summary>
		private static ManualResetEvent sleep = new ManualResetEvent(false);


		/*
		 * Nodes hold elements and links to other nodes.
		 */
		internal class Node
		{
			internal volatile object item;

			internal volatile Node next;

			internal Node(T x)
			{
				item = x;
			}
		}

		private readonly int capacity;

		private AtomicInteger count = new AtomicInteger(0);

		private volatile Node head;

		private volatile Node last;
		
		private AtomicBoolean takeLock = new AtomicBoolean();
		
		private AtomicBoolean putLock = new AtomicBoolean();
		
		private ManualResetEvent itemAdded = new ManualResetEvent(false);
		private ManualResetEvent itemRemoved = new ManualResetEvent(false);

		
		

		private void Insert(T x)
		{
			Node node = new Node(x);

			last.next = node;
			// Move last only after the node is linked, so a consumer walking from head never sees
			// a gap.
			last = last.next;
		}

		private T Extract()
		{
			if (head.next == null)
			{
				return default(T);
			}
			Node first = head.next;
			// The taken node becomes the new sentinel and its item is cleared so the queue holds
			// no reference to it.
			head = first;
			T value = (T) first.item;
			first.item = default(T);
			return value;
		}


		/// <summary>
		/// <para>
		/// Creates an unbounded <tt>ConcurrentQueue</tt>.
		/// </para>
		/// </summary>
		public ConcurrentQueue() : this(int.MaxValue)
		{
			
		}

		/// <summary>
		/// <para>
		/// Creates a <Em>Fixed Capacity</Em>  <tt>ConcurrentQueue</tt>.
		/// </para>
		/// </summary>
		/// <param name="capacity"> the maximum capacity of this queue </param>
		public ConcurrentQueue(int capacity)
		{
			if (capacity <= 0)
			{
				throw new System.ArgumentException("Capacity must be positive, was passed "+capacity);
			}
			this.capacity = capacity;
			// head is always a sentinel; head.next is the first real item, or null when empty.
			last = head = new Node(default(T));
		}


		/// <summary>
		/// Returns the number of items in this queue.
		/// </summary>
		public int Count
		{
			get
			{
				return count.Get();
			}
		}

		/// <summary>
		/// Returns the number of additional items that this queue can ideally
		/// (in the absence of memory or resource constraints) accept without
		/// blocking. This is always equal to the initial capacity of this queue
		/// less the current <tt> Size() </tt> of this queue.
		/// </summary>
		public int RemainingCapacity
		{
			get
			{
				// int.MaxValue means unbounded, so no subtraction is done.
				if (this.capacity == int.MaxValue)
				{
					return int.MaxValue;
				}
				return this.capacity - count.Get();
			}
		}
		
		///////////////////////////////////////////////////////////////////////
		//	Core API Implementation
		///////////////////////////////////////////////////////////////////////


		/// <summary>
		/// Adds an item to this queue.
		/// </summary>
		/// <param name="item"> the element to add </param>
		/// <returns> <tt>true</tt> if added; <tt>false</tt> if queue is full </returns>
		/// <exception cref="ArgumentNullException"> if the specified element is null </exception>
		public bool Add(T item)
		{
			// to preserve signature conformity with java, we delegate to
			// the Offer method with a default timout.
			return Offer(item, 0, TimeUnit.MILLISECONDS);


		}

		/// <summary>
		/// Adds an item to this queue.  Will wait for space if queue is 
		/// full.
		/// </summary>
		/// <param name="item"> - the item to add </param>
		public void Put(T item)
		{
			// to preserve signature conformity with java, we delegate to
			// the Offer method with a default timout.
			if (!Offer(item, 24, TimeUnit.DAYS))
			{
				// this shouldn't happen because Offer
				// will block indefinitely until timed out.
				throw new System.TimeoutException("timeout on waiting for space available");
			}

		}

		/// <summary>
		/// Adds an item to the queue.
		/// If queue is full, will wait for a specified
		/// amount of time for space to become available.
		/// </summary>
		/// <param name="item"> the item to add </param>
		/// <param name="timeout"> the amount of time to wait </param>
		/// <param name="unit"> the <tt>TimeUnit</tt> qualifier for the specified timeout </param>
		/// <returns> <tt>true</tt> if the item was added; <tt>false</tt> if it wasn't </returns>
		/// <exception cref="ArgumentNullException"> - if the item to add is null </exception>
		/// <exception cref="ArgumentException"> - if TimeUnit is null </exception>
		public bool Offer(T item, long timeout, TimeUnit unit)
		{
			if(item == null)
			{
				throw new System.ArgumentNullException("Object must not be null");
			}
			if(unit == null)
			{
				throw new System.ArgumentException("Time unit must not be null");
			}
			var expires = getExpires(timeout, unit);
			var returnVal = false;

			while(true) // spin wait till some space becomes available or configured timeout elapses.
			{
				if (putLock.CompareAndSet(false, true))
				{
					try
					{
						if(RemainingCapacity > 0)
						{
							Insert(item);
							// Count rises only after the node is linked, so a consumer that sees
							// count > 0 always finds head.next set.
							count.GetAndIncrement();
							itemAdded.Set();
							returnVal = true;
							break;
						}
						else
						{
							itemRemoved.Reset(); // make reset event wait on itemRemoved to be signalled.
							// With a zero timeout (as in Add) this is not positive, so a full
							// queue returns false without waiting.
							var remainingTime = expires - DateTime.Now;
							// block on the itemRemoved event if timeout is greater than 0
							if (remainingTime.Ticks > 0 && itemRemoved.WaitOne(remainingTime))
							{
								Insert(item);
								count.GetAndIncrement();
								itemRemoved.Reset();
								itemAdded.Set();
								returnVal = true;
								break;
							}
							else
							{
								break;
							}


						}

					}
					catch(Exception ex)
					{
						throw ex;
					}
					finally
					{
						// Runs on every exit, including break, so the put flag is never left held.
						putLock.Set(false);
					}

				}
				else
				{
					// return false if current time exceeded timeout
					if(expires < DateTime.Now)
					{
						break;
					}
				}
					// 100 ticks is 10 microseconds.
					sleep.WaitOne(TimeSpan.FromTicks(100)); // sleep a shortspan before re-trying.
			}
			return returnVal;
		}

		/// <summary>
		/// Takes an item off the queue. If timeout expires, it returns null.
		/// </summary>
		/// <param name="timeout"> amount of time to wait for an item </param>
		/// <param name="unit"> the qualifier for the timeout parameter </param>
		/// <returns> the item taken from the queue. Returns null if nothing available within sent timeout parameters </returns>
		/// <exception cref="ArgumentException">  -  if timeunit is null </exception>
		public T Poll(long timeout, TimeUnit unit)
		{
			T result;
			if (unit == null)
			{
				throw new System.ArgumentException("Time unit must not be null");
			}

			 result = default(T);
			var expires = getExpires(timeout, unit);

			while(true) // spin wait till some item becomes available or configured timeout elapses.
			{ 
				if (takeLock.CompareAndSet(false, true))
				{
					try
					{
						if(count.Get() > 0)
						{
							result = Extract();
							count.GetAndDecrement();
							itemRemoved.Set();
							break;

						}
						else
						{
							// block, make reset event wait on itemAdded to be signalled.
							itemAdded.Reset();
							var remainingTime = expires - DateTime.Now;
							// block on the itemAdded event if timeout is greater than 0; a Put that came
							// before the Reset above is seen through count
							if(remainingTime.Ticks > 0 && (count.Get() > 0 || itemAdded.WaitOne(remainingTime)))
							{
								result = Extract();
								// nothing could be extracted, return null
								if(result == null)
								{
									break;
								}
								
								count.GetAndDecrement();
								itemAdded.Reset();
								itemRemoved.Set();
								break;

							}
							else
							{
								break;
							}


						}

					}
					catch(Exception ex)
					{
						throw ex;
					}
					finally
					{
						takeLock.Set(false);
					}

				}
				else
				{
					// return null if current time exceeded timeout
					if(expires < DateTime.Now)
					{
						break;
					}
				}
				sleep.WaitOne(TimeSpan.FromTicks(100)); // sleep a shortspan before re-trying.
			}
			return result;


		}

		/// <summary>
		/// Gets the item at the head of this queue.
		/// waits until some element becomes available in the queue.
		/// </summary>
		/// <returns> first element in the queue </returns>
		public T Take()
		{
			// 24 days is the most getExpires accepts.
			return Poll(24, TimeUnit.DAYS);
		}

		/// <summary>
		/// <para>
		/// Gets whether this queue is empty.
		/// </para>
		/// </summary>
		/// <returns> <tt>true</tt> if this queue holds no items.
		/// </returns>
		public bool IsEmpty()
		{
			return Count == 0;
		}

		/// <summary>
		/// <para>
		/// Removes all of the elements from this queue.
		/// </para>
		/// </summary>
		public void Clear()
		{
			while(true)
			{
				if(putLock.CompareAndSet(false, true))
				{
					// Always takes putLock before takeLock, so two Clear calls cannot each hold
					// one flag.
					while(true)
					{
						if (takeLock.CompareAndSet(false, true))
						{
							var loopCount = Count;
							// Drops every node at once by starting a new sentinel; no items are
							// visited.
							last = head = new Node(default(T));
							count.Set(0);
							// notify producers of a freed space if queue was atleast 
							// not empty
							if (loopCount > 0)
							{
								itemRemoved.Set();
							}
							putLock.Set(false);
							takeLock.Set(false);
							return;
						}
						else
						{
							sleep.WaitOne(TimeSpan.FromTicks(5));
						}
					}
					 
				}
				else
				{
					sleep.WaitOne(TimeSpan.FromTicks(5));
				}

			}
		}


		///////////////////////////////////////////////////////////////////////////////
		// helper methods
		////////////////////////////////////////////////////////////////////////////////
		private DateTime getExpires(long timeout, TimeUnit unit)
		{
			DateTime expires = DateTime.Now;

			// A zero or negative timeout, or a unit not listed, leaves expires at now, meaning no
			// wait.
			if (timeout > 0)
			{
				if (unit == TimeUnit.DAYS)
				{
					expires = expires.Add(TimeSpan.FromDays(timeout));
				}
				else if (unit == TimeUnit.HOURS)
				{
					expires = expires.Add(TimeSpan.FromHours(timeout));
				}
				else if (unit == TimeUnit.MINUTES)
				{
					expires = expires.Add(TimeSpan.FromMinutes(timeout));
				}
				else if (unit == TimeUnit.SECONDS)
				{
					expires = expires.Add(TimeSpan.FromSeconds(timeout));
				}
				else if (unit == TimeUnit.MILLISECONDS)
				{
					expires = expires.Add(TimeSpan.FromMilliseconds(timeout));
				}
				else if (unit == TimeUnit.MICROSECONDS)
				{
					// Fractional milliseconds keep sub-millisecond parts: 1500 µs becomes 1.5 ms.
					expires = expires.Add(TimeSpan.FromMilliseconds(timeout/1000.0));
				}
				else if (unit == TimeUnit.NANOSECONDS)
				{
					expires = expires.Add(TimeSpan.FromMilliseconds(timeout/1000000.0));
				}

			}

			// safeguard against overflow.
			if ((expires - DateTime.Now).TotalDays > 24)
			{
				throw new System.ArgumentOutOfRangeException("timeout cannot be more than 24 days");
			}
			return expires;
		}

	}

}
