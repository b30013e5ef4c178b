// Stand-in for the STOMP gateway (a test server, not product code): the frame reader and writer
// of part 003's STOMP dialect (as its StompCodecImpl writes and reads it), including the typed
// properties block.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace StompGateway
{
    class Frame
    {
        public string Command;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        // The raw properties block of a SEND or MESSAGE, passed on unchanged.
        public byte[] Properties = new byte[] { 0 };
        public byte[] Body = new byte[0];

        public string this[string name]
        {
            get { string value; return Headers.TryGetValue(name, out value) ? value : null; }
            set { if (value != null) Headers[name] = value; }
        }

        public static bool CarriesProperties(string command)
        {
            return command == "SEND" || command == "MESSAGE";
        }

        public byte[] Encode()
        {
            MemoryStream output = new MemoryStream();
            StringBuilder head = new StringBuilder(Command).Append('\n');
            foreach (KeyValuePair<string, string> header in Headers)
            {
                head.Append(header.Key).Append(':').Append(header.Value).Append('\n');
            }
            head.Append('\n');
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            output.Write(headBytes, 0, headBytes.Length);
            if (CarriesProperties(Command))
            {
                output.Write(Properties, 0, Properties.Length);
            }
            output.Write(Body, 0, Body.Length);
            output.WriteByte(0);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Collects the bytes of one connection and takes whole frames off the front.
    /// </summary>
    class FrameReader
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void Add(byte[] data, int count)
        {
            for (int i = 0; i < count; i++) _bytes.Add(data[i]);
        }

        /// <summary>
        /// The next whole frame, or null until all of it has come.
        /// </summary>
        public Frame Next()
        {
            while (_bytes.Count > 0 && _bytes[0] == (byte)'\n') _bytes.RemoveAt(0);
            int at = 0;
            string command = ReadLine(ref at);
            if (command == null) return null;
            Frame frame = new Frame();
            frame.Command = command;
            string line;
            while ((line = ReadLine(ref at)) != "")
            {
                if (line == null) return null;
                int colon = line.IndexOf(':');
                frame.Headers[line.Substring(0, colon)] = line.Substring(colon + 1);
            }
            if (Frame.CarriesProperties(command))
            {
                int start = at;
                long total;
                if (!ReadDataLength(ref at, out total) || _bytes.Count < at + total) return null;
                at += (int)total;
                frame.Properties = _bytes.GetRange(start, at - start).ToArray();
            }
            int end;
            string length = frame["content-length"];
            if (length != null)
            {
                end = at + int.Parse(length, CultureInfo.InvariantCulture);
                if (_bytes.Count <= end) return null;
            }
            else
            {
                end = _bytes.IndexOf(0, at);
                if (end < 0) return null;
            }
            frame.Body = _bytes.GetRange(at, end - at).ToArray();
            _bytes.RemoveRange(0, end + 1);
            return frame;
        }

        private string ReadLine(ref int at)
        {
            int end = _bytes.IndexOf((byte)'\n', at);
            if (end < 0) return null;
            string line = Encoding.UTF8.GetString(_bytes.GetRange(at, end - at).ToArray());
            at = end + 1;
            return line;
        }

        // DL(n): below 126 one byte; 126 then a u16; 127 then an i64 (big-endian).
        private bool ReadDataLength(ref int at, out long length)
        {
            length = 0;
            if (_bytes.Count <= at) return false;
            int first = _bytes[at++];
            int extra = first == 126 ? 2 : first == 127 ? 8 : 0;
            if (extra == 0) { length = first; return true; }
            if (_bytes.Count < at + extra) return false;
            for (int i = 0; i < extra; i++) length = (length << 8) | _bytes[at++];
            return true;
        }
    }

    /// <summary>
    /// Reads a properties block into name and value, for selectors.
    /// </summary>
    static class Properties
    {
        public static Dictionary<string, object> Parse(byte[] block)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            int at = 0;
            long total = DataLength(block, ref at);
            long end = at + total;
            while (at < end)
            {
                int nameLength = (int)DataLength(block, ref at);
                string name = Encoding.UTF8.GetString(block, at, nameLength);
                at += nameLength;
                char type = (char)block[at++];
                int valueLength;
                switch (type)
                {
                    case 'n': valueLength = 0; break;
                    case 'z': case 'b': valueLength = 1; break;
                    case 'c': valueLength = 2; break;
                    default:
                        // VL(n): bit 7 set, one byte; else two bytes of 14 bits.
                        int first = block[at++];
                        valueLength = (first & 0x80) != 0 ? first & 0x7F : ((first & 0x3F) << 8) | block[at++];
                        break;
                }
                values[name] = Value(type, block, at, valueLength);
                at += valueLength;
            }
            return values;
        }

        private static object Value(char type, byte[] block, int at, int length)
        {
            string text = Encoding.UTF8.GetString(block, at, length);
            switch (type)
            {
                case 'n': return null;
                case 'z': return block[at] == (byte)'1';
                case 'b': return (double)(sbyte)block[at];
                case 'c': return ((char)((block[at] << 8) | block[at + 1])).ToString();
                case 'i': case 'l': case 's': case 'f': case 'd': return double.Parse(text, CultureInfo.InvariantCulture);
                default: return text;
            }
        }

        private static long DataLength(byte[] block, ref int at)
        {
            int first = block[at++];
            int extra = first == 126 ? 2 : first == 127 ? 8 : 0;
            long length = extra == 0 ? first : 0;
            for (int i = 0; i < extra; i++) length = (length << 8) | block[at++];
            return length;
        }
    }
}
