/*
 * Implements a JMS session over STOMP. It builds messages, producers, consumers and temporary
 * destinations, and sends each request through the inherited _listener. When the gateway confirms
 * a request, the caller blocks on a future keyed by receipt ID until ProcessReceipt fulfils or
 * fails it. Incoming messages are routed by subscription ID through each subscription's processor
 * chain to a ConsumerProcessor, which makes this session their acknowledgement listener. Consumed
 * messages are acknowledged at once in AUTO and DUPS_OK modes; otherwise they wait in
 * _unacknowledged for Acknowledge, Commit, Recover or Rollback. Connection events fail pending
 * receipts, invalidate temporary destinations and resubscribe after a drop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// A JMS session: makes the messages, producers, consumers and temporary destinations, keeps
    /// one STOMP subscription per consumer, acknowledges by its mode, and runs the transaction of
    /// a transacted session. Requests that the gateway confirms wait for their RECEIPT.
    /// </summary>
    internal class GenericSessionImpl : GenericMessageProcessorAdapter, IGenericSession, IGenericMessageProducerListener,
        IGenericMessageConsumerListener, IGenericAcknowledgementListener, IGenericTemporaryQueueListener, IGenericTemporaryTopicListener
    {
        internal static readonly IGenericSessionFactory FACTORY = new GenericSessionFactory();

        /// <summary>
        /// Static and incremented with Interlocked, so receipt, transaction and
        /// temporary-destination IDs stay unique across all sessions of the process.
        /// </summary>
        private static int _nextID;

        private readonly bool _transacted;
        private readonly int _acknowledgeMode;
        private IGenericSessionListener _sessionListener;
        private IExceptionListener _exceptionListener;
        private readonly IGenericSemaphore _messageSemaphore = new GenericSemaphoreImpl();
        private readonly Dictionary<string, GenericSubscription> _subscriptions = new Dictionary<string, GenericSubscription>();
        private readonly Dictionary<string, GenericVoidFuture> _receipts = new Dictionary<string, GenericVoidFuture>();
        private readonly List<IGenericMessageConsumer> _consumers = new List<IGenericMessageConsumer>();
        private readonly List<IGenericMessageProducer> _producers = new List<IGenericMessageProducer>();
        private readonly List<IGenericTemporaryDestination> _temporaryDestinations = new List<IGenericTemporaryDestination>();
        // Consumed and not yet acknowledged (client modes) or committed (transacted), in order.
        private readonly List<IGenericMessage> _unacknowledged = new List<IGenericMessage>();
        private string _transactionID;
        private bool _closed;
        // Set when the socket dropped: the gateway then forgets the subscriptions.
        private volatile bool _dropped;

        private class GenericSessionFactory : IGenericSessionFactory
        {
            public IGenericSession CreateSession(bool transacted, int acknowledgeMode)
            {
                return new GenericSessionImpl(transacted, acknowledgeMode);
            }
        }

        internal GenericSessionImpl(bool transacted, int acknowledgeMode)
        {
            _transacted = transacted;
            // A transacted session ignores the requested mode. Its consumers get
            // SESSION_TRANSACTED, and MessageConsumed then keeps every message for Commit.
            _acknowledgeMode = transacted ? ISession_Fields.SESSION_TRANSACTED : acknowledgeMode;
        }

        private static string NextID(string prefix)
        {
            return prefix + Interlocked.Increment(ref _nextID);
        }

        public IGenericSessionListener SessionListener
        {
            set { _sessionListener = value; }
        }

        /// <summary>
        /// The listener is also kept here to hand to consumers and redelivery handlers made later.
        /// Those made earlier keep the listener they were given.
        /// </summary>
        public override IExceptionListener ExceptionListener
        {
            set
            {
                base.ExceptionListener = value;
                _exceptionListener = value;
            }
        }

        /// <summary>
        /// SessionListener must be set before Init.
        /// </summary>
        public void Init()
        {
            _sessionListener.SessionCreated(this);
        }

        public bool IsTransacted()
        {
            return _transacted;
        }

        public bool Transacted
        {
            get { return _transacted; }
        }

        public int AcknowledgeMode
        {
            get { return _acknowledgeMode; }
        }

        private void CheckOpen()
        {
            if (_closed)
            {
                throw new IllegalStateException("Session is closed");
            }
        }

        // ------------------------------------------------------------ factories

        public ITextMessage CreateTextMessage()
        {
            CheckOpen();
            // The text overload goes through this method, so it checks for a closed session too.
            return new GenericTextMessageImpl(null);
        }

        public ITextMessage CreateTextMessage(string text)
        {
            ITextMessage message = CreateTextMessage();
            message.Text = text;
            return message;
        }

        public IBytesMessage CreateBytesMessage()
        {
            CheckOpen();
            return new GenericBytesMessageImpl();
        }

        public IMapMessage CreateMapMessage()
        {
            CheckOpen();
            return new GenericMapMessageImpl(null);
        }

        /// <summary>
        /// Queue and topic objects are plain names, made even after Close.
        /// </summary>
        public IQueue CreateQueue(string queueName)
        {
            return new GenericQueueImpl(queueName);
        }

        public ITopic CreateTopic(string topicName)
        {
            return new GenericTopicImpl(topicName);
        }

        public IMessageProducer CreateProducer(IDestination destination)
        {
            CheckOpen();
            // The cast means only this library's destination types are accepted.
            return new GenericMessageProducerImpl((IGenericDestination)destination, this);
        }

        public IMessageConsumer CreateConsumer(IDestination destination)
        {
            return CreateConsumer(destination, null, false);
        }

        public IMessageConsumer CreateConsumer(IDestination destination, string messageSelector)
        {
            return CreateConsumer(destination, messageSelector, false);
        }

        public IMessageConsumer CreateConsumer(IDestination destination, string messageSelector, bool noLocal)
        {
            CheckOpen();
            GenericMessageConsumerImpl consumer = new GenericMessageConsumerImpl((IGenericDestination)destination, messageSelector, noLocal,
                _acknowledgeMode, this, GenericMessageConsumerImpl.DEFAULT_MESSAGE_QUEUE_FACTORY, _messageSemaphore);
            consumer.Init();
            return consumer;
        }

        public ITopicSubscriber CreateDurableSubscriber(ITopic topic, string name)
        {
            return CreateDurableSubscriber(topic, name, null, false);
        }

        public ITopicSubscriber CreateDurableSubscriber(ITopic topic, string name, string messageSelector, bool noLocal)
        {
            CheckOpen();
            GenericDurableSubscriberImpl subscriber = new GenericDurableSubscriberImpl((IGenericTopic)topic, name, messageSelector, noLocal,
                _acknowledgeMode, this, GenericMessageConsumerImpl.DEFAULT_MESSAGE_QUEUE_FACTORY, _messageSemaphore);
            subscriber.Init();
            return subscriber;
        }

        public ITemporaryQueue CreateTemporaryQueue()
        {
            CheckOpen();
            // The name is "tq-", a 32-digit hex GUID, "-" and the shared counter, for example
            // "tq-<hex>-7", which goes on the wire as /temp-queue/tq-<hex>-7.
            return (ITemporaryQueue)Create(new GenericTemporaryQueueImpl(NextID("tq-" + Guid.NewGuid().ToString("N") + "-"), this));
        }

        public ITemporaryTopic CreateTemporaryTopic()
        {
            CheckOpen();
            return (ITemporaryTopic)Create(new GenericTemporaryTopicImpl(NextID("tt-" + Guid.NewGuid().ToString("N") + "-"), this));
        }

        /// <summary>
        /// Sends CREATE and returns once the gateway confirms it.
        /// </summary>
        private IGenericTemporaryDestination Create(IGenericTemporaryDestination destination)
        {
            // The future is registered before CREATE is sent, so a RECEIPT that arrives at once on
            // the socket thread finds it. If registration came after the send, ProcessReceipt
            // would miss it and the caller would wait forever.
            string receiptID = ExpectReceipt();
            _listener.DestinationCreated(new GenericCreation(destination), receiptID);
            AwaitReceipt(receiptID);
            // The destination is tracked only after confirmation. A refused CREATE throws from
            // AwaitReceipt and leaves nothing to invalidate later.
            _temporaryDestinations.Add(destination);
            return destination;
        }

        /// <summary>
        /// Creation is handled in Create, so these callbacks do nothing.
        /// </summary>
        public void TemporaryQueueCreated(IGenericTemporaryQueue temporaryQueue)
        {
        }

        public void TemporaryQueueDeleted(IGenericTemporaryQueue temporaryQueue)
        {
            DeleteTemporaryDestination(temporaryQueue);
        }

        public void TemporaryTopicCreated(IGenericTemporaryTopic temporaryTopic)
        {
        }

        public void TemporaryTopicDeleted(IGenericTemporaryTopic temporaryTopic)
        {
            DeleteTemporaryDestination(temporaryTopic);
        }

        private void DeleteTemporaryDestination(IGenericTemporaryDestination destination)
        {
            // The destination is untracked and invalidated before DELETE is sent, so it reads
            // invalid even if the gateway refuses the deletion.
            _temporaryDestinations.Remove(destination);
            Invalidate(destination);
            string receiptID = ExpectReceipt();
            _listener.DestinationDeleted(new GenericDeletion(destination), receiptID);
            AwaitReceipt(receiptID);
        }

        private static void Invalidate(IGenericTemporaryDestination destination)
        {
            // Anything that is not the queue implementation is cast to the topic implementation.
            if (destination is GenericTemporaryQueueImpl)
            {
                ((GenericTemporaryQueueImpl)destination)._valid = false;
            }
            else
            {
                ((GenericTemporaryTopicImpl)destination)._valid = false;
            }
        }

        public void Unsubscribe(string name)
        {
            CheckOpen();
            string receiptID = ExpectReceipt();
            _listener.SubscriberDeleted(new GenericSubscriberDeletion(name), receiptID, false);
            AwaitReceipt(receiptID);
        }

        // ------------------------------------------------------------ receipts

        private string ExpectReceipt()
        {
            // IDs look like "receipt-12".
            string receiptID = NextID("receipt-");
            lock (_receipts)
            {
                _receipts[receiptID] = new GenericVoidFuture();
            }
            return receiptID;
        }

        private void AwaitReceipt(string receiptID)
        {
            GenericVoidFuture future;
            lock (_receipts)
            {
                // The indexer requires that ExpectReceipt registered this ID.
                future = _receipts[receiptID];
            }
            try
            {
                // There is no timeout; the wait ends on the gateway's receipt or when
                // FailPendingReceipts fails the future. The finally block removes the entry in
                // both cases.
                future.Await();
            }
            finally
            {
                lock (_receipts)
                {
                    _receipts.Remove(receiptID);
                }
            }
        }

        public override void ProcessReceipt(IGenericReceipt receipt)
        {
            GenericSubscription subscription;
            // Acknowledgement receipts belong to a subscription's chain. Those for a subscription
            // no longer in the map are dropped.
            if (receipt is GenericAckReceipt)
            {
                if (TryGetSubscription(receipt.SubscriptionID, out subscription))
                {
                    subscription._processor.ProcessReceipt(receipt);
                }
                return;
            }
            GenericVoidFuture future;
            lock (_receipts)
            {
                // An ID with no future, such as one already removed, is ignored.
                _receipts.TryGetValue(receipt.ReceiptID, out future);
            }
            string error = ((GenericReceiptImpl)receipt)._errorMessage;
            // A receipt carrying an error message fails the waiting request with that text, and a
            // plain receipt releases it.
            if (future != null && error != null)
            {
                future.ThrowException(new JMSException(error));
            }
            else if (future != null)
            {
                future.Fulfill();
            }
        }

        /// <summary>
        /// Requests still waiting for a receipt fail when the connection goes.
        /// </summary>
        private void FailPendingReceipts(string reason)
        {
            List<GenericVoidFuture> pending;
            lock (_receipts)
            {
                // The futures are copied under the lock and failed outside it, because the
                // released threads lock _receipts in their finally blocks.
                pending = new List<GenericVoidFuture>(_receipts.Values);
            }
            foreach (GenericVoidFuture future in pending)
            {
                future.ThrowException(new JMSException(reason));
            }
        }

        // ------------------------------------------------------------ sending

        public void ProducerCreated(IGenericMessageProducer producer)
        {
            _producers.Add(producer);
        }

        public void ProducerClosed(IGenericMessageProducer producer)
        {
            _producers.Remove(producer);
        }

        public void MessageSent(IGenericMessageProducer producer, IGenericMessage message)
        {
            if (!message.DisableMessageID)
            {
                // IDs are "ID:" followed by 32 hex digits.
                message.JMSMessageID = "ID:" + Guid.NewGuid().ToString("N");
            }
            // In a transacted session the first send opens the transaction with BEGIN; otherwise
            // any earlier transaction ID on the message is cleared.
            message.TransactionID = _transacted ? Transaction() : null;
            string receiptID = ExpectReceipt();
            message.ReceiptID = receiptID;
            try
            {
                // Only JMSException is turned into SendFailed, which includes a refused receipt or
                // one failed by a drop or close. SendComplete runs only after the receipt arrived.
                _listener.MessageSent(message);
                AwaitReceipt(receiptID);
            }
            catch (JMSException e)
            {
                producer.SendFailed(e.Message);
                return;
            }
            producer.SendComplete();
        }

        /// <summary>
        /// The transaction under way, begun at the first send or receive.
        /// </summary>
        private string Transaction()
        {
            // The lock makes concurrent first sends and receives share one BEGIN. Commit and
            // Rollback clear the ID under the same lock.
            lock (this)
            {
                if (_transactionID == null)
                {
                    _transactionID = NextID("tx-");
                    _listener.BeginSent(_transactionID);
                }
                return _transactionID;
            }
        }

        // ------------------------------------------------------------ consuming

        public void ConsumerCreated(IGenericMessageConsumer consumer)
        {
            // This processor is the last link of the chain that ConsumerSubscribed builds for the
            // consumer.
            consumer.MessageProcessor = new ConsumerProcessor(this, consumer);
            consumer.ExceptionListener = _exceptionListener;
            lock (_consumers)
            {
                _consumers.Add(consumer);
            }
        }

        /// <summary>
        /// Subscribes for the consumer and returns once the gateway has the subscription.
        /// </summary>
        public void ConsumerSubscribed(IGenericMessageConsumer consumer)
        {
            GenericSubscription subscription = new GenericSubscription(consumer);
            // Queue destinations get the queue handler. Topics, durable subscribers included, get
            // the base handler.
            GenericSubscriptionHandler handler = consumer.Destination is IGenericQueue
                ? new GenericQueueSubscriptionHandler(subscription) : new GenericSubscriptionHandler(subscription);
            handler.ConsumerSubscribed(consumer);
            handler.Listener = _listener;
            // Incoming messages reach the redelivery handler first, and it passes them on to the
            // subscription handler.
            GenericRedeliveryHandler redelivery = new GenericGuaranteedRedeliveryHandler(subscription);
            redelivery.NextProcessor = handler;
            redelivery.Listener = _listener;
            redelivery.ExceptionListener = _exceptionListener;
            subscription._processor = redelivery;
            // The receipt and the map entry exist before SUBSCRIBE goes out, so an early receipt
            // or message for this subscription finds both.
            subscription._receiptID = ExpectReceipt();
            lock (_subscriptions)
            {
                _subscriptions[subscription.SubscriptionID] = subscription;
            }
            try
            {
                _listener.Subscribed(subscription);
                AwaitReceipt(subscription._receiptID);
            }
            catch (JMSException)
            {
                // A refused subscription is not made again after a reconnect.
                lock (_subscriptions)
                {
                    _subscriptions.Remove(subscription.SubscriptionID);
                }
                throw;
            }
        }

        public void ConsumerUnsubscribed(IGenericMessageConsumer consumer)
        {
            GenericSubscription subscription = null;
            lock (_subscriptions)
            {
                // The map is keyed by subscription ID, so the consumer's entry is found by a
                // linear scan on identity.
                foreach (GenericSubscription candidate in _subscriptions.Values)
                {
                    if (candidate._consumer == consumer)
                    {
                        subscription = candidate;
                    }
                }
                if (subscription == null)
                {
                    return;
                }
                // The entry is removed before UNSUBSCRIBE is sent, so messages still in flight are
                // dropped by ProcessMessage.
                _subscriptions.Remove(subscription.SubscriptionID);
            }
            string receiptID = ExpectReceipt();
            try
            {
                // Any other JMSException propagates, with the entry already gone.
                _listener.Unsubscribed(subscription, receiptID, false);
                AwaitReceipt(receiptID);
            }
            catch (NotConnectedException)
            {
                // Not connected, the gateway holds none of the connection's subscriptions.
            }
        }

        /// <summary>
        /// A topic subscriber is not unsubscribed by its Close, so its subscription ends here; a
        /// durable one is kept by the gateway until Unsubscribe.
        /// </summary>
        public void ConsumerClosed(IGenericMessageConsumer consumer)
        {
            // Unsubscribing comes first, while the consumer is still listed.
            ConsumerUnsubscribed(consumer);
            lock (_consumers)
            {
                _consumers.Remove(consumer);
            }
        }

        private bool TryGetSubscription(string subscriptionID, out GenericSubscription subscription)
        {
            lock (_subscriptions)
            {
                // Dictionary keys cannot be null, so a message without a subscription ID is looked
                // up as the empty string and normally finds nothing.
                return _subscriptions.TryGetValue(subscriptionID ?? "", out subscription);
            }
        }

        public override void ProcessMessage(IGenericMessage message)
        {
            GenericSubscription subscription;
            if (TryGetSubscription(message.SubscriptionID, out subscription))
            {
                // Messages for unknown or closed subscriptions are dropped without notice.
                subscription._processor.ProcessMessage(message);
            }
        }

        /// <summary>
        /// The end of a subscription's chain: the message gets this session as its acknowledgement
        /// listener and goes to the consumer.
        /// </summary>
        private class ConsumerProcessor : GenericMessageProcessorAdapter
        {
            private readonly GenericSessionImpl _session;
            private readonly IGenericMessageConsumer _consumer;

            internal ConsumerProcessor(GenericSessionImpl session, IGenericMessageConsumer consumer)
            {
                _session = session;
                _consumer = consumer;
            }

            public override void ProcessMessage(IGenericMessage message)
            {
                message.AcknowledgementListener = _session;
                _consumer.ProcessMessage(message);
            }
        }

        public void MessageConsumed(IGenericMessage message)
        {
            if (_transacted)
            {
                // Consuming in a transacted session opens the transaction. The session mode is
                // then SESSION_TRANSACTED, so the message falls through to the list for Commit.
                Transaction();
            }
            if (_acknowledgeMode == ISession_Fields.AUTO_ACKNOWLEDGE || _acknowledgeMode == ISession_Fields.DUPS_OK_ACKNOWLEDGE)
            {
                SendAcknowledgement(message);
                return;
            }
            lock (_unacknowledged)
            {
                // In CLIENT mode, after m1, m2 and m3 are consumed, acknowledging m2 sends
                // acknowledgements for all three, in consumption order.
                _unacknowledged.Add(message);
            }
        }

        /// <summary>
        /// Message.Acknowledge: in CLIENT mode every message consumed so far, in
        /// CLIENT_INDIVIDUAL mode this one.
        /// </summary>
        public void MessageAcknowledged(IGenericMessage message)
        {
            List<IGenericMessage> acknowledged = new List<IGenericMessage>();
            lock (_unacknowledged)
            {
                if (_acknowledgeMode == ISession_Fields.CLIENT_ACKNOWLEDGE)
                {
                    acknowledged.AddRange(_unacknowledged);
                    _unacknowledged.Clear();
                }
                else if (_acknowledgeMode == GenericSessionConstants.CLIENT_INDIVIDUAL_ACKNOWLEDGE && _unacknowledged.Remove(message))
                {
                    acknowledged.Add(message);
                }
            }
            // Acknowledgements are sent outside the lock, so consumption on other threads is not
            // held up.
            foreach (IGenericMessage each in acknowledged)
            {
                SendAcknowledgement(each);
            }
        }

        private void SendAcknowledgement(IGenericMessage message)
        {
            GenericSubscription subscription;
            if (TryGetSubscription(message.SubscriptionID, out subscription))
            {
                // The acknowledgement goes through the subscription's chain. It is dropped if the
                // consumer's subscription is gone.
                subscription._processor.MessageAcknowledged(message);
            }
        }

        /// <summary>
        /// Hands the consumed, unacknowledged messages to their consumers again, ahead of new
        /// ones, marked redelivered.
        /// </summary>
        private void Redeliver()
        {
            List<IGenericMessage> messages;
            lock (_unacknowledged)
            {
                // Messages are redelivered in consumption order. Those whose subscription has
                // ended are dropped.
                messages = new List<IGenericMessage>(_unacknowledged);
                _unacknowledged.Clear();
            }
            foreach (IGenericMessage message in messages)
            {
                GenericSubscription subscription;
                if (TryGetSubscription(message.SubscriptionID, out subscription))
                {
                    message.JMSRedelivered = true;
                    subscription._consumer.ProcessRecoveredMessage(message);
                }
            }
        }

        public void Recover()
        {
            CheckOpen();
            if (_transacted)
            {
                throw new IllegalStateException("Recover is not allowed in a transacted session");
            }
            Redeliver();
        }

        // ------------------------------------------------------------ transactions

        public void Commit()
        {
            CheckOpen();
            if (!_transacted)
            {
                throw new IllegalStateException("Session is not transacted");
            }
            string transactionID;
            List<IGenericMessage> received;
            lock (this)
            {
                // The ID is taken and cleared under the lock, so a send racing with Commit opens a
                // new transaction. Null means nothing was sent or consumed since the last commit
                // or rollback.
                transactionID = _transactionID;
                _transactionID = null;
            }
            if (transactionID == null)
            {
                return;
            }
            lock (_unacknowledged)
            {
                received = new List<IGenericMessage>(_unacknowledged);
                _unacknowledged.Clear();
            }
            foreach (IGenericMessage message in received)
            {
                // Acknowledgements carry the transaction ID and are sent before COMMIT, so the
                // gateway applies them with the commit.
                message.TransactionID = transactionID;
                SendAcknowledgement(message);
            }
            string receiptID = ExpectReceipt();
            _listener.CommitSent(transactionID, receiptID);
            // Only the COMMIT waits for a receipt; the acknowledgements before it are not awaited
            // here.
            AwaitReceipt(receiptID);
        }

        public void Rollback()
        {
            CheckOpen();
            if (!_transacted)
            {
                throw new IllegalStateException("Session is not transacted");
            }
            string transactionID;
            lock (this)
            {
                transactionID = _transactionID;
                _transactionID = null;
            }
            // ROLLBACK goes out only for an open transaction. The consumed messages are
            // redelivered either way.
            if (transactionID != null)
            {
                string receiptID = ExpectReceipt();
                _listener.RollbackSent(transactionID, receiptID);
                AwaitReceipt(receiptID);
            }
            Redeliver();
        }

        // ------------------------------------------------------------ closing and connection events

        public void Close()
        {
            if (_closed)
            {
                // Repeat calls return without doing anything.
                return;
            }
            List<IGenericMessageConsumer> consumers;
            lock (_consumers)
            {
                // Copies are iterated because closing a consumer or producer removes it from these
                // lists through ConsumerClosed and ProducerClosed.
                consumers = new List<IGenericMessageConsumer>(_consumers);
            }
            foreach (IGenericMessageConsumer consumer in consumers)
            {
                consumer.Close();
            }
            foreach (IGenericMessageProducer producer in new List<IGenericMessageProducer>(_producers))
            {
                producer.Close();
            }
            // The rollback has to run before _closed is set, because Rollback calls CheckOpen.
            if (_transacted && _transactionID != null)
            {
                Rollback();
            }
            _closed = true;
            _sessionListener.SessionClosed(this);
        }

        public override void ProcessOpen()
        {
        }

        public override void ProcessStart()
        {
        }

        public override void ProcessStop()
        {
        }

        /// <summary>
        /// After a reconnect the subscriptions that the drop left are made again.
        /// </summary>
        public override void ProcessConnected(GenericConnected connected)
        {
            // Subscriptions are made again only after ConnectionDropped. SUBSCRIBE is re-sent
            // without waiting for receipts.
            if (_dropped)
            {
                _dropped = false;
                foreach (GenericSubscription subscription in Subscriptions())
                {
                    _listener.Subscribed(subscription);
                }
            }
        }

        public override void ProcessDisconnected(GenericDisconnected disconnected)
        {
            // Each subscription's chain is told of the disconnect.
            foreach (GenericSubscription subscription in Subscriptions())
            {
                subscription._processor.ProcessDisconnected(disconnected);
            }
        }

        public override void ProcessClose()
        {
            foreach (GenericSubscription subscription in Subscriptions())
            {
                subscription._processor.ProcessClose();
            }
            // After the chains are closed, threads still waiting for receipts are released with a
            // JMSException.
            FailPendingReceipts("Connection closed");
        }

        private List<GenericSubscription> Subscriptions()
        {
            lock (_subscriptions)
            {
                // Callers get a snapshot, so they iterate without holding the lock while calling
                // into processors.
                return new List<GenericSubscription>(_subscriptions.Values);
            }
        }

        public void ConnectionDropped()
        {
            // The field is volatile because ProcessConnected reads it on another thread.
            _dropped = true;
            InvalidateTemporaryDestinations();
            FailPendingReceipts("Connection dropped");
        }

        /// <summary>
        /// Unlike a drop, an interruption leaves pending receipts waiting and does not mark
        /// subscriptions for resubscribing.
        /// </summary>
        public void ConnectionInterrupted()
        {
            InvalidateTemporaryDestinations();
        }

        private void InvalidateTemporaryDestinations()
        {
            foreach (IGenericTemporaryDestination destination in _temporaryDestinations)
            {
                // IsValid on each temporary destination made by this session now returns false.
                Invalidate(destination);
            }
            _temporaryDestinations.Clear();
        }

        public void RemoveSubscriptionsForTemporaryDestination()
        {
            lock (_subscriptions)
            {
                foreach (GenericSubscription subscription in new List<GenericSubscription>(_subscriptions.Values))
                {
                    // These entries are removed without UNSUBSCRIBE. ProcessConnected then does
                    // not resubscribe them, and their messages are dropped.
                    if (subscription.Destination is IGenericTemporaryDestination)
                    {
                        _subscriptions.Remove(subscription.SubscriptionID);
                    }
                }
            }
        }

        public void FaultPendingAcknowledgements()
        {
            foreach (GenericSubscription subscription in Subscriptions())
            {
                // Each subscription's chain handles its own pending acknowledgements.
                subscription._processor.FaultPendingAcknowledgements();
            }
        }
    }

    /// <summary>
    /// A durable topic subscriber: its SUBSCRIBE names the subscription, which outlives it.
    /// </summary>
    internal class GenericDurableSubscriberImpl : GenericMessageConsumerImpl, IGenericTopicSubscriber
    {
        /// <summary>
        /// The subscription name is exposed through the DurableSubscriberName override.
        /// </summary>
        private readonly string _name;

        internal GenericDurableSubscriberImpl(IGenericTopic topic, string name, string messageSelector, bool noLocal, int acknowledgementMode,
            IGenericMessageConsumerListener listener, IGenericMessageQueueFactory messageQueueFactory, IGenericSemaphore messageSemaphore)
            : base(topic, messageSelector, noLocal, acknowledgementMode, listener, messageQueueFactory, messageSemaphore)
        {
            _name = name;
        }

        public override string DurableSubscriberName
        {
            get { return _name; }
        }
    }
}
