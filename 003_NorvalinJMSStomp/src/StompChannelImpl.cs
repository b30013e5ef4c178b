/*
 * Runs one STOMP connection over a generic channel: it opens the socket, encodes outgoing frames,
 * turns incoming bytes into frames through the codec, and routes the results to a handler and a
 * channel listener. ChannelState goes from CLOSED to CONNECTING to CONNECTED, then to CLOSING and
 * back to CLOSED, and Write sends a frame only if the current state allows its kind. Incoming
 * buffers are decoded under a semaphore, and the codec calls back into OnFrame, which updates the
 * connection flags before passing frames on. Separate threads handle reconnect delays, the
 * connection timeout and the shutdown delay. ChannelFactory, ChannelListener and ExceptionListener
 * must be set before use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;


using Norvalin.HTML5;
using System.Threading;
using Norvalin.Chai;
using Norvalin.JMS.Util;
namespace Norvalin.JMS.Stomp
{
    class StompChannelImpl : IStompChannel, IGenericChannelListener, IStompCodecListener, IStompHandlerListener, IExceptionListener
    {
        /// <summary>
        /// Compared exactly with the message header of an ERROR frame that arrives before
        /// CONNECTED, to tell a login failure apart from other connect errors.
        /// </summary>
        private readonly string AUTHENTICATION_FAILED_ERROR_MESSAGE = "Authentication failed";
        private StompConnectionProperties _properties;
        private IStompChannelListener _listener;
        private IExceptionListener _exceptionListener;
        private IStompHandler _handler;

        /// <summary>
        /// Counts down in AttemptReconnect and is reset to the configured maximum each time a
        /// connected socket drops.
        /// </summary>
        public int _reconnectAttemptsRemaining = 0;

        private readonly IStompCodec _stompCodec;
        private IGenericSemaphore _messageSemaphore = new GenericSemaphoreImpl();
        private IGenericChannelFactory _channelFactory;

        /// <summary>
        /// Set by Connect and nulled when the socket closes; the shutdown and reconnect threads
        /// also read or replace it.
        /// </summary>
        private IGenericChannel _channel;

        /// <summary>
        /// Shared with ShutdownRunnable, which locks and waits on it.
        /// </summary>
        internal readonly ChannelState _channelState = new ChannelState();

        /// <summary>
        /// Set true by the first CONNECTED frame and never reset in this class; it tells a drop
        /// after login apart from a failure during login.
        /// </summary>
        private bool _connectedFrameReceived = false;

        // Reconnect-related flags
        private bool _reconnecting = false;
        /// <summary>
        /// True from a DISCONNECTED frame whose keep-alive header is true until the next CONNECTED
        /// frame, which then reports OnBrokerConnectionRestored instead of a new connection.
        /// </summary>
        private bool _interrupted = false;

        // This flag helps to indicate if the server close the connection at its initiation.
        // This flag is used to skip sending DISCONNECT frame as per STOMP spec if the connection is closed by the server.
        private bool _serverDisconnecting = false;

        public StompChannelImpl(IStompHandler handler, StompConnectionProperties properties, IStompCodec codec)
        {
            // Registers as the listener of both the handler and the codec, so frames the handler
            // writes arrive at FrameWritten and decoded frames arrive at OnFrame.
            this._handler = handler;
            handler.Listener = this;
            this._properties = properties;
            this._stompCodec = codec;
            this._stompCodec.Listener = this;
        }

        public IStompChannelListener ChannelListener
        {
            set { 
                this._listener = value; }
        }

        public void Connect()
        {

            // Moves to CONNECTING only from CLOSED; calling Connect while connecting, connected or
            // closing throws.
            if (!_channelState.TransitionIf(ChannelState.CLOSED, ChannelState.CONNECTING))
            { throw new IllegalStateException("Cannot connect: connection not closed"); }

            try
            {
                System.Diagnostics.Debug.Assert(_channel == null);
                _channel = _channelFactory.CreateChannel(this);
                _channel.Connect();
            }
            catch (Exception e)
            {
                // On any failure the state returns to CLOSED and _channel is cleared, so a later
                // Connect passes the assert and starts again.
                _channelState.TransitionTo(ChannelState.CLOSED);
                _channel = null;
                throw new ConnectionFailedException(e);
            }
        }

#pragma warning disable 0420
        private void CheckConnection()
        {
            // Runs on the timeout thread: if no CONNECTED frame has come by then, the socket is
            // closed.
            if (!_connectedFrameReceived)
            {
                if (_channel != null)
                {
                    _channel.Close();                    
                }
            }
        }
#pragma warning restore 0420

        public bool IsConnected()
        {
            int state = _channelState.State;

            // CLOSING still counts as connected, because Write must still send DISCONNECT in that
            // state.
            return (state == ChannelState.CONNECTED ||
                state == ChannelState.CLOSING);
        }

        public void OnOpen()
        {
            try
            {
                // Only an open that ends CONNECTING is handled. An open during a reconnect tells
                // the handler it is reconnecting and skips the timeout thread and OnOpen.
                if (_channelState.TransitionIf(ChannelState.CONNECTING, ChannelState.CONNECTED))
                {
                    if (!_reconnecting)
                    {
                        HandleOpen();
                    }
                    else
                    {
                        _reconnecting = false;
                        _handler.ProcessOpen(true);
                    }
                }
                else
                {
                    // An open in any other state, such as after Close has moved to CLOSING, is
                    // unwanted, so its socket is closed and released.
                    if (_channel != null)
                    {
                        _channel.Close();
                        _channel = null;
                    }

                    if (_channelState.State == ChannelState.CONNECTED)
                    {
                        throw new InvalidOperationException("Open fired during CONNECTED state");
                    }
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        private void AttemptReconnect()
        {
            // A maximum of -1 means unlimited attempts. The decrement happens after the check:
            // with a maximum of 2 set in OnClose, attempts run at counts 2 and 1, and the third
            // check sees 0 and gives up.
            if (_properties._reconnectAttemptsMax == -1 || _reconnectAttemptsRemaining-- > 0)
            {
                try
                {
                    // Cleared so the assert in Connect holds; OnClose has already released the old
                    // socket.
                    _channel = null;
                    Connect();
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            }
            else
            {
                // Out of attempts: reconnecting stops, the listener learns of the failure, and the
                // normal close path runs.
                _reconnecting = false;
                _listener.OnReconnectFailed();
                HandleClose();
            }
        }

        /// <summary>
        /// The socket closed. A connected channel whose socket dropped without a DISCONNECT
        /// reconnects when a reconnect delay is set; a failed attempt tries again.
        /// </summary>
        public void OnClose()
        {
            // The returned previous state decides between retrying, starting a reconnect, or
            // closing for good.
            int oldState = _channelState.TransitionTo(ChannelState.CLOSED);
            _channel = null;
            if (_reconnecting)
            {
                // The socket of a reconnect attempt closed, so the next attempt is scheduled after
                // the regular delay; AttemptReconnect decides whether any attempts remain.
                ScheduleReconnect(_properties._reconnectDelay);
            }
            else if (oldState == ChannelState.CONNECTED && _connectedFrameReceived && !_serverDisconnecting && _properties._reconnectDelay > 0)
            {
                // A drop after login that the server did not announce starts reconnecting, with
                // the counter reset and the first try after the initial delay. Example: a
                // reconnect delay of 0 skips this branch, and the drop is reported as
                // ConnectionDroppedException instead.
                _reconnecting = true;
                _reconnectAttemptsRemaining = _properties._reconnectAttemptsMax;
                _listener.OnDropped();
                ScheduleReconnect(_properties._reconnectInitialDelay);
            }
            else
            {
                // A DISCONNECTED sent by the server is reported as a gateway disconnect rather
                // than as an error.
                if (_serverDisconnecting)
                {
                    _listener.OnGatewayDisconnected();
                }
                else if (oldState == ChannelState.CONNECTED && _connectedFrameReceived)
                {
                    HandleException(new ConnectionDroppedException("WebSocket connection dropped"));
                }
                HandleClose();
            }
        }

        private void ScheduleReconnect(int delay)
        {
            // Each scheduled reconnect gets its own thread, which sleeps for the delay before
            // trying.
            ReconnectThread reconnect = new ReconnectThread(this, _properties);
            reconnect._delay = delay;
            reconnect.Start();
        }

        public void OnMessage(ByteBuffer buffer)
        {
            // Decoding runs when the semaphore is acquired; decode errors go to the exception
            // listener rather than to the socket's caller.
            _messageSemaphore.Synchronize(
                new DecodeListener(this, buffer, _stompCodec));
        }

        internal class DecodeListener : IGenericSemaphoreListener
        {
            private readonly StompChannelImpl _channel;
            private readonly ByteBuffer _buffer;
            private readonly IStompCodec _stompCodec;

            internal DecodeListener(StompChannelImpl channel, ByteBuffer buffer, IStompCodec stompCodec)
            {
                _channel = channel;
                _buffer = buffer;
                _stompCodec = stompCodec;
            }

            public void WhenAcquired(IGenericSemaphore semaphore)
            {
                try
                {
                    _stompCodec.Decode(_buffer);
                }
                catch (Exception e)
                {
                    _channel.HandleException(e);
                }
            }
        }

        public void OnFrame(StompFrame frame)
        {
            if (Tracer._DEBUG)
                GenericLogger.Log("IN:  " + frame);

            switch (frame.Kind)
            {
                case StompFrame.EKind.CONNECTED:
                    // Decided before the flags change. The first CONNECTED with no interruption is
                    // a new connection, one after an interruption is a restored broker link, and
                    // any other ends a socket reconnect. The handler sees the frame before the
                    // listener is told.
                    bool notifyConnection = (!_connectedFrameReceived && !_interrupted);
                    bool fireReconnect = _interrupted;

                    _connectedFrameReceived = true;
                    _interrupted = false;
                    _handler.ProcessFrame(frame);
                    if (notifyConnection)
                    {
                        _listener.OnGatewayConnected();
                    }
                    else if (fireReconnect)
                    {
                        _listener.OnBrokerConnectionRestored();
                    }
                    else
                    {
                        _listener.OnReconnect();
                    }

                    break;

                case StompFrame.EKind.DISCONNECTED:
                    // keep-alive true means the broker link dropped while the socket stays open.
                    // Otherwise, a DISCONNECTED that arrives outside CLOSING, which only Close
                    // sets, marks the server as disconnecting, so OnClose reports a gateway
                    // disconnect and Close sends no DISCONNECT.
                    string keepAlive = frame.GetHeader("keep-alive");
                    if ("true".Equals(keepAlive))
                    {
                        _interrupted = true;
                        _listener.OnBrokerConnectionInterrupted();
                    }
                    else
                    {
                        if (_channelState.State != ChannelState.CLOSING)
                        {
                            _serverDisconnecting = true;
                        }
                    }

                    _handler.ProcessFrame(frame);

                    break;

                case StompFrame.EKind.ERROR:

                    // Before login, an ERROR is a connect failure reported to the listener and not
                    // passed to the handler; after login the handler gets it.
                    if (!_connectedFrameReceived)
                    {
                        String errorMessage = frame.GetHeader("message");
                        if (AUTHENTICATION_FAILED_ERROR_MESSAGE.Equals(errorMessage))
                        {
                            _listener.OnAuthenticationFailed();
                        }
                        else
                        {
                            _listener.OnConnectionFailed(errorMessage);
                        }
                    }
                    else
                    {
                        _handler.ProcessFrame(frame);
                    }

                    break;

                default:
                    _handler.ProcessFrame(frame);
                    break;
            }
        }

        public void FrameWritten(StompFrame frame)
        {
            // Frames the handler writes go out through Write, so they are subject to its state
            // check.
            Write(frame);
        }

        public void Close()
        {
            int oldState = _channelState.State;
            // Only a channel that is not already closing or closed goes through cleanup.
            if (!(oldState == ChannelState.CLOSING ||
                oldState == ChannelState.CLOSED))
            {
                _channelState.TransitionTo(ChannelState.CLOSING);
                // An attempt under way ends here and no further one is made.
                _reconnecting = false;

                // send the DISCONNECT frame only if we are connected and the
                // server has not already initiated the disconnect
                bool sendDisconnect = (oldState == ChannelState.CONNECTED && !_serverDisconnecting);

                Cleanup(sendDisconnect);
            }
            else
            {
                // Already closing or closed: only the reconnect flag is cleared, so a pending
                // ReconnectThread skips its attempt.
                if (_reconnecting)
                {
                    _reconnecting = false;
                }
            }
        }

        private void Cleanup(bool sendDisconnect)
        {
            // DISCONNECT is written while the state is CLOSING, which Write allows; the socket
            // itself is closed later on a separate thread.
            if (sendDisconnect)
            {
                StompFrame disconnectFrame = new StompFrame(StompFrame.EKind.DISCONNECT);
                Write(disconnectFrame);
            }

            KZThread closeConnection = new KZThread(
                new ShutdownRunnable(this, _properties), "Connection Shutdown Thread");

            closeConnection.Start();

        }

        internal class ShutdownRunnable : IRunnable
        {
            private readonly StompChannelImpl _channel;
            private readonly StompConnectionProperties _properties;

            internal ShutdownRunnable(StompChannelImpl channel, StompConnectionProperties properties)
            {
                _channel = channel;
                _properties = properties;
            }

            /// <summary>
            /// The gateway closes the socket after DISCONNECT; one still open after the shutdown
            /// delay is closed here.
            /// </summary>
            public void Run()
            {
                // Waits under the lock on the state object, for at most the shutdown delay, only
                // if the channel has not already reached CLOSED.
                lock (_channel._channelState)
                {
                    if (_channel._channelState.State != ChannelState.CLOSED)
                    {
                        _channel._channelState.Wait(_properties._shutdownDelay);
                    }
                }
                // Read once into a local, because OnClose on another thread may null the field.
                IGenericChannel socket = _channel._channel;
                if (socket != null)
                {
                    socket.Close();
                }
            }
        }

        public IGenericChannelFactory ChannelFactory
        {
            get { return _channelFactory; }
            set { 
                _channelFactory = value;
            }
        }

        public void Write(StompFrame frame)
        {
            if (Tracer._DEBUG)
                GenericLogger.Log("OUT: " + frame);

            // CONNECTED sends any frame, CONNECTING sends only CONNECT, and CLOSING sends only
            // DISCONNECT. Example: a SEND during CLOSING throws NotConnectedException, while an
            // ACK in that state is dropped without error.
            if (_channelState.State == ChannelState.CONNECTED
                || ((_channelState.State == ChannelState.CONNECTING &&
                     frame.Kind == StompFrame.EKind.CONNECT))
                || ((_channelState.State == ChannelState.CLOSING &&
                     frame.Kind == StompFrame.EKind.DISCONNECT)))
            {
                System.Diagnostics.Debug.Assert(!(_channel == null));
                ByteBuffer buffer = _stompCodec.Encode(frame);

                try
                {
                    _channel.Send(buffer);
                }
                catch (IOException e) 
                {
                    // An IOException from the send goes to the exception listener and is not
                    // thrown to the writer.
                    HandleException(e);
                }
            }
            else if (frame.Kind != StompFrame.EKind.ACK)
            {
                // No receipt can come for it, so its caller fails now. A lost ACK is reported by
                // the redelivery handler.
                throw new NotConnectedException("Not connected: " + frame.Kind + " not sent");
            }
        }


        internal void HandleOpen()
        {

            // The timeout thread starts only on a first open with a positive timeout; it sleeps
            // that many milliseconds and then closes the socket if no CONNECTED frame has come.
            if (!_connectedFrameReceived && _properties._connectionTimeout > 0)
            {
                KZThread connectionCheck = new KZThread(new ConnectionCheckRunnable(this, _properties));
                connectionCheck.Start();
            }

            _handler.ProcessOpen(false);

            if (_listener != null)
            {

                _listener.OnOpen();
            }

        }

        internal class ConnectionCheckRunnable : IRunnable
        {
            private readonly StompChannelImpl _channel;
            private readonly StompConnectionProperties _properties;

            internal ConnectionCheckRunnable(StompChannelImpl channel, StompConnectionProperties properties)
            {
                _channel = channel;
                _properties = properties;
            }

            public void Run()
            {
                Thread.Sleep(_properties._connectionTimeout);
                _channel.CheckConnection();
            }

        }


        internal void HandleClose()
        {
            // The listener hears of the close before the handler does.
            if (_listener != null)
            {
                _listener.OnClose();
            }

            _handler.ProcessClose();
        }

        public void OnException(JMSException e)
        {
            HandleException(e);
        }

        internal void HandleException(Exception e)
        {
            // Errors passed here are wrapped by GenericException.WrapException and sent to the
            // exception listener, which must already be set.
            _exceptionListener.OnException(
                GenericException.WrapException(e));
        }

        public IExceptionListener ExceptionListener
        {
            set { 
                this._exceptionListener = value; }
        }


        internal class ChannelState : StateMachine
        {
            public static readonly int CONNECTING = 1;
            public static readonly int CONNECTED = 2;
            public static readonly int CLOSING = 3;
            public static readonly int CLOSED = 4;

            /// <summary>
            /// Starts CLOSED, the only state from which Connect can proceed.
            /// </summary>
            public ChannelState()
                : base(CLOSED)
            { }
        }
        internal class ReconnectThread : KZThread
        {
            private StompChannelImpl _outer;
            private StompConnectionProperties _properties;
            internal int _delay;

            internal ReconnectThread(StompChannelImpl outer, StompConnectionProperties properties)
            {
                this._outer = outer;
                this._properties = properties;
            }

            public override void Run()
            {
                // Sleeps for the delay in milliseconds; a Close during the sleep clears the flag,
                // so no attempt is made.
                Thread.Sleep(_delay);
                // Close stops the reconnecting in between attempts.
                if (_outer._reconnecting)
                {
                    _outer.AttemptReconnect();
                }
            }
        }
    }
}
