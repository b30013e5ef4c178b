/*
 * Gives each emulated connection its own ClientWebSocket and a CancellationTokenSource whose token
 * the connect call uses, so closing during the connect can stop it.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using Norvalin.HTML5.Impl.Ws;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Wseb
{
    internal class WebSocketEmulatedChannel : WebSocketSelectedChannel
    {
        internal ClientWebSocket _socket = new ClientWebSocket();
        internal CancellationTokenSource _connecting = new CancellationTokenSource();

        public WebSocketEmulatedChannel(WSURI location, String protocol, bool isBinary)
            : base(location, protocol, isBinary)
        {
        }
    }
}
