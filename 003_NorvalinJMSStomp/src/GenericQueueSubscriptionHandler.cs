using System;
using Norvalin.Chai;
using Norvalin.JMS.Util;
namespace Norvalin.JMS.Stomp {
	
	/// <summary>
	/// An implementation of <see cref="IGenericMessageProcessor"/> that ensures that messages
	/// are consumed asynchronously by the consumers that are associated with it.
	/// </summary>
	internal class GenericQueueSubscriptionHandler : GenericSubscriptionHandler {
		/// <summary>
		/// Instantiates a new Generic asynchronous message processor.
		/// </summary>
		///
		/// <param name="subscription">the subscription</param>
		public GenericQueueSubscriptionHandler(GenericSubscription subscription)
			: base(subscription) {
		}

		#region IGenericAcknowledgementListener Members
		/// <summary>
		/// Shifting the cursor down when the removed consumer is at or before it keeps the next
		/// pick on the consumer that follows the last one served; the index is read before the
		/// base removes the consumer.
		/// </summary>
		public override void ConsumerUnsubscribed(IGenericMessageConsumer consumer) {
			int consumerIndex = _consumers.IndexOf(consumer);
			if (consumerIndex <= _nextQueueConsumer)
				_nextQueueConsumer--;
			base.ConsumerUnsubscribed(consumer);
		}
		#endregion IGenericAcknowledgementListener Members

		#region IGenericMessageProcessor Members
		/// <summary>
		/// Round robin: the cursor advances before use, so starting from -1 the first message goes
		/// to consumer 0.
		/// </summary>
		public override void ProcessMessage(IGenericMessage message) {
			//Just hand off the message reference.
			if (++_nextQueueConsumer >= _consumers.Size()) _nextQueueConsumer = 0;
			if (HasConsumers()) {
				IGenericMessageConsumer consumer = _consumers.Get(_nextQueueConsumer);
				IGenericMessageProcessor consumerMessageProcessor = consumer.MessageProcessor;
				consumerMessageProcessor.ProcessMessage(message);
			}
		}
		#endregion IGenericMessageProcessor Members

		#region IGenericMessageProducerListener Members
		public override void MessageAcknowledged(IGenericMessage message) {
			_listener.MessageAcknowledged(message);
		}
		#endregion IGenericMessageProducerListener Members

		#region Private Members
		private int _nextQueueConsumer = -1;
		#endregion Private Members
	}
}
