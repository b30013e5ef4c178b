/*
 * Represents a queue destination by name. QueueName and the destination Name both return the
 * string given to the constructor, and no member reassigns it.
 */
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp {
	internal class GenericQueueImpl : GenericDestinationImpl, IGenericQueue {
		private string _queueName;

		public GenericQueueImpl(string queueName) {
			_queueName = queueName;
		}

		#region IGenericQueue Members

		public string QueueName {
			get {
				return _queueName;
			}
		}

		#endregion IGenericQueue Members

		#region IGenericDestination Members

		public override string Name {
			get {
				return _queueName;
			}
		}

		#endregion IGenericDestination Members

		#region Private Members

		/// <summary>
		/// Java version compatibility 
		/// </summary>
		/// 
		private static readonly long _serialVersionUID = 4312157028530000402L;

		#endregion Private Members
	}
}
