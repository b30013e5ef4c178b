/*
 * ProcessConnect starts the connect and read loop on a pool thread and returns before the socket
 * opens. The loop then reports ConnectionFailed, or ConnectionOpened followed by ConnectionClosed
 * once the socket is disposed. Sends and the close frame run synchronously under a lock on the
 * socket, because ClientWebSocket allows only one send at a time. ProcessClose only starts the
 * closing handshake; the read loop sees the server's reply and reports the end.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Norvalin.HTML5.Impl.Ws;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Wseb
{
    /// <summary>
    /// Carries the messages over a WebSocket: each one goes out as one binary message, and each
    /// message read comes back as one ByteBuffer.
    /// </summary>
    internal class WebSocketEmulatedHandler : WebSocketHandler
    {
        private WebSocketHandlerListener _listener;

        public WebSocketHandlerListener Listener
        {
            set { _listener = value; }
        }

        public void ProcessConnect(WebSocketChannel channel, WSURI location, String protocol)
        {
            // Throws InvalidCastException for any channel other than an emulated one.
            WebSocketEmulatedChannel emulatedChannel = (WebSocketEmulatedChannel)channel;
            if (protocol != null)
            {
                // ClientWebSocket accepts subprotocols only before ConnectAsync starts, so this
                // has to come before the task below.
                emulatedChannel._socket.Options.AddSubProtocol(protocol);
            }
            Task.Run(() => Run(emulatedChannel, location));
        }

        private async Task Run(WebSocketEmulatedChannel channel, WSURI location)
        {
            ClientWebSocket socket = channel._socket;
            try
            {
                // ProcessClose cancels this token while the connect is pending, which lands in the
                // catch and reports ConnectionFailed.
                await socket.ConnectAsync(location.URI, channel._connecting.Token);
            }
            catch (Exception e)
            {
                Logger.log("WebSocket connect failed: " + e.Message);
                _listener.ConnectionFailed(channel);
                return;
            }
            _listener.ConnectionOpened(channel);

            // One message may arrive over several reads. The chunks collect in the stream until
            // EndOfMessage: a 20000-byte message takes at least three reads of up to 8192 bytes
            // and is delivered as one buffer.
            byte[] chunk = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // CloseReceived means the server started closing, so the close frame is
                        // answered. If ProcessClose started the handshake, the server's close
                        // completes it and no reply is due.
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        }
                        break;
                    }
                    message.Write(chunk, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // ToArray copies the bytes, so clearing the stream for the next message
                        // leaves the delivered buffer intact. Text and binary messages are both
                        // delivered as bytes.
                        _listener.MessageReceived(channel, ByteBuffer.Wrap(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                // Any receive error ends the loop in the same way as a normal close, so listeners
                // get ConnectionClosed, not ConnectionFailed.
                Logger.log("WebSocket dropped: " + e.Message);
            }
            socket.Dispose();
            _listener.ConnectionClosed(channel);
        }

        public void ProcessTextMessage(WebSocketChannel channel, String message)
        {
            // Text goes out as the UTF-8 bytes of the string, sent as one binary message.
            Send(channel, System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
        }

        /// <summary>
        /// Sends the bytes from the message's Position to its Limit, leaving the message as it was.
        /// </summary>
        public void ProcessBinaryMessage(WebSocketChannel channel, ByteBuffer message)
        {
            Send(channel, message.Array(), message.Position, message.Remaining());
        }

        private void Send(WebSocketChannel channel, byte[] bytes, int offset, int count)
        {
            WebSocketEmulatedChannel emulatedChannel = (WebSocketEmulatedChannel)channel;
            lock (emulatedChannel._socket)
            {
                // Blocks the calling thread until the send completes, and a send error surfaces to
                // the caller. The lock stops two callers from sending at once.
                emulatedChannel._socket.SendAsync(new ArraySegment<byte>(bytes, offset, count), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// An open socket starts the closing handshake, whose end the read loop reports; a socket
        /// still connecting stops trying.
        /// </summary>
        public void ProcessClose(WebSocketChannel channel)
        {
            WebSocketEmulatedChannel emulatedChannel = (WebSocketEmulatedChannel)channel;
            ClientWebSocket socket = emulatedChannel._socket;
            // Any state other than Open, such as still connecting or already closing, only cancels
            // the connect token, which affects a ConnectAsync that has not finished.
            if (socket.State != WebSocketState.Open)
            {
                emulatedChannel._connecting.Cancel();
                return;
            }
            try
            {
                lock (socket)
                {
                    // After this close frame goes out, the read loop receives the server's close
                    // and reports ConnectionClosed.
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                Logger.log("WebSocket close failed: " + e.Message);
                // Abort makes the pending receive throw, so the read loop still disposes the
                // socket and reports ConnectionClosed.
                socket.Abort();
            }
        }

        public void ProcessAuthorize(WebSocketChannel channel, String authorizeToken)
        {
        }
    }
}
