/*
 * Describes one STOMP subscription and two message processors for it. GenericSubscription gives
 * each instance an ID drawn from a shared counter and reads its destination from its consumer.
 * GenericSubscriptionHandler passes each message to every consumer it has registered, and
 * GenericRedeliveryHandler holds the subscription. Both forward an acknowledgement to their own
 * listener. The handler's close and disconnect steps do nothing.
 */
using System.Threading;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// One STOMP subscription, made for one consumer: what its SUBSCRIBE carries, and the head of
    /// the chain that its MESSAGE frames go through.
    /// </summary>
    internal class GenericSubscription
    {
        private static int _nextID;

        private readonly string _subscriptionID;
        internal readonly IGenericMessageConsumer _consumer;
        internal string _receiptID;
        internal GenericRedeliveryHandler _processor;

        internal GenericSubscription(IGenericMessageConsumer consumer)
        {
            // Interlocked.Increment keeps IDs distinct across threads; the static counter starts
            // at zero, so the first ID is sub-1, and it stays fixed for the instance's life.
            _subscriptionID = "sub-" + Interlocked.Increment(ref _nextID);
            _consumer = consumer;
        }

        public string SubscriptionID
        {
            get { return _subscriptionID; }
        }

        public IGenericDestination Destination
        {
            // Not stored: each get reads the consumer's current destination.
            get { return _consumer.Destination; }
        }
    }

    /// <summary>
    /// The end of a subscription's chain: hands each message to the consumer of the subscription.
    /// </summary>
    internal class GenericSubscriptionHandler : GenericMessageProcessorAdapter, IGenericAcknowledgementListener
    {
        internal readonly GenericSubscription _subscription;
        internal IKZList<IGenericMessageConsumer> _consumers = new KZArrayList<IGenericMessageConsumer>();

        public GenericSubscriptionHandler(GenericSubscription subscription)
        {
            _subscription = subscription;
        }

        public bool HasConsumers()
        {
            return _consumers.Size() > 0;
        }

        public virtual void ConsumerSubscribed(IGenericMessageConsumer consumer)
        {
            _consumers.Add(consumer);
        }

        public virtual void ConsumerUnsubscribed(IGenericMessageConsumer consumer)
        {
            _consumers.Remove(consumer);
        }

        public override void ProcessMessage(IGenericMessage message)
        {
            // Each consumer gets the same message object through its own MessageProcessor; with no
            // consumers, nothing happens.
            for (int i = 0; i < _consumers.Size(); i++)
            {
                _consumers.Get(i).MessageProcessor.ProcessMessage(message);
            }
        }

        public virtual void MessageAcknowledged(IGenericMessage message)
        {
            // Forwards to the listener set on this processor, so _listener must be set before an
            // acknowledgement arrives.
            _listener.MessageAcknowledged(message);
        }

        /// <summary>
        /// Empty, so a close reaching this handler has no effect here.
        /// </summary>
        public override void ProcessClose()
        {
        }

        public override void ProcessDisconnected(GenericDisconnected disconnected)
        {
        }
    }

    /// <summary>
    /// The head of a subscription's chain, through which its acknowledgements go out.
    /// </summary>
    internal class GenericRedeliveryHandler : GenericMessageProcessorAdapter, IGenericAcknowledgementListener
    {
        internal readonly GenericSubscription _subscription;

        public GenericRedeliveryHandler(GenericSubscription subscription, int maxPendingAcks)
        {
            _subscription = subscription;
        }

        public virtual void MessageAcknowledged(IGenericMessage message)
        {
            _listener.MessageAcknowledged(message);
        }

        public virtual void FaultPendingAcknowledgements()
        {
        }
    }
}
