using System.Text;
using Norvalin.HTML5;

namespace Norvalin.JMS.Util
{
    internal static class ByteBufferUtils
    {
        /// <summary>
        /// The text of a line up to LF, with the LF consumed and a CR before it dropped; null,
        /// consuming nothing, when no LF has arrived.
        /// </summary>
        public static string ReadLine(ByteBuffer buffer)
        {
            int end = buffer.IndexOf((byte)'\n');
            if (end == -1)
            {
                return null;
            }
            int length = end - buffer.Position;
            string line = Encoding.UTF8.GetString(buffer.Array(), buffer.Position, length);
            buffer.Skip(length + 1);
            return line.EndsWith("\r") ? line.Substring(0, line.Length - 1) : line;
        }

        /// <summary>
        /// The UTF-8 text from Position to Limit, leaving the buffer as it was.
        /// </summary>
        public static string AsString(ByteBuffer buffer)
        {
            return Encoding.UTF8.GetString(buffer.Array(), buffer.Position, buffer.Remaining());
        }

        public static ByteBuffer AsByteBuffer(string text)
        {
            return ByteBuffer.Wrap(Encoding.UTF8.GetBytes(text));
        }

        public static string HexDump(ByteBuffer buffer)
        {
            StringBuilder dump = new StringBuilder();
            for (int i = buffer.Position; i < buffer.Limit; i++)
            {
                dump.Append(buffer.GetAt(i).ToString("x2"));
            }
            return dump.ToString();
        }
    }

    /// <summary>
    /// Debug tracing of the frames and events, off unless _DEBUG is set.
    /// </summary>
    internal static class Tracer
    {
        public static bool _DEBUG = false;

        public static void Trace(string message)
        {
            Norvalin.Chai.KZSystem.Out.WriteLine(message);
        }
    }
}
