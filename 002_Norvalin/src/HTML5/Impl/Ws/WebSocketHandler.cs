/*
 * Defines the two directions of a handler chain. The Process calls of WebSocketHandler carry
 * requests toward the transport, and the callbacks of WebSocketHandlerListener carry connection
 * events and received bytes back up. The adapter forwards each Process call to the handler set
 * through NextHandler, and it keeps its own listener for subclasses instead of passing it down.
 */
using System;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Ws
{
    internal interface WebSocketHandler
    {
        void ProcessConnect(WebSocketChannel channel, WSURI location, String protocol);
        void ProcessTextMessage(WebSocketChannel channel, String message);
        void ProcessBinaryMessage(WebSocketChannel channel, ByteBuffer message);
        void ProcessClose(WebSocketChannel channel);
        void ProcessAuthorize(WebSocketChannel channel, String authorizeToken);
        /// <summary>
        /// Set-only: a handler keeps the listener and calls it when events arrive.
        /// </summary>
        WebSocketHandlerListener Listener { set; }
    }

    internal interface WebSocketHandlerListener
    {
        void ConnectionOpened(WebSocketChannel channel);
        void Redirected(WebSocketChannel channel, String location);
        void AuthenticationRequested(WebSocketChannel channel, String location, String challenge);
        /// <summary>
        /// Receives raw bytes whether the peer sent text or binary; turning them into text is left
        /// to the listener.
        /// </summary>
        void MessageReceived(WebSocketChannel channel, ByteBuffer message);
        void ConnectionClosed(WebSocketChannel channel);
        void ConnectionFailed(WebSocketChannel channel);
    }

    /// <summary>
    /// Hands every call on to the next handler.
    /// </summary>
    internal class WebSocketHandlerAdapter : WebSocketHandler
    {
        /// <summary>
        /// Null until NextHandler is set, so a Process call made before that throws
        /// NullReferenceException.
        /// </summary>
        protected WebSocketHandler _nextHandler;
        protected WebSocketHandlerListener _listener;

        public virtual void ProcessConnect(WebSocketChannel channel, WSURI location, String protocol)
        {
            _nextHandler.ProcessConnect(channel, location, protocol);
        }

        public virtual void ProcessTextMessage(WebSocketChannel channel, String message)
        {
            _nextHandler.ProcessTextMessage(channel, message);
        }

        public virtual void ProcessBinaryMessage(WebSocketChannel channel, ByteBuffer message)
        {
            _nextHandler.ProcessBinaryMessage(channel, message);
        }

        public virtual void ProcessClose(WebSocketChannel channel)
        {
            _nextHandler.ProcessClose(channel);
        }

        public virtual void ProcessAuthorize(WebSocketChannel channel, String authorizeToken)
        {
            _nextHandler.ProcessAuthorize(channel, authorizeToken);
        }

        public virtual WebSocketHandlerListener Listener
        {
            // Only stores the listener for subclasses. The next handler's listener has to be set
            // on it separately.
            set { _listener = value; }
        }

        public virtual WebSocketHandler NextHandler
        {
            set { _nextHandler = value; }
        }
    }
}
