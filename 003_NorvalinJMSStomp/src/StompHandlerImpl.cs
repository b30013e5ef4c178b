/*
 * Sits between the STOMP wire and the processing chain. ProcessFrame turns CONNECTED,
 * DISCONNECTED, RECEIPT and ERROR frames into direct calls on the next processor. MESSAGE frames
 * become message objects, and a delivery thread started lazily hands them on one at a time. Going
 * the other way, the chain calls the IGenericMessageProcessorListener methods, and each one builds
 * a frame and gives it to the IStompHandlerListener through FrameWritten. NextProcessor, Listener
 * and ExceptionListener must all be set before frames arrive or requests are made, because every
 * path calls them directly.
 */
using System;
using System.Globalization;
using Norvalin.Chai;
using Norvalin.HTML5;
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Turns the gateway's frames into events for the chain (ss, concentrator, sessions) and the
    /// chain's requests into frames. Messages are handed on from a thread of their own, so a
    /// listener that sends and waits for the receipt does not hold up the socket.
    /// </summary>
    internal class StompHandlerImpl : IStompHandler, IGenericMessageProcessorListener
    {
        /// <summary>
        /// A sentinel compared by reference. When a delivery thread takes it from its queue, that
        /// thread ends.
        /// </summary>
        private static readonly IGenericMessage STOP_DELIVERY = new GenericMessageImpl();

        private readonly string _username;
        private readonly string _password;
        private readonly string _clientID;
        private IStompHandlerListener _listener;
        private IGenericMessageProcessor _nextProcessor;
        private IExceptionListener _exceptionListener;
        /// <summary>
        /// Null until the first MESSAGE frame arrives, and null again after ProcessClose; guarded
        /// by the lock on this.
        /// </summary>
        private IBlockingQueue<IGenericMessage> _deliveries;

        public StompHandlerImpl(string username, string password, string clientID, bool ensureOrdered)
        {
            _username = username;
            _password = password;
            _clientID = clientID;
        }

        public string Username
        {
            get { return _username; }
        }

        public string ClientID
        {
            get { return _clientID; }
        }

        public IStompHandlerListener Listener
        {
            set { _listener = value; }
        }

        /// <summary>
        /// The next processor sends its requests back through this handler.
        /// </summary>
        public IGenericMessageProcessor NextProcessor
        {
            set
            {
                _nextProcessor = value;
                // Wires the outgoing path. The processor, and any link it passes the listener on
                // to, sends its requests back into this handler.
                value.Listener = this;
            }
        }

        public IExceptionListener ExceptionListener
        {
            set { _exceptionListener = value; }
        }

        public void ProcessOpen(bool reconnecting)
        {
            // Login, passcode and client-id go out only when set, so a null username sends a
            // CONNECT with no login header. The extensions header is always sent.
            StompFrame frame = new StompFrame(StompFrame.EKind.CONNECT);
            SetHeaderIfPresent(frame, "login", _username);
            SetHeaderIfPresent(frame, "passcode", _password);
            SetHeaderIfPresent(frame, "client-id", _clientID);
            frame.SetHeader("extensions", StompExtension.GetAllExtensionsHeader());
            _listener.FrameWritten(frame);
        }

        public void ProcessClose()
        {
            lock (this)
            {
                // The sentinel ends the thread reading this queue. Clearing the field makes the
                // next MESSAGE start a fresh queue and thread.
                if (_deliveries != null)
                {
                    _deliveries.Put(STOP_DELIVERY);
                    _deliveries = null;
                }
            }
            // Close is passed on outside the lock, so the chain's own close handling never runs
            // while this handler's lock is held.
            _nextProcessor.ProcessClose();
        }

        public void ProcessFrame(StompFrame frame)
        {
            switch (frame.Kind)
            {
                case StompFrame.EKind.CONNECTED:
                    _nextProcessor.ProcessConnected(new GenericConnected());
                    break;
                case StompFrame.EKind.DISCONNECTED:
                    _nextProcessor.ProcessDisconnected(new GenericDisconnected());
                    break;
                case StompFrame.EKind.MESSAGE:
                    Deliver(ToMessage(frame));
                    break;
                case StompFrame.EKind.RECEIPT:
                    // RECEIPT frames, ACK receipts included, reach the chain as receipt objects
                    // built from receipt-id.
                    _nextProcessor.ProcessReceipt(ToReceipt(frame.GetHeader("receipt-id")));
                    break;
                case StompFrame.EKind.ERROR:
                    // An ERROR that answers a request fails that request; any other goes to the
                    // exception listener.
                    string receiptID = frame.GetHeader("receipt-id");
                    // Example: a receipt-id of "r-7" sends the chain a receipt whose _errorMessage
                    // comes from the message header. A receipt-id of "ACK:s1;m2", or no receipt-id
                    // at all, raises a JMSException with that message instead.
                    if (receiptID != null && !receiptID.StartsWith("ACK:"))
                    {
                        GenericReceiptImpl refused = (GenericReceiptImpl)ToReceipt(receiptID);
                        refused._errorMessage = frame.GetHeader("message");
                        _nextProcessor.ProcessReceipt(refused);
                    }
                    else
                    {
                        _exceptionListener.OnException(new JMSException(frame.GetHeader("message")));
                    }
                    break;
            }
        }

        private void Deliver(IGenericMessage message)
        {
            lock (this)
            {
                // The queue and its thread are made together under the lock, so concurrent
                // deliveries start only one thread for each queue.
                if (_deliveries == null)
                {
                    _deliveries = new ConcurrentQueue<IGenericMessage>();
                    // The runnable keeps its own reference to the queue. After ProcessClose clears
                    // the field, the old thread still reads its queue until it takes the sentinel.
                    new KZThread(new DeliveryRunnable(this, _deliveries), "Message Delivery Thread").Start();
                }
                _deliveries.Put(message);
            }
        }

        private class DeliveryRunnable : IRunnable
        {
            private readonly StompHandlerImpl _handler;
            private readonly IBlockingQueue<IGenericMessage> _deliveries;

            internal DeliveryRunnable(StompHandlerImpl handler, IBlockingQueue<IGenericMessage> deliveries)
            {
                _handler = handler;
                _deliveries = deliveries;
            }

            public void Run()
            {
                IGenericMessage message;
                // Take blocks until a message arrives; the loop ends only on the sentinel.
                while ((message = _deliveries.Take()) != STOP_DELIVERY)
                {
                    try
                    {
                        _handler._nextProcessor.ProcessMessage(message);
                    }
                    catch (Exception e)
                    {
                        _handler._exceptionListener.OnException(GenericException.WrapException(e));
                    }
                }
            }
        }

        /// <summary>
        /// An ACK's receipt "ACK:subscription;message-id" names the message it confirms.
        /// </summary>
        private static IGenericReceipt ToReceipt(string receiptID)
        {
            // Example: in "ACK:sub-1;msg-9" the ';' is at index 9, so SubscriptionID is
            // Substring(4, 5) = "sub-1" and MessageID is "msg-9". Any other id, null included,
            // makes a plain receipt.
            if (receiptID != null && receiptID.StartsWith("ACK:"))
            {
                int separator = receiptID.IndexOf(';');
                GenericAckReceipt ack = new GenericAckReceipt();
                ack.ReceiptID = receiptID;
                ack.SubscriptionID = receiptID.Substring(4, separator - 4);
                ack.MessageID = receiptID.Substring(separator + 1);
                return ack;
            }
            GenericReceiptImpl receipt = new GenericReceiptImpl();
            receipt.ReceiptID = receiptID;
            return receipt;
        }

        /// <summary>
        /// A text/… content type makes a text message, application/x-map a map message, anything
        /// else a bytes message.
        /// </summary>
        private static IGenericMessage ToMessage(StompFrame frame)
        {
            string contentType = frame.GetHeader("content-type");
            GenericMessageImpl message;
            // A prefix match, so a content type with parameters after the text prefix still makes
            // a text message. A null content type fails both tests and falls through to bytes.
            if (contentType != null && contentType.StartsWith(StompFrame.CONTENT_TYPE_TEXT))
            {
                message = new GenericTextMessageImpl(ByteBufferUtils.AsString(frame.Body), null);
            }
            else if (StompFrame.CONTENT_TYPE_MAP.Equals(contentType))
            {
                message = new GenericMapMessageImpl(frame.Body, null);
            }
            else
            {
                message = new GenericBytesMessageImpl(frame.Body, null);
            }
            message._messageID = frame.GetHeader("message-id");
            message.SubscriptionID = frame.GetHeader("subscription");
            message.JMSDestination = GenericDestinationImpl.FromWireName(frame.GetHeader("destination"));
            message.JMSReplyTo = GenericDestinationImpl.FromWireName(frame.GetHeader("reply-to"));
            message._correlationID = frame.GetHeader("correlation-id");
            message._type = frame.GetHeader("type");
            // Header comparisons are exact and case-sensitive: only "true" marks redelivery, and
            // only "false" makes a message non-persistent.
            message._redelivered = "true".Equals(frame.GetHeader("redelivered"));
            message._deliveryMode = "false".Equals(frame.GetHeader("persistent")) ? IDeliveryMode_Fields.NON_PERSISTENT : IDeliveryMode_Fields.PERSISTENT;
            // Missing headers fall back to priority 4 and to 0 for expires and timestamp. A header
            // that is present but not numeric throws FormatException from Parse.
            message._priority = ParseOr(frame.GetHeader("priority"), 4);
            message.JMSExpiration = ParseOr(frame.GetHeader("expires"), 0L);
            message._timestamp = ParseOr(frame.GetHeader("timestamp"), 0L);
            message.PropertiesContent = frame.PropertiesContent;
            message._writableProperties = false;
            return message;
        }

        private static long ParseOr(string value, long otherwise)
        {
            // InvariantCulture makes the parse independent of the machine's number format,
            // matching the invariant formatting that MessageSent uses.
            return value == null ? otherwise : long.Parse(value, CultureInfo.InvariantCulture);
        }

        private static int ParseOr(string value, int otherwise)
        {
            return value == null ? otherwise : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private static void SetHeaderIfPresent(StompFrame frame, string name, string value)
        {
            if (value != null)
            {
                frame.SetHeader(name, value);
            }
        }

        // ------------------------------------------------------------ requests from the chain

        public void LoginSent(string username, string password)
        {
        }

        public void MessageSent(IGenericMessage message)
        {
            StompFrame frame = new StompFrame(StompFrame.EKind.SEND);
            // Every SEND names its destination, and persistent and priority are always written.
            // The other headers below are left out when their value is null, or zero for expires
            // and timestamp.
            frame.SetHeader("destination", GenericDestinationImpl.WireName(message.JMSDestination));
            SetHeaderIfPresent(frame, "receipt", message.ReceiptID);
            SetHeaderIfPresent(frame, "transaction", message.TransactionID);
            if (!message.DisableMessageID)
            {
                SetHeaderIfPresent(frame, "message-id", message.JMSMessageID);
            }
            frame.SetHeader("persistent", message.JMSDeliveryMode == IDeliveryMode_Fields.PERSISTENT ? "true" : "false");
            frame.SetHeader("priority", message.JMSPriority.ToString(CultureInfo.InvariantCulture));
            if (message.JMSExpiration != 0)
            {
                frame.SetHeader("expires", message.JMSExpiration.ToString(CultureInfo.InvariantCulture));
            }
            if (message.JMSTimestamp != 0)
            {
                frame.SetHeader("timestamp", message.JMSTimestamp.ToString(CultureInfo.InvariantCulture));
            }
            SetHeaderIfPresent(frame, "correlation-id", message.JMSCorrelationID);
            if (message.JMSReplyTo != null)
            {
                frame.SetHeader("reply-to", GenericDestinationImpl.WireName(message.JMSReplyTo));
            }
            SetHeaderIfPresent(frame, "type", message.JMSType);
            // Text and map messages mark the frame as their kind; a bytes message gets neither
            // call.
            if (message is IGenericTextMessage)
            {
                frame.SendAsText();
            }
            else if (message is IGenericMapMessage)
            {
                frame.SendAsMap();
            }
            // The body is always set; for a text message with no text it is an empty array.
            frame.Body = ByteBuffer.Wrap(message.BodyAsBytes);
            frame.PropertiesContent = message.PropertiesContent;
            _listener.FrameWritten(frame);
        }

        public void MessageAcknowledged(IGenericMessage message)
        {
            StompFrame frame = new StompFrame(StompFrame.EKind.ACK);
            // The id and subscription are always written, taken from what the incoming MESSAGE
            // frame supplied, because together they name the message being confirmed.
            frame.SetHeader("message-id", message.JMSMessageID);
            frame.SetHeader("subscription", message.SubscriptionID);
            SetHeaderIfPresent(frame, "transaction", message.TransactionID);
            SetHeaderIfPresent(frame, "receipt", message.ReceiptID);
            _listener.FrameWritten(frame);
        }

        public void Subscribed(GenericSubscription subscription)
        {
            IGenericMessageConsumer consumer = subscription._consumer;
            StompFrame frame = new StompFrame(StompFrame.EKind.SUBSCRIBE);
            frame.SetHeader("destination", GenericDestinationImpl.WireName(subscription.Destination));
            frame.SetHeader("id", subscription.SubscriptionID);
            // Asks for client acknowledgement on every subscription, which MessageAcknowledged
            // answers message by message.
            frame.SetHeader("ack", "client");
            SetHeaderIfPresent(frame, "selector", consumer.MessageSelector);
            if (consumer.NoLocal)
            {
                frame.SetHeader("no-local", "true");
            }
            SetHeaderIfPresent(frame, "durable-subscriber-name", consumer.DurableSubscriberName);
            // The receipt comes from the subscription object itself, whereas Unsubscribed and the
            // other requests take it as a parameter.
            SetHeaderIfPresent(frame, "receipt", subscription._receiptID);
            _listener.FrameWritten(frame);
        }

        public void Unsubscribed(GenericSubscription subscription, string receiptID, bool stopped)
        {
            StompFrame frame = new StompFrame(StompFrame.EKind.UNSUBSCRIBE);
            frame.SetHeader("id", subscription.SubscriptionID);
            SetHeaderIfPresent(frame, "receipt", receiptID);
            _listener.FrameWritten(frame);
        }

        public void SubscriberDeleted(GenericSubscriberDeletion deletion, string receiptID, bool stopped)
        {
            StompFrame frame = new StompFrame(StompFrame.EKind.UNSUBSCRIBE);
            // Uses the same UNSUBSCRIBE kind as Unsubscribed, but names the subscription by
            // durable-subscriber-name instead of id.
            frame.SetHeader("durable-subscriber-name", deletion._durableSubscriberName);
            SetHeaderIfPresent(frame, "receipt", receiptID);
            _listener.FrameWritten(frame);
        }

        public void DestinationCreated(GenericCreation creation, string receiptID)
        {
            // CREATE and DELETE frames differ only in kind; both carry the destination and an
            // optional receipt.
            WriteWithDestination(StompFrame.EKind.CREATE, creation._destination, receiptID);
        }

        public void DestinationDeleted(GenericDeletion deletion, string receiptID)
        {
            WriteWithDestination(StompFrame.EKind.DELETE, deletion._destination, receiptID);
        }

        private void WriteWithDestination(StompFrame.EKind kind, IGenericDestination destination, string receiptID)
        {
            StompFrame frame = new StompFrame(kind);
            frame.SetHeader("destination", GenericDestinationImpl.WireName(destination));
            SetHeaderIfPresent(frame, "receipt", receiptID);
            _listener.FrameWritten(frame);
        }

        public void BeginSent(string txnID)
        {
            // BEGIN never carries a receipt, while COMMIT and ABORT pass theirs through when it is
            // given.
            WriteTransaction(StompFrame.EKind.BEGIN, txnID, null);
        }

        public void CommitSent(string txnID, string receiptID)
        {
            WriteTransaction(StompFrame.EKind.COMMIT, txnID, receiptID);
        }

        public void RollbackSent(string txnID, string receiptID)
        {
            // A rollback goes over the wire as an ABORT frame.
            WriteTransaction(StompFrame.EKind.ABORT, txnID, receiptID);
        }

        private void WriteTransaction(StompFrame.EKind kind, string txnID, string receiptID)
        {
            StompFrame frame = new StompFrame(kind);
            frame.SetHeader("transaction", txnID);
            SetHeaderIfPresent(frame, "receipt", receiptID);
            _listener.FrameWritten(frame);
        }
    }
}
