/*
 * Holds the header fields and named, typed properties of a message, with the writable flags that
 * later bodies obey. Properties are stored in a StompPropertiesContent as entries of name bytes, a
 * StompDataType and value bytes. SetProperty encodes values through the type's AsBytesObject, and
 * GetProperty decodes them through AsObject. The typed getters then accept only the stored types
 * they list, or parse a stored string. CheckReadable and CheckWritable guard body access for
 * subclasses, while _writableProperties guards property writes. Clone copies every field onto the
 * instance that the base clone makes.
 */
using System;
using System.Collections.Generic;
using Norvalin.Chai;
using Norvalin.HTML5;
using Norvalin.JMS;
using Norvalin.JMS.Util;


namespace Norvalin.JMS.Stomp
{
	internal class GenericMessageImpl : GenericBaseMessageImpl, IGenericMessage, IGenericBaseMessage, IMessage
	{
		/// <summary>
		/// Reserved words refused as property names. IsValidPropertyName upper-cases the name
		/// before the lookup, so the check ignores case.
		/// </summary>
		private static readonly String[] _invalidIdentifiers = { 
		                                                         	"AND", "BETWEEN", "ESCAPE", "FALSE", "IN", "IS", "LIKE", "NOT", "NULL", "OR", "TRUE"
		                                                         };

		/// <summary>
		/// Static fields initialize in textual order, so _invalidIdentifiers must stay declared
		/// above this line or the set would be built from a null array.
		/// </summary>
		private static readonly IKZCollection<String> _invalidIdentifierSet = GetInvalidIdentifierSet();

		private IGenericDestination _destination;

		private IGenericDestination _replyTo;

		internal String _messageID;

		internal String _correlationID = null;

		internal byte[] _correlationIDAsBytes = null;

		private long _expiration = 0L;

		/// <summary>
		/// Headers start as persistent delivery with priority 4.
		/// </summary>
		internal int _deliveryMode = IDeliveryMode_Fields.PERSISTENT;

		internal int _priority = 4;

		internal bool _redelivered = false;

		private bool _disableMessageID = false;

		/// <summary>
		/// A base message starts with a read-only body and writable properties.
		/// </summary>
		internal bool _writable = false;

		internal bool _writableProperties = true;

		internal long _clientReadIndex;

		internal long _serverIndex;

		internal long _timestamp;

		internal String _transactionID;

		internal String _type;

		internal StompPropertiesContent _propertiesContent = null;

        internal IGenericAcknowledgementListener _acknowledgementListener;

		internal static IKZCollection<String> GetInvalidIdentifierSet()
		{
			IKZCollection<String> set = new KZHashSet<String>();
			foreach (String id in _invalidIdentifiers)
			{
				set.Add(id);
			}
			return set;
		}

		public GenericMessageImpl() 
			: this(null)
		{
		}

		public GenericMessageImpl(IGenericAcknowledgementListener acknowledgementListener)
		{
			this._acknowledgementListener = acknowledgementListener;
		}

		public String JMSMessageID
		{
			set
			{
				this._messageID = value;
			}
			get
			{
				return this._messageID;
			}
		}

		public bool DisableMessageID
		{
			set
			{
				this._disableMessageID = value;
			}
			get
			{
				return this._disableMessageID;
			}
		}

		/// <summary>
		/// The string and byte forms are exclusive: each setter clears the other. A byte-only ID is
		/// read back here by decoding it as UTF-8.
		/// </summary>
		public String JMSCorrelationID
		{
			set
			{
				this._correlationID = value;
				this._correlationIDAsBytes = null;
			}
			get
			{
				if (_correlationID != null)
				{
					return _correlationID;
				}
				else
				{
					if (_correlationIDAsBytes != null)
					{
						return System.Text.Encoding.UTF8.GetString(_correlationIDAsBytes, 0, _correlationIDAsBytes.Length);
					}
					else
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// When only the string form is set, the getter converts it with StringUtil.ToBytes.
		/// </summary>
		public byte[] JMSCorrelationIDAsBytes
		{
			set
			{
				this._correlationIDAsBytes = ArrayUtil.Clone(value);
				this._correlationID = null;
			}
			get
			{
				if (_correlationIDAsBytes != null)
				{
					return ArrayUtil.Clone(_correlationIDAsBytes);
				}
				else
				{
					if (_correlationID != null)
					{
						return StringUtil.ToBytes(_correlationID);
					}
					else
					{
						return null;
					}
				}
			}
		}

		public long ServerIndex
		{
			set
			{
				_serverIndex = value;
			}
			get
			{
				return _serverIndex;
			}
		}

		public long ClientReadIndex
		{
			set
			{
				_clientReadIndex = value;
			}
			get
			{
				return _clientReadIndex;
			}
		}

		public long JMSTimestamp
		{
			set
			{
				this._timestamp = value;
			}
			get
			{
				return this._timestamp;
			}
		}

		public bool JMSRedelivered
		{
			set
			{
				this._redelivered = value;
			}
			get
			{
				return this._redelivered;
			}
		}

		public int JMSDeliveryMode
		{
			set
			{
				this._deliveryMode = value;
			}
			get
			{
				return this._deliveryMode;
			}
		}

		public String JMSType
		{
			set
			{
				this._type = value;
			}
			get
			{
				return this._type;
			}
		}

		/// <summary>
		/// The cast means a destination not implementing IGenericDestination throws
		/// InvalidCastException.
		/// </summary>
		public IDestination JMSDestination
		{
			set
			{
				this._destination = (IGenericDestination)value;
			}
			get
			{
				return this._destination;
			}
		}

		/// <summary>
		/// Accepts 0 through 9; 10 or -1 throws JMSException.
		/// </summary>
		public int JMSPriority
		{
			set
			{
				if (value < 0 || value > 9)
				{
					throw new JMSException("Invalid priority: " + value);
				}

				this._priority = value;
			}

			get
			{
				return this._priority;
			}
		}

		public IDestination JMSReplyTo
		{
			set
			{
				this._replyTo = (IGenericDestination)value;
			}
			get
			{
				return this._replyTo;
			}
		}

		public long JMSExpiration
		{
			set
			{
				this._expiration = value;
			}
			get
			{
				return this._expiration;
			}
		}

		public String TransactionID
		{
			set
			{
				this._transactionID = value;
			}
			get
			{
				return this._transactionID;
			}
		}

		public StompPropertiesContent PropertiesContent
		{
			set
			{
				this._propertiesContent = value;
			}
			get
			{
				return this._propertiesContent;
			}
		}

        public IGenericAcknowledgementListener AcknowledgementListener
		{
			set
			{
				this._acknowledgementListener = value;
			}
		}

		/// <summary>
		/// With no listener set, acknowledging does nothing.
		/// </summary>
		public void Acknowledge()
		{
			if (_acknowledgementListener != null)
			{
				_acknowledgementListener.MessageAcknowledged(this);
			}
		}

		/// <summary>
		/// Only reopens the body for writing; subclasses override this to reset their own storage.
		/// </summary>
		public virtual void ClearBody()
		{
			_writable = true;
		}

		internal void CheckReadable()
		{
			if (_writable)
			{
				throw new MessageNotReadableException("Buffer is in write-only mode");
			}
		}

		internal void CheckWritable()
		{
			if (!_writable)
			{
				throw new MessageNotWriteableException("Buffer is in read-only mode");
			}
		}

		public virtual bool Writable
		{
			set
			{
				this._writable = value;
			}
		}

		public bool WritableProperties
		{
			set
			{
				this._writableProperties = value;
			}
		}

		/// <summary>
		/// Empties the existing property list but keeps the container, and allows properties to be
		/// set again.
		/// </summary>
		public virtual void ClearProperties()
		{
			if (_propertiesContent != null)
			{
				_propertiesContent.Properties.Clear();
			}
			_writableProperties = true;
		}

		/// <summary>
		/// A missing property reads as false. A stored string is parsed by bool.Parse, which
		/// accepts "true" in any case, and any other stored type throws MessageFormatException.
		/// </summary>
		public bool GetBooleanProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return false;
			}
			if (value is bool)
			{
				return (bool)value;
			}
			if (value is String)
			{
				return bool.Parse((String)value);
			}
			throw new MessageFormatException("Invalid property type: " + name);
		}

		public byte GetByteProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0;
			}

			if (value is byte)
			{
				return (byte)value;
			}

			if (value is String)
			{
				return byte.Parse((String)value);
			}
			throw new MessageFormatException("Invalid property type: " + name);
		}

		/// <summary>
		/// Only widening is allowed: a short or byte is returned, and a stored int or long throws
		/// MessageFormatException. A missing value reads as 0, and text that does not parse throws
		/// FormatException.
		/// </summary>
		public short GetShortProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0;
			}
			else
			{
				if (value is short)
				{
					return (short)value;
				}
				else
				{
					if (value is byte)
					{
						return System.Convert.ToInt16(value);
					}
					else
					{
						if (value is String)
						{
							return short.Parse((String)value);
						}
					}
				}
			}

			throw new MessageFormatException("Invalid property type: " + name);
		}

		/// <summary>
		/// Accepts int, short, byte or a parsable string. E.g. a stored long 5 throws
		/// MessageFormatException, while a stored string "5" returns 5.
		/// </summary>
		public int GetIntProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0;
			}
			else
			{
				if (value is int)
				{
					return (int)value;
				}
				else
				{
					if (value is short)
					{
						return System.Convert.ToInt32(value);
					}
					else
					{
						if (value is byte)
						{
							return System.Convert.ToInt32(value);
						}
						else
						{
							if (value is String)
							{
								return int.Parse((String)value);
							}
						}
					}
				}
			}

			throw new MessageFormatException("Invalid property type: " + name);
		}
		
		public long GetLongProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0L;
			}
			if (value is long)
			{
				return (long)value;
			}
			if (value is int)
			{
				return System.Convert.ToInt64(value);
			}
			if (value is short)
			{
				return System.Convert.ToInt64(value);
			}
			if (value is byte)
			{
				return System.Convert.ToInt64(value);
			}
			if (value is String)
			{
				return long.Parse((String)value);
			}
			throw new MessageFormatException("Invalid property type: " + name);
		}

		/// <summary>
		/// A stored float widens to double, but integral types are refused.
		/// </summary>
		public double GetDoubleProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0;
			}
			if (value is double)
			{
				return (double)value;
			}
			if (value is float)
			{
				return System.Convert.ToDouble(value);
			}
			if (value is String)
			{
				return double.Parse((String)value);
			}
			throw new MessageFormatException("Invalid property type: " + name);
		}

		public float GetFloatProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return 0;
			}
			if (value is float)
			{
				return (float)value;
			}
			if (value is String)
			{
				return float.Parse((String)value);
			}
			throw new MessageFormatException("Invalid property type: " + name);
		}

		public Object GetObjectProperty(String name)
		{
			return this.GetProperty(name);
		}
		
		/// <summary>
		/// Any stored non-string value is turned into text through its ToString.
		/// </summary>
		public String GetStringProperty(String name)
		{
			Object value = GetProperty(name);
			if (value == null)
			{
				return null;
			}
			if (value is String)
			{
				return (String)value;
			}

			return value.ToString();
		}

		public void SetBooleanProperty(String name, bool value)
		{
			SetProperty(name, value);
		}
		
		public void SetByteProperty(String name, byte value)
		{
			SetProperty(name, value);
		}
		
		public void SetShortProperty(String name, short value)
		{
			SetProperty(name, value);
		}
		
		public void SetIntProperty(String name, int value)
		{
			SetProperty(name, value);
		}
		
		public void SetLongProperty(String name, long value)
		{
			SetProperty(name, value);
		}
		
		public void SetDoubleProperty(String name, double value)
		{
			SetProperty(name, value);
		}
		
		public void SetFloatProperty(String name, float value)
		{
			SetProperty(name, value);
		}

		/// <summary>
		/// Null is allowed and stored with the NULL data type; arrays and other objects are
		/// refused.
		/// </summary>
		public void SetObjectProperty(String name, Object value)
		{
			if (value == null || value is String || value is bool || value is byte || value is short || value is int || value is long || value is float || value is double)
			{
				SetProperty(name, value);
			}
			else
			{
				throw new MessageFormatException("Object value must be one of Boolean, Byte, Short, Integer, Long, Float, Double, or String");
			}
		}

		public void SetStringProperty(String name, String value)
		{
			SetProperty(name, value);
		}
		
		/// <summary>
		/// Unlike GetProperty, a null name gives false instead of throwing. An entry holding a null
		/// value still counts as existing.
		/// </summary>
		public bool PropertyExists(String name)
		{
			if (_propertiesContent == null || name == null)
			{
				return false;
			}

			StompPropertiesContent.Property value = GetPropertyObject(name);
			if (value == null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Throws on a null or empty name. A missing container or entry, or an entry of NULL type,
		/// yields null.
		/// </summary>
		private Object GetProperty(String name)
		{
			if (name == null || "".Equals(name))
			{
				throw new System.ArgumentException("Property names cannot be empty or null");
			}

			if (_propertiesContent == null)
			{
				return null;
			}

			StompPropertiesContent.Property propertyValue = GetPropertyObject(name);

			if (propertyValue == null)
			{
				return null;
			}

			StompDataType type = propertyValue.Type;

			ByteBuffer buf = propertyValue.Value;

			if (type == StompDataType.NULL)
			{
				return null;
			}
			else
			{
				// Copying the remaining bytes moves the position to the end, and the flip puts it
				// back to 0 with the same limit. E.g. a 4-byte value goes to position 4, then
				// returns to position 0 with limit 4, so the next read sees the same bytes.
				byte[] arr = new byte[buf.Remaining()];
				buf.Get(arr);
				buf.Flip();
				return type.AsObject(arr);
			}
		}

		/// <summary>
		/// Property writability is checked before the name, and the container is created on the
		/// first set. A NULL-typed value is added with no data buffer.
		/// </summary>
		private void SetProperty(String name, Object value)
		{
			if (!_writableProperties)
			{
				throw new MessageNotWriteableException("Properties not writable");
			}

			if (!IsValidPropertyName(name))
			{
				throw new System.ArgumentException("Invalid property name");
			}

			if (_propertiesContent == null)
			{
				_propertiesContent = new StompPropertiesContent();
			}

			ByteBuffer names = ByteBufferUtils.AsByteBuffer(name);
			StompDataType type = StompDataType.GetType(value);
			ByteBuffer data = null;

			if (type != StompDataType.NULL)
			{
				data = ByteBuffer.Wrap(type.AsBytesObject(value));
			}

			_propertiesContent.AddProperty(names, type, data);
		}

		/// <summary>
		/// A name must start with a letter, '_' or '$', followed by letters, digits, '_' or '$'.
		/// Reserved words are refused in any case, e.g. "not" is checked as "NOT".
		/// </summary>
		internal static bool IsValidPropertyName(String name)
		{
			return !(name == null || "".Equals(name) || !StringUtil.Matches(name, "^[A-Za-z_$][A-Za-z0-9_$]*") || _invalidIdentifierSet.Contains(name.ToUpperInvariant()));
		}
		
		/// <summary>
		/// Decodes every entry name into a new list and returns its enumerator, so the enumeration
		/// is not tied to the live property collection. It is empty when no properties were ever
		/// set.
		/// </summary>
		public IEnumerator<String> PropertyNames
		{
			get
			{
				if (_propertiesContent == null)
				{
					return new KZArrayList<String>().GetEnumerator();
				}
				
				IKZList<String> arrList = new KZArrayList<String>();
				IEnumerator<StompPropertiesContent.Property> iterator = _propertiesContent.Properties.GetEnumerator();
				while (iterator.MoveNext())
				{ StompPropertiesContent.Property property = iterator.Current;
				  String name = ByteBufferUtils.AsString(property.Name);
				  arrList.Add(name); }
				return arrList.GetEnumerator();
			}
		}

		/// <summary>
		/// Scans entries in order, decoding each name, and returns the first one whose name matches
		/// exactly and case-sensitively.
		/// </summary>
		private StompPropertiesContent.Property GetPropertyObject(String name)
		{
			if (name == null || _propertiesContent == null)
			{
				return null;
			}
			
			IEnumerator<StompPropertiesContent.Property> iterator = _propertiesContent.Properties.GetEnumerator();
			while (iterator.MoveNext())
			{ 
				StompPropertiesContent.Property propertyValue = iterator.Current;
				String propertyName = ByteBufferUtils.AsString(propertyValue.Name);
				if (propertyName.Equals(name))
				{
					return propertyValue;
				}
			}

			return null;
		}

		/// <summary>
		/// A base message has no body, so its body bytes are always empty.
		/// </summary>
		public virtual byte[] BodyAsBytes
		{
			get
			{
				return new byte[0];
			}
		}

        /// <summary>
        /// The plain message made here has no acknowledgement listener.
        /// </summary>
        internal override GenericBaseMessageImpl CreateGenericMessage()
        {
            return new GenericMessageImpl();
        }

        public override IGenericBaseMessage Clone()
        {
            var clone = (GenericMessageImpl)base.Clone();
            // The properties container and the correlation byte array are assigned by reference,
            // so the clone and this message refer to the same objects.
            clone._propertiesContent = _propertiesContent;
            clone._clientReadIndex = _clientReadIndex;
            clone._serverIndex = _serverIndex;
            clone._destination = _destination;
            clone._replyTo = _replyTo;
            clone._expiration = _expiration;
            clone._disableMessageID = _disableMessageID;
            clone._writable = _writable;
            clone._writableProperties = _writableProperties;
            clone._acknowledgementListener = _acknowledgementListener;
            clone._correlationID = _correlationID;
            clone._correlationIDAsBytes = _correlationIDAsBytes;
            clone._deliveryMode = _deliveryMode;
            clone._messageID = _messageID;
            clone._priority = _priority;
            clone._redelivered = _redelivered;
            clone._timestamp = _timestamp;
            clone._transactionID = _transactionID;
            clone._type = _type;
            return clone;
        }

        public override string ToString()
        {
            return "[MESSAGE: [" + _serverIndex + "] " + _messageID + "]";
        }

		/// <summary>
		/// Adapts a property iterator to HasMoreElements and NextElement, returning decoded names.
		/// </summary>
		internal class PropertyNameEnumeration : Norvalin.Chai.KZEnumeration<String>
		{
			private System.Collections.Generic.IEnumerator<StompPropertiesContent.Property> _iter;
			
			internal PropertyNameEnumeration(System.Collections.Generic.IEnumerator<StompPropertiesContent.Property> iter)
								: base(null)
			{
				_iter = iter;
			}

			/// <summary>
			/// Each call advances the iterator, so exactly one call must come before each
			/// NextElement; calling it twice skips a name.
			/// </summary>
			public bool HasMoreElements()
			{
				return _iter.MoveNext();
			}

			public String NextElement()
			{
				return ByteBufferUtils.AsString(_iter.Current.Name);
			}
		}
	}
}
