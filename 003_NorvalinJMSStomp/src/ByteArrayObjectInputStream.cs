using Norvalin.Chai;
using System;

namespace Norvalin.JMS.Stomp
{
    internal class ByteArrayObjectInputStream : ObjectInputStream
    {
        private readonly byte[] _bytes;
        private readonly int _offset;
        private readonly int _length;

        internal ByteArrayObjectInputStream(byte[] b) : this(b, 0, b.Length)
        {
        }

        /// <summary>
        /// Keeps the array, offset and length so Bytes can return the same window the stream reads
        /// from.
        /// </summary>
        internal ByteArrayObjectInputStream(byte[] b, int offset, int length) : this(new ByteArrayInputStream(b, offset, length))
        {
            this._bytes = b;
            this._offset = offset;
            this._length = length;
        }

        internal ByteArrayObjectInputStream(ByteArrayInputStream byteArrayInputStream) : base(byteArrayInputStream)
        {
        }


        internal int ReadByte()
        {
            throw new Exception("Not yet implemented");
        }

        internal byte[] Bytes
        {
            get
            {
                // Hands back the stored array itself when the stream covers all of it, so callers
                // may share that buffer; otherwise it copies length bytes from offset.
                return (_offset != 0 || _length != _bytes.Length) ? ArrayUtil.CopyOfRange(_bytes, _offset, _length) : _bytes;
            }
        }
    }
}
