/*
 * Represents a topic destination by name. TopicName and the destination Name both return the
 * readonly string given to the constructor, so the name cannot change after construction.
 */
using Norvalin.JMS.Util;
using System;

namespace Norvalin.JMS.Stomp {
	internal class GenericTopicImpl : GenericDestinationImpl, IGenericTopic {
		internal GenericTopicImpl(string topicName) {
			_topicName = topicName;
		}

		#region IGenericTopic Members

		public string TopicName {
			get {
				return _topicName;
			}
		}

		#endregion IGenericTopic Members

		#region IGenericDestination Members

		public override string Name {
			get {
				return _topicName;
			}
		}

		#endregion IGenericDestination Members

		#region Private Members
		private readonly String _topicName;

		/// <summary>
		/// Java version compatibility 
		/// </summary>
		/// 
		private static readonly long _serialVersionUID = 536377023295906425L;

		#endregion Private Members
	}
}
