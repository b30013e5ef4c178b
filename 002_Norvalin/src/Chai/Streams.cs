namespace Norvalin.Chai
{
    public class InputStream
    {
    }

    public class OutputStream
    {
    }

    /// <summary>
    /// A read window of length bytes on the array, from offset.
    /// </summary>
    public class ByteArrayInputStream : InputStream
    {
        private byte[] _buf;
        private int _pos;
        private int _end;

        public ByteArrayInputStream(byte[] buf, int offset, int length)
        {
            _buf = buf;
            _pos = offset;
            _end = offset + length;
        }
    }
}
