/*
 * Channel objects hold the per-connection state that handlers read and change. The composite and
 * selected channels both start in WebSocket.CONNECTING and inherit a closing flag. The composite
 * holds the composite URI and a list of strategy names that is taken from the front. The selected
 * channel holds one concrete WebSocket URI and the handler for it.
 */
using System;
using System.Collections.Generic;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Ws
{
    internal class WebSocketChannel : Channel
    {
        /// <summary>
        /// Volatile, so a flag set on one thread is seen by a reader on another without a lock.
        /// </summary>
        private volatile bool _closingFlag;

        public void SetClosingFlag(bool closing)
        {
            _closingFlag = closing;
        }

        public bool GetClosingFlag()
        {
            return _closingFlag;
        }
    }

    /// <summary>
    /// The channel that ByteSocket and WebSocket hold; its strategies are tried in turn through
    /// a selected channel.
    /// </summary>
    internal class WebSocketCompositeChannel : WebSocketChannel
    {
        /// <summary>
        /// Holds either socket type as object; the ByteSocket and WebSocket properties cast it.
        /// </summary>
        internal object _webSocket;
        internal uint _readyState = WebSocket.CONNECTING;
        /// <summary>
        /// The order of this list is the order in which NextStrategy hands out strategies.
        /// </summary>
        internal List<String> _connectionStrategies = new List<String>();
        internal WebSocketSelectedChannel _selectedChannel;
        internal bool _closing;

        private WSCompositeURI _location;
        private String _protocol;
        private bool _isBinary;

        public WebSocketCompositeChannel(WSCompositeURI location, String protocol, bool isBinary)
        {
            _location = location;
            _protocol = protocol;
            _isBinary = isBinary;
        }

        public ByteSocket ByteSocket
        {
            // Throws InvalidCastException when the field holds the other socket type; a null field
            // gives null.
            get { return (ByteSocket)_webSocket; }
        }

        public WebSocket WebSocket
        {
            get { return (WebSocket)_webSocket; }
        }

        public uint ReadyState
        {
            get { return _readyState; }
        }

        public WSCompositeURI URL
        {
            get { return _location; }
        }

        public bool DisableLongPolling { get; set; }

        public ResumableTimer ConnectTimer { get; set; }

        public String CompositeScheme
        {
            get { return _location.Scheme; }
        }

        /// <summary>
        /// Takes the next strategy to try, or null when none is left.
        /// </summary>
        public String NextStrategy
        {
            // Each read removes what it returns: for a list of [a, b], reads give a, then b, then
            // null. An extra read, even in a debugger watch, skips a strategy.
            get
            {
                if (_connectionStrategies.Count == 0)
                {
                    return null;
                }
                String strategy = _connectionStrategies[0];
                _connectionStrategies.RemoveAt(0);
                return strategy;
            }
        }

        public WSURI Location
        {
            // URL gives the composite URI as it was given; this gives its plain WebSocket form,
            // which a selected channel uses to connect.
            get { return _location.WSEquivalent; }
        }

        public String Protocol
        {
            get { return _protocol; }
        }

        public bool IsBinary
        {
            get { return _isBinary; }
        }
    }

    internal class WebSocketSelectedChannel : WebSocketChannel
    {
        /// <summary>
        /// Kept apart from the composite channel's ready state, so each channel can report its own
        /// stage.
        /// </summary>
        internal uint _readyState = WebSocket.CONNECTING;
        internal WebSocketSelectedHandler _handler;

        protected WSURI _location;
        protected String _protocol;
        protected bool _isBinary;

        public WebSocketSelectedChannel(WSURI location, String protocol, bool isBinary)
        {
            _location = location;
            _protocol = protocol;
            _isBinary = isBinary;
        }

        public bool DisableLongPolling { get; set; }
    }
}
