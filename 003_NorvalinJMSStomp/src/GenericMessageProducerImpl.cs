/*
 * Sends messages for a producer by stamping JMS headers on each one, handing it to the listener,
 * then blocking until the listener's side reports the outcome. The constructor registers the
 * producer with its listener, and Close unregisters it once. Every property access and send first
 * checks that the producer is open. All Send overloads funnel into the five-argument one with the
 * stored defaults, and _sendFuture is the state that Send shares with SendComplete and SendFailed.
 */
using Norvalin.Chai;
namespace Norvalin.JMS.Stomp {
	internal class GenericMessageProducerImpl : IGenericMessageProducer {
		/// <summary>
		/// This is the producer's fixed destination: when it is set, a send may only name this same
		/// reference, and when it is null every send must name one.
		/// </summary>
		private IGenericDestination _defaultDestination;
		private IGenericMessageProducerListener _listener;
		/// <summary>
		/// These defaults are used by the Send overloads that take no delivery mode, priority or
		/// time to live, and the setters change them only for later sends.
		/// </summary>
		private int _defaultDeliveryMode = 2;
		private int _defaultPriority = 4;
		private long _defaultTimeToLive = 0L;
		private bool _disableMessageID = false;
		private bool _disableMessageTimestamp = false;
		/// <summary>
		/// This is non-null only while a Send is waiting, and SendComplete and SendFailed act on
		/// it.
		/// </summary>
		private GenericVoidFuture _sendFuture = null;
		private AtomicBoolean _closed = new AtomicBoolean(false);

		public GenericMessageProducerImpl(IGenericDestination destination, IGenericMessageProducerListener listener) {
			_defaultDestination = destination;
			_listener = listener;
			listener.ProducerCreated(this);
		}

		#region IMessageProducer Members

		public void Close() {
			// GetAndSet returns the old value, so only the first Close notifies the listener and
			// later calls do nothing.
			if (!_closed.GetAndSet(true))
				_listener.ProducerClosed(this);
		}

		public int DeliveryMode {
			get {
				CheckClosed();
				return _defaultDeliveryMode;
			}
			set {
				CheckClosed();
				_defaultDeliveryMode = value;
			}
		}

		public IDestination Destination {
			get {
				CheckClosed();
				return _defaultDestination;
			}
		}

		public bool DisableMessageID {
			get {
				CheckClosed();
				return _disableMessageID;
			}
			set {
				CheckClosed();
				_disableMessageID = value;
			}
		}

		public bool DisableMessageTimestamp {
			get {
				CheckClosed();
				return _disableMessageTimestamp;
			}
			set {
				CheckClosed();
				_disableMessageTimestamp = value;
			}
		}

		public int Priority {
			get {
				CheckClosed();
				return _defaultPriority;
			}
			set {
				CheckClosed();
				_defaultPriority = value;
			}
		}

		public long TimeToLive {
			get {
				CheckClosed();
				return _defaultTimeToLive;
			}
			set {
				CheckClosed();
				_defaultTimeToLive = value;
			}
		}

		public void Send(IMessage message) {
			Send(_defaultDestination, message);
		}

		public void Send(IDestination destination, IMessage message) {
			Send(destination, message, _defaultDeliveryMode, _defaultPriority, _defaultTimeToLive);
		}

		public void Send(IMessage message, int deliveryMode, int priority, long timeToLive) {
			Send(_defaultDestination, message, deliveryMode, priority, timeToLive);
		}

		public void Send(IDestination destination, IMessage message, int deliveryMode, int priority, long timeToLive) {
			CheckClosed();

			if (_sendFuture != null)
				throw new IllegalStateException("Message send already in progress");

			if (_defaultDestination == null && destination == null)
				throw new System.NotSupportedException("A destination must be specified");

			// This is a reference comparison: with a default destination set, passing that same
			// object is allowed, but any other destination, including null, throws.
			if (_defaultDestination != null && destination != _defaultDestination)
				throw new System.NotSupportedException("Destination cannot be specified when producer destination is already set");

			CheckDestinationValid(destination);
			message.JMSDestination = destination;

			message.JMSDeliveryMode = deliveryMode;
			message.JMSPriority = priority;

			long currentTime = KZSystem.CurrentTimeMillis();
			// A time to live of 0 means the message never expires.
			message.JMSExpiration = timeToLive == 0 ? 0 : currentTime + timeToLive;
			message.JMSTimestamp = _disableMessageTimestamp ? 0 : currentTime;

			if (_disableMessageID)
				((IGenericMessage) message).DisableMessageID = true;

			((IGenericMessage) message).Writable = false;

			_sendFuture = new GenericVoidFuture();
			try {
				_listener.MessageSent(this, (IGenericMessage) message);
				// This blocks until SendComplete is called, or until SendFailed hands a
				// JMSException to the waiting future.
				_sendFuture.Await();
			} finally {
				// The future is cleared even on failure so the next Send is not rejected as
				// already in progress.
				_sendFuture = null;
			}
		}
		#endregion IMessageProducer Members

		#region IGenericMessageProducer Members

		public void SendComplete() {
			_sendFuture.Fulfill();
		}

		public void SendFailed(string message = "Send aborted") {
			_sendFuture.ThrowException(new JMSException(message));
		}

		#endregion IGenericMessageProducer Members

		private void CheckClosed() {
			if (_closed.Get())
				throw new IllegalStateException("Producer is closed");
		}

		private void CheckDestinationValid(IDestination destination) {
			IGenericTemporaryDestination temporaryDestination = destination as IGenericTemporaryDestination;
			if (temporaryDestination != null && !temporaryDestination.IsValid()) {
				throw new InvalidDestinationException("Temporary Destination - " +
					temporaryDestination.Name + " is invalid. It must have been created before the connection " +
					"got dropped/interrupted. Please re-create the temporary destination.");
			}
		}
	}
}
