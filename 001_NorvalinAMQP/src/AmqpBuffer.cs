/*
 * Encodes outgoing AMQP 0-9-1 method, content-header and body frames into this buffer and decodes
 * incoming ones, joining bodies that are split over several frames. Each writer opens a frame with
 * a placeholder size. It then writes the payload by the parameter types of an AmqpMethod or by the
 * basic property table, and finally patches the size and appends the end octet. GetFrame is polled
 * after bytes arrive; ReadFrame rewinds and returns null when a frame is incomplete, so the same
 * call can be repeated later. A content header records its channel's announced body size, which
 * GetFrame uses to decide when the gathered body frames are complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Norvalin.HTML5;

namespace Norvalin.AMQP
{
    /// <summary>
    /// Writes and reads AMQP 0-9-1 frames: octet type, short channel, long size, payload, 0xCE.
    /// Unread bytes stay from Position to Limit, and new bytes are appended at Limit.
    /// </summary>
    internal class AmqpBuffer : ByteBuffer
    {
        /// <summary>
        /// UTF-8 for short strings, table keys and text field values; the false leaves out the
        /// byte-order mark that GetPreamble would otherwise report.
        /// </summary>
        private static readonly Encoding UTF8 = new UTF8Encoding(false);
        // Longstr method arguments carry bytes (such as the AMQPLAIN response) one char a byte.
        private static readonly Encoding Latin1 = Encoding.Latin1;
        /// <summary>
        /// Eight bytes of every frame are overhead (7 header bytes and the end octet), so a body
        /// frame carrying BODY_CHUNK bytes is exactly FRAME_MIN_SIZE long; for a FRAME_MIN_SIZE of
        /// 4096 that is 4088 bytes a frame.
        /// </summary>
        private const int BODY_CHUNK = AmqpConstants.FRAME_MIN_SIZE - 8;

        /// <summary>
        /// Body size announced by the latest content header on each channel; GetFrame compares the
        /// gathered bytes against it.
        /// </summary>
        private Dictionary<int, long> _bodySize = new Dictionary<int, long>();
        /// <summary>
        /// Body bytes gathered so far for each channel, removed once that body is complete.
        /// </summary>
        private Dictionary<int, MemoryStream> _bodyParts = new Dictionary<int, MemoryStream>();
        /// <summary>
        /// Zero-length body frame made when a header announces size 0, handed out by the next
        /// GetFrame before anything more is read.
        /// </summary>
        private AmqpFrame _emptyBody;

        /// <summary>
        /// Moves the unread bytes to the front: Position 0, Limit at their end.
        /// </summary>
        public override ByteBuffer Compact()
        {
            // Whatever Position base.Compact leaves is taken as the end of the kept bytes and
            // becomes the Limit, and reading restarts at 0, so ReadFrame sees the kept bytes and
            // new bytes are appended after them.
            base.Compact();
            Limit = Position;
            Position = 0;
            return this;
        }

        // ------------------------------------------------------------ writing

        internal void PutMethodFrame(AmqpMethod method, short channel, object[] args)
        {
            // StartFrame returns where the 4-byte size sits; EndFrame patches it once the payload
            // length is known.
            int sizeAt = StartFrame(AmqpConstants.FRAME_METHOD, channel);
            PutShort(method.classIndex);
            PutShort(method.index);
            int bits = 0;
            int bitCount = 0;
            // Parameters are walked in the order the method lists them, which must be wire order,
            // and args is indexed the same way, so args[i] belongs to allParameters[i].
            for (int i = 0; i < method.allParameters.Count; i++)
            {
                string type = method.allParameters[i].type;
                if (type == "Bit")
                {
                    // Consecutive bits share an octet, the first in bit 0.
                    if (bitCount == 8)
                    {
                        Put((byte)bits);
                        bits = 0;
                        bitCount = 0;
                    }
                    if (Convert.ToBoolean(args[i]))
                    {
                        bits |= 1 << bitCount;
                    }
                    bitCount++;
                    continue;
                }
                // Any non-bit field ends a bit run, so pending bits are written before it;
                // ReadArgs likewise starts a fresh octet after a non-bit.
                if (bitCount > 0)
                {
                    Put((byte)bits);
                    bits = 0;
                    bitCount = 0;
                }
                PutValue(type, args[i]);
            }
            // Flushes a bit run that ends the parameter list, as in flowChannel's single active
            // bit.
            if (bitCount > 0)
            {
                Put((byte)bits);
            }
            EndFrame(sizeAt);
        }

        internal void PutHeaderFrame(short channel, short classId, short weight, long bodySize, Dictionary<string, object> properties)
        {
            int sizeAt = StartFrame(AmqpConstants.FRAME_HEADER, channel);
            PutShort(classId);
            PutShort(weight);
            PutLong(bodySize);
            // Property i is flagged at bit 15 - i, so the first property sets 0x8000 and the
            // fourteenth 0x0004; bits 1 and 0 stay clear, so no further flags word follows.
            int flags = 0;
            for (int i = 0; i < 14; i++)
            {
                if (properties != null && properties.ContainsKey(AmqpClient._basicProperties[i].name))
                {
                    flags |= 1 << (15 - i);
                }
            }
            PutShort((short)flags);
            // Present properties follow the flags in table order, the same order ReadFrame uses to
            // read them back by the same flags.
            for (int i = 0; i < 14; i++)
            {
                BasicProperties property = AmqpClient._basicProperties[i];
                if ((flags & (1 << (15 - i))) != 0)
                {
                    // Each value is encoded by its property's domain, so it must suit that
                    // domain's case in PutValue.
                    PutValue(property.domain, properties[property.name]);
                }
            }
            EndFrame(sizeAt);
        }

        /// <summary>
        /// Writes the body from its Position to its Limit, in frames no larger than the smallest
        /// frame size a broker may set; an empty body takes no frame.
        /// </summary>
        internal void PutBodyFrame(short channel, ByteBuffer body)
        {
            // Reads the body's backing array directly from its Position without moving that
            // Position.
            int at = body.Position;
            int remaining = body.Remaining();
            while (remaining > 0)
            {
                // For example, with a chunk of 4088, a 10000-byte body goes out as three frames of
                // 4088, 4088 and 1824 bytes.
                int n = Math.Min(BODY_CHUNK, remaining);
                int sizeAt = StartFrame(AmqpConstants.FRAME_BODY, channel);
                PutBytes(body.Array(), at, n);
                EndFrame(sizeAt);
                at += n;
                remaining -= n;
            }
        }

        /// <summary>
        /// The AMQPLAIN response: the LOGIN and PASSWORD entries of a field table, without its
        /// length, one char a byte.
        /// </summary>
        internal string EncodeAuthAmqPlain(string login, string password)
        {
            // Written into a scratch buffer, so the 4-byte table length that PutTable would
            // prepend is left out.
            AmqpBuffer table = new AmqpBuffer();
            table.PutShortString("LOGIN");
            table.PutFieldValue(login);
            table.PutShortString("PASSWORD");
            table.PutFieldValue(password);
            // Latin-1 maps each byte 0–255 to the char with the same code, so PutValue's Longstr
            // case turns this string back into exactly these bytes.
            return Latin1.GetString(table.Array(), 0, table.Position);
        }

        /// <summary>
        /// Writes the type octet, the channel and a zero placeholder for the size, and returns the
        /// placeholder's position.
        /// </summary>
        private int StartFrame(ushort type, short channel)
        {
            Put((byte)type);
            PutShort(channel);
            int sizeAt = Position;
            PutInt(0);
            return sizeAt;
        }

        private void EndFrame(int sizeAt)
        {
            // The size counts only the payload. A 12-byte payload with its size at offset 3 ends
            // at 19, and 19 - 3 - 4 = 12. The end octet then goes after it, outside that count.
            int end = Position;
            Position = sizeAt;
            PutInt(end - sizeAt - 4);
            Position = end;
            Put((byte)AmqpConstants.FRAME_END);
        }

        private void PutValue(string type, object value)
        {
            // Type names are those of MethodLookup's parameter lists and the basic property
            // domains; "Bit" never arrives here because PutMethodFrame packs bits itself.
            switch (type)
            {
                case "Octet":
                    Put((byte)Convert.ToInt32(value));
                    break;
                case "Short":
                    // The cast to short keeps the low 16 bits, so 65535 is written as FF FF.
                    PutShort((short)Convert.ToInt32(value));
                    break;
                case "Long":
                    // unchecked: a frame max of 0xFFFFFFFF arrives here as -1
                    PutInt((int)Convert.ToInt64(value));
                    break;
                case "Longlong":
                    PutLong(Convert.ToInt64(value));
                    break;
                case "Shortstr":
                    // A null string is written as an empty one: a single zero length octet.
                    PutShortString((string)value ?? "");
                    break;
                case "Longstr":
                    // Latin-1 rather than UTF-8, so a string built one char a byte, such as
                    // EncodeAuthAmqPlain's result, becomes those same bytes.
                    byte[] bytes = Latin1.GetBytes((string)value ?? "");
                    PutInt(bytes.Length);
                    PutBytes(bytes);
                    break;
                case "Table":
                    PutTable(value);
                    break;
                case "Timestamp":
                    // A DateTime goes through DateTimeOffset, which reads a Utc kind as UTC and a
                    // Local or Unspecified kind as local time, and is then sent as whole Unix
                    // seconds; any other value is taken as seconds already.
                    PutLong(value is DateTime ? new DateTimeOffset((DateTime)value).ToUnixTimeSeconds() : Convert.ToInt64(value));
                    break;
                default:
                    throw new ArgumentException("Unknown AMQP type " + type);
            }
        }

        private void PutShortString(string s)
        {
            // The length octet holds the UTF-8 byte count, not the char count, so "é" counts as 2.
            byte[] bytes = UTF8.GetBytes(s);
            Put((byte)bytes.Length);
            PutBytes(bytes);
        }

        /// <summary>
        /// A null table is written empty.
        /// </summary>
        private void PutTable(object table)
        {
            // Uses the same placeholder-then-patch pattern as frames, but with no end octet.
            int sizeAt = Position;
            PutInt(0);
            // AmqpArguments yields its entries in the order they were added; any other value is
            // cast, so a Dictionary<string, object> works and null stays null.
            IEnumerable<KeyValuePair<string, object>> entries = table is AmqpArguments ? ((AmqpArguments)table)._entries : (IEnumerable<KeyValuePair<string, object>>)table;
            if (entries != null)
            {
                foreach (KeyValuePair<string, object> entry in entries)
                {
                    PutShortString(entry.Key);
                    PutFieldValue(entry.Value);
                }
            }
            PutSizeAt(sizeAt);
        }

        /// <summary>
        /// Writes at sizeAt the count of the bytes written after its four.
        /// </summary>
        private void PutSizeAt(int sizeAt)
        {
            // For a table holding "a" = true: the size sits at 0, the bytes 01 'a' 't' 01 end at
            // 8, and 8 - 0 - 4 = 4 is written.
            int end = Position;
            Position = sizeAt;
            PutInt(end - sizeAt - 4);
            Position = end;
        }

        /// <summary>
        /// Each type is written under the tag that ReadFieldValue reads back as that type; any
        /// other is written as its text.
        /// </summary>
        private void PutFieldValue(object value)
        {
            // Null is written as the void tag 'V' with no payload.
            if (value == null)
            {
                Put((byte)'V');
            }
            else if (value is bool)
            {
                Put((byte)'t');
                Put((byte)((bool)value ? 1 : 0));
            }
            else if (value is sbyte)
            {
                Put((byte)'b');
                Put((byte)(sbyte)value);
            }
            else if (value is byte)
            {
                Put((byte)'B');
                Put((byte)value);
            }
            else if (value is short)
            {
                Put((byte)'s');
                PutShort((short)value);
            }
            else if (value is ushort)
            {
                Put((byte)'u');
                // Unsigned values are written by reinterpreting their bits, so 65535 becomes FF
                // FF; ReadFieldValue reads them back as unsigned.
                PutShort((short)(ushort)value);
            }
            else if (value is int)
            {
                Put((byte)'I');
                PutInt((int)value);
            }
            else if (value is uint)
            {
                Put((byte)'i');
                PutInt((int)(uint)value);
            }
            else if (value is long)
            {
                Put((byte)'l');
                PutLong((long)value);
            }
            else if (value is ulong)
            {
                Put((byte)'L');
                PutLong((long)(ulong)value);
            }
            else if (value is float)
            {
                Put((byte)'f');
                PutInt(BitConverter.SingleToInt32Bits((float)value));
            }
            else if (value is double)
            {
                Put((byte)'d');
                PutLong(BitConverter.DoubleToInt64Bits((double)value));
            }
            else if (value is decimal)
            {
                // Written as the scale octet, then the value times 10^scale as a 32-bit int; 12.34
                // has scale 2 and is written as 2 and 1234.
                decimal number = (decimal)value;
                Put((byte)'D');
                Put(number.Scale);
                PutInt((int)(number * (decimal)Math.Pow(10, number.Scale)));
            }
            else if (value is DateTime)
            {
                Put((byte)'T');
                // Uses the same whole Unix seconds as the Timestamp parameter type.
                PutValue("Timestamp", value);
            }
            else if (value is byte[])
            {
                Put((byte)'x');
                PutInt(((byte[])value).Length);
                PutBytes((byte[])value);
            }
            else if (value is AmqpArguments || value is IEnumerable<KeyValuePair<string, object>>)
            {
                Put((byte)'F');
                PutTable(value);
            }
            else if (value is System.Collections.IList)
            {
                Put((byte)'A');
                // An array is a size-prefixed run of tagged values, each encoded by this method in
                // turn.
                int sizeAt = Position;
                PutInt(0);
                foreach (object item in (System.Collections.IList)value)
                {
                    PutFieldValue(item);
                }
                PutSizeAt(sizeAt);
            }
            else
            {
                // Anything else, an enum for instance, goes out under 'S' as its ToString text in
                // UTF-8.
                byte[] bytes = UTF8.GetBytes(value.ToString());
                Put((byte)'S');
                PutInt(bytes.Length);
                PutBytes(bytes);
            }
        }

        // ------------------------------------------------------------ reading

        /// <summary>
        /// The next whole frame, or null while it is not all buffered (Position then stays at its
        /// start). A message body split over several frames comes back as one body frame, and a
        /// header announcing an empty body is followed by an empty one.
        /// </summary>
        internal AmqpFrame GetFrame()
        {
            // A pending empty body is returned before any further reading, so it directly follows
            // its header.
            AmqpFrame frame = _emptyBody;
            if (frame != null)
            {
                _emptyBody = null;
                return frame;
            }
            // Non-body frames are passed through at once; body frames keep the loop going until
            // the channel's announced size is reached or the buffered bytes run out.
            while ((frame = ReadFrame()) != null)
            {
                if (frame.type != AmqpConstants.FRAME_BODY)
                {
                    return frame;
                }
                MemoryStream parts;
                // Parts are kept per channel, so bodies on different channels can interleave.
                if (!_bodyParts.TryGetValue(frame.channel, out parts))
                {
                    parts = new MemoryStream();
                    _bodyParts[frame.channel] = parts;
                }
                parts.Write(frame.body.Array(), 0, frame.body.Remaining());
                long size;
                // A channel with no recorded header counts as size 0, so its body frame is
                // returned alone at once.
                _bodySize.TryGetValue(frame.channel, out size);
                // Take a header of 10000 followed by frames of 4088, 4088 and 1824: the first two
                // leave 4088 and then 8176 bytes and reading goes on, and the third reaches 10000,
                // so the whole body is returned.
                if (parts.Length >= size)
                {
                    _bodyParts.Remove(frame.channel);
                    // The returned frame is the last body frame, with its body replaced by all the
                    // gathered bytes.
                    frame.body = ByteBuffer.Wrap(parts.ToArray());
                    return frame;
                }
            }
            // Gathered parts stay in _bodyParts, so a later call carries on with the same body.
            return null;
        }

        private AmqpFrame ReadFrame()
        {
            // Eight bytes is the least a frame can take: 7 header bytes and the end octet.
            if (Remaining() < 8)
            {
                return null;
            }
            int start = Position;
            AmqpFrame frame = new AmqpFrame();
            frame.Header = new FrameHeader();
            frame.Header.frameType = Get();
            frame.Header.channel = (ushort)GetShort();
            frame.Header.size = (uint)GetInt();
            // If the payload and end octet have not all arrived, Position rewinds to the frame
            // start so the next call rereads the header.
            if (Remaining() < (long)frame.Header.size + 1)
            {
                Position = start;
                return null;
            }
            frame.type = frame.Header.frameType;
            frame.channel = frame.Header.channel;
            // end is fixed from the declared size, so payload bytes not read below, such as a
            // heartbeat's, are skipped by Position = end.
            int end = Position + (int)frame.Header.size;
            switch (frame.type)
            {
                case AmqpConstants.FRAME_METHOD:
                    // Both ids in decimal, joined, form the key that MethodLookup builds; for an
                    // unknown method, args stays null.
                    string id = GetUnsignedShort().ToString() + GetUnsignedShort().ToString();
                    AmqpMethod method = MethodLookup.LookupMethod(id);
                    frame.methodName = method != null ? method.name : "unknown" + id;
                    if (method != null)
                    {
                        frame.args = ReadArgs(method);
                    }
                    break;
                case AmqpConstants.FRAME_HEADER:
                    frame.methodName = "header";
                    // Class id and weight are read and dropped.
                    GetShort();
                    GetShort();
                    long bodySize = GetLong();
                    int flags = GetUnsignedShort();
                    frame.contentProperties = new Dictionary<string, object>();
                    for (int i = 0; i < 14; i++)
                    {
                        BasicProperties property = AmqpClient._basicProperties[i];
                        if ((flags & (1 << (15 - i))) != 0)
                        {
                            frame.contentProperties[property.name] = ReadValue(property.domain);
                        }
                    }
                    // Recorded so GetFrame knows when this channel's body is complete.
                    _bodySize[frame.channel] = bodySize;
                    if (bodySize == 0)
                    {
                        // No body frame follows a size of 0, so one is made here, sharing this
                        // frame's Header.
                        _emptyBody = new AmqpFrame();
                        _emptyBody.Header = frame.Header;
                        _emptyBody.type = AmqpConstants.FRAME_BODY;
                        _emptyBody.channel = frame.channel;
                        _emptyBody.methodName = "body";
                        _emptyBody.body = ByteBuffer.Wrap(new byte[0]);
                    }
                    break;
                case AmqpConstants.FRAME_BODY:
                    frame.methodName = "body";
                    // The whole payload is the body.
                    byte[] body = new byte[frame.Header.size];
                    Get(body);
                    frame.body = ByteBuffer.Wrap(body);
                    break;
                default:
                    // Any other frame type gets this name, and its payload is skipped.
                    frame.methodName = "heartbeat";
                    break;
            }
            Position = end;
            // The byte after the payload must be the frame end octet, or an exception is thrown;
            // on success Position ends just past it.
            if (Get() != AmqpConstants.FRAME_END)
            {
                throw new Exception("Frame error (" + AmqpConstants.FRAME_ERROR + "): no frame end");
            }
            return frame;
        }

        private Arg[] ReadArgs(AmqpMethod method)
        {
            Arg[] args = new Arg[method.allParameters.Count];
            int bits = 0;
            // Starting at 8 makes the first bit read a new octet.
            int bitCount = 8;
            for (int i = 0; i < args.Length; i++)
            {
                Parameter parameter = method.allParameters[i];
                args[i] = new Arg();
                args[i].name = parameter.name;
                args[i].type = parameter.type;
                if (parameter.type == "Bit")
                {
                    if (bitCount == 8)
                    {
                        bits = Get();
                        bitCount = 0;
                    }
                    // Takes bit n of the octet, low bit first, mirroring PutMethodFrame: octet
                    // 0x05 gives true, false, true.
                    args[i].value = ((bits >> bitCount++) & 1) != 0;
                    continue;
                }
                // A non-bit parameter ends the run, so the next bit reads a fresh octet.
                bitCount = 8;
                args[i].value = ReadValue(parameter.type);
            }
            return args;
        }

        private object ReadValue(string type)
        {
            // Method-argument integers come back unsigned (byte, ushort, uint, ulong), unlike the
            // signed values PutValue writes.
            switch (type)
            {
                case "Octet":
                    return Get();
                case "Short":
                    return (ushort)GetShort();
                case "Long":
                    return (uint)GetInt();
                case "Longlong":
                    return (ulong)GetLong();
                case "Shortstr":
                    return ReadString(Get(), UTF8);
                case "Longstr":
                    // Latin-1 keeps each byte as one char, so binary longstr content survives
                    // inside the string.
                    return ReadString(GetInt(), Latin1);
                case "Table":
                    return ReadTable();
                case "Timestamp":
                    // Whole Unix seconds, returned as a UTC DateTime.
                    return DateTimeOffset.FromUnixTimeSeconds(GetLong()).UtcDateTime;
                default:
                    throw new ArgumentException("Unknown AMQP type " + type);
            }
        }

        private string ReadString(int length, Encoding encoding)
        {
            byte[] bytes = new byte[length];
            Get(bytes);
            return encoding.GetString(bytes);
        }

        private Dictionary<string, object> ReadTable()
        {
            Dictionary<string, object> table = new Dictionary<string, object>();
            // end is the offset just past the table's payload, counted from right after its
            // length.
            int end = GetInt() + Position;
            while (Position < end)
            {
                string key = ReadString(Get(), UTF8);
                table[key] = ReadFieldValue();
            }
            return table;
        }

        private object ReadFieldValue()
        {
            // Each value starts with the one-byte tag that PutFieldValue writes for its type.
            char type = (char)Get();
            switch (type)
            {
                case 't': return Get() != 0;
                case 'b': return (sbyte)Get();
                case 'B': return Get();
                case 's': return GetShort();
                case 'u': return (ushort)GetShort();
                case 'I': return GetInt();
                case 'i': return (uint)GetInt();
                case 'l': return GetLong();
                case 'L': return (ulong)GetLong();
                case 'f': return BitConverter.Int32BitsToSingle(GetInt());
                case 'd': return BitConverter.Int64BitsToDouble(GetLong());
                // Reads a scale octet, then an int; 2 and 1234 come back as 1234 / 100 = 12.34.
                case 'D': byte scale = Get(); return (decimal)GetInt() / (decimal)Math.Pow(10, scale);
                case 'S': return ReadString(GetInt(), UTF8);
                case 'x': byte[] bytes = new byte[GetInt()]; Get(bytes); return bytes;
                case 'T': return DateTimeOffset.FromUnixTimeSeconds(GetLong()).UtcDateTime;
                case 'F': return ReadTable();
                case 'A':
                    List<object> array = new List<object>();
                    // Uses the same length-bounded loop as ReadTable, with values only.
                    int end = GetInt() + Position;
                    while (Position < end)
                    {
                        array.Add(ReadFieldValue());
                    }
                    return array;
                case 'V': return null;
                default: throw new Exception("Unknown field type " + type);
            }
        }
    }
}
