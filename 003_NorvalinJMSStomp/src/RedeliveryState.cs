/*
 * Tracks the phases of replaying messages for redelivery on top of StateMachine, keeping the last
 * message checked and the message ID whose receipt ends the replay. The phases run from checking
 * redelivery to waiting for the last ACK, then waiting for that ACK's receipt, then complete.
 * LastReplayMessage can be read only in the two waiting states.
 */
using System;



using Norvalin.Chai;
using Norvalin.JMS.Util;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    class RedeliveryState : StateMachine
    {
        public static readonly int NO_REPLAY = 0;
        public static readonly int CHECKING_REDELIVERY = 1;
        public static readonly int WAITING_FOR_LAST_ACK = 2;
        public static readonly int WAITING_FOR_LAST_ACK_RECEIPT = 3;
        public static readonly int REPLAY_COMPLETE = 4;

        private IGenericMessage _lastCheckedMessage;
        private string _onReceiptOfThisMessageIdChuckRedeliveryMessages = null;

        public RedeliveryState(int initState)
            : base(initState)
        {
        }

        /// <summary>
        /// Overwritten on each call, so only the most recent message is kept for LastReplayMessage.
        /// </summary>
        public void NextCheckedMessage(IGenericMessage message)
        {
            _lastCheckedMessage = message;
        }

        internal bool CheckingForRedelivery()
        {
            return State == CHECKING_REDELIVERY;
        }

        internal void WaitForLastAck()
        {
            TransitionTo(WAITING_FOR_LAST_ACK); 
        }

        internal IGenericMessage LastReplayMessage
        {
            get
            {
                if (!(State == WAITING_FOR_LAST_ACK ||
                      State == WAITING_FOR_LAST_ACK_RECEIPT)) {
                    throw new JMSException("Illegal state: last replay message unknown");
                }
                return _lastCheckedMessage;
            }
        }

        internal void WaitForAckReceipt(string messageId)
        {
            TransitionTo(WAITING_FOR_LAST_ACK_RECEIPT);
            _onReceiptOfThisMessageIdChuckRedeliveryMessages = messageId;
        }

        internal bool FoundAckReceipt(string messageID)
        {
            // Compares string values; after ReplayComplete clears the ID, a null messageID also
            // matches.
            return _onReceiptOfThisMessageIdChuckRedeliveryMessages == messageID;
        }

        internal void ReplayComplete()
        {
            _onReceiptOfThisMessageIdChuckRedeliveryMessages = null;
            TransitionTo(REPLAY_COMPLETE);
        }

    }
}
