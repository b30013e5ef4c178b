/*
 * Carries a serializable object as the message body, serialized to bytes only when BodyAsBytes is
 * read. The setter requires the message to be writable, and ClearBody drops the object.
 */
using System;
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp {
	internal class GenericObjectMessageImpl : GenericMessageImpl, IGenericObjectMessage {
		internal GenericObjectMessageImpl(ISerializable object_, IGenericAcknowledgementListener listener) : base(listener) {
			_object = object_;
		}

		public override void ClearBody() {
			base.ClearBody();
			_object = null;
		}

		#region IGenericObjectMessage Members

		public ISerializable Object {
			get {
				return _object;
			}
			set {
				CheckWritable();
				_object = value;
			}
		}

		public override byte[] BodyAsBytes {
			get {
				byte[] objectAsBytes;
				ByteArrayObjectOutputStream @out = new ByteArrayObjectOutputStream();
				@out.WriteObject(_object);
				objectAsBytes = @out.Bytes;
				return objectAsBytes;
			}
		}

		#endregion IGenericObjectMessage Members

		internal override GenericBaseMessageImpl CreateGenericMessage() {
			// The copy shares the same object reference and acknowledgement listener rather than a
			// serialized copy.
			return new GenericObjectMessageImpl(_object, _acknowledgementListener);
		}

		public override IGenericBaseMessage Clone() {
			GenericObjectMessageImpl clonedMessage = (GenericObjectMessageImpl) base.Clone();
			return clonedMessage;
		}

		private ISerializable _object;
	}
}
