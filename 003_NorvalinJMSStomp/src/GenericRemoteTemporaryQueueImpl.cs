namespace Norvalin.JMS.Stomp {
	/// <summary>
	/// An implementation of {@link IQueue} representing a temporary queue that was originally
	/// created by a remote connection but is now being accessed by this connection
	/// via some mechansism for exposing temporary destinations (e.g., a well known
	/// queue exposed for that purpose).
	/// </summary>
	internal class GenericRemoteTemporaryQueueImpl : GenericQueueImpl {
		/// <summary>
		/// Instantiates a new generic remote temporary queue impl.
		/// </summary>
		///
		/// <param name="queueName">Name of the queue.</param>
		public GenericRemoteTemporaryQueueImpl(string queueName) : base(queueName) {
		}

		#region Private Members
		/// <summary>
		/// Java version compatibility 
		/// </summary>
		/// 
		private static readonly long _serialVersionUID = -3565354878415939080L;
		#endregion Private Members
	}
}
