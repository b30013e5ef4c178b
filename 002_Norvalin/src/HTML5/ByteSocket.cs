/*
 * Exposes a byte-oriented socket: Connect builds a composite channel for the location, optionally
 * arms a connect timer, and hands the channel to a handler shared by every ByteSocket. Sends and
 * closes go through that same handler. The handler reports back through the nested listener, which
 * finds the owning socket from the channel and raises its Open, Message and Close events. A failed
 * connection surfaces as a Close event, and exceptions thrown by event subscribers are logged
 * rather than propagated.
 */
using System;
using Norvalin.HTML5.Impl;
using Norvalin.HTML5.Impl.Ws;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5
{
    public class ByteSocket
    {
        /// <summary>
        /// These values equal the WebSocket constants that the handler compares a channel's ready
        /// state against, so ReadyState values can be checked against either set.
        /// </summary>
        public const uint CONNECTING = 0;
        public const uint OPEN = 1;
        public const uint CLOSED = 2;

        /// <summary>
        /// Shared by every ByteSocket: the first constructor creates it and wires in the listener,
        /// and later instances reuse it.
        /// </summary>
        private static WebSocketCompositeHandler _handler;
        private WebSocketCompositeChannel _channel;
        private Origin _origin;
        private int _connectTimeout;
        private bool _disableLongPolling;

        public ByteSocket()
        {
            if (_handler == null)
            {
                _handler = new WebSocketCompositeHandler();
                _handler.Listener = new ByteSocketListener();
            }
        }

        /// <summary>
        /// Reports CONNECTING before Connect has created a channel, and after that whatever state
        /// the channel holds.
        /// </summary>
        public uint ReadyState
        {
            get
            {
                if (_channel == null)
                {
                    return CONNECTING;
                }
                else
                {
                    return _channel.ReadyState;
                }
            }
        }

        public String URL
        {
            get
            {
                if (_channel == null)
                {
                    throw new InvalidOperationException("Not connected");
                }
                return _channel.URL.ToString();
            }
        }

        /// <summary>
        /// Zero is accepted and means no connect timer is started; negative values throw.
        /// </summary>
        public int ConnectTimeout
        {
            get
            {
                return _connectTimeout;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("connect timeout must be a positive integer");
                }

                _connectTimeout = value;
            }
        }

        public bool DisableLongPolling
        {
            get
            {
                return _disableLongPolling;
            }
            set
            {
                _disableLongPolling = value;
            }
        }

        /// <summary>
        /// Always reports 0.
        /// </summary>
        public int BufferedAmount {
            get
            {
                return 0;
            }
        }

        public void Connect(String location)
        {
            Connect(location, null);
        }

        /// <summary>
        /// Each call replaces _channel and _origin with new ones, so later state and events refer
        /// only to the latest connection.
        /// </summary>
        public void Connect(String location, String protocol)
        {
            _origin = new Origin(location);
            WSCompositeURI locationUri = new WSCompositeURI(location);
            _channel = new WebSocketCompositeChannel(locationUri, protocol, false);

            // Links the channel back to this socket so that callbacks from the shared handler
            // reach this instance's events.
            _channel._webSocket = this;

            if (_disableLongPolling)
            {
                _channel.DisableLongPolling = true;
            }

            // Initialize the connect timeout if it was specified
            if (_connectTimeout > 0)
            {
                // Creates ResumableTimer that will be suspended if web socket is connecting, and resumed if web socket failed to connect
                System.Threading.TimerCallback cb = new System.Threading.TimerCallback(this.ConnectTimeoutHandler);
                // The timer is stored on the channel before it starts, so ConnectTimeoutHandler
                // can cancel it through the channel.
                ResumableTimer t = new ResumableTimer(cb, this, this._connectTimeout, false);
                _channel.ConnectTimer = t;
                // Start the connection timer immediately
                t.Start();
            }


            // The handler gets the ws/wss form of the location (wse+ssl becomes wss, for example),
            // while the channel was built from the original composite URI.
            _handler.ProcessConnect(_channel, locationUri.WSEquivalent, protocol);
        }

        /// <summary>
        /// Returns false instead of throwing when the handler refuses the send, for example before
        /// the channel is open or once Close has begun.
        /// </summary>
        public Boolean Send(ByteBuffer message)
        {
            try
            {
                _handler.ProcessBinaryMessage(_channel, message);
                return true;
            }
            catch (Exception ex)
            {
                // Don't bother with the exception - the API just reports this by returning false
                return false;
            }

        }

        /// <summary>
        /// The handler ignores repeat calls once closing has started or the channel is closed.
        /// </summary>
        public void Close()
        {
            _handler.ProcessClose(_channel);
        }

        public event OpenEventHandler OpenEvent;

        /// <summary>
        /// Subscriber exceptions are logged and swallowed so that they do not unwind into the
        /// handler that raised the event.
        /// </summary>
        private void DoOpen()
        {
            if (OpenEvent != null)
            {
                try
                {
                    OpenEvent(this, new OpenEventArgs());
                }
                catch (Exception e)
                {
                    Logger.log("Unhandled exception in Open Event: " + e.Message);
                }
            }
        }

        public event ByteMessageEventHandler MessageEvent;

        private void DoMessage(ByteBuffer data)
        {
            if (MessageEvent != null)
            {
                try
                {
                    // The event carries the origin that was captured when Connect ran.
                    MessageEvent(this, new ByteMessageEventArgs(data, _origin, null));
                }
                catch (Exception e)
                {
                    Logger.log("Unhandled exception in Message Event: " + e.Message);
                }
            }
        }

        public event CloseEventHandler CloseEvent;

        private void DoClose()
        {
            if (CloseEvent != null)
            {
                try
                {
                    CloseEvent(this, new CloseEventArgs());
                }
                catch (Exception e)
                {
                    Logger.log("Unhandled exception in Close Event: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Failures reach subscribers as an ordinary close, because there is no separate error
        /// event.
        /// </summary>
        private void DoError()
        {
            DoClose();
        }

        /// <summary>
        /// Runs on the timer's thread when the timeout elapses. Only a socket that is still
        /// connecting is closed, and the timer is cancelled and cleared from the channel in either
        /// case.
        /// </summary>
        private void ConnectTimeoutHandler(Object state)
        {
            if (this.ReadyState == CONNECTING)
            {
                _handler.ProcessClose(_channel);
            }

            if (_channel.ConnectTimer != null)
            {
                _channel.ConnectTimer.Cancel();
                _channel.ConnectTimer = null;
            }
        }

        /// <summary>
        /// A single instance sits on the shared handler and turns channel callbacks into events on
        /// the socket stored with each composite channel.
        /// </summary>
        private class ByteSocketListener : WebSocketHandlerListener
        {
            public void ConnectionOpened(WebSocketChannel channel)
            {
                ByteSocket byteSocket = ((WebSocketCompositeChannel)channel).ByteSocket;
                byteSocket.DoOpen();
            }

            public void Redirected(WebSocketChannel channel, string location)
            {
                // Not Supported yet
            }

            public void AuthenticationRequested(WebSocketChannel channel, string location, string challenge)
            {
                // Not Supported yet
            }

            public void MessageReceived(WebSocketChannel channel, ByteBuffer data)
            {
                ByteSocket byteSocket = ((WebSocketCompositeChannel)channel).ByteSocket;
                byteSocket.DoMessage(data);
            }

            public void ConnectionClosed(WebSocketChannel channel)
            {
                ByteSocket byteSocket = ((WebSocketCompositeChannel)channel).ByteSocket;
                byteSocket.DoClose();
            }

            public void ConnectionFailed(WebSocketChannel channel)
            {
                ByteSocket byteSocket = ((WebSocketCompositeChannel)channel).ByteSocket;
                byteSocket.DoError();
            }
        }
    }
}
