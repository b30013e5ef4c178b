/*
 * Converts STOMP frames to and from bytes. Decode appends each incoming chunk to a read buffer
 * that persists between calls. It then parses as many complete frames as the bytes allow: command
 * line, headers, a binary properties block for MESSAGE and SEND, and a body ended by
 * content-length or NUL. Each frame goes to the listener, and the unparsed tail is compacted for
 * the next call. Encode writes the same layout into a fresh buffer, and the length helpers must
 * agree byte for byte with the decoder. Listener must be set before Decode completes a frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Norvalin.HTML5;
using Norvalin.Chai;
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp
{
	/// <summary>
	/// Stomp uses a <code>readBuffer</code> to handle incomplete input. If we have
	/// multiple frames which each have a content-length, we need to keep track
	/// of how many bytes we've already decoded so we know where we're at in the frame.
	/// </summary>
	internal class StompCodecImpl : IStompCodec
    {
		private static readonly Encoding UTF8 = Encoding.UTF8;
		/// <summary>
		/// Terminates a body that has no content-length header.
		/// </summary>
		private static readonly byte NULL_BYTE = 0;
		/// <summary>
		/// Ends every command and header line; a bare LF between frames is treated as a heartbeat.
		/// </summary>
		private static readonly byte LINEFEED_BYTE = 10; //'\n';
		private static readonly byte COLON_BYTE = 58; //':'
		
		/// <summary>
		/// Holds bytes received but not yet turned into frames, across Decode calls.
		/// </summary>
		private ByteBuffer _readBuffer;
		/// <summary>
		/// Index in _readBuffer where the first unparsed frame starts, so the next Decode resumes
		/// there.
		/// </summary>
		private int _readFrameAt;
		
		private IStompCodecListener _listener;


		// -----------------------------------------------------------------
		// Low-level methods to encode and decode a single frame

		public StompCodecImpl()
		{
			_readBuffer = ByteBuffer.Allocate(512);
			_readFrameAt = 0;
		}
		
		public IStompCodecListener Listener { set {
			_listener = value; } 
		}
		
		public static ByteBuffer EncodeFrame(StompFrame frame)
		{
			return new StompCodecImpl().Encode(frame);
		}
		
		/// <summary>
		/// Returns the last frame the buffer completes, or null if none completes; earlier frames
		/// in the same buffer are dropped.
		/// </summary>
		public static StompFrame DecodeFrame(ByteBuffer buffer)
		{
			StompFrame[] ret = new StompFrame[1];
			IStompCodecListener listener = new LastFrameListener(ret);
			IStompCodec codec = new StompCodecImpl();
			codec.Listener = listener;
			codec.Decode(buffer);
			return ret[0];
		}
		
		// ----------------------------------------------------------
		
		public void Decode(ByteBuffer buffer)
		{
			// Append, then bound reading at the end of the data and rewind to the first unparsed
			// frame.
			_readBuffer.PutBuffer(buffer);
			_readBuffer.Limit = _readBuffer.Position;
			_readBuffer.Position = _readFrameAt;
			while (true) 
			{
				// On any break, Reset returns here, so a partial frame is kept whole for the next
				// call.
				_readBuffer.Mark();
				
				if (!_readBuffer.HasRemaining())
				{
					break;
				}
				
				// Skip any heartbeat frames, which consist of LF
				while (_readBuffer.HasRemaining() && _readBuffer.GetAt(_readBuffer.Position) == LINEFEED_BYTE) 
				{
					_readBuffer.Get();
				}
				
				// Check to see whether we have a complete line
				int limit = _readBuffer.IndexOf(LINEFEED_BYTE);
				// No LF means the command line is incomplete, so wait for more bytes.
				if (limit == -1) 
				{
					break;
				}
				string command = ByteBufferUtils.ReadLine(_readBuffer);
				if (command == null) 
				{
					break;
				}
				
				// Get all the headers
				int contentLength = -1;
				string contentType = null;
				string line = null;

				bool completed = false;
				IKZMap<string, string> headers = new KZHashMap<string, string>();
				// ReadLine yields null when no full line remains, leaving completed false; an
				// empty line ends the headers.
				line = ByteBufferUtils.ReadLine(_readBuffer);
				while (line != null) 
				{
					if (line.Length == 0) 
					{
						completed = true;
						break;
					}
					int colon = line.IndexOf(":");
					if (colon == -1) 
					{
						throw new StompException("Unexpected parse failure");
					}
					// Only the first colon splits, so values may contain colons; a non-numeric
					// content-length makes int.Parse throw.
					string key = line.Substring(0, colon).Trim();
					string value = line.Substring(colon + 1).Trim();
					headers.Put(key, value); 
					if (key.Equals("content-length")) 
					{
						contentLength = int.Parse(value);
						if (contentLength < 0)
						{
							throw new StompException("Invalid content-length header");
						}
					}
					else if (key.Equals("content-type"))
					{
						contentType = value;
					}
					line = ByteBufferUtils.ReadLine(_readBuffer);
				}

				if (contentType != null) 
				{
					// Verify appropriate headers are present
					if (contentType.Equals(StompFrame.CONTENT_TYPE_MAP) && contentLength == -1) 
					{
						throw new StompException("content-length header is missing for content-type=\"application/x-map\"");
					}
				}
				
				// Headers are cut off mid-stream, so rewind and wait.
				if (!completed) 
				{
					// More content needed so stop parsing
					break;
				}
				
				// Decode properties content
				StompPropertiesContent propertiesContent = null;
				// Case-insensitive, so "message" and "MESSAGE" both parse; an unknown command
				// makes Enum.Parse throw.
				StompFrame.EKind kind = (StompFrame.EKind)Enum.Parse(typeof(StompFrame.EKind), command, true);
				if (kind == StompFrame.EKind.MESSAGE || kind == StompFrame.EKind.SEND) 
				{
					try
					{
						// DecodePropertiesContent reports a truncated block with
						// IndexOutOfRangeException, caught below as "wait for more data".
						propertiesContent = DecodePropertiesContent(_readBuffer);
					}
					catch (IndexOutOfRangeException)
					{
						// The block has not all arrived yet
						break;
					}
				}
				
				ByteBuffer body = null;
				if (contentLength != -1) 
				{
					// The trailing NUL after the body must also have arrived, so 5 body bytes need
					// at least 6 remaining.
					if (_readBuffer.Remaining() <= contentLength) 
					{
						break;
					}
					if (contentType == null) 
					{
						// Default type depends on framing: length-framed bodies are binary,
						// NUL-framed ones are text.
						headers.Put("content-type", "application/octet-stream");
					}
					
					body = _readBuffer.Slice();
					body.Limit = body.Position + contentLength;
					
					// Skips the body plus its trailing NUL.
					_readBuffer.Skip(contentLength + 1);
				}
				else 
				{
					// Body ends at the first NUL; e.g. position 40 and NUL at 52 give a 12-byte
					// body and a 13-byte skip.
					int end = _readBuffer.IndexOf(NULL_BYTE);
					if (end == -1) 
					{
						break;
					}
					if (contentType == null) 
					{
						headers.Put("content-type", "text/plain");
					}
					
					body = _readBuffer.Slice();
					int endOfMessage = end - _readBuffer.Position;
					body.Limit = endOfMessage;
					
					_readBuffer.Skip(endOfMessage + 1);
				}
				
				// We have a complete frame
				StompFrame frame = new StompFrame(kind);
				frame.Headers = headers;
				frame.PropertiesContent = propertiesContent;
				// Copy the body so the frame does not share the read buffer
				int pos = body.Position;
				int rem = body.Remaining();
				byte[] buff = new byte[rem];
				System.Array.Copy(body.Array(), pos, buff, 0, rem);
				frame.Body = new ByteBuffer(buff);
				
				// Called synchronously, once per complete frame, before the next frame is parsed.
				_listener.OnFrame(frame);
			}
			// Remove the bytes we've already parsed
			_readBuffer.Reset();
			int tokens = _readBuffer.Remaining();
			_readBuffer.Compact();
			// Compact moves the tokens unparsed bytes to the front and leaves the position after
			// them, so subtracting gives their start.
			_readFrameAt = _readBuffer.Position - tokens;
		}
		
		public ByteBuffer Encode(StompFrame frame)
		{
			string command = frame.Command;
			IKZMap<string, string> headers = frame.Headers;
			ByteBuffer buffer = new ByteBuffer();
			buffer.PutString(command, UTF8);
			buffer.Put(LINEFEED_BYTE);
			
			// Colons in names, and NUL or LF in names or values, would break the line parsing in
			// Decode, so they are refused.
			foreach (string key in headers.KeySet()) 
			{
				string val = headers.Get(key);
				if (key.IndexOf(":") >= 0) 
				{
					throw new ArgumentException("Header names cannot contain colon");
				}
				if (key.IndexOf((char)NULL_BYTE) >= 0) 
				{
					throw new ArgumentException("Header names cannot contain null");
				}
				if (key.IndexOf((char)LINEFEED_BYTE) >= 0) 
				{
					throw new ArgumentException("Header names cannot contain newlines");
				}
				if (val.IndexOf((char)NULL_BYTE) >= 0) 
				{
					throw new ArgumentException("Header value cannot contain null");
				}
				if (val.IndexOf((char)LINEFEED_BYTE) >= 0) 
				{
					throw new ArgumentException("Header value cannot contain newlines");
				}
				buffer.PutString(key, UTF8);
				buffer.Put(COLON_BYTE);
				buffer.PutString(val, UTF8);
				buffer.Put(LINEFEED_BYTE);
			}
			
			ByteBuffer content = frame.Body;
			if (content != null) 
			{
				// Add headers for the type of content
				switch (frame.ContentKind) 
				{
				case StompFrame.ContentTypeKind.TEXT:

				    // A NUL would end a text body early when decoding, so such bodies switch to
				    // length framing.
				    if (content.IndexOf(NULL_BYTE) >= 0) 
					{
						// Null byte in the content, so add content-length and content-type headers
						buffer.PutString("content-type:", UTF8);
						buffer.PutString("text/plain", UTF8);
						buffer.Put(LINEFEED_BYTE);
						buffer.PutString("content-length:", UTF8);
						buffer.PutString(content.Remaining().ToString(), UTF8);
						buffer.Put(LINEFEED_BYTE);
					}
					break;
					
				// Decode rejects a map content-type without content-length, so both headers are
				// always written.
				case StompFrame.ContentTypeKind.MAP:

				    // This *must* be a StompMapMessage in terms of content
					buffer.PutString("content-type:", UTF8);
					buffer.PutString(StompFrame.CONTENT_TYPE_MAP, UTF8);
					buffer.Put(LINEFEED_BYTE);
					buffer.PutString("content-length:", UTF8);
					buffer.PutString(content.Remaining().ToString(), UTF8);
					buffer.Put(LINEFEED_BYTE);
					break;
					
				case StompFrame.ContentTypeKind.BINARY:

				    buffer.PutString("content-length:", UTF8);
					buffer.PutString(content.Remaining().ToString(), UTF8);
					buffer.Put(LINEFEED_BYTE);
					break;
				}
				// Blank line ends the headers.
				buffer.Put(LINEFEED_BYTE);
				StompFrame.EKind kind = (StompFrame.EKind)Enum.Parse(typeof(StompFrame.EKind), command, true);
				if (kind == StompFrame.EKind.MESSAGE || kind == StompFrame.EKind.SEND)
				{
					// Written for MESSAGE and SEND even without properties, as a single zero
					// length byte, because Decode always expects the block there.
					EncodePropertiesContent(frame.PropertiesContent, buffer);
				}
				buffer.PutBuffer(content);
				buffer.Put(NULL_BYTE);
			} 
			else 
			{
				// No content
				buffer.Put(LINEFEED_BYTE);
				StompFrame.EKind kind = (StompFrame.EKind)Enum.Parse(typeof(StompFrame.EKind), command, true);
				if (kind == StompFrame.EKind.MESSAGE || kind == StompFrame.EKind.SEND)
				{
					EncodePropertiesContent(frame.PropertiesContent, buffer);
				}
				buffer.Put(NULL_BYTE);
			}
			// Flip so the caller reads from the start of the encoded frame.
			buffer.Flip();
			return buffer;
		}

		
		/// <summary>
		/// Writes the total block length, then for each property its name length, name, type byte,
		/// a width for variable-length types, and the value.
		/// </summary>
		private void EncodePropertiesContent(StompPropertiesContent propertiesContent, ByteBuffer buf)
		{
			int length = CalculatePropertiesContentLength(propertiesContent);
			EncodeDataLength(length, buf);
			
			if (length == 0 || propertiesContent == null ||
                propertiesContent.Properties == null || propertiesContent.Properties.IsEmpty())
			{
				return;
			}

			IEnumerator<StompPropertiesContent.Property> it = propertiesContent.Properties.GetEnumerator();
			while (it.MoveNext())
			{
                StompPropertiesContent.Property p = it.Current;
				EncodeDataLength(p.Name.Remaining(), buf);
				EncodeBinary(p.Name, buf);
				buf.Put(p.Type.TypeByte());
				if (p.Type == StompDataType.NULL)
				{
					continue;
				}
				ByteBuffer val = p.Value;
				if (p.Type.FixedLength == -1)
				{
					// Encode length is using 15-bits if the property is of variable length
					short propLength = (short) val.Remaining();
					byte[] b = VariablePropertyLength.Encode(propLength);
					buf.PutBytes(b, 0, b.Length);
				}
				EncodeBinary(val, buf);
			}
		}

		/// <summary>
		/// Returns null for a zero-length block. A total longer than the remaining bytes throws
		/// IndexOutOfRangeException so that Decode waits for more data.
		/// </summary>
		private StompPropertiesContent DecodePropertiesContent(ByteBuffer buf)
		{
			if (buf == null)
			{
				return null;
			}

            int length = DecodeDataLength(buf);
			if (length == 0)
			{
				return null;
			}
			if (length > buf.Remaining())
			{
				throw new IndexOutOfRangeException("Properties content not all received");
			}

			StompPropertiesContent propertiesContent = new StompPropertiesContent();
			int offset = 0;
			// The buffer also holds the body, so the offset check below stops the loop at the
			// block's end.
			while (buf.HasRemaining())
			{
				int nameLength = DecodeDataLength(buf);
				if (nameLength > buf.Remaining())
				{
					throw new StompException("Protocol violation while decoding properties content");
				}
				byte[] nameBytes = new byte[nameLength];
				buf.Get(nameBytes, 0, nameLength);
				ByteBuffer name = ByteBuffer.Wrap(nameBytes);
				StompDataType type = StompDataType.DecodeDataTypeByte(buf.Get());
				ByteBuffer value = null;
				if (type != StompDataType.NULL)
				{
					byte[] val = null;
					int varLength = type.FixedLength;
					if (varLength == -1)
					{
						byte b1 = buf.Get();
						// A clear high bit on the first byte means a two-byte length; a set bit
						// means one byte.
						if ((b1 & 0x80) == 0)
						{
							val = new byte[2];
							val[0] = b1;
							val[1] = buf.Get();
						}
                        else
						{
							val = new byte[1];
							val[0] = b1;
						}
					}

                    int valLength = (varLength == -1 ? VariablePropertyLength.Decode(val) : varLength);
					if (valLength < 0 || valLength > buf.Remaining())
					{
						throw new StompException("Protocol violation while decoding properties content");
					}
					byte[] valueBuf = new byte[valLength];
					buf.Get(valueBuf, 0, valLength);
					value = ByteBuffer.Wrap(valueBuf);
				}

				propertiesContent.AddProperty(name, type, value);
				// Offset is rebuilt from CalculatePropertyCapacity, so it must count exactly the
				// bytes just read.
				offset += CalculatePropertyCapacity(name, type, value);

                if (offset == length)
				{
					break;
				}
			}

			if (offset != length)
			{
				throw new StompException("Protocol violation while decoding properties content");
			}

			return propertiesContent;
		}

		private int CalculatePropertiesContentLength(StompPropertiesContent propertiesContent)
		{
			if (propertiesContent == null || propertiesContent.Properties == null || propertiesContent.Properties.IsEmpty())
			{
				return 0;
			}

			int length = 0;
			IEnumerator<StompPropertiesContent.Property> it = propertiesContent.Properties.GetEnumerator();
			while (it.MoveNext())
			{
                StompPropertiesContent.Property p = it.Current;
				length += CalculatePropertyCapacity(p.Name, p.Type, p.Value);
			}

			return length;
		}

		private int CalculatePropertyCapacity(ByteBuffer name, StompDataType type, ByteBuffer value)
		{
			if (name == null || type == null)
			{
				string message = "Cannot calculate capacity with invalid property name and/or type";
				throw new ArgumentException(message);
			}

			// Property capacity is sum of length of
			// name + length of name + value + length of value
			int capacity = 0;
			int nameLength = name.Remaining();
			capacity += CalculateDataLengthCapacity(nameLength);
			capacity += nameLength;
			capacity += 1; // number of bytes used for type encoding

			if (type != StompDataType.NULL)
			{
				int valueLength = value.Remaining();
				if (type.FixedLength == -1)
				{
					capacity += CalculatePropertyLengthCapacity(valueLength);
				}
				capacity += valueLength;
			}

			return capacity;
		}

		/// <summary>
		/// Mirrors EncodeDataLength: below 0x7E one byte; up to 0xFFFF a marker plus ushort, 3;
		/// otherwise a marker plus long, 9. E.g. 200 gives 3.
		/// </summary>
		private int CalculateDataLengthCapacity(int length)
		{
			if (length < 0x7E)
			{
				return 1;
			}
			else if (length <= 0xFFFF)
			{
				return 3;
			}
			else
			{
				return 9;
			}
		}

		private int CalculatePropertyLengthCapacity(int length)
		{
			if (length < 0x7F)
			{
				return 1;
			}
			else if (length <= (int)(Math.Pow(2, 14) - 1))
			{
				return 2;
			}
			else
			{
                string message = "Invalid property length = {0}. Property length must be in the range 0 <= length <= (2^14 -1)";
				message = string.Format(message, length);
				throw new InvalidOperationException(message);
			}
		}

		private void EncodeDataLength(int length, ByteBuffer buf)
		{
            if (length < 0x7E)
			{
				buf.Put((byte) length);
			}
            else if (length <= 0xFFFF)
			{
				buf.Put((byte) 0x7E);
				buf.PutUnsignedShort((ushort) length);
			}
			else
			{
				buf.Put((byte) 0x7F);
				buf.PutLong(length);
			}
		}

		private void EncodeBinary(ByteBuffer binary, ByteBuffer buf)
		{
			buf.PutBuffer(binary);
		}

		private int DecodeDataLength(ByteBuffer buf)
		{
			// The high bit is ignored, so 0x85 reads as 5; 0x7E and 0x7F mark ushort and long
			// lengths.
			int b = (buf.Get() & 0x7F);
			if (b < 0x7E)
			{
				return b;
			}
			else if (b == 0x7E)
			{
				return buf.GetUnsignedShort();
			}
            else if (b == 0x7F)
			{
				// A long outside 0..int.MaxValue cannot index a buffer, so it is rejected.
				long l = buf.GetLong();
				if (l < 0 || l > int.MaxValue)
				{
					throw new StompException("Invalid buffer length");
				}
				return (int) l;
			}
			else
			{
				throw new ArgumentException("Invalid buffer length. The value of the length byte must not exceed 127");
			}
		}

		/// <summary>
		/// Each frame overwrites slot 0, so only the most recent survives.
		/// </summary>
		internal class LastFrameListener : IStompCodecListener
		{
            private StompFrame[] _ret;
            internal LastFrameListener(StompFrame[] ret) 
			{
				this._ret = ret;
			}
			
			public void OnFrame(StompFrame frame)
			{
				_ret[0] = frame;
			}
		}
	}
}
