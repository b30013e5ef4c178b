using Norvalin.JMS.Util;
namespace Norvalin.JMS.Stomp {
	/// <summary>
	/// An implementation of {@link ITopic} representing a temporary topic that was originally
	/// created by a remote connection but is now being accessed by this connection
	/// via some mechansism for exposing temporary destinations (e.g., a well known
	/// topic exposed for that purpose).
	/// </summary>
	internal class GenericRemoteTemporaryTopicImpl : GenericTopicImpl {
		/// <summary>
		/// Instantiates a new generic remote temporary topic impl.
		/// </summary>
		///
		/// <param name="queueName">Name of the topic.</param>
		public GenericRemoteTemporaryTopicImpl(string queueName) : base(queueName) {
		}

		#region Private Members
		/// <summary>
		/// Java version compatibility 
		/// </summary>
		/// 
		private static readonly long _serialVersionUID = -1266360479321353971L;
		#endregion Private Members
	}
}
