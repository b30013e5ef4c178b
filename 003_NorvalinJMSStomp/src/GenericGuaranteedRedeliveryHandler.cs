/*
 * Tracks acknowledgements sent for a subscription until the broker confirms each one with an
 * acknowledgement receipt, and reports those left unconfirmed. MessageAcknowledged records the
 * message ID, tags the message with a receipt ID and passes it to the listener. ProcessReceipt
 * removes the ID when a GenericAckReceipt arrives and forwards every other receipt down the
 * processor chain. Disconnect and close both fault whatever is still pending before the base
 * handling runs.
 */
using System.Collections.Generic;
using Norvalin.JMS;
using Norvalin.HTML5;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
	internal class GenericGuaranteedRedeliveryHandler : GenericRedeliveryHandler
	{
		private IKZCollection<string> _pendingAcknowledgedMessages = new KZHashSet<string>();

        public GenericGuaranteedRedeliveryHandler(GenericSubscription subscription)
            : base(subscription, 10)
        {
        }

        public override void ProcessMessage(IGenericMessage message)
        {
            _nextProcessor.ProcessMessage(message);
        }

		public override void MessageAcknowledged(IGenericMessage message)
		{
            _pendingAcknowledgedMessages.Add(message.JMSMessageID);
			// The receipt ID joins the subscription and message IDs, e.g. subscription "s1" and
			// message "m7" give "ACK:s1;m7".
			message.ReceiptID = "ACK:" + _subscription.SubscriptionID + ";" + message.JMSMessageID;
			_listener.MessageAcknowledged(message);
		}
		
        public override void ProcessReceipt(IGenericReceipt receipt)
        {
            if (receipt is GenericAckReceipt)
            {
                string messageID = ((GenericAckReceipt)receipt).MessageID;
                _pendingAcknowledgedMessages.Remove(messageID);
            }
            else
            {
                base._nextProcessor.ProcessReceipt(receipt);
            }
        }

		public override void FaultPendingAcknowledgements()
		{
            // Raises one JMSException per unconfirmed ID, then clears the set so a second call
            // reports nothing again.
            foreach (string messageID in _pendingAcknowledgedMessages)
            {
                this.HandleException(new JMSException("Message acknowledgement did not receive receipt: " + messageID));
            }
            _pendingAcknowledgedMessages.Clear();
		}

        public override void ProcessDisconnected(GenericDisconnected disconnected)
        {
            this.FaultPendingAcknowledgements();
            base.ProcessDisconnected(disconnected);
        }

        public override void ProcessClose()
        {
            this.FaultPendingAcknowledgements();
            base.ProcessClose();
        }

		public override IGenericMessageProcessorListener Listener
		{
			set
			{
				this._listener = value;
			}
		}
	}
}
