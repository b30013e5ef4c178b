/*
 * Sits between the composite handler and the emulated handler and keeps each delegate channel's
 * own ready state. Connects are passed down after a check that the channel is not closed. Events
 * from the next handler come back through NextHandlerListener into the Handle methods, which move
 * the state forward before passing the event to this handler's listener.
 */
using System;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Ws
{
    class WebSocketSelectedHandler : WebSocketHandlerAdapter
    {
        public WebSocketSelectedHandler()
        {}

        public override void ProcessConnect(WebSocketChannel channel, WSURI uri, String protocol)
        {
            
            // A delegate that has already closed or failed cannot be used for a new connect.
            if (((WebSocketSelectedChannel)channel)._readyState == WebSocket.CLOSED) {
                throw new InvalidOperationException("WebSocket is already closed");
            }
            _nextHandler.ProcessConnect(channel, uri, protocol);
        }

        public void HandleConnectionOpened(WebSocketChannel channel) {
            WebSocketSelectedChannel selectedChannel = (WebSocketSelectedChannel)channel;
			// Opens once: only a CONNECTING channel moves to OPEN and reports it, and repeats are
			// dropped.
			if (selectedChannel._readyState == WebSocket.CONNECTING) {
				selectedChannel._readyState = WebSocket.OPEN;
	            _listener.ConnectionOpened(channel);
			}
	    }

        public void HandleMessageReceived(WebSocketChannel channel, ByteBuffer message) {
	        // Messages that arrive before open or after close are discarded.
	        if (((WebSocketSelectedChannel)channel)._readyState != WebSocket.OPEN) {
	            return;
	        }
	        _listener.MessageReceived(channel, message);
	    }

		protected void HandleConnectionClosed(WebSocketChannel channel) {
            WebSocketSelectedChannel selectedChannel = (WebSocketSelectedChannel)channel;
			// Closed and failed share the CLOSED guard, so whichever comes first is the only one
			// reported.
			if (selectedChannel._readyState != WebSocket.CLOSED) {
				selectedChannel._readyState = WebSocket.CLOSED;
                _listener.ConnectionClosed(channel);
			}
		}

		protected void HandleConnectionFailed(WebSocketChannel channel) {
            WebSocketSelectedChannel selectedChannel = (WebSocketSelectedChannel)channel;
			if (selectedChannel._readyState != WebSocket.CLOSED) {
				selectedChannel._readyState = WebSocket.CLOSED;
                _listener.ConnectionFailed(channel);
			}
		}
			
		/// <summary>
		/// Setting the next handler also subscribes this selector to its events. The base setter
		/// must run first because _nextHandler is read right after it.
		/// </summary>
		public override WebSocketHandler NextHandler {
            set {
				base.NextHandler = value;
                _nextHandler.Listener = new NextHandlerListener(this);
			}
		}

        private class NextHandlerListener : WebSocketHandlerListener
		{
            private WebSocketSelectedHandler _parent;

            internal NextHandlerListener(WebSocketSelectedHandler parent)
			{
				_parent = parent;
			}

            public void ConnectionOpened(WebSocketChannel channel)
			{
                _parent.HandleConnectionOpened(channel);
	        }

            public void MessageReceived(WebSocketChannel channel, ByteBuffer message)
	        {
                _parent.HandleMessageReceived(channel, message);
            }

	        public void ConnectionClosed(WebSocketChannel channel)
	        {
	            _parent.HandleConnectionClosed(channel);
	        }

	        public void ConnectionFailed(WebSocketChannel channel)
	        {
	            _parent.HandleConnectionFailed(channel);
	        }

	        public void Redirected(WebSocketChannel channel, string location)
	        {
	            // No-op, should never happen, needed to conform to the authentication contract
	        }

	        public void AuthenticationRequested(WebSocketChannel channel, string location, string challenge)
	        {
	            // No-op, should never happen, needed to conform to the authentication contract
	        }
        }
    }
}
