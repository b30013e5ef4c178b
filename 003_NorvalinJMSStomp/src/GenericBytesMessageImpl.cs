/*
 * Holds a message body as a typed binary stream over one ByteBuffer that is first written and then
 * read. Each Write method appends at the buffer position in a fixed width, and the matching Read
 * method takes the same width back after checking that enough bytes remain. The _writable flag
 * from the base class selects the mode: CheckWritable and CheckReadable throw in the wrong one.
 * Setting Writable to false or calling Reset flips the buffer, so its limit marks the end of the
 * written body and reads start at index 0.
 */
using System;
using System.Text;
using Norvalin.Chai;
using Norvalin.HTML5;

namespace Norvalin.JMS.Stomp
{
	internal class GenericBytesMessageImpl : GenericMessageImpl, IGenericBytesMessage, IGenericMessage, IGenericBaseMessage, IBytesMessage, IMessage
	{
		/// <summary>
		/// Shared encoder used by both WriteUTF and ReadUTF, so strings are encoded and decoded the
		/// same way.
		/// </summary>
		private static readonly UTF8Encoding _UTF8 = (UTF8Encoding)Norvalin.Chai.KZCharset.ForName("UTF-8").Encoding;
		
		private ByteBuffer _buffer;
		
		/// <summary>
		/// Body length in bytes, reported by BodyLength; fixed at construction for a received body,
		/// or set on the flip when writing ends.
		/// </summary>
		private int _initialSize;

		public GenericBytesMessageImpl(): this(null)
		{
		}

		/// <summary>
		/// New outgoing body: 128-byte buffer, writable, with nothing written yet.
		/// </summary>
		public GenericBytesMessageImpl(IGenericAcknowledgementListener listener)
		: base(listener)
		{
			_buffer = ByteBuffer.Allocate(128);
			_buffer.Limit = 128;
			_initialSize = 0;
			_writable = true;
			_buffer.Mark();
		}

        /// <summary>
        /// Wraps bytes that were received: read-only, and the body length is whatever lies between
        /// the buffer's position and limit.
        /// </summary>
        public GenericBytesMessageImpl(ByteBuffer buffer, IGenericAcknowledgementListener listener)
		: base(listener)
		{
			_buffer = buffer;
			_initialSize = buffer.Remaining();
			_writable = false;
			_buffer.Mark();
		}

		/// <summary>
		/// Going from writable to read-only flips the buffer, e.g. after WriteInt and WriteShort
		/// the position is 6, so the limit becomes 6, the position 0 and _initialSize 6.
		/// </summary>
		public override bool Writable
		{
			set
			{
				if (_writable && !value)
				{
					_buffer.Flip();
					_initialSize = _buffer.Limit;
				}
				base.Writable = value;
			}
		}

		/// <summary>
		/// Copies from index 0 to the written end (position) while writing, or to the limit once
		/// read-only, whatever has been read so far.
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				return ArrayUtil.CopyOfRange(_buffer.Array(), 0, _writable ? _buffer.Position : _buffer.Limit);
			}
		}

		public long BodyLength
		{
			get
			{
				CheckReadable();
				// The size given at construction, or the bytes written once the body was flipped.
				return _initialSize;
			}
		}

		/// <summary>
		/// Reopens the body for writing on a fresh 128-byte buffer, as the parameterless path does.
		/// </summary>
		public override void ClearBody()
		{
			base.ClearBody();
			_buffer = ByteBuffer.Allocate(128);
			_buffer.Limit = 128;
    	}

		public bool ReadBoolean()
		{
			CheckReadable();

			if (_buffer.Remaining() < 1)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}

			// Any nonzero byte reads as true.
			return (_buffer.Get() == 0) ? false : true;
		}

		public byte ReadByte()
		{
			CheckReadable();

			if (_buffer.Remaining() < 1)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}

			return _buffer.Get();
		}
		
		public int ReadBytes(byte[] b)
		{
			return ReadBytes(b, b.Length);
		}
		
		/// <summary>
		/// Returns -1 once nothing remains; otherwise it returns the count copied to the start of
		/// b. E.g. with b of length 10 and 4 bytes left, a size of 6 copies 4, and a size of 0 with
		/// 20 bytes left copies 10.
		/// </summary>
		public int ReadBytes(byte[] b, int size)
		{
			CheckReadable();

			// A size of 0 or less reads what fits; a size larger than the array throws.
			if (size > b.Length)
			{
				throw new IndexOutOfRangeException();
			}
			
			int remainingBytes = _buffer.Remaining();
			if (remainingBytes <= 0)
			{
				return -1;
			}

			if (size <= 0 || remainingBytes < size)
			{
				size = Math.Min(remainingBytes, b.Length);
			}

			_buffer.GetBytes(b, 0, size);

			return size;
		}
		
		public char ReadChar()
		{
			CheckReadable();
			
			if (_buffer.Remaining() < 2)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}
			// WriteChar puts the char as a big-endian short.
			return (char)_buffer.GetUnsignedShort();
		}

		/// <summary>
		/// Rebuilds the value from the 8-byte bit pattern written by WriteDouble.
		/// </summary>
		public double ReadDouble()
		{
			CheckReadable();
			long longValue = ReadLong();
			return KZDouble.LongBitsToDouble(longValue);
		}

		/// <summary>
		/// Rebuilds the value from the 4-byte bit pattern written by WriteFloat.
		/// </summary>
		public float ReadFloat()
		{
			CheckReadable();
			int intValue = ReadInt();
			return KZFloat.IntBitsToFloat(intValue);
		}

		public int ReadInt()
		{
			CheckReadable();
			
			if (_buffer.Remaining() < 4)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}
			
			return _buffer.GetInt();
		}

		public long ReadLong()
		{
			CheckReadable();

			if (_buffer.Remaining() < 8)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}
			
			return _buffer.GetLong();
		}

		public short ReadShort()
		{
			CheckReadable();
			
			if (_buffer.Remaining() < 2)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}
			
			return _buffer.GetShort();
		}
		
		/// <summary>
		/// Reads a 2-byte unsigned length, then narrows the limit to that many bytes so GetString
		/// stops at the string's end, and restores the limit afterwards.
		/// </summary>
		public string ReadUTF()
		{
			CheckReadable();
			int oldLimit = _buffer.Limit;
			
			int length = _buffer.GetUnsignedShort();
			if (_buffer.Remaining() < length)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}

			_buffer.Limit = _buffer.Position + length;
			String str = _buffer.GetString(_UTF8);

			_buffer.Limit = oldLimit;

			return str;
		}

		public int ReadUnsignedByte()
		{
			CheckReadable();
			
			if (_buffer.Remaining() < 1)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}
			
			int value = _buffer.Get();
			return (value >= 0) ? value : value + 256;
		}

		public int ReadUnsignedShort()
		{
			CheckReadable();
			
			if (_buffer.Remaining() < 2)
			{
				throw new MessageEOFException("Reached end of BytesMessage");
			}

			return _buffer.GetUnsignedShort();
		}

		/// <summary>
		/// Also rewinds a read-only body to index 0, so it can be read again from the start.
		/// </summary>
		public void Reset()
		{
			// A body still being written is flipped, so reading stops at its end.
			if (_writable)
			{
				_buffer.Flip();
				_initialSize = _buffer.Limit;
			}
			_buffer.Position = 0;
			_writable = false;
		}

		public void WriteBoolean(bool v)
		{
			CheckWritable();
			// Booleans take one byte, 1 or 0.
			_buffer.Put((byte)(v ? 1 : 0));
		}

		public void WriteByte(byte b)
		{
			CheckWritable();
			_buffer.Put(b);
		}
		
		public void WriteBytes(byte[] b)
		{
			CheckWritable();
			_buffer.PutBytes(b);
		}

		public void WriteBytes(byte[] b, int offset, int length)
		{
			CheckWritable();

			byte[] bytes = ArrayUtil.CopyOfRange(b, offset, length);
			_buffer.PutBytes(bytes);
		}
		
		public void WriteChar(char c)
		{
			CheckWritable();

			short n = (short)c;
			_buffer.PutShort(n);
		}

		public void WriteDouble(double v)
		{
			CheckWritable();
			WriteLong(KZDouble.DoubleToLongBits(v));
		}

		public void WriteFloat(float v)
		{
			CheckWritable();
			WriteInt(KZFloat.FloatToIntBits(v));
		}

		public void WriteInt(int v)
		{
			CheckWritable();
			_buffer.PutInt(v);
		}

		public void WriteLong(long v)
		{
			CheckWritable();
			_buffer.PutLong(v);
		}
		
		/// <summary>
		/// Checks types in this order and delegates to the typed writer. Null throws
		/// NullReferenceException; any other type, char included, throws MessageFormatException.
		/// </summary>
		public void WriteObject(Object value)
		{
			CheckWritable();
			
			if (value == null)
			{	
				throw new NullReferenceException();
			}
			
			if (value is String)
			{
				WriteUTF((String)value);
			}
			else
			{
				if (value is bool)
				{
					WriteBoolean((bool)value);
				}
				else
				{
					if (value is byte)
					{
						WriteByte((byte)value);
					}
					else
					{
						if (value is short)
						{
							WriteShort((short)value);
						}
						else
						{
							if (value is int)
							{
								WriteInt((int)value);
							}
							else
							{
								if (value is long)
								{
									WriteLong((long)value);
								}
								else
								{
									if (value is float)
									{
										WriteFloat((float)value);
									}
									else
									{
										if (value is double)
										{
											WriteDouble((double)value);
										}
										else
										{
											if (value is byte[])
											{
												WriteBytes((byte[])value);
											}
											else
											{
												throw new MessageFormatException("Invalid type");
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		
		public void WriteShort(short v)
		{
			CheckWritable();
			_buffer.PutShort(v);
		}

		/// <summary>
		/// Writes a 2-byte length prefix followed by the UTF-8 bytes, e.g. "héllo" becomes the
		/// prefix 6 and then 6 bytes.
		/// </summary>
		public void WriteUTF(String string_)
		{
			CheckWritable();
			
			// A string of at most 16383 chars encodes to at most 49149 bytes, which fits the
			// 2-byte prefix, so only longer strings are counted.
			if (string_.Length > 16383)
			{
				long valueInBytes = CountUTFBytes(string_);
				
				if (valueInBytes > 65535)
					throw new System.ArgumentException("The encoded string is longer than 65535 bytes");
			}
			
			// The byte length is known only after encoding, so 2 bytes are skipped, the string is
			// written, and the prefix is filled in afterwards. The position then moves back past
			// the string so the next write appends.
			int oldPos = _buffer.Position;
			_buffer.Position = oldPos + 2;
			_buffer.PutString(string_, _UTF8);
			int newLength = _buffer.Position-oldPos-2;
			_buffer.Position = oldPos;
			
			_buffer.PutUnsignedShort((ushort)newLength);
			
			_buffer.Position = _buffer.Position + newLength;
		}

		public override byte[] BodyAsBytes
		{
			get
			{
				byte[] byteArrayValue = _buffer.Array();
				return ArrayUtil.CopyOfRange(byteArrayValue, 0, _writable ? _buffer.Position : _buffer.Limit);
			}
		}

		/// <summary>
		/// The new empty message keeps this message's acknowledgement listener.
		/// </summary>
		internal override GenericBaseMessageImpl CreateGenericMessage()
        {
            return new GenericBytesMessageImpl(_acknowledgementListener);
        }

        public override IGenericBaseMessage Clone()
        {
            // The base clone copies the header and flag fields; the clone is then given its own
            // buffer.
            GenericBytesMessageImpl clone = (GenericBytesMessageImpl)base.Clone();
            // The clone gets its own copy of the bytes, with the same position and limit.
            clone._buffer = ByteBuffer.Wrap((byte[])_buffer.Array().Clone());
            clone._buffer.Limit = _buffer.Limit;
            clone._buffer.Position = _buffer.Position;
            clone._initialSize = _initialSize;
            return clone;
        }
		
		/// <summary>
		/// Estimates the encoded size per char: 1 byte for 1–127, 2 for 0 and 128–2047, 3 for
		/// anything above.
		/// </summary>
		private long CountUTFBytes(String str)
		{
			int utfCount = 0;
			int length = str.Length;
			for (int i = 0; i < length; i++)
			{
				int charValue = str[i];
				if (charValue > 0 && charValue <= 127)
				{
					utfCount++;
				}
				else
				{
					if (charValue <= 2047)
					{
						utfCount += 2;
					}
					else
					{
						utfCount += 3;
					}
				}
			}
			return utfCount;
		}
	}
}
