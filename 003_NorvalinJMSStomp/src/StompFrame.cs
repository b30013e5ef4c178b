/*
 * Holds one Stomp frame in memory: its command kind, a string header map, an optional body buffer,
 * typed properties, and how the body should be sent (text, binary or map, binary by default). The
 * Command property maps between the enum and the command text. GetProperty finds a property by
 * name through GetPropertyObject and decodes its bytes with the property's StompDataType. ToString
 * gives a one-line log form that hides the passcode header.
 */
using System;
using Norvalin.Chai;
using Norvalin.HTML5;
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// StompFrame is the object used to encode Stomp Frames
    /// </summary>
    internal class StompFrame
    {
        internal enum EKind
        {
            UNINITIALIZED,
            CONNECT,
            DISCONNECT,
            BEGIN,
            COMMIT,
            ABORT,
            SUBSCRIBE,
            UNSUBSCRIBE,
            CREATE,
            DELETE,
            SEND,
            ACK,
            CONNECTED,
            DISCONNECTED,
            MESSAGE,
            RECEIPT,
            ERROR
        }

        internal enum ContentTypeKind
        {
            TEXT,
            BINARY,
            MAP
        }

        public static readonly string CONTENT_TYPE_TEXT = "text/";
        public static readonly string CONTENT_TYPE_MAP = "application/x-map";
        /// <summary>
        /// Stays binary unless SendAsText or SendAsMap is called.
        /// </summary>
        private ContentTypeKind _contentKind = ContentTypeKind.BINARY;

        private EKind _kind;
        private IKZMap<string, string> _headers;
        private ByteBuffer _body;

        private StompPropertiesContent _properties;

        public StompFrame(EKind kind)
        {
            _kind = kind;
            _headers = new KZHashMap<string, string>();
        }

        public EKind Kind
        {
            get
            {
                return _kind;
            }
        }

        public string Command
        {
            get
            {
                return _kind.ToString();
            }
            set
            {
                // Parsing is case-insensitive, so "message" sets MESSAGE, and an unknown command
                // throws ArgumentException. The getter returns the upper-case enum name.
                _kind = (EKind)Enum.Parse(typeof(EKind), value, true);
            }
        }

        public void SendAsText()
        {
            _contentKind = ContentTypeKind.TEXT;
        }

        public void SetSendAsBinary()
        {
            _contentKind = ContentTypeKind.BINARY;
        }

        public void SendAsMap()
        {
            _contentKind = ContentTypeKind.MAP;
        }

        public ContentTypeKind ContentKind
        {
            get
            {
                return _contentKind;
            }
        }

        public IKZMap<string, string> Headers
        {
            get { return _headers; }
            set
            {
                _headers = value;
            }
        }

        public String GetHeader(String key)
        {
            // Gives null for a missing key instead of relying on the map's own lookup for absent
            // keys.
            if (_headers.ContainsKey(key))
                return _headers.Get(key);
            else
                return null;
        }

        public void SetHeader(String key, String value)
        {
            _headers.Put(key, value);
        }

        public void RemoveHeader(String key)
        {
            _headers.Remove(key);
        }

        public ByteBuffer Body
        {
            get { return _body; }
            set
            {
                // A null body is refused with NullReferenceException; a frame without a body keeps
                // the null _body it had from construction.
                if (value == null)
                {
                    throw new NullReferenceException("body");
                }
                _body = value;
            }
        }

        public object GetProperty(String propertyName)
        {
            var prop = GetPropertyObject(propertyName);
            if (prop == null)
            {
                return null;
            }
            // A missing property and a NULL-typed property both give null. Otherwise the remaining
            // bytes of the stored value are copied out, Flip is called on that buffer, and the
            // copy is decoded; an INT property holding the bytes of "42" returns the boxed int 42.
            var type = prop.Type;
            var value = prop.Value;
            if (type != StompDataType.NULL)
            {
                var buffer = new byte[value.Remaining()];
                value.Get(buffer);
                value.Flip();
                return type.AsObject(buffer);
            }
            else
            {
                return null;
            }
        }

        public StompPropertiesContent PropertiesContent
        {
            get { return _properties; }
            set
            {
                _properties = value;
            }
        }

        public StompPropertiesContent.Property GetPropertyObject(String name)
        {
            if (name == null || _properties == null)
            {
                return null;
            }

            // Linear scan that decodes each property name from its buffer; the first exact,
            // case-sensitive match wins. A null name or a frame with no properties gives null.
            foreach (var property in _properties.Properties)
            {
                String propertyName = ByteBufferUtils.AsString(property.Name);
                if (propertyName.Equals(name))
                {
                    return property;
                }
            }

            return null;
        }

        public override string ToString()
        {
            var result = "";
            foreach (var key in _headers.KeySet())
            {
                var value = _headers.Get(key);
                // The passcode value is replaced by asterisks so credentials stay out of logs; a
                // null passcode is printed as is.
                if ("passcode".Equals(key) && (value != null))
                {
                    result += key + ":" + "********";
                }
                else
                {
                    result += key + ":" + value;
                }

                result += ";";
            }

            // The body is hex-dumped only when it has bytes remaining; otherwise it is shown as
            // <empty>.
            return "[" + _kind
                    + "   headers=" + result
                    + "   properties=" + _properties
                    + "   body=" + ((_body != null && _body.HasRemaining()) ? ByteBufferUtils.HexDump(_body) : "<empty>")
                    + "]";
        }

    }
}
