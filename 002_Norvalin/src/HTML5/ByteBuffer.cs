/*
 * Every read passes through Take, which checks the count against Remaining before it moves
 * Position. Every write passes through Reserve, which grows the array through EnsureCapacity and
 * then advances Position, and the Limit when Position passes it. GetLong and PutLong are built
 * from two ints, high half first. Slice copies bytes out. Wrap, Duplicate and Array share one
 * array until a write grows it, and after that the grown buffer holds its own copy.
 */
using System;
using System.Text;

namespace Norvalin.HTML5
{
    /// <summary>
    /// A byte buffer in the manner of java.nio: Position, Limit and Mark over a backing array,
    /// numbers in big-endian order. Writes past the Limit grow the array and move the Limit to the
    /// end of what was written.
    /// </summary>
    public class ByteBuffer
    {
        /// <summary>
        /// Growth replaces this array with a larger copy, so an array taken earlier through Array()
        /// or Wrap no longer sees later writes.
        /// </summary>
        private byte[] _array;
        private int _position;
        private int _limit;
        /// <summary>
        /// -1 means no mark is set; Reset throws in that state.
        /// </summary>
        private int _mark = -1;

        /// <summary>
        /// Starts with 16 bytes of room but a Limit of 0, so nothing is readable until bytes are
        /// written.
        /// </summary>
        public ByteBuffer() : this(new byte[16], 0)
        {
        }

        /// <summary>
        /// Position 0 and Limit equal to the array length make every byte of the array readable.
        /// </summary>
        public ByteBuffer(byte[] bytes) : this(bytes, bytes.Length)
        {
        }

        private ByteBuffer(byte[] array, int limit)
        {
            _array = array;
            _limit = limit;
        }

        public static ByteBuffer Wrap(byte[] bytes)
        {
            return new ByteBuffer(bytes);
        }

        public static ByteBuffer Allocate(int capacity)
        {
            // Unlike the parameterless constructor, this sets Limit to the capacity, so Remaining
            // is the capacity and the bytes are zero.
            return new ByteBuffer(new byte[capacity]);
        }

        public bool AutoExpand { get; set; }

        public int Position
        {
            get { return _position; }
            set
            {
                if (value < 0 || value > _limit)
                {
                    throw new ArgumentOutOfRangeException("Position");
                }
                _position = value;
                // Drops a mark that lies past the new Position, so Reset cannot jump forward.
                if (_mark > value)
                {
                    _mark = -1;
                }
            }
        }

        public int Limit
        {
            get { return _limit; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Limit");
                }
                // Grows the array first, so the Limit never exceeds the capacity. Position and
                // mark are then pulled back: with Position 10, setting Limit to 4 leaves Position
                // at 4.
                EnsureCapacity(value);
                _limit = value;
                if (_position > value)
                {
                    _position = value;
                }
                if (_mark > value)
                {
                    _mark = -1;
                }
            }
        }

        public int Remaining()
        {
            return _limit - _position;
        }

        public bool HasRemaining()
        {
            return _position < _limit;
        }

        public ByteBuffer Flip()
        {
            // Turns written data into readable data: after 6 bytes are written from Position 0,
            // Limit becomes 6 and Position 0.
            _limit = _position;
            _position = 0;
            _mark = -1;
            return this;
        }

        public ByteBuffer Mark()
        {
            _mark = _position;
            return this;
        }

        public ByteBuffer Reset()
        {
            if (_mark < 0)
            {
                throw new InvalidOperationException("Mark is not set");
            }
            _position = _mark;
            return this;
        }

        /// <summary>
        /// Moves the unread bytes to the front; Position is then their count and Limit the capacity.
        /// </summary>
        public virtual ByteBuffer Compact()
        {
            int remaining = Remaining();
            // For example, with Position 3, Limit 8 and capacity 16, the 5 unread bytes move to
            // index 0, Position becomes 5 and Limit becomes 16, ready for more writes.
            Buffer.BlockCopy(_array, _position, _array, 0, remaining);
            _position = remaining;
            _limit = _array.Length;
            _mark = -1;
            return this;
        }

        public ByteBuffer Skip(int n)
        {
            // Goes through the Position setter, so a negative n moves back and an out-of-range
            // result throws ArgumentOutOfRangeException.
            Position = _position + n;
            return this;
        }

        /// <summary>
        /// A new buffer holding the bytes from Position to Limit, with its own Position 0.
        /// </summary>
        public ByteBuffer Slice()
        {
            byte[] bytes = new byte[Remaining()];
            // The bytes are copied, so later writes to either buffer do not show in the other.
            Buffer.BlockCopy(_array, _position, bytes, 0, bytes.Length);
            return new ByteBuffer(bytes);
        }

        /// <summary>
        /// Shares the bytes, with its own Position and Limit.
        /// </summary>
        public ByteBuffer Duplicate()
        {
            // The duplicate keeps this buffer's mark. Both buffers write to the same array until
            // either one grows.
            ByteBuffer duplicate = new ByteBuffer(_array, _limit);
            duplicate._position = _position;
            duplicate._mark = _mark;
            return duplicate;
        }

        public byte[] Array()
        {
            return _array;
        }

        /// <summary>
        /// The absolute index of the first b from Position to Limit, or -1.
        /// </summary>
        public int IndexOf(byte b)
        {
            // The result counts from the start of the array, not from Position: with Position 4
            // and a match at index 6, it returns 6.
            return System.Array.IndexOf(_array, b, _position, Remaining());
        }

        // ------------------------------------------------------------ reads

        private int Take(int n)
        {
            // Throws before Position moves, so a failed read leaves the buffer unchanged.
            if (n > Remaining())
            {
                throw new IndexOutOfRangeException("Buffer underflow");
            }
            int at = _position;
            _position += n;
            return at;
        }

        public byte Get()
        {
            return _array[Take(1)];
        }

        public byte GetAt(int index)
        {
            // Checks the index against the Limit, not the Position, and does not move the
            // Position.
            if (index < 0 || index >= _limit)
            {
                throw new IndexOutOfRangeException();
            }
            return _array[index];
        }

        public ByteBuffer Get(byte[] dst)
        {
            return Get(dst, 0, dst.Length);
        }

        public ByteBuffer Get(byte[] dst, int offset, int length)
        {
            Buffer.BlockCopy(_array, Take(length), dst, offset, length);
            return this;
        }

        public ByteBuffer GetBytes(byte[] dst, int offset, int length)
        {
            return Get(dst, offset, length);
        }

        public short GetShort()
        {
            int at = Take(2);
            // The first byte is the high one: the bytes 0xFF 0x38 give 0xFF38, which the cast to
            // short turns into -200.
            return (short)((_array[at] << 8) | _array[at + 1]);
        }

        public int GetUnsignedShort()
        {
            // The same bytes, 0xFF 0x38, give 65336 here.
            return GetShort() & 0xFFFF;
        }

        public int GetInt()
        {
            int at = Take(4);
            // The bytes 00 00 01 02 give 258. A first byte of 0x80 or more sets the sign bit.
            return (_array[at] << 24) | (_array[at + 1] << 16) | (_array[at + 2] << 8) | _array[at + 3];
        }

        public long GetLong()
        {
            // The mask keeps the sign of the low int from spreading: without it, a low int of -1
            // would set all 64 bits after the OR.
            long high = GetInt() & 0xFFFFFFFFL;
            long low = GetInt() & 0xFFFFFFFFL;
            return (high << 32) | low;
        }

        /// <summary>
        /// Decodes every byte from Position to Limit and moves Position to Limit.
        /// </summary>
        public string GetString(Encoding encoding)
        {
            int length = Remaining();
            // With nothing remaining, this gives an empty string and Position stays where it is.
            return encoding.GetString(_array, Take(length), length);
        }

        // ------------------------------------------------------------ writes

        private void EnsureCapacity(int capacity)
        {
            if (capacity > _array.Length)
            {
                // At least doubles the array: a 16-byte array that needs 20 bytes grows to 32, and
                // one that needs 40 grows to 40.
                byte[] bigger = new byte[Math.Max(capacity, _array.Length * 2)];
                Buffer.BlockCopy(_array, 0, bigger, 0, _array.Length);
                _array = bigger;
            }
        }

        private int Reserve(int n)
        {
            int at = _position;
            EnsureCapacity(at + n);
            _position = at + n;
            // The Limit only moves outward. Writing a 4-byte int at Position 2 with Limit 10
            // overwrites bytes 2 to 5 and leaves the Limit at 10.
            if (_position > _limit)
            {
                _limit = _position;
            }
            return at;
        }

        public ByteBuffer Put(byte b)
        {
            int at = Reserve(1);
            _array[at] = b;
            return this;
        }

        public ByteBuffer PutBytes(byte[] src)
        {
            return PutBytes(src, 0, src.Length);
        }

        public ByteBuffer PutBytes(byte[] src, int offset, int length)
        {
            int at = Reserve(length);
            Buffer.BlockCopy(src, offset, _array, at, length);
            return this;
        }

        /// <summary>
        /// Writes the source's remaining bytes and leaves the source as it was.
        /// </summary>
        public ByteBuffer PutBuffer(ByteBuffer src)
        {
            return PutBytes(src._array, src._position, src.Remaining());
        }

        public ByteBuffer PutShort(short v)
        {
            int at = Reserve(2);
            // The high byte goes first, matching GetShort. Each cast to byte keeps the low 8 bits.
            _array[at] = (byte)(v >> 8);
            _array[at + 1] = (byte)v;
            return this;
        }

        public ByteBuffer PutUnsignedShort(int v)
        {
            // The cast keeps the low 16 bits, so 65336 and -200 write the same bytes, 0xFF 0x38.
            return PutShort((short)v);
        }

        public ByteBuffer PutInt(int v)
        {
            int at = Reserve(4);
            _array[at] = (byte)(v >> 24);
            _array[at + 1] = (byte)(v >> 16);
            _array[at + 2] = (byte)(v >> 8);
            _array[at + 3] = (byte)v;
            return this;
        }

        public ByteBuffer PutLong(long v)
        {
            // The high half goes first, so GetLong reads the value back.
            PutInt((int)(v >> 32));
            return PutInt((int)v);
        }

        /// <summary>
        /// Writes the encoded bytes only, with no length or terminator.
        /// </summary>
        public ByteBuffer PutString(string s, Encoding encoding)
        {
            return PutBytes(encoding.GetBytes(s));
        }
    }
}
