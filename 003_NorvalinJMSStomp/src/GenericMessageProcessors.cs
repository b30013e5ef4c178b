/*
 * Holds the message types that carry receipt and subscription IDs, together with the processor
 * chain that passes connection events and messages along. GenericMessageProcessorAdapter forwards
 * every Process call unchanged to its next processor, so a subclass overrides only the events it
 * handles. GenericBroadcastHandler instead fans each call out to every registered processor.
 * Errors skip the chain and go to a separate exception listener through HandleException.
 */
using Norvalin.Chai;
using System;
using System.Collections.Generic;

namespace Norvalin.JMS.Stomp
{
    internal class GenericBaseMessageImpl : IGenericBaseMessage
    {

        internal String _receiptID;
        internal String _subscriptionID;

        internal GenericBaseMessageImpl()
        {
        }

        public String ReceiptID
        {
            get
            {
                return this._receiptID;
            }
            set
            {
                this._receiptID = value;
            }
        }

        public String SubscriptionID
        {
            get
            {
                return this._subscriptionID;
            }
            set
            {
                this._subscriptionID = value;
            }
        }

        /// <summary>
        /// Clone calls this factory instead of a constructor, so a subclass that overrides it gets
        /// a copy of its own type. A subclass that does not override it clones into a plain
        /// GenericBaseMessageImpl, and none of the receipt classes here override it.
        /// </summary>
        internal virtual GenericBaseMessageImpl CreateGenericMessage()
        {
            return new GenericBaseMessageImpl();
        }

        /// <summary>
        /// Copies only the two IDs, sharing the string references; any fields a subclass adds must
        /// be copied by an overriding Clone.
        /// </summary>
        public virtual IGenericBaseMessage Clone()
        {
            GenericBaseMessageImpl _m = CreateGenericMessage();
            _m._receiptID = this._receiptID;
            _m._subscriptionID = this._subscriptionID;
            return _m;
        }
    }

    internal class GenericReceiptImpl : GenericBaseMessageImpl, IGenericReceipt, IGenericBaseMessage
    {
        // The ERROR's message when the gateway refused the request instead of confirming it.
        internal String _errorMessage;

        internal GenericReceiptImpl()
        {
        }

        /// <summary>
        /// Shows only the receipt ID; _errorMessage is not part of the text.
        /// </summary>
        public override String ToString()
        {
            return "RECEIPT: " + _receiptID;
        }
    }

    /// <summary>
    /// Adds the acknowledged message's ID and a pending-ack count to a receipt; these stay null and
    /// 0 until they are set.
    /// </summary>
    internal class GenericAckReceipt : GenericReceiptImpl
    {
        private String _messageID;
        private int _maxPendingAcks;

        public GenericAckReceipt()
        {
        }

        public String MessageID
        {
            get
            {
                return this._messageID;
            }
            set
            {
                this._messageID = value;
            }

        }

        public int MaxPendingAcks
        {
            get
            {
                return this._maxPendingAcks;
            }
            set
            {
                this._maxPendingAcks = value;
            }
        }

    }

    internal class GenericMessageProcessorAdapter : IGenericMessageProcessor
    {
        internal IGenericMessageProcessorListener _listener;
        internal IGenericMessageProcessor _nextProcessor;
        private IExceptionListener _exceptionListener;

        /// <summary>
        /// Leaves _nextProcessor null, and every Process method below dereferences it.
        /// NextProcessor must therefore be set before the first event.
        /// </summary>
        public GenericMessageProcessorAdapter() : this(null)
        {

        }

        public GenericMessageProcessorAdapter(IGenericMessageProcessor nextProcessor)
        {
            this._nextProcessor = nextProcessor;
        }

        public virtual void ProcessOpen()
        {
            _nextProcessor.ProcessOpen();
        }

        public virtual void ProcessClose()
        {
            _nextProcessor.ProcessClose();
        }

        public virtual void ProcessStart()
        {
            _nextProcessor.ProcessStart();
        }

        public virtual void ProcessStop()
        {
            _nextProcessor.ProcessStop();
        }

        public virtual void ProcessConnected(GenericConnected connected)
        {
            _nextProcessor.ProcessConnected(connected);
        }

        public virtual void ProcessDisconnected(GenericDisconnected disconnected)
        {
            _nextProcessor.ProcessDisconnected(disconnected);
        }

        public virtual void ProcessMessage(IGenericMessage message)
        {
            _nextProcessor.ProcessMessage(message);
        }

        public virtual void ProcessReceipt(IGenericReceipt receipt)
        {
            _nextProcessor.ProcessReceipt(receipt);
        }

        /// <summary>
        /// Exceptions do not travel down the chain; they go straight to the exception listener,
        /// which must be set before this runs.
        /// </summary>
        public virtual void HandleException(JMSException e)
        {
            _exceptionListener.OnException(e);
        }

        public virtual IExceptionListener ExceptionListener
        {
            set
            {
                this._exceptionListener = value;
            }
        }

        public virtual IGenericMessageProcessor NextProcessor
        {
            set
            {
                this._nextProcessor = value;
            }
        }

        public virtual IGenericMessageProcessorListener Listener
        {
            set
            {
                this._listener = value;
            }
        }
    }

    /// <summary>
    /// Overrides every Process method to call each registered processor in turn and never forwards
    /// to _nextProcessor. HandleException is inherited from the adapter.
    /// </summary>
    internal class GenericBroadcastHandler : GenericMessageProcessorAdapter
    {

        private IKZCollection<IGenericMessageProcessor> _processors = new KZHashSet<IGenericMessageProcessor>();

        public GenericBroadcastHandler() : base()
        {
        }

        /// <summary>
        /// Changes only the set of targets; a processor added later receives only the calls made
        /// after it was added.
        /// </summary>
        public void AddProcessor(IGenericMessageProcessor processor)
        {
            _processors.Add(processor);
        }

        public void RemoveProcessor(IGenericMessageProcessor processor)
        {
            _processors.Remove(processor);
        }

        public override void ProcessOpen()
        {
            IGenericMessageProcessor processor;

            // With an empty set the call does nothing. The loop has no catch, so an exception from
            // one processor stops delivery to the rest, and the same holds for every broadcast
            // method below.
            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessOpen();
            }
        }

        public override void ProcessClose()
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessClose();
            }
        }

        public override void ProcessStart()
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessStart();
            }
        }

        public override void ProcessStop()
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessStop();
            }
        }

        public override void ProcessConnected(GenericConnected connected)
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessConnected(connected);
            }
        }

        public override void ProcessDisconnected(GenericDisconnected disconnected)
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessDisconnected(disconnected);
            }
        }

        public override void ProcessMessage(IGenericMessage message)
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessMessage(message);
            }
        }

        public override void ProcessReceipt(IGenericReceipt receipt)
        {
            IGenericMessageProcessor processor;

            foreach (IGenericMessageProcessor iter in _processors)
            {
                processor = iter;
                processor.ProcessReceipt(receipt);
            }
        }
    }
}
