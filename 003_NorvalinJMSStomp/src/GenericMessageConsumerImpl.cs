/*
 * Implements a message consumer that either keeps incoming messages in queues for Receive calls or
 * hands them to a MessageListener. Delivery, receive and close work is passed to
 * _messageSemaphore.Synchronize as small IGenericSemaphoreListener classes whose WhenAcquired does
 * the actual work. Recovered messages have their own queue and are taken before normal ones. A
 * ConsumerState machine moves from STARTED to CLOSING to CLOSED, and messages arriving once the
 * consumer has left STARTED are dropped. The consumer listener hears of creation and subscription
 * in Init, of each consumed message, and of unsubscription and closure during Close.
 */
using System;
using System.Collections.Generic;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    internal class GenericMessageConsumerImpl : IGenericMessageConsumer
    {
        internal static readonly IGenericMessageQueueFactory DEFAULT_MESSAGE_QUEUE_FACTORY = GenericMessageQueueImpl.FACTORY;

        internal readonly IGenericMessageConsumerListener _listener;

        private readonly IGenericDestination _destination;

        private readonly String _messageSelector;

        private readonly bool _noLocal;

        private int _acknowledgementMode;

        private IMessageListener _messageListener;

        private IGenericMessageProcessor _messageProcessor;

        private readonly IGenericMessageQueue _messageQueue;

        private readonly IGenericMessageQueue _recoveredMessageQueue;

        /// <summary>
        /// Holds the messages currently inside OnMessage, so IsMessageBeingConsumed can report
        /// them; ProcessMessageConsumed removes them.
        /// </summary>
        private readonly IKZSet<IGenericMessage> _messagesbeingConsumed;

        private readonly IGenericSemaphore _messageSemaphore;

        private IExceptionListener _exceptionListener;

        /// <summary>
        /// The consumer begins in STARTED, so messages are accepted even before Init runs.
        /// </summary>
        private ConsumerState _consumerState = new ConsumerState(ConsumerState.STARTED);

        internal bool _unsubscribed = false;

        private class ConsumerState : StateMachine
        {
            public ConsumerState(int initState)
                : base(initState)
            {
            }

            public static readonly int STARTED = 1;
            public static readonly int CLOSING = 2;
            public static readonly int CLOSED = 3;
        }

        internal GenericMessageConsumerImpl(IGenericDestination destination, String messageSelector, bool noLocal,
             int acknowledgementMode, IGenericMessageConsumerListener listener, IGenericMessageQueueFactory messageQueueFactory, IGenericSemaphore messageSemaphore)
        {
            _destination = destination;
            // An empty selector becomes null, so "" and null both mean no selector.
            _messageSelector = messageSelector != null && !"".Equals(messageSelector) ? messageSelector : null;
            _noLocal = noLocal;
            _acknowledgementMode = acknowledgementMode;
            _listener = listener;

            // Both queues come from the same factory, one for normal and one for recovered
            // messages.
            _messageQueue = messageQueueFactory.CreateMessageQueue();
            _recoveredMessageQueue = messageQueueFactory.CreateMessageQueue();
            _messagesbeingConsumed = new KZHashSet<IGenericMessage>();
            _messageSemaphore = messageSemaphore;
        }

        public void Init()
        {
            // The listener sees creation before subscription.
            _listener.ConsumerCreated(this);
            _listener.ConsumerSubscribed(this);
        }

        public virtual void Close()
        {
            // Only the first call moves STARTED to CLOSING; later calls find CLOSING or CLOSED and
            // do nothing.
            if (_consumerState.TransitionIf(ConsumerState.STARTED, ConsumerState.CLOSING))
            {
                // Closing the queues first wakes a Receive that holds the semaphore.
                _messageQueue.Close();
                _recoveredMessageQueue.Close();
                IGenericMessageConsumer consumer = this;
                // The rest of the cleanup runs in CloseListener once the semaphore is acquired,
                // ending in CloseComplete.
                _messageSemaphore.Synchronize(new CloseListener(this, consumer));
                // An invalid temporary destination is reported once the cleanup is under way.
                CheckDestinationValid();
            }
        }

		internal class CloseListener : IGenericSemaphoreListener
		{
			private GenericMessageConsumerImpl _outer;
			private IGenericMessageConsumer _consumer;
			public CloseListener(GenericMessageConsumerImpl outer, IGenericMessageConsumer consumer)
			{
				_outer = outer;
				_consumer = consumer;
			}

			public void WhenAcquired(IGenericSemaphore semaphore)
			{
				// ensure the clean up can be done properly with a certain sequence, otherwise may receive unexpected errors.
				try
				{
					_outer._messageQueue.Close();
					_outer._recoveredMessageQueue.Close();
				}
				catch (Exception ex)
				{
					// The error is only printed, so unsubscription and CloseComplete still run.
					KZSystem.Out.WriteLine(ex.StackTrace);
				}
				// Topic subscribers, and consumers whose _unsubscribed flag is set, skip
				// ConsumerUnsubscribed.
				if (!_outer._unsubscribed && !(_consumer is IGenericTopicSubscriber))
				{
					_outer._listener.ConsumerUnsubscribed(_consumer);
				}

				_outer.CloseComplete();
			}
		}

        private void CloseComplete()
        {
            // Throws if the state is not CLOSING, e.g. when CloseComplete runs a second time after
            // the consumer is already CLOSED.
            if (_consumerState.TransitionIf(ConsumerState.CLOSING, ConsumerState.CLOSED))
            {
                _listener.ConsumerClosed(this);
            }
            else
            {
                throw new System.InvalidOperationException("Message Consumer not closing");
            }
        }

        public IMessageListener MessageListener
        {
            get
            {
                return _messageListener;
            }
            set
            {
                this._messageListener = value;
                // messages already queued go to the new listener, recovered ones first
                IGenericMessage queued;
                // Setting null only stores it. Setting a listener drains the recovered queue, then
                // the normal queue, through processMessageInternal, which schedules each message
                // for delivery under the semaphore; if the consumer has already left STARTED, the
                // drained messages are discarded.
                while (value != null && (queued = _recoveredMessageQueue.ReceiveNoWait()) != null)
                    processMessageInternal(queued, true);
                while (value != null && (queued = _messageQueue.ReceiveNoWait()) != null)
                    processMessageInternal(queued, false);
            }
        }

        public string MessageSelector
        {
            get
            {
                return _messageSelector;
            }
        }

        public IMessage Receive()
        {
            // Synchronous receives and a listener exclude each other: with a listener set, new
            // messages go to OnMessage rather than to the queues.
            if (_messageListener != null)
            {
                throw new System.InvalidOperationException("Cannot deliver messages via receive when consumer has message listener");
            }

            // A temporary destination that is no longer valid throws before any wait begins.
            CheckDestinationValid();

            // The callback fills the future with the message or a JMSException, and Await hands
            // that result back to this thread.
            GenericFuture<IGenericMessage> messageFuture = new GenericFuture<IGenericMessage>();
            _messageSemaphore.Synchronize(new ReceiveListener(this, messageFuture));
            return messageFuture.Await();
        }

		internal class ReceiveListener : IGenericSemaphoreListener
		{
			private GenericMessageConsumerImpl _outer;
			private GenericFuture<IGenericMessage> _messageFuture;
			public ReceiveListener(GenericMessageConsumerImpl outer, GenericFuture<IGenericMessage> messageFuture)
			{
				_outer = outer;
				_messageFuture = messageFuture;
			}

			public void WhenAcquired(IGenericSemaphore semaphore)
			{
				try
				{
					// -1 asks for an unbounded wait, the same value ReceiveTimeoutListener uses
					// for a timeout of 0.
					IGenericMessage message = _outer.RetrieveFromQueue(-1);
					if (message != null)
					{
						// Consumption is reported before the future is set, so the listener hears
						// of the message before Receive returns it.
						_outer.ProcessMessageConsumed(message); // remove the message from the messageToConsume list
					}
					// A null result skips the consumed notification and is returned to the caller
					// as is.
					_messageFuture.Value = message;
				}
				catch (JMSException jmsE)
				{
					// Only JMSException is routed into the future; any other exception escapes
					// WhenAcquired.
					_messageFuture.ThrowException(jmsE);
				}
			}
		}

        public IMessage ReceiveNoWait()
        {
            if (_messageListener != null)
                throw new System.InvalidOperationException("Cannot deliver messages via receive when consumer has message listener");

            CheckDestinationValid();
            GenericFuture<IGenericMessage> messageFuture = new GenericFuture<IGenericMessage>();
            _messageSemaphore.Synchronize(new ReceiveNoWaitListener(this, messageFuture));
            return messageFuture.Await();
        }

		internal class ReceiveNoWaitListener : IGenericSemaphoreListener
		{
			private GenericMessageConsumerImpl _outer;
			private GenericFuture<IGenericMessage> _messageFuture;
			public ReceiveNoWaitListener(GenericMessageConsumerImpl outer, GenericFuture<IGenericMessage> messageFuture)
			{
				_outer = outer;
				_messageFuture = messageFuture;
			}

			public void WhenAcquired(IGenericSemaphore semaphore)
			{
				try
				{
					// 0 asks the queue not to wait.
					IGenericMessage message = _outer.RetrieveFromQueue(0);
					if (message != null)
					{
						_outer.ProcessMessageConsumed(message); // remove the message from the messageToConsume list
					}
					_messageFuture.Value = message;
				}
				catch (JMSException jmsE)
				{
					_messageFuture.ThrowException(jmsE);
				}
			}
		}

        public IMessage Receive(long timeout)
        {
            if (_messageListener != null)
            {
                throw new System.InvalidOperationException("Cannot deliver messages via receive when consumer has message listener");
            }

            CheckDestinationValid();

            GenericFuture<IGenericMessage> messageFuture = new GenericFuture<IGenericMessage>();
            _messageSemaphore.Synchronize(new ReceiveTimeoutListener(this, timeout, messageFuture));
            return messageFuture.Await();
        }

		internal class ReceiveTimeoutListener : IGenericSemaphoreListener
		{
			private GenericMessageConsumerImpl _outer;
			private long _timeout;
			private GenericFuture<IGenericMessage> _messageFuture;
			public ReceiveTimeoutListener(GenericMessageConsumerImpl outer, long timeout, GenericFuture<IGenericMessage> messageFuture)
			{
				_outer = outer;
				_timeout = timeout;
				_messageFuture = messageFuture;
			}

			public void WhenAcquired(IGenericSemaphore semaphore)
			{
				try
				{
					// JMS reads a timeout of 0 as no timeout at all.
					IGenericMessage message = _outer.RetrieveFromQueue(_timeout == 0 ? -1 : _timeout);
					if (message != null)
					{
						_outer.ProcessMessageConsumed(message); // remove the message from the messageToConsume list
					}
					_messageFuture.Value = message;
				}
				catch (JMSException jmsE)
				{
					_messageFuture.ThrowException(jmsE);
				}
			}
		}

        /// <summary>
        /// The recovered queue is checked once: if it is empty, the call waits only on the normal
        /// queue, so a recovered message arriving during that wait is taken by a later call.
        /// </summary>
        private IGenericMessage RetrieveFromQueue(long timeout)
        {
            if (!_recoveredMessageQueue.IsEmpty())
            {
                return _recoveredMessageQueue.Receive(timeout);
            }
            else
            {
                return _messageQueue.Receive(timeout);
            }
        }

        public void ProcessMessage(IGenericMessage message)
        {
            // New messages go to the normal queue or to the listener; ProcessRecoveredMessage
            // routes the same way but to the recovered queue.
            processMessageInternal(message, false);
        }

        public void ProcessRecoveredMessage(IGenericMessage message)
        {
            processMessageInternal(message, true);
        }

        private void processMessageInternal(IGenericMessage message, bool isRecovered)
        {
            // Outside STARTED the message is dropped without notifying anyone.
            if (_consumerState.State == ConsumerState.STARTED)
            {
                if (_messageListener != null)
                {
                    // With a listener, delivery happens later in MessageDeliveryListener; without
                    // one, the message waits in a queue for Receive.
                    _messageSemaphore.Synchronize(new MessageDeliveryListener(this, message, isRecovered));
                }
                else
                {
                    addToQueue(message, isRecovered);
                }
            }
        }

		internal class MessageDeliveryListener : IGenericSemaphoreListener
		{
			private GenericMessageConsumerImpl _outer;
			private IGenericMessage _message;
			private bool _recovered;
			public MessageDeliveryListener(GenericMessageConsumerImpl outer, IGenericMessage message, bool isRecovered)
			{
				_outer = outer;
				_message = message;
				_recovered = isRecovered;
			}

			public void WhenAcquired(IGenericSemaphore semaphore)
			{
				// The listener is checked again because it may have been cleared before the
				// semaphore was acquired; the message then goes to a queue instead of being lost.
				if (_outer._messageListener != null)
				{
					// The message is marked as being consumed only for the length of OnMessage, and
					// is reported consumed even when OnMessage throws.
					_outer._messagesbeingConsumed.Add(_message);
					try
					{
						_outer._messageListener.OnMessage(_message);
					}
					finally
					{
						_outer.ProcessMessageConsumed(_message);
					}
				}
				else
				{
					_outer.addToQueue(_message, _recovered);
				}
			}
		}

        /// <summary>
        /// isRecovered picks the queue, keeping recovered messages ahead of normal ones for
        /// RetrieveFromQueue.
        /// </summary>
        private void addToQueue(IGenericMessage message, bool isRecovered)
        {
            if (isRecovered)
            {
                _recoveredMessageQueue.Add(message);
            }
            else
            {
                _messageQueue.Add(message);
            }
        }

        /// <summary>
        /// Removal comes before the listener call, so IsMessageBeingConsumed is already false when
        /// MessageConsumed runs.
        /// </summary>
        private void ProcessMessageConsumed(IGenericMessage message)
        {
            _messagesbeingConsumed.Remove(message);
            _listener.MessageConsumed(message);
        }

        public bool IsMessageBeingConsumed(IGenericMessage message)
        {
            return _messagesbeingConsumed.Contains(message);
        }

        public IGenericDestination Destination
        {
            get
            {
                return _destination;
            }
        }

        public bool NoLocal
        {
            get
            {
                return _noLocal;
            }
        }

        public virtual bool IsDurable()
        {
            return false;
        }

        public virtual string DurableSubscriberName
        {
            get
            {
                return null;
            }
        }

        public int AcknowledgeMode
        {
            get
            {
                return _acknowledgementMode;
            }
            set
            {
                _acknowledgementMode = value;
            }
        }

        public IGenericMessageProcessor MessageProcessor
        {
            get
            {
                return _messageProcessor;
            }
            set
            {
                _messageProcessor = value;
            }
        }

        public IExceptionListener ExceptionListener
        {
            get
            {
                return _exceptionListener;
            }
            set
            {
                _exceptionListener = value;
            }
        }

        /// <summary>
        /// Only temporary destinations are checked; any other destination always passes.
        /// </summary>
        private void CheckDestinationValid()
        {
            IGenericTemporaryDestination temporaryDestination = _destination as IGenericTemporaryDestination;
            if (temporaryDestination != null && !temporaryDestination.IsValid())
            {
                throw new JMSException("Temporary Destination - " + temporaryDestination.Name + " is invalid. It must have been created before the connection got dropped/interrupted. Please re-create the temporary destination.");
            }
        }
    }
}
