using System;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp {
	internal class GenericMessageQueueImpl : IGenericMessageQueue {
		internal static readonly IGenericMessageQueueFactory FACTORY = new GenericMessageQueueFactory();

		internal GenericMessageQueueImpl() {
		}

		internal class GenericMessageQueueFactory : IGenericMessageQueueFactory {
			public GenericMessageQueueFactory() {
			}

			public IGenericMessageQueue CreateMessageQueue() {
				return new GenericMessageQueueImpl();
			}
		}
		#region IGenericMessageQueue Members

		/// <summary>
		/// Close the queue. Interrupts any thread currently in a blocking receive operation.
		/// </summary>
		public void Close() {
			// GetAndSet lets only the first Close interrupt the receiver and set _closed.
			bool wasClosing = _closing.GetAndSet(true);
			if (!wasClosing) {
				// Taken under the same lock Receive uses to publish its thread, so a receiver
				// either sees _closing or is interrupted.
				lock (_blockingSemaphore) {
					if (_receivingThread != null)
						_receivingThread.Interrupt();
				}
				lock (this)
					_closed = true;
			}
		}

		/// <summary>
		/// Add a message to this message queue. The message is dropped if the queue
		/// is closing.
		/// </summary>
		/// <param name="message">the message to be added</param>
		public void Add(IGenericMessage message) {
			// Checked and put as separate steps, so a message added while Close runs may still be
			// queued.
			if (!_closing.Get())
				_queue.Put(message);
		}

		/// <summary>
		/// Returns the next message. This method will block until a message is available
		/// or the queue is closed.
		/// </summary>
		/// <returns>the next message, or <code>null</code> if the queue is closed</returns>
		public IGenericMessage Receive() {
			lock (this)
				return Receive(-1L);
		}

		/// <summary>
		/// Returns the next message if one is immediately available. This method does not block.
		/// </summary>
		/// <returns>the next message</returns>
		public IGenericMessage ReceiveNoWait() {
			lock (this)
				return Receive(0L);
		}

		/// <summary>
		/// Returns the next message. This method will block until a message is available,
		/// the queue is closed or a timeout occurs.
		/// </summary>
		/// <param name="timeout">the timeout in milliseconds, or -1 to indicate an infinite wait</param>
		/// <returns>the next message, or <code>null</code> if the queue is closed or a
		/// timeout occurs</returns>
		public IGenericMessage Receive(long timeout) {
			// Synchronize the entire method to avoid concurrency problems with access to both the queue and the
			// _receivingThread field
			lock (this) {
				// The whole receive runs under lock(this), so at most one thread blocks on the
				// queue and _receivingThread names that thread.
				try {
					lock (_blockingSemaphore) {
						// Checked before the thread is recorded, so a receive starting after Close
						// returns null without blocking.
						if (_closing.Get())
							return null;
						_receivingThread = KZThread.CurrentThread;
					}
					// A timeout of 0 polls without waiting; any negative value waits indefinitely.
					return (timeout >= 0) ?
						_queue.Poll(timeout, TimeUnit.MILLISECONDS) :
						_queue.Take();
				} catch (Exception e) {
					// The interrupt from Close surfaces here as an exception and becomes a null
					// return; other failures are wrapped.
					if (_closing.Get())
						return null;
					throw GenericException.WrapException(e);
				} finally {
					// Cleared so a later Close does not interrupt a thread that has left the
					// receive.
					lock (_blockingSemaphore)
						_receivingThread = null;
				}
			}
		}

		public bool IsEmpty() {
			return _queue.IsEmpty();
		}
		/// <summary>
		/// Intended for use at the start of a Session when we know the queue should already be empty
		/// </summary>
		public void Clear() {
			_queue.Clear();
		}
		#endregion IGenericMessageQueue Members

		#region Private Members
		private readonly IBlockingQueue<IGenericMessage> _queue = new ConcurrentQueue<IGenericMessage>();
		private readonly object _blockingSemaphore = new object();
		private KZThread _receivingThread = null;
		private readonly AtomicBoolean _closing = new AtomicBoolean(false);
		private bool _closed = false;
		#endregion Private Members
	}
}
