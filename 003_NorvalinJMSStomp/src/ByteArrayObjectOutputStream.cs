/*
 * Collects object-stream output in an in-memory ByteArrayOutputStream and returns it as a byte
 * array through Bytes; the constructor keeps the same buffer it gives the base so Bytes can read
 * it.
 */
using Norvalin.Chai;
using System;

namespace Norvalin.JMS.Stomp
{
    internal class ByteArrayObjectOutputStream : ObjectOutputStream
    {
        private readonly ByteArrayOutputStream _byteArrayOutputStream;

        internal ByteArrayObjectOutputStream() : this(new ByteArrayOutputStream())
        {
        }

        internal ByteArrayObjectOutputStream(ByteArrayOutputStream byteArrayOutputStream) : base(byteArrayOutputStream)
        {
            _byteArrayOutputStream = byteArrayOutputStream;
        }

        internal void WriteObject(object obj)
        {
            throw new Exception("Not yet implemented");
        }

        internal byte[] Bytes
        {
            get
            {
                // Flushes first so that data the base stream still holds reaches the buffer before
                // it is read out.
                Flush();
                return _byteArrayOutputStream.ToByteArray();
            }
        }
    }
}
