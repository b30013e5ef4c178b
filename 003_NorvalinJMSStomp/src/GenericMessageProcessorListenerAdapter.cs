/*
 * Forwards every IGenericMessageProcessorListener callback unchanged to the listener set through
 * Listener, adding no behavior of its own. Listener must be set before the first callback, because
 * each method calls _nextListener directly and a null one throws NullReferenceException.
 */
namespace Norvalin.JMS.Stomp
{

    internal class GenericMessageProcessorListenerAdapter : IGenericMessageProcessorListener
    {
        private IGenericMessageProcessorListener _nextListener;

        /// <summary>
        /// Leaves _nextListener null until Listener is set.
        /// </summary>
        public GenericMessageProcessorListenerAdapter()
        {
        }

        /// <summary>
        /// Write-only: the next listener can be replaced at any time but cannot be read back.
        /// </summary>
        public IGenericMessageProcessorListener Listener
        {
            set
            {
                _nextListener = value;
            }
        }

        /// <summary>
        /// The username and password are passed on as given, with no check or change.
        /// </summary>
        public void LoginSent(string username, string password)
        {
            _nextListener.LoginSent(username, password);
        }

        public void MessageAcknowledged(IGenericMessage message)
        {
            _nextListener.MessageAcknowledged(message);
        }

        public void DestinationCreated(GenericCreation creation, string receiptID)
        {
            _nextListener.DestinationCreated(creation, receiptID);
        }

        public void DestinationDeleted(GenericDeletion deletion, string receiptID)
        {
            _nextListener.DestinationDeleted(deletion, receiptID);
        }

        public void Subscribed(GenericSubscription subscription)
        {
            _nextListener.Subscribed(subscription);
        }

        public void Unsubscribed(GenericSubscription subscription, string receiptID, bool stopped)
        {
            _nextListener.Unsubscribed(subscription, receiptID, stopped);
        }

        public void SubscriberDeleted(GenericSubscriberDeletion deletion, string receiptID, bool stopped)
        {
            _nextListener.SubscriberDeleted(deletion, receiptID, stopped);
        }

        public void MessageSent(IGenericMessage message)
        {
            _nextListener.MessageSent(message);
        }

        public void BeginSent(string txnID)
        {
            _nextListener.BeginSent(txnID);
        }

        public void CommitSent(string txnID, string receiptID)
        {
            _nextListener.CommitSent(txnID, receiptID);
        }

        public void RollbackSent(string txnID, string receiptID)
        {
            _nextListener.RollbackSent(txnID, receiptID);
        }
    }

}
