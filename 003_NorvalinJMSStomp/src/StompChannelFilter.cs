/*
 * Sits between a STOMP handler and the channel, holding outgoing frames while the connection is
 * dropped or the broker link is interrupted. Frames the handler writes pass through FrameWritten
 * to the next listener, and channel events pass on to the next channel listener after updating a
 * small state machine. A CONNECTED frame from the broker moves the state to CONNECTED, while
 * OnBrokerConnectionInterrupted and OnDropped move it to INTERRUPTED and DROPPED. OnReconnect and
 * OnBrokerConnectionRestored send the held frames in the order they were written. The listener,
 * channel listener and handler are used without null checks, so all must be set before frames or
 * events arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


using Norvalin.JMS.Util;
using Norvalin.Chai;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    class StompChannelFilter : IStompHandler, IStompHandlerListener, IStompChannelListener
    {
        private IStompHandlerListener _nextListener;
        private IStompHandler _nextHandler;
        private IStompChannelListener _nextChannelListener;
        /// <summary>
        /// Frames held while disconnected, in write order; SendPendingFrames empties the list.
        /// </summary>
        private List<StompFrame> _pendingFrames = new List<StompFrame>();
        private StompChannelFilterState _channelFilterState = new StompChannelFilterState();

        public StompChannelFilter(IStompHandler handler)
        {
            // Registers itself as the handler's listener, so every frame the handler writes comes
            // through FrameWritten first.
            _nextHandler = handler;
            handler.Listener = this;
        }

        public IStompChannelListener ChannelListener
        {
            set { this._nextChannelListener = value; }
        }

        public void FrameWritten(StompFrame frame)
        {
            if (_channelFilterState.State == StompChannelFilterState.DROPPED ||
                _channelFilterState.State == StompChannelFilterState.INTERRUPTED)
            {
                // CONNECT and DISCONNECT still go out in the held states, so the connection can be
                // reopened or closed; other kinds are held or rejected.
                if (frame.Kind == StompFrame.EKind.CONNECT ||
                    frame.Kind == StompFrame.EKind.DISCONNECT)
                {
                    _nextListener.FrameWritten(frame);
                }
                else if (CanAddToPendingFrames(frame))
                {
                    if (Tracer._DEBUG)
                        Tracer.Trace("Adding pending frame");
                    _pendingFrames.Add(frame);
                }
                else if (frame.Kind != StompFrame.EKind.ACK)
                {
                    // Reached for kinds that cannot be held. An ACK falls through and is dropped
                    // without error; anything else, such as CREATE, DELETE or a SUBSCRIBE while
                    // dropped, throws.
                    throw new NotConnectedException("Not connected: " + frame.Kind + " not sent");
                }
            }
            else
            {
                _nextListener.FrameWritten(frame);
            }
        }

        public string Username
        {
            get { return _nextHandler.Username; }
        }

        public string ClientID
        {
            get { return _nextHandler.ClientID; }
        }

        public void ProcessOpen(bool reconnecting)
        {
            _nextHandler.ProcessOpen(reconnecting);
        }

        public void ProcessClose()
        {
            _nextHandler.ProcessClose();
        }

        public void ProcessFrame(StompFrame frame)
        {
            if (frame.Kind == StompFrame.EKind.CONNECTED)
            {
                // Only a CONNECTED frame leaves the held states; the frame is still passed on to
                // the handler.
                _channelFilterState.TransitionTo(StompChannelFilterState.CONNECTED);
            }
            _nextHandler.ProcessFrame(frame);
        }

        public IStompHandlerListener Listener
        {
            set { _nextListener = value; }
        }

        public IGenericMessageProcessor NextProcessor
        {
            set { _nextHandler.NextProcessor = value; }
        }

        public IExceptionListener ExceptionListener
        {
            set { _nextHandler.ExceptionListener = value; }
        }

        public void OnOpen()
        {
            _nextChannelListener.OnOpen();
        }

        public void OnClose()
        {
            _nextChannelListener.OnClose();
        }

        public void OnDropped()
        {
            // Read before the transition: an interruption followed by a drop means the held frames
            // must be checked again under the stricter DROPPED rules.
            bool reconnecting = _channelFilterState.State == StompChannelFilterState.INTERRUPTED;

            _channelFilterState.TransitionTo(StompChannelFilterState.DROPPED);

            if (reconnecting)
            {
                // Runs with the state already DROPPED, so held SUBSCRIBE and UNSUBSCRIBE frames
                // are discarded while other held kinds stay.
                FilterPendingFrames();
            }

            _nextChannelListener.OnDropped();
        }

        public void OnReconnect()
        {
            // Held frames go out before the next listener is told, and they skip the hold check by
            // going straight to the next listener.
            SendPendingFrames();
            _nextChannelListener.OnReconnect();
        }

        public void OnReconnectFailed()
        {
            // Nothing is held for a reconnect any more: frames go on to the closed channel.
            _channelFilterState.TransitionTo(StompChannelFilterState.UNINITIALIZED);
            _nextChannelListener.OnReconnectFailed();
        }

        public void OnGatewayConnected()
        {
            _nextChannelListener.OnGatewayConnected();
        }

        public void OnGatewayDisconnected()
        {
            _nextChannelListener.OnGatewayDisconnected();
        }

        public void OnAuthenticationFailed()
        {
            _nextChannelListener.OnAuthenticationFailed();
        }

        public void OnConnectionFailed(string errorMessage)
        {
            _nextChannelListener.OnConnectionFailed(errorMessage);
        }

        public void OnBrokerConnectionInterrupted()
        {
            _channelFilterState.TransitionTo(StompChannelFilterState.INTERRUPTED);
            _nextChannelListener.OnBrokerConnectionInterrupted();
        }

        public void OnBrokerConnectionRestored()
        {
            SendPendingFrames();
            _nextChannelListener.OnBrokerConnectionRestored();
        }

        private void SendPendingFrames()
        {
            // Copies and then clears the held list before sending, so a frame added during the
            // flush goes into the emptied list and not into the copy being drained.
            if (_pendingFrames.Count > 0)
            {
                List<StompFrame> frames = new List<StompFrame>();
                frames.AddRange(_pendingFrames);
                _pendingFrames.Clear();
                while (frames.Count > 0)
                {
                    StompFrame frame = frames[0];
                    frames.RemoveAt(0);
                    _nextListener.FrameWritten(frame);
                }
            }
        }

        private void FilterPendingFrames()
        {
            // Uses the same copy-and-clear pattern, keeping only the frames CanAddToPendingFrames
            // still accepts under the current state, in their original order.
            if (_pendingFrames.Count > 0)
            {
                List<StompFrame> frames = new List<StompFrame>();
                frames.AddRange(_pendingFrames);
                _pendingFrames.Clear();
                while (frames.Count > 0)
                {
                    StompFrame frame = frames[0];
                    frames.RemoveAt(0);
                    if (CanAddToPendingFrames(frame))
                    {
                        _pendingFrames.Add(frame);
                    }
                }
            }
        }

        private bool CanAddToPendingFrames(StompFrame frame)
        {
            // SUBSCRIBE and UNSUBSCRIBE are held only during an interruption, not a drop; DELETE,
            // ACK and CREATE are never held; every other kind is held. Example: a SEND written
            // while DROPPED is held and sent on reconnect, but a SUBSCRIBE written then throws
            // NotConnectedException.
            bool answer = false;
            switch (frame.Kind)
            {
                case StompFrame.EKind.SUBSCRIBE:
                case StompFrame.EKind.UNSUBSCRIBE:

                    answer = _channelFilterState.State == StompChannelFilterState.INTERRUPTED;
                    break;

                case StompFrame.EKind.DELETE:
                case StompFrame.EKind.ACK:

                    answer = false;
                    break;

                case StompFrame.EKind.CREATE:
                    answer = false;
                    break;

                default:
                    answer = true;
                    break;
            }

            return answer;
        }

        /// <summary>
        /// Starts in the inherited UNINITIALIZED state, which FrameWritten treats like CONNECTED,
        /// so every frame passes straight through.
        /// </summary>
        internal class StompChannelFilterState : StateMachine
        {
            public static readonly int CONNECTED = 0;
            public static readonly int DROPPED = 1;
            public static readonly int INTERRUPTED = 2;

            public StompChannelFilterState()
                : base(UNINITIALIZED)
            { }
        }
    }
}
