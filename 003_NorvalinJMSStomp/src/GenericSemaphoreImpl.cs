using System;
using System.Collections.Generic;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp {
	/// <summary>
	/// Non-blocking lock; callers that cannot acquire it are queued and run in order on release.
	/// </summary>
	internal class GenericSemaphoreImpl : IGenericSemaphore {
		private AtomicBoolean _locked = new AtomicBoolean(false);
		private Queue<IGenericSemaphoreListener> _listeners = new Queue<IGenericSemaphoreListener>();
		#region IGenericSemaphore Members
		/// <summary>
		/// Returns true if the semaphore was acquired, false if it was not acquired
		/// </summary>
		public bool Acquire() {
			// Succeeds only when unlocked, so a second call returns false even from the holder.
			return (_locked.CompareAndSet(false, true));
		}

		public bool Acquire(IGenericSemaphoreListener listener) {
			System.Diagnostics.Debug.Assert(listener != null);
			// A listener that fails to acquire is queued; it runs later from the thread that
			// calls Release. The queue's lock keeps a Release from missing it.
			lock (_listeners) {
				if (!Acquire()) {
					_listeners.Enqueue(listener);
					return false;
				}
			}
			listener.WhenAcquired(this);
			return true;
		}

		public void Release() {
			if (!_locked.Get())
				throw new InvalidOperationException("Invalid semaphore state");
			// Ownership passes straight to the next listener, so the lock stays set and no new
			// caller can slip in between.
			IGenericSemaphoreListener listener;
			lock (_listeners) {
				if (_listeners.Count == 0) {
					_locked.Set(false);
					return;
				}
				listener = _listeners.Dequeue();
			}
			listener.WhenAcquired(this);
		}

		public bool IsLocked() {
			return _locked.Get();
		}
		#endregion IGenericSemaphore Members

		/// <summary>
		/// Runs the listener under the lock now or later, releasing it afterwards so the next
		/// queued listener runs.
		/// </summary>
		public void Synchronize(IGenericSemaphoreListener listener) {
			Acquire(new ReleasingListener(this, listener));
		}

		internal class ReleasingListener : IGenericSemaphoreListener {
			private GenericSemaphoreImpl _outer;

			private IGenericSemaphoreListener _listener;

			public ReleasingListener(GenericSemaphoreImpl outer, IGenericSemaphoreListener listener) {
				_outer = outer;
				_listener = listener;
			}

			public void WhenAcquired(IGenericSemaphore semaphore) {
				try {
					_listener.WhenAcquired(semaphore);
				} finally {
					// Released in finally so a throwing listener does not leave the semaphore
					// locked for good.
					_outer.Release();
				}
			}
		}
	}
}
