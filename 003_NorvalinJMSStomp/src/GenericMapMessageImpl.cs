/*
 * Holds a map message body as a name-to-value map and converts it to and from a compact binary
 * layout. A message created for sending starts empty and writable. One created from a received
 * buffer is decoded in its constructor and is read-only, so every setter then throws
 * MessageNotWriteableException. Typed getters accept the stored type plus some narrower or string
 * types and convert through System.Convert. BodyAsBytes writes each entry as a length-prefixed
 * UTF-8 key, a StompDataType type byte and, unless the value is null, the value bytes, prefixed by
 * a length only for variable-length types; Decode reads that same layout back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Norvalin.HTML5;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    internal class GenericMapMessageImpl : GenericMessageImpl, IGenericMapMessage
    {
        /// <summary>
        /// Used for keys in both BodyAsBytes and Decode, so a key decodes to the same string it was
        /// encoded from.
        /// </summary>
        private static readonly UTF8Encoding UTF_8 = (UTF8Encoding)KZCharset.ForName("UTF-8").Encoding;
        /// <summary>
        /// A name can be stored with a null value, which ItemExists reports as present.
        /// </summary>
        private IKZMap<String, Object> _map;

		internal GenericMapMessageImpl(IGenericAcknowledgementListener acknowledgementListener)
			: base(acknowledgementListener)
        {
            _map = new KZHashMap<String, Object>();
            this._writable = true;
        }

		internal GenericMapMessageImpl(ByteBuffer buffer, IGenericAcknowledgementListener acknowledgementListener)
			: base(acknowledgementListener)
        {
            // A malformed body therefore fails here at construction, with the StompException
            // thrown by Decode.
            this._map = Decode(buffer);
            this._writable = false;
        }

        public override void ClearBody()
        {
            base.ClearBody();
            // A fresh map is assigned, so every entry, whether decoded or set, is dropped.
            _map = new KZHashMap<String, Object>();
        }

        public bool GetBoolean(String name)
        {
            Object @object = GetItem(name);

            // A null entry converts to false; a string converts only if it reads True or False
            // ignoring case, otherwise Convert throws FormatException.
            if (@object == null || @object is bool || @object is String)
                return System.Convert.ToBoolean(@object);
            throw new MessageFormatException("Invalid map entry type");
        }

        public byte GetByte(String name)
        {
            Object @object = GetItem(name);
            // A null entry gives 0 and a string is parsed, e.g. "12" gives 12, while "300" is out
            // of range and Convert throws OverflowException.
            if (@object == null || @object is byte || @object is String)
                return System.Convert.ToByte(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public byte[] GetBytes(String name)
        {
            Object @object = GetItem(name);

            if (@object == null)
            {
                return null;
            }
            else if (@object is byte[])
            {
                // The stored array is copied, so a caller changing the returned bytes cannot alter
                // the message body.
                byte[] aByte = (byte[])@object;
                byte[] dest = new byte[aByte.Length];
                Array.Copy(aByte, dest, dest.Length);
                return dest;
            }
            else
            {
                throw new MessageFormatException("Invalid map entry type");
            }
        }

        public char GetChar(String name)
        {
            Object @object = GetItem(name);

            // Unlike the numeric getters, a null entry is not turned into zero: Convert.ToChar
            // throws ArgumentNullException on the null string.
            if (@object == null)
                return System.Convert.ToChar((string)null);
            else if (@object is char)
                return (char)@object;

            throw new MessageFormatException("Invalid map entry type");
        }

        public short GetShort(String name)
        {
            Object @object = GetItem(name);

            // Only narrower stored types are widened: a value stored with SetInt, even 5, is
            // rejected here with MessageFormatException, while a stored byte 5 returns 5.
            if (@object == null || @object is short || @object is byte || @object is String)
                return System.Convert.ToInt16(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public int GetInt(String name)
        {
            Object @object = GetItem(name);

            if (@object == null || @object is int || @object is short || @object is byte || @object is String)
                return System.Convert.ToInt32(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public long GetLong(String name)
        {
            Object @object = GetItem(name);

            // Each wider getter accepts every narrower integer type, so GetLong reads values set
            // by SetByte, SetShort, SetInt or SetLong.
            if (@object == null || @object is long || @object is int || @object is short || @object is byte || @object is String)
                return System.Convert.ToInt64(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public double GetDouble(String name)
        {
            Object @object = GetItem(name);

            // Float widens to double here, but GetFloat rejects a stored double, so an entry set
            // with SetDouble is readable only through GetDouble, GetString or GetObject.
            if (@object == null || @object is double || @object is float || @object is String)
                return System.Convert.ToDouble(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public float GetFloat(String name)
        {
            Object @object = GetItem(name);

            if (@object == null || @object is float || @object is String)
                return System.Convert.ToSingle(@object);

            throw new MessageFormatException("Invalid map entry type");
        }

        public Object GetObject(String name)
        {
            Object @object = GetItem(name);

            // Only byte arrays are copied; every other value, including null, is returned as
            // stored.
            if (@object is byte[])
            {
                byte[] aByte = (byte[])@object;
                byte[] dest = new byte[aByte.Length];
                Array.Copy(aByte, dest, dest.Length);
                return dest;
            }
            return @object;
        }

        public String GetString(String name)
        {
            Object @object = GetItem(name);

            // Any other stored value is rendered with ToString, e.g. an int 42 gives "42" and a
            // bool true gives "True".
            if (@object == null)
                return null;
            else if (@object is byte[])
            {
                throw new MessageFormatException("Invalid map entry type");
            }

            return @object.ToString();
        }

        /// <returns>
        /// an enumeration of all the names in the MapMessage.
        /// </returns>
        public IEnumerator<String> MapNames
        {
            get
            {
                return _map.KeySet().GetEnumerator();
            }
        }

        public void SetBoolean(String name, bool value)
        {
            SetItem(name, value);
        }

        public void SetByte(String name, byte value)
        {
            SetItem(name, value);
        }

        public void SetChar(String name, char value)
        {
            SetItem(name, value);
        }

        public void SetShort(String name, short value)
        {
            SetItem(name, value);
        }

        public void SetInt(String name, int value)
        {
            SetItem(name, value);
        }

        public void SetLong(String name, long value)
        {
            SetItem(name, value);
        }

        public void SetDouble(String name, double value)
        {
            SetItem(name, value);
        }

        public void SetFloat(String name, float value)
        {
            SetItem(name, value);
        }

        public void SetObject(String name, Object value)
        {
            // Null passes this check and is stored as an entry; a value of any other type is
            // rejected before the writability check in SetItem runs.
            if (value != null && !(value is String)
                    && !(value is bool) && !(value is byte)
                    && !(value is short) && !(value is int)
                    && !(value is long) && !(value is float)
                    && !(value is double) && !(value is char)
                    && !(value is byte[]))
            {
                throw new JMSException("Object value must be one of Boolean, Byte, Short, Integer, Long, Float, Double, char, String, byte[]");
            }

            SetItem(name, value);
        }

        public void SetString(String name, String value)
        {
            SetItem(name, value);
        }

        public void SetBytes(String name, byte[] value)
        {
            SetItem(name, value);
        }

        public void SetBytes(String name, byte[] value, int offset, int length)
        {
            SetItem(name, ArrayUtil.CopyOfRange(value, offset, length));
        }

        public bool ItemExists(String name)
        {
            return _map.ContainsKey(name);
        }

        private Object GetItem(String name)
        {
            // Names are validated on reads too, so GetInt(null) throws ArgumentException rather
            // than returning a default.
            if (name == null || "".Equals(name))
            {
                throw new System.ArgumentException("Property names cannot be empty or null");
            }
            return _map.Get(name);
        }

        private void SetItem(String name, Object value)
        {
            // Writability is checked first, so a read-only message throws
            // MessageNotWriteableException even when the name is also empty.
            if (!this._writable)
            {
                throw new MessageNotWriteableException("Map not writable");
            }

            if (name == null || "".Equals(name))
            {
                throw new System.ArgumentException("Property names cannot be empty or null");
            }

            _map.Put(name, value);
        }

        public override byte[] BodyAsBytes
        {
            get
            {

                // Example: a single entry with key "a" and a null value encodes as three bytes:
                // the length 1, the byte for 'a', and the NULL type byte.
                ByteBuffer buf = new ByteBuffer();

                foreach (string key in _map.KeySet())
                {

                    //encode key
                    byte[] keyBytes = UTF_8.GetBytes(key);
                    EncodeDataLength(keyBytes.Length, buf);
                    buf.PutBytes(keyBytes);

                    //encode value
                    Object obj = _map.Get(key);
                    StompDataType dataType = StompDataType.GetType(obj);

                    buf.Put(dataType.TypeByte());

                    if (dataType != StompDataType.NULL)
                    {
                        byte[] bytes = dataType.AsBytes(obj);
                        // A FixedLength of -1 marks a variable-length type; fixed-length values
                        // are written without a prefix because Decode takes their size from the
                        // type.
                        if (dataType.FixedLength == -1)
                        {
                            EncodeDataLength(bytes.Length, buf);
                        }
                        buf.PutBytes(bytes);
                    }
                }

                // Flip switches the buffer from writing to reading, so Remaining then counts
                // exactly the bytes written.
                buf.Flip();

                byte[] result = new byte[buf.Remaining()];
                buf.GetBytes(result, 0, buf.Remaining());
                return result;
            }
        }

        /// <summary>
        /// Lengths below 126 take one byte; lengths from 126 to 65535 take the marker 126 plus an
        /// unsigned short; larger ones take the marker 127 plus a long. E.g. 300 is written as 126
        /// followed by 300 as an unsigned short.
        /// </summary>
        private void EncodeDataLength(int length, ByteBuffer buf)
        {
            if (length < 126)
            {
                buf.Put((byte)length);
            }
            else if (length <= 65535)
            {
                buf.Put((byte)126);
                buf.PutUnsignedShort((ushort)length);
            }
            else
            {
                buf.Put((byte)127);
                buf.PutLong(length);
            }
        }

        private int DecodeDataLength(ByteBuffer buf)
        {
            // The top bit is masked off, so the first byte reads as 0 to 127 and selects one of
            // the three forms EncodeDataLength writes.
            int length = buf.Get() & 0x7f;
            if (length < 126)
            {
                return length;
            }
            else if (length == 126)
            {
                return buf.GetUnsignedShort();
            }
            else if (length == 127)
            {
                return ((int)buf.GetLong());
            }
            else
                throw new ArgumentException("Invalid buffer length. The value of the length byte must not exceed 127");
        }

        private static void CheckDataLength(int length, ByteBuffer buf)
        {
            // Checked before any array is allocated, so a corrupt or negative length stops
            // decoding instead of reading past the body.
            if (length < 0 || length > buf.Remaining())
            {
                throw new ArgumentException("Invalid data length: " + length);
            }
        }

        private IKZMap<String, Object> Decode(ByteBuffer frameBody)
        {
            try
            {
                KZHashMap<String, Object> m = new KZHashMap<String, Object>();
                // Entries are read until the buffer is exhausted; an empty body decodes to an
                // empty map.
                while (frameBody.HasRemaining())
                {

                    //read the key length
                    int keyLength = DecodeDataLength(frameBody);
                    CheckDataLength(keyLength, frameBody);

                    //read the key
                    byte[] keyBytes = new byte[keyLength];
                    frameBody.GetBytes(keyBytes, 0, keyLength);

                    //convert key byte array to key string
                    String key = UTF_8.GetString(keyBytes, 0, keyLength);


                    //read the data type
                    StompDataType dataType = StompDataType.DecodeDataTypeByte(frameBody.Get());

                    Object value = null;

                    if (dataType != StompDataType.NULL)
                    {

                        //if data type is not fixed length then this means we need to read the length
                        //in bytes of the encoded data
                        int length = dataType.FixedLength == -1 ? DecodeDataLength(frameBody) : dataType.FixedLength;
                        CheckDataLength(length, frameBody);

                        //read the encoded data
                        byte[] bytes = new byte[length];
                        frameBody.GetBytes(bytes, 0, length);

                        //convert encoded data byte array to the corresponding value
                        value = dataType.AsObject(bytes);
                    }
                    //set the key value pair
                    m.Put(key, value);
                }

                return m;


            }
            catch (Exception e)
            {
                String message = "Error while decoding the frame body of map message to the corresponding map:";
                // Any failure, including the ArgumentException from a bad length, is rethrown as a
                // StompException whose LinkedException holds the original error.
                var stompException = new StompException(message);
                stompException.LinkedException = e;
                throw stompException;

            }
        }

        internal override GenericBaseMessageImpl CreateGenericMessage()
        {
            // Creates an empty, writable map message that shares this message's acknowledgement
            // listener.
            return new GenericMapMessageImpl(_acknowledgementListener);
        }

        public override IGenericBaseMessage Clone()
        {
            // After the base copy the clone gets its own map: byte arrays are copied, and other
            // values are placed in the new map as they are.
            GenericMapMessageImpl _clone = (GenericMapMessageImpl)base.Clone();
            KZHashMap<String, Object> clonedMap = new KZHashMap<String, Object>();

            IEnumerator<String> names = this.MapNames;
            while (names.MoveNext())
            {
                string key = names.Current;
                Object value = _map.Get(key);

                if (value != null && value.GetType().IsArray)
                {
                    byte[] original = _map.Get(key) as byte[];
                    byte[] _clonedArr = new byte[original.Length];
                    Array.Copy(original, _clonedArr, original.Length);
                    clonedMap.Put(key, _clonedArr);
                }
                else
                {
                    clonedMap.Put(key, value);
                }
            }

            _clone._map = clonedMap;
            return _clone;
        }
    }
}
