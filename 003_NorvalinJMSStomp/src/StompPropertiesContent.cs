using Norvalin.Chai;
using Norvalin.HTML5;
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// The typed properties of a SEND or MESSAGE frame, in wire order.
    /// </summary>
    internal class StompPropertiesContent
    {
        internal class Property
        {
            public ByteBuffer Name;
            public StompDataType Type;
            /// <summary>
            /// Null for a NULL property.
            /// </summary>
            public ByteBuffer Value;
        }

        private IKZList<Property> _properties = new KZArrayList<Property>();

        public IKZList<Property> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// A property of the same name is replaced.
        /// </summary>
        public void AddProperty(ByteBuffer name, StompDataType type, ByteBuffer value)
        {
            string key = ByteBufferUtils.AsString(name);
            foreach (Property existing in _properties)
            {
                if (ByteBufferUtils.AsString(existing.Name).Equals(key))
                {
                    _properties.Remove(existing);
                    break;
                }
            }
            Property property = new Property();
            property.Name = name;
            property.Type = type;
            property.Value = value;
            _properties.Add(property);
        }

        public override string ToString()
        {
            string result = "";
            foreach (Property property in _properties)
            {
                result += ByteBufferUtils.AsString(property.Name) + "(" + property.Type + ");";
            }
            return result;
        }
    }

    /// <summary>
    /// The length of a variable-length property value: below 127 one byte with bit 7 set,
    /// otherwise two bytes holding 14 bits, bit 7 of the first clear.
    /// </summary>
    internal static class VariablePropertyLength
    {
        public static byte[] Encode(short length)
        {
            if (length < 127)
            {
                return new byte[] { (byte)(0x80 | length) };
            }
            return new byte[] { (byte)((length >> 8) & 0x3F), (byte)length };
        }

        public static int Decode(byte[] bytes)
        {
            if (bytes.Length == 1)
            {
                return bytes[0] & 0x7F;
            }
            return ((bytes[0] & 0x3F) << 8) | bytes[1];
        }
    }
}
