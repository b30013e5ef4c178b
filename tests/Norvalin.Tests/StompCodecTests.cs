/*
 * Tests that StompCodecImpl round-trips STOMP frames. The first test encodes a text message with
 * typed properties and a binary message, puts two heartbeat newlines in front, then feeds the
 * bytes to a fresh codec one byte per Decode call. Through a listener, it checks that exactly two
 * whole frames come out with their body, headers and properties intact. The second test fixes the
 * exact byte layout of an encoded properties block.
 */
using System.Collections.Generic;
using System.Text;
using Norvalin.HTML5;
using Norvalin.JMS;
using Norvalin.JMS.Stomp;
using Xunit;

namespace Norvalin.Tests
{
    public class StompCodecTests
    {
        /// <summary>
        /// Listener that records decoded frames in arrival order, so Seen[0] is the text frame and
        /// Seen[1] the binary one.
        /// </summary>
        class Frames : IStompCodecListener
        {
            public readonly List<StompFrame> Seen = new List<StompFrame>();

            public void OnFrame(StompFrame frame)
            {
                Seen.Add(frame);
            }
        }

        /// <summary>
        /// Copies the buffer's remaining bytes into a new array sized to Remaining().
        /// </summary>
        static byte[] Bytes(ByteBuffer buffer)
        {
            byte[] bytes = new byte[buffer.Remaining()];
            buffer.Get(bytes);
            return bytes;
        }

        [Fact]
        public void FramesAfterHeartbeatsAndSplitAcrossSocketMessagesDecodeWholeWithTheirProperties()
        {
            StompFrame text = new StompFrame(StompFrame.EKind.MESSAGE);
            text.SetHeader("destination", "/queue/q");
            text.SendAsText();
            // The 'é' takes two UTF-8 bytes, so byte-at-a-time decoding splits one character
            // across two Decode calls.
            text.Body = ByteBuffer.Wrap(Encoding.UTF8.GetBytes("héllo"));
            StompPropertiesContent properties = new StompPropertiesContent();
            properties.AddProperty(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer("count"), StompDataType.INT, ByteBuffer.Wrap(Encoding.UTF8.GetBytes("42")));
            // The 300 zero bytes are more than one byte can count, and they are NULs that must not
            // end the frame early.
            properties.AddProperty(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer("long"), StompDataType.STRING, ByteBuffer.Wrap(new byte[300]));
            properties.AddProperty(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer("none"), StompDataType.NULL, null);
            text.PropertiesContent = properties;
            StompFrame binary = new StompFrame(StompFrame.EKind.MESSAGE);
            // The zero bytes in this body would cut the frame short if the decoder stopped at the
            // first NUL.
            binary.Body = ByteBuffer.Wrap(new byte[] { 0, 1, 0, 2 });

            // Two heartbeats come first.
            List<byte> wire = new List<byte> { 10, 10 };
            wire.AddRange(Bytes(new StompCodecImpl().Encode(text)));
            wire.AddRange(Bytes(new StompCodecImpl().Encode(binary)));

            StompCodecImpl codec = new StompCodecImpl();
            Frames frames = new Frames();
            codec.Listener = frames;
            // Feeding one byte per call makes the codec keep partial-frame state between Decode
            // calls, and the two heartbeats must produce no frame, since only two frames are
            // expected.
            foreach (byte b in wire)
            {
                codec.Decode(ByteBuffer.Wrap(new[] { b }));
            }

            Assert.Equal(2, frames.Seen.Count);
            Assert.Equal("héllo", Encoding.UTF8.GetString(Bytes(frames.Seen[0].Body)));
            Assert.Equal("/queue/q", frames.Seen[0].GetHeader("destination"));
            Assert.Equal(42, frames.Seen[0].GetProperty("count"));
            Assert.Equal(new string('\0', 300), frames.Seen[0].GetProperty("long"));
            // A NULL-typed property reads back as null, but it still exists as an entry, which the
            // next assert checks.
            Assert.Null(frames.Seen[0].GetProperty("none"));
            Assert.NotNull(frames.Seen[0].GetPropertyObject("none"));
            Assert.Equal(new byte[] { 0, 1, 0, 2 }, Bytes(frames.Seen[1].Body));
            Assert.Equal("application/octet-stream", frames.Seen[1].GetHeader("content-type"));
        }

        [Fact]
        public void PropertiesBlockLayout()
        {
            StompFrame send = new StompFrame(StompFrame.EKind.SEND);
            StompPropertiesContent properties = new StompPropertiesContent();
            properties.AddProperty(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer("ok"), StompDataType.BOOLEAN, ByteBuffer.Wrap(new byte[] { (byte)'1' }));
            properties.AddProperty(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer("n"), StompDataType.LONG, ByteBuffer.Wrap(Encoding.UTF8.GetBytes("-5")));
            send.PropertiesContent = properties;
            byte[] wire = Bytes(new StompCodecImpl().Encode(send));
            string head = "SEND\n\n";
            // DL(total) = (1+2+1+1) + (1+1+1+1+2), then "ok" 'z' '1', then "n" 'l' VL(2) "-5".
            byte[] block = { 11, 2, (byte)'o', (byte)'k', (byte)'z', (byte)'1', 1, (byte)'n', (byte)'l', 0x82, (byte)'-', (byte)'5', 0 };
            Assert.Equal(head, Encoding.UTF8.GetString(wire, 0, head.Length));
            // The trailing 0 is the STOMP frame terminator, so the block runs to the end of the
            // frame after the empty header section.
            Assert.Equal(block, wire[head.Length..]);
        }
    }
}
