/*
 * Declares the contracts between the STOMP layers: message and destination types, an incoming
 * chain of IGenericMessageProcessor links that each pass events to the next, and an outgoing
 * IGenericMessageProcessorListener whose calls become frames. StompHandlerImpl sits at the head of
 * the chain. Setting its NextProcessor sets that processor's Listener back to the handler, so
 * requests from further down return through it. Sessions and the start/stop handler are links of
 * the same chain. The public channel interfaces carry raw ByteBuffers to and from the transport.
 */
using Norvalin.HTML5;

namespace Norvalin.JMS.Stomp
{
    // ------------------------------------------------------------ messages and destinations

    internal interface IGenericBaseMessage
    {
        /// <summary>
        /// Doubles as the receipt header of outgoing frames. For an acknowledgement receipt it
        /// holds the whole "ACK:subscription;message-id" string.
        /// </summary>
        string ReceiptID { get; set; }
        /// <summary>
        /// Filled from the subscription header of a MESSAGE frame and returned in the subscription
        /// header of its ACK.
        /// </summary>
        string SubscriptionID { get; set; }
        IGenericBaseMessage Clone();
    }

    internal interface IGenericReceipt : IGenericBaseMessage
    {
    }

    internal interface IGenericMessage : IGenericBaseMessage, IMessage
    {
        /// <summary>
        /// When true, MessageSent leaves out the message-id header.
        /// </summary>
        bool DisableMessageID { get; set; }
        bool Writable { set; }
        /// <summary>
        /// Sent as the transaction header on SEND and ACK frames when it is not null.
        /// </summary>
        string TransactionID { get; set; }
        /// <summary>
        /// Carried across unchanged between a message and its frame, in both directions.
        /// </summary>
        StompPropertiesContent PropertiesContent { get; set; }
        IGenericAcknowledgementListener AcknowledgementListener { set; }
        /// <summary>
        /// The bytes that become the body of a SEND frame; the text implementation returns an empty
        /// array rather than null.
        /// </summary>
        byte[] BodyAsBytes { get; }
    }

    internal interface IGenericBytesMessage : IGenericMessage, IBytesMessage
    {
    }

    internal interface IGenericMapMessage : IGenericMessage, IMapMessage
    {
    }

    internal interface IGenericTextMessage : IGenericMessage, ITextMessage
    {
    }

    internal interface IGenericDestination : IDestination
    {
        string Name { get; }
    }

    internal interface IGenericQueue : IGenericDestination, IQueue
    {
    }

    internal interface IGenericTemporaryDestination : IGenericDestination
    {
        bool IsValid();
        void Delete();
    }

    internal interface IGenericTemporaryQueue : IGenericQueue, ITemporaryQueue, IGenericTemporaryDestination
    {
        /// <summary>
        /// Redeclared with new so that a call through this interface is not ambiguous between the
        /// Delete of ITemporaryQueue and the Delete of IGenericTemporaryDestination.
        /// </summary>
        new void Delete();
    }

    // ------------------------------------------------------------ the processing chain

    internal interface IGenericAcknowledgementListener
    {
        /// <summary>
        /// StompHandlerImpl answers this with an ACK frame carrying the message's id and
        /// subscription, plus any transaction and receipt.
        /// </summary>
        void MessageAcknowledged(IGenericMessage message);
    }

    /// <summary>
    /// A link of the incoming chain: each event goes on to the next processor.
    /// </summary>
    internal interface IGenericMessageProcessor
    {
        void ProcessOpen();
        void ProcessClose();
        void ProcessStart();
        void ProcessStop();
        void ProcessConnected(GenericConnected connected);
        void ProcessDisconnected(GenericDisconnected disconnected);
        void ProcessMessage(IGenericMessage message);
        void ProcessReceipt(IGenericReceipt receipt);
        IExceptionListener ExceptionListener { set; }
        /// <summary>
        /// On StompHandlerImpl, setting this also sets the new processor's Listener to the handler.
        /// </summary>
        IGenericMessageProcessor NextProcessor { set; }
        /// <summary>
        /// GenericStartStopHandlerImpl keeps this value and passes it on to its own next processor,
        /// so the whole chain shares one outgoing path.
        /// </summary>
        IGenericMessageProcessorListener Listener { set; }
    }

    /// <summary>
    /// The outgoing path: each call asks for a frame to be sent.
    /// </summary>
    internal interface IGenericMessageProcessorListener : IGenericAcknowledgementListener, IGenericTransactionListener
    {
        void LoginSent(string username, string password);
        void DestinationCreated(GenericCreation creation, string receiptID);
        void DestinationDeleted(GenericDeletion deletion, string receiptID);
        /// <summary>
        /// Every subscription is sent with ack set to client, so delivered messages are confirmed
        /// through MessageAcknowledged.
        /// </summary>
        void Subscribed(GenericSubscription subscription);
        void Unsubscribed(GenericSubscription subscription, string receiptID, bool stopped);
        /// <summary>
        /// Sent as an UNSUBSCRIBE frame keyed by the durable subscriber name rather than by a
        /// subscription id.
        /// </summary>
        void SubscriberDeleted(GenericSubscriberDeletion deletion, string receiptID, bool stopped);
        void MessageSent(IGenericMessage message);
    }

    internal interface IGenericSemaphore
    {
        bool Acquire();
        bool Acquire(IGenericSemaphoreListener listener);
        void Release();
        bool IsLocked();
        void Synchronize(IGenericSemaphoreListener listener);
    }

    internal interface IGenericSemaphoreListener
    {
        void WhenAcquired(IGenericSemaphore semaphore);
    }

    internal interface IGenericMessageQueue
    {
        void Close();
        void Add(IGenericMessage message);
        IGenericMessage Receive();
        IGenericMessage ReceiveNoWait();
        IGenericMessage Receive(long timeout);
        bool IsEmpty();
        void Clear();
    }

    internal interface IGenericMessageQueueFactory
    {
        IGenericMessageQueue CreateMessageQueue();
    }

    // ------------------------------------------------------------ consumers, producers, sessions

    internal interface IGenericMessageConsumer : IMessageConsumer
    {
        void Init();
        void ProcessMessage(IGenericMessage message);
        void ProcessRecoveredMessage(IGenericMessage message);
        bool IsMessageBeingConsumed(IGenericMessage message);
        IGenericDestination Destination { get; }
        /// <summary>
        /// When true, the SUBSCRIBE frame gets a no-local header set to true.
        /// </summary>
        bool NoLocal { get; }
        /// <summary>
        /// Sent as durable-subscriber-name on SUBSCRIBE when it is not null.
        /// </summary>
        string DurableSubscriberName { get; }
        int AcknowledgeMode { get; set; }
        IGenericMessageProcessor MessageProcessor { get; set; }
        IExceptionListener ExceptionListener { get; set; }
    }

    internal interface IGenericTopicSubscriber : IGenericMessageConsumer, ITopicSubscriber
    {
    }

    internal interface IGenericMessageConsumerListener
    {
        void ConsumerCreated(IGenericMessageConsumer consumer);
        void ConsumerSubscribed(IGenericMessageConsumer consumer);
        void ConsumerUnsubscribed(IGenericMessageConsumer consumer);
        void ConsumerClosed(IGenericMessageConsumer consumer);
        void MessageConsumed(IGenericMessage message);
    }

    internal interface IGenericMessageProducer : IMessageProducer
    {
        void SendComplete();
        /// <summary>
        /// A caller that gives no reason gets "Send aborted".
        /// </summary>
        void SendFailed(string message = "Send aborted");
    }

    internal interface IGenericMessageProducerListener
    {
        void ProducerCreated(IGenericMessageProducer producer);
        void ProducerClosed(IGenericMessageProducer producer);
        void MessageSent(IGenericMessageProducer producer, IGenericMessage message);
    }

    /// <summary>
    /// A session is also a link of the chain: the concentrator hands it connection events and
    /// receipts, and gives it the outgoing listener.
    /// </summary>
    internal interface IGenericSession : ISession, IGenericMessageProcessor
    {
        IGenericSessionListener SessionListener { set; }
        void Init();
        bool IsTransacted();
        void ConnectionDropped();
        void ConnectionInterrupted();
        void RemoveSubscriptionsForTemporaryDestination();
        void FaultPendingAcknowledgements();
    }

    internal interface IGenericSessionFactory
    {
        IGenericSession CreateSession(bool transacted, int acknowledgeMode);
    }

    internal interface IGenericSessionListener
    {
        void SessionCreated(IGenericSession session);
        void SessionClosed(IGenericSession session);
    }

    internal interface IGenericStartStopHandler : IGenericMessageProcessor
    {
        /// <summary>
        /// In GenericStartStopHandlerImpl this starts true. While it is true, incoming messages are
        /// held rather than passed on, and they go out in one batch on start.
        /// </summary>
        bool IsStopped();
        /// <summary>
        /// GenericStartStopHandlerImpl calls it after start or stop has taken effect, outside its
        /// lock.
        /// </summary>
        IGenericStartStopListener StartStopListener { set; }
    }

    internal interface IGenericStartStopListener
    {
        void OnStart();
        void OnStop();
    }

    internal interface IGenericConcentrator : IGenericMessageProcessor
    {
        void AddSession(IGenericSession session);
        void RemoveSession(IGenericSession session);
        void RemoveSubscriptionsForTemporaryDestination();
        void FaultPendingAcknowledgements();
    }

    internal interface IGenericConcentratorFactory
    {
        IGenericConcentrator CreateConcentrator();
    }

    // ------------------------------------------------------------ the channel (public: tests
    // and programs may hand in their own through StompConnectionFactory.ChannelFactory)

    public interface IGenericChannel
    {
        void Connect();
        void Close();
        void Send(ByteBuffer buffer);
    }

    public interface IGenericChannelListener
    {
        void OnOpen();
        void OnMessage(ByteBuffer buffer);
        void OnClose();
    }

    public interface IGenericChannelFactory
    {
        /// <summary>
        /// The listener is bound when the channel is created; IGenericChannel has no way to set it
        /// later.
        /// </summary>
        IGenericChannel CreateChannel(IGenericChannelListener listener);
    }
}
