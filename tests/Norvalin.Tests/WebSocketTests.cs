/*
 * Integration tests for the text WebSocket and the byte-oriented ByteSocket clients, run against
 * live brokers named by Servers and against local TcpListeners that refuse or stall the handshake.
 * Each socket test wires its events to wait handles or blocking collections, so the test thread
 * blocks until a callback fires or Servers.Wait runs out. The last test checks that
 * ConcurrentHashMap value enumeration survives writes made during the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Norvalin.Chai;
using Norvalin.HTML5;
using Xunit;

namespace Norvalin.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// A STOMP CONNECT frame: command line, headers, a blank line, then the NUL byte that ends
        /// every STOMP frame.
        /// </summary>
        const string StompConnect = "CONNECT\naccept-version:1.2\nhost:/\nlogin:guest\npasscode:guest\n\n\0";

        [Fact]
        public void WebSocketTextRoundTripWithWebStomp()
        {
            WebSocket socket = new WebSocket();
            ManualResetEventSlim opened = new ManualResetEventSlim(), closed = new ManualResetEventSlim();
            BlockingCollection<string> messages = new BlockingCollection<string>();
            socket.OpenEvent += (s, e) => opened.Set();
            socket.MessageEvent += (s, e) => messages.Add(e.Data);
            socket.CloseEvent += (s, e) => closed.Set();

            socket.Connect(Servers.StompWebSocket);
            // Connect returns before the handshake completes, so the state stays CONNECTING until
            // OpenEvent fires.
            Assert.Equal(WebSocket.CONNECTING, socket.ReadyState);
            Assert.True(opened.Wait(Servers.Wait));
            Assert.Equal(WebSocket.OPEN, socket.ReadyState);

            Assert.True(socket.Send(StompConnect));
            string reply;
            // TryTake with a timeout returns false when no message arrives, so a silent broker
            // fails the assert instead of hanging the test.
            Assert.True(messages.TryTake(out reply, Servers.Wait));
            Assert.StartsWith("CONNECTED\n", reply);

            socket.Close();
            Assert.True(closed.Wait(Servers.Wait));
            Assert.Equal(WebSocket.CLOSED, socket.ReadyState);
        }

        [Fact]
        public void ByteSocketCarriesBytesBothWays()
        {
            ByteSocket socket = new ByteSocket();
            ManualResetEventSlim opened = new ManualResetEventSlim(), closed = new ManualResetEventSlim();
            BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>();
            socket.OpenEvent += (s, e) => opened.Set();
            socket.MessageEvent += (s, e) =>
            {
                // Remaining gives the count of unread bytes, and Get copies them into an array the
                // test thread can inspect later.
                byte[] bytes = new byte[e.Data.Remaining()];
                e.Data.Get(bytes);
                messages.Add(bytes);
            };
            socket.CloseEvent += (s, e) => closed.Set();

            socket.Connect(Servers.AmqpWebSocket);
            Assert.True(opened.Wait(Servers.Wait));

            // The AMQP 0-9-1 protocol header: the letters AMQP followed by 0, 0, 9, 1.
            ByteBuffer header = ByteBuffer.Wrap(new byte[] { (byte)'A', (byte)'M', (byte)'Q', (byte)'P', 0, 0, 9, 1 });
            Assert.True(socket.Send(header));

            // The broker answers with connection.start: a method frame on channel 0, class 10,
            // method 10, ending in 0xCE.
            byte[] frame = new byte[0];
            byte[] part;
            // An AMQP frame is a 7-byte header (type, 2-byte channel, 4-byte big-endian payload
            // size), the payload, and one end byte. Parts are joined until the header is complete
            // and the total reaches 8 + size. For example, a size of 500 needs 508 bytes.
            while (frame.Length < 7 || frame.Length < 8 + ((frame[3] << 24) | (frame[4] << 16) | (frame[5] << 8) | frame[6]))
            {
                Assert.True(messages.TryTake(out part, Servers.Wait));
                // Concatenates the buffered bytes with the new part, because a frame may span
                // several WebSocket messages.
                byte[] joined = new byte[frame.Length + part.Length];
                frame.CopyTo(joined, 0);
                part.CopyTo(joined, frame.Length);
                frame = joined;
            }
            Assert.Equal(new byte[] { 1, 0, 0 }, frame[0..3]);
            // Bytes 7 to 12 hold class 10 and method 10 as 16-bit values, then the version-major
            // and version-minor octets 0 and 9.
            Assert.Equal(new byte[] { 0, 10, 0, 10, 0, 9 }, frame[7..13]);
            // 0xCE is the AMQP frame-end marker, so its position checks the length arithmetic
            // above.
            Assert.Equal(0xCE, frame[frame.Length - 1]);

            socket.Close();
            Assert.True(closed.Wait(Servers.Wait));
            Assert.Equal(ByteSocket.CLOSED, socket.ReadyState);
        }

        [Fact]
        public void OtherSchemesAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new WebSocket().Connect("http://127.0.0.1:15674/ws"));
            Assert.Throws<ArgumentException>(() => new ByteSocket().Connect("wse://127.0.0.1:15674/ws"));
        }

        [Fact]
        public void RefusedConnectionRaisesClose()
        {
            // Binding to port 0 picks a free port. Stopping the listener leaves nothing there, so
            // the connection is refused.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();

            ByteSocket socket = new ByteSocket();
            ManualResetEventSlim closed = new ManualResetEventSlim();
            bool opened = false;
            socket.OpenEvent += (s, e) => opened = true;
            socket.CloseEvent += (s, e) => closed.Set();
            socket.Connect("ws://127.0.0.1:" + port);
            // A refused connection must raise CloseEvent without ever raising OpenEvent.
            Assert.True(closed.Wait(Servers.Wait));
            Assert.False(opened);
            Assert.Equal(ByteSocket.CLOSED, socket.ReadyState);
        }

        [Fact]
        public void SendWhileConnectingReturnsFalse()
        {
            // Accepts the TCP connection but never answers the WebSocket handshake.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is never asked to accept, yet the kernel still completes the TCP
            // connection. No handshake reply comes, so both sockets stay CONNECTING.
            silent.Start();
            try
            {
                string url = "ws://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
                WebSocket text = new WebSocket();
                ByteSocket bytes = new ByteSocket();
                text.Connect(url);
                bytes.Connect(url);
                Assert.Equal(WebSocket.CONNECTING, text.ReadyState);
                Assert.Equal(ByteSocket.CONNECTING, bytes.ReadyState);
                // Send reports failure with false rather than throwing while the socket is not
                // open.
                Assert.False(text.Send("never"));
                Assert.False(bytes.Send(ByteBuffer.Wrap(new byte[] { 1 })));
                text.Close();
                bytes.Close();
            }
            finally
            {
                // Stopping in finally releases the port even when an assert fails.
                silent.Stop();
            }
        }

        [Fact]
        public void ConnectTimeoutClosesAConnectThatHangs()
        {
            // Accepts the TCP connection but never answers the WebSocket handshake.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                WebSocket socket = new WebSocket();
                // Against the silent listener, only this timeout can end the attempt, so
                // CloseEvent must come from it.
                socket.ConnectTimeout = 300;
                ManualResetEventSlim closed = new ManualResetEventSlim();
                socket.CloseEvent += (s, e) => closed.Set();
                socket.Connect("ws://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
                Assert.True(closed.Wait(Servers.Wait));
                Assert.Equal(WebSocket.CLOSED, socket.ReadyState);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void ConcurrentHashMapValuesMayBeEnumeratedWhileTheMapChanges()
        {
            ConcurrentHashMap<string, string> map = new ConcurrentHashMap<string, string>();
            map.Put("a", "1");
            map.Put("b", "2");
            int seen = 0;
            // Two keys, c0 and c1, are added during the loop. The assert on seen shows the
            // enumeration neither throws nor yields the new values, and Size then counts all four
            // entries.
            foreach (string value in map.Values())
            {
                map.Put("c" + seen, value);
                seen++;
            }
            Assert.Equal(2, seen);
            Assert.Equal(4, map.Size());
        }
    }
}
