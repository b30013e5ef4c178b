/*
 * Encodes and decodes typed property values for the Stomp wire format. Each supported .NET type
 * has one shared StompDataType instance with a one-byte tag and a name. GetType picks the instance
 * for a value by its exact runtime type, and DecodeDataTypeByte finds the same instance again from
 * the tag byte read back. AsBytes turns a value into its payload bytes and AsObject rebuilds the
 * value, so a round trip uses the same instance on both sides. Numbers travel as invariant-culture
 * UTF-8 text, char as two big-endian bytes, and boolean and byte as one byte each.
 */
using System;
using System.Globalization;
using System.Text;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    internal abstract class StompDataType
    {
        /// <summary>
        /// Shared by every text-based subtype (numbers and strings), so encoding and decoding both
        /// use UTF-8.
        /// </summary>
        private static readonly UTF8Encoding UTF_8 = (UTF8Encoding)KZCharset.ForName("UTF-8").Encoding;

        /// <summary>
        /// One shared instance per type. The tag byte is what goes on the wire and must stay
        /// unique, because DecodeDataTypeByte returns the first match in TYPES.
        /// </summary>
        public static StompDataType BYTE = new StompByteDataType((byte)'b', "byte");
        public static StompDataType BYTE_ARRAY = new StompByteArrayDataType((byte)'a', "byte[]");
        public static StompDataType CHAR = new StompCharDataType((byte)'c', "char");
        public static StompDataType DOUBLE = new StompDoubleDataType((byte)'d', "double");
        public static StompDataType FLOAT = new StompFloatDataType((byte)'f', "float");
        public static StompDataType INT = new StompIntegerDataType((byte)'i', "int");
        public static StompDataType LONG = new StompLongDataType((byte)'l', "long");
        public static StompDataType NULL = new StompNullDataType((byte)'n', "null");
        public static StompDataType SHORT = new StompShortDataType((byte)'s', "short");
        public static StompDataType BOOLEAN = new StompBooleanDataType((byte)'z', "boolean");
        public static StompDataType STRING = new StompStringDataType((byte)'r', "String");

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the instances it
        /// lists or it would hold nulls. DecodeDataTypeByte scans it in this order.
        /// </summary>
        private static StompDataType[] TYPES = new StompDataType[] { BOOLEAN, BYTE, BYTE_ARRAY, CHAR,
           DOUBLE, FLOAT, INT, LONG, NULL, SHORT, STRING };

        private readonly byte _dataTypeByte;
        private readonly String _name;

        public abstract byte[] AsBytes(object value);

        public abstract object AsObject(byte[] value);

        public byte TypeByte()
        {
            return _dataTypeByte;
        }

        /// <summary>
        /// Matches the exact runtime type, so boxed primitives work but an enum or an sbyte throws
        /// ArgumentException. Null maps to NULL rather than throwing, and any array type whose
        /// element type is byte maps to BYTE_ARRAY.
        /// </summary>
        public static StompDataType GetType(object value)
        {
            if (value == null)
            {
                return NULL;
            }

            Type type = value.GetType();
            if (type == typeof(bool))
            {
                return BOOLEAN;
            }
            else if (type == typeof(byte))
            {
                return BYTE;
            }
            else if (type == typeof(char))
            {
                return CHAR;
            }
            else if (type == typeof(double))
            {
                return DOUBLE;
            }
            else if (type == typeof(float))
            {
                return FLOAT;
            }
            else if (type == typeof(int))
            {
                return INT;
            }
            else if (type == typeof(long))
            {
                return LONG;
            }
            else if (type == typeof(short))
            {
                return SHORT;
            }
            else if (type == typeof(String))
            {
                return STRING;
            }
            else if ((type.IsArray) && (type.GetElementType() == typeof(byte)))
            {
                return BYTE_ARRAY;
            }
            else
            {
                throw new ArgumentException("value is of not supported type");
            }
        }

        /// <summary>
        /// Linear search over TYPES by tag; for example (byte)'i' gives INT. An unknown tag throws
        /// ArgumentException whose message is the byte's decimal value.
        /// </summary>
        public static StompDataType DecodeDataTypeByte(byte b)
        {
            foreach (StompDataType type in TYPES)
            {
                if (type.TypeByte() == b)
                {
                    return type;
                }
            }
            throw new ArgumentException(b.ToString());
        }

        /// <summary>
        /// Private, so the set of data types is limited to the nested subclasses below.
        /// </summary>
        private StompDataType(byte encodedType, String name)
        {
            _dataTypeByte = encodedType;
            _name = name;
        }

        /// <summary>
        /// Forwards to the subtype's AsBytes.
        /// </summary>
        public byte[] AsBytesObject(object value)
        {
            return AsBytes(value);
        }

        /// <summary>
        /// Payload length in bytes when it is fixed: 1 for boolean and byte, 2 for char, 0 for
        /// null. The value -1 means variable length, as for text-encoded numbers, strings and byte
        /// arrays.
        /// </summary>
        public virtual int FixedLength
        {
            get { return -1; }
        }

        public override string ToString()
        {
            return _name;
        }

        public override bool Equals(Object obj)
        {
            // Two instances are equal only when both the tag byte and the name match.
            StompDataType rhs = (StompDataType)obj;
            return TypeByte() == rhs.TypeByte() && ToString().Equals(rhs.ToString());
        }

        #region Specific DataTypes

        /// <summary>
        /// Implements the format that is for boolean in the Stomp protocol
        /// which is 'z' followed by a single byte 0 or 1, example would be z0, or z1
        /// </summary>
        public class StompBooleanDataType : StompDataType
        {
            private static readonly byte TRUE_BYTE = (byte)'1';
            private static readonly byte FALSE_BYTE = (byte)'0';

            public StompBooleanDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            /// <summary>
            /// Convert.ToBoolean accepts bools, numbers (non-zero is true) and "True"/"False"
            /// strings. The payload is the ASCII digit '1' or '0', not the byte value 1 or 0.
            /// </summary>
            public override byte[] AsBytes(object value)
            {
                byte boolVal = System.Convert.ToBoolean(value) ? TRUE_BYTE : FALSE_BYTE;
                return new byte[] { boolVal };
            }

            public override int FixedLength
            {
                get
                {
                    return 1;
                }
            }

            public override object AsObject(byte[] value)
            {
                // Only the first byte is read. Anything other than ASCII '1' or '0' throws
                // ArgumentException carrying that byte's decimal value, and an empty array throws
                // IndexOutOfRangeException.
                switch (value[0])
                {
                    case (byte)'1':
                        return true;
                    case (byte)'0':
                        return false;
                    default:
                        throw new ArgumentException(value[0].ToString());
                }
            }
        }

        private class StompByteDataType : StompDataType
        {
            public StompByteDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Convert.ToByte throws OverflowException for values outside 0 to 255, for example
                // the int 300.
                byte byteVal = System.Convert.ToByte(value);
                return new byte[] { byteVal };
            }

            public override int FixedLength
            {
                get
                {
                    return 1;
                }
            }

            /// <summary>
            /// Returns the first byte boxed as a byte; any further bytes are ignored.
            /// </summary>
            public override object AsObject(byte[] value)
            {
                return value[0];
            }
        }

        private class StompByteArrayDataType : StompDataType
        {
            public StompByteArrayDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            /// <summary>
            /// Returns the caller's array itself with no copy, and gives null for a value that is
            /// not a byte[].
            /// </summary>
            public override byte[] AsBytes(object value)
            {
                return value as byte[];
            }

            public override object AsObject(byte[] value)
            {
                // Hands back the given array itself.
                return value;
            }
        }

        private class StompCharDataType : StompDataType
        {
            public StompCharDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Splits the UTF-16 code unit high byte first, so 'A' (0x0041) becomes {0x00,
                // 0x41}.
                char charVal = System.Convert.ToChar(value);
                byte[] payload = new byte[2] {
               (byte) (charVal >> 8),
               (byte) (charVal)
            };
                return payload;
            }

            public override int FixedLength
            {
                get
                {
                    return 2;
                }
            }

            public override object AsObject(byte[] value)
            {
                byte high = value[0];
                byte low = value[1];
                // Reassembles high byte first, the inverse of AsBytes; {0x00, 0x41} gives 'A'.
                return ((char)((high << 8) | low));
            }
        }

        private class StompDoubleDataType : StompDataType
        {
            public StompDoubleDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            /// <summary>
            /// Numbers go as text in the invariant culture, whatever the machine's culture.
            /// </summary>
            public override byte[] AsBytes(object value)
            {
                return UTF_8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            public override object AsObject(byte[] value)
            {
                // Parses with the invariant culture too, so "3.5" reads as 3.5 whatever the local
                // decimal separator; malformed text throws FormatException.
                return Double.Parse(UTF_8.GetString(value, 0, value.Length), CultureInfo.InvariantCulture);
            }
        }

        private class StompFloatDataType : StompDataType
        {
            public StompFloatDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Same text encoding as double; 1.5f becomes the bytes of "1.5".
                return UTF_8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            public override object AsObject(byte[] value)
            {
                // Parses the text back into a float with the invariant culture.
                return Single.Parse(UTF_8.GetString(value, 0, value.Length), CultureInfo.InvariantCulture);
            }
        }

        private class StompIntegerDataType : StompDataType
        {
            public StompIntegerDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Written as plain decimal text, so -42 becomes the three bytes of "-42".
                return UTF_8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            public override object AsObject(byte[] value)
            {
                // Int32.Parse throws OverflowException for text outside the int range and
                // FormatException for non-numeric text.
                return Int32.Parse(UTF_8.GetString(value, 0, value.Length), CultureInfo.InvariantCulture);
            }
        }

        private class StompLongDataType : StompDataType
        {
            public StompLongDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Same text form as int; the type tag, not the text, decides that the value is
                // read back as a long.
                return UTF_8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            public override object AsObject(byte[] value)
            {
                return Int64.Parse(UTF_8.GetString(value, 0, value.Length), CultureInfo.InvariantCulture);
            }
        }

        private class StompNullDataType : StompDataType
        {
            public StompNullDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            /// <summary>
            /// A null value has no payload: AsBytes gives null and AsObject ignores its input.
            /// </summary>
            public override byte[] AsBytes(object value)
            {
                return null;
            }

            public override int FixedLength
            {
                get
                {
                    return 0;
                }
            }

            public override object AsObject(byte[] value)
            {
                return null;
            }
        }

        private class StompShortDataType : StompDataType
        {
            public StompShortDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                return UTF_8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            public override object AsObject(byte[] value)
            {
                // Int16.Parse throws OverflowException for text above 32767 or below -32768.
                return Int16.Parse(UTF_8.GetString(value, 0, value.Length), CultureInfo.InvariantCulture);
            }
        }

        private class StompStringDataType : StompDataType
        {
            public StompStringDataType(byte encodedType, String name)
                : base(encodedType, name)
            {
            }

            public override byte[] AsBytes(object value)
            {
                // Uses ToString, so a non-string value is encoded by its string form. A null value
                // would throw here, but GetType maps null to NULL and never selects this type for
                // it.
                return UTF_8.GetBytes(value.ToString());
            }

            public override object AsObject(byte[] value)
            {
                // Decodes the whole array as UTF-8; an empty array gives the empty string.
                return UTF_8.GetString(value, 0, value.Length);
            }
        }
        #endregion
    }
}
