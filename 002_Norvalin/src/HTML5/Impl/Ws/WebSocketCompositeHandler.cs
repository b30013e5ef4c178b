/*
 * Chooses and drives a connection strategy for a composite channel. ProcessConnect turns the
 * channel's scheme into an ordered list of strategy names. FallbackNext takes them one at a time,
 * builds a delegate channel through the strategy's factory and connects it through the strategy's
 * handler. Events from the delegate come back through SelectedChannelListener: a close or failure
 * while still connecting moves on to the next strategy, and running out of strategies closes the
 * composite. Sends and closes are checked against the composite state under a lock on the channel
 * and are then forwarded to the delegate.
 */
using System;
using System.Collections.Generic;
using Norvalin.HTML5.Impl;
using Norvalin.HTML5.Impl.Wseb;
using Norvalin.HTML5.Util;

namespace Norvalin.HTML5.Impl.Ws
{
	class WebSocketCompositeHandler : WebSocketHandler
	{
		/// <summary>
		/// A single selector and emulated handler chain, shared by both strategy entries.
		/// </summary>
		private WebSocketSelectedHandler emulatedHandler;
		private WebSocketHandlerListener _listener;

        private WebSocketSelectedChannelFactory WEBSOCKET_EMULATED_CHANNEL_FACTORY = new WebSocketEmulatedChannelFactory();

        private class WebSocketStrategy {
            internal String _nativeEquivalent;
            internal WebSocketHandler _handler;
            internal WebSocketSelectedChannelFactory _channelFactory;

            internal WebSocketStrategy(String nativeEquivalent, WebSocketHandler handler, WebSocketSelectedChannelFactory channelFactory) {
                _nativeEquivalent = nativeEquivalent;
                _handler = handler;
                _channelFactory = channelFactory;
            }

        }
        
        /// <summary>
        /// strategyChoices maps a bare scheme to its ordered strategy names, and strategyMap maps
        /// each name to its handler and channel factory.
        /// </summary>
        private Dictionary<String, String[]> strategyChoices = new Dictionary<String, String[]>();
        private Dictionary<String, WebSocketStrategy> strategyMap = new Dictionary<String, WebSocketStrategy>();

        public WebSocketCompositeHandler()
        {
            emulatedHandler = CreateEmulatedHandler();

			strategyChoices["ws"] = new String[] {"dotnet:wse"};
			strategyChoices["wss"] = new String[] {"dotnet:wse+ssl"};
			strategyMap["dotnet:wse"] = new WebSocketStrategy("ws", emulatedHandler, WEBSOCKET_EMULATED_CHANNEL_FACTORY);
			strategyMap["dotnet:wse+ssl"] = new WebSocketStrategy("wss", emulatedHandler, WEBSOCKET_EMULATED_CHANNEL_FACTORY);
        }

		/// <summary>
		/// Builds the selector in front of the emulated handler. The selector reports through
		/// SelectedChannelListener, so its events come back into this composite handler.
		/// </summary>
		private WebSocketSelectedHandler CreateEmulatedHandler() {
            WebSocketSelectedHandler selector = new WebSocketSelectedHandler();
            WebSocketEmulatedHandler emulated = new WebSocketEmulatedHandler();

            selector.Listener = CreateListener();
            selector.NextHandler = emulated;

            return selector;
        }

		public void ProcessConnect(WebSocketChannel channel, WSURI location, String protocol)
		{

			// Resets the closing flag left by any earlier ProcessClose on this channel, so that
			// sends are not refused after a new connect.
			channel.SetClosingFlag(false);
			// Choose from the available connection strategies for this location.
			WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel)channel;
		    if (compositeChannel.ReadyState == WebSocket.OPEN) {
				throw new InvalidOperationException("Attempt to reconnect an existing open WebSocket to a different location");
		    }
		    String strategy = compositeChannel.CompositeScheme;

			// A colon marks an explicit strategy name. A scheme of "wss" has none, so it is looked
			// up in strategyChoices and gives ["dotnet:wse+ssl"].
			if(strategy.IndexOf(":") >= 0)
			{
				// Explicit strategy like "dotnet:wse", use it.
				WebSocketStrategy connectionStrategy;
				// TryGetValue leaves the variable null for an unknown key, and the check below
				// turns that into an ArgumentException.
				strategyMap.TryGetValue(strategy, out connectionStrategy);
                if (connectionStrategy == null)
                {
                    throw new ArgumentException("Invalid connection scheme: " + strategy);
                }
				compositeChannel._connectionStrategies.Add(strategy);
			}
			else
			{
				String[] strategies;
				strategyChoices.TryGetValue(strategy, out strategies);
				if (strategies != null)
				{
					// Use the built-in connection strategies (in the given order) for the selected scheme.
					foreach (String chosenStrategy in strategies)
					{
						compositeChannel._connectionStrategies.Add(chosenStrategy);
					}
				}
				else
				{
					// Not ws or wss.
                    throw new ArgumentException("Invalid connection scheme: " + strategy);
				}
			}
			// Go with the first option.
			FallbackNext(compositeChannel);
		}

		/// <summary>
		/// Takes the channel's next strategy name. A null name means none remain, so the composite
		/// is closed and its listener notified. Any exception is rethrown as a plain Exception with
		/// the same message.
		/// </summary>
		private void FallbackNext(WebSocketCompositeChannel channel)
		{
            try
            {
                String strategyName = channel.NextStrategy;

                if (strategyName == null)
                {
                    DoClose(channel);
                }
                else
                {
                    InitDelegate(channel, strategyName);
                }
            }catch( Exception exc)
            {
                throw new Exception(exc.Message);
            }
		}

		private void InitDelegate(WebSocketCompositeChannel channel, String strategyName)
		{
			// The indexer throws KeyNotFoundException for a name that is not in strategyMap.
			WebSocketStrategy strategy = strategyMap[strategyName];
			WebSocketSelectedChannelFactory channelFactory = strategy._channelFactory;

			WSURI location = channel.Location;
			String protocol = channel.Protocol;
            bool isBinary = channel.IsBinary;
            
            WebSocketSelectedChannel delegateChannel = channelFactory.createChannel(location, protocol, isBinary);

			// The channels are linked both ways before connecting: sends and closes use
			// _selectedChannel, and SelectedChannelListener uses Parent to find the composite.
			channel._selectedChannel = delegateChannel;
			delegateChannel.Parent = channel;
            delegateChannel._handler = (WebSocketSelectedHandler)strategy._handler;
            // The long-polling setting is copied to the delegate here, so it must be set on the
            // composite before ProcessConnect.
            delegateChannel.DisableLongPolling = channel.DisableLongPolling;

            delegateChannel._handler.ProcessConnect(channel._selectedChannel, location, protocol);
		}

		public void ProcessTextMessage(WebSocketChannel channel, String message)
		{

			WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel)channel;

            // The state check runs under the channel lock, but the handoff to the delegate happens
            // after the lock is released.
            lock (channel) {
			    if (compositeChannel.ReadyState != WebSocket.OPEN || channel.GetClosingFlag()) {
				    throw new InvalidOperationException("Attempt to post message on unopened or closed web socket");
			    }
		    }

			WebSocketSelectedChannel selectedChannel = compositeChannel._selectedChannel;
			selectedChannel._handler.ProcessTextMessage(selectedChannel, message);
		}

		/// <summary>
		/// Same checks as ProcessTextMessage. Both ByteSocket.Send and WebSocket.Send come through
		/// here and turn the exception into a false return.
		/// </summary>
		public void ProcessBinaryMessage(WebSocketChannel channel, ByteBuffer message)
		{

			WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel)channel;

            lock (channel) {
			    if (compositeChannel.ReadyState != WebSocket.OPEN || channel.GetClosingFlag()) {
				    throw new InvalidOperationException("Attempt to post message on unopened or closed web socket");
			    }
		    }

			WebSocketSelectedChannel selectedChannel = compositeChannel._selectedChannel;
			selectedChannel._handler.ProcessBinaryMessage(selectedChannel, message);
		}

        public void ProcessAuthorize(WebSocketChannel channel, string authorizeToken) {
        }

		/// <summary>
		/// The closing flag is set before the lock so that sends are refused at once. The lock then
		/// lets only the first of several close requests reach the delegate.
		/// </summary>
		public void ProcessClose(WebSocketChannel channel)
		{
			channel.SetClosingFlag(true);
			WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel)channel;

            lock (channel) {
			    if (compositeChannel.ReadyState == WebSocket.CLOSED || compositeChannel._closing) {
				    return;
			    }
                compositeChannel._closing = true;
            }
			WebSocketSelectedChannel selectedChannel = compositeChannel._selectedChannel;
			selectedChannel._handler.ProcessClose(selectedChannel);
		}

        private WebSocketHandlerListener CreateListener()
        {
            return new SelectedChannelListener(this);
        }

        /// <summary>
        /// Write-only. It receives the composite-level open, message and close notifications and
        /// must be set before a connection reports anything.
        /// </summary>
        public WebSocketHandlerListener Listener
        {
            set
            {
                this._listener = value;
            }
        }
				
        /// <summary>
        /// Receives events for delegate channels and passes them on for the composite parent.
        /// </summary>
        private class SelectedChannelListener : WebSocketHandlerListener {
			
			private WebSocketCompositeHandler _parentHandler;

			internal SelectedChannelListener(WebSocketCompositeHandler parent) {
				_parentHandler = parent;
			}


            public void ConnectionOpened(WebSocketChannel channel) {
				WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel) channel.Parent;
				_parentHandler.DoOpen(compositeChannel);
			}

            public void MessageReceived(WebSocketChannel channel, ByteBuffer buf) {
				WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel) channel.Parent;
				// Messages go to the outer listener without a composite state check, because the
				// selector has already dropped messages for a delegate that is not open.
				_parentHandler._listener.MessageReceived(compositeChannel, buf);
			}

            public void ConnectionClosed(WebSocketChannel channel) {
				WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel) channel.Parent;
				// Still connecting means this strategy never opened, so the next one is tried;
				// when none remain, FallbackNext closes the composite.
				if (compositeChannel.ReadyState == WebSocket.CONNECTING) {
					_parentHandler.FallbackNext(compositeChannel);
				}
				else {
					_parentHandler.DoClose(compositeChannel);
				}
			}

            public void ConnectionFailed(WebSocketChannel channel) {
				WebSocketCompositeChannel compositeChannel = (WebSocketCompositeChannel) channel.Parent;
				if (compositeChannel.ReadyState == WebSocket.CONNECTING) {
					_parentHandler.FallbackNext(compositeChannel);
				}
				else {
					_parentHandler.DoClose(compositeChannel);
				}
			}

			public void AuthenticationRequested(WebSocketChannel channel, String location, String challenge)
			{
			}

			public void Redirected(WebSocketChannel channel, String location)
			{
			}
		}

		private interface WebSocketSelectedChannelFactory
		{
			WebSocketSelectedChannel createChannel(WSURI location, String protocol, bool isBinary);
		}
			
		private class WebSocketEmulatedChannelFactory : WebSocketSelectedChannelFactory
        {
            internal WebSocketEmulatedChannelFactory()
            {}


			public WebSocketSelectedChannel createChannel(WSURI location, String protocol, bool isBinary)
			{
				return new WebSocketEmulatedChannel(location, protocol, isBinary);
			}
		}

		/// <summary>
		/// Only CONNECTING moves to OPEN. Any other state returns without notifying, so an open
		/// that arrives after a close or timeout raises no event. The listener is called outside
		/// the lock.
		/// </summary>
		private void DoOpen(WebSocketCompositeChannel channel) {
			lock (channel) {
				if (channel._readyState == WebSocket.CONNECTING) {
					channel._readyState = WebSocket.OPEN;
                } else {
					return;
				}
			}
			_listener.ConnectionOpened(channel);
	    }

        /// <summary>
        /// Moves CONNECTING or OPEN to CLOSED and notifies once. A channel that is already closed
        /// is left alone, so repeated closes or failures raise a single close event.
        /// </summary>
        public void DoClose(WebSocketCompositeChannel channel) {
            uint state;

            lock (channel) {
                state = channel.ReadyState;
                if (state == WebSocket.CONNECTING || state == WebSocket.OPEN) {
                    channel._readyState = WebSocket.CLOSED;
                } else {
                    return;
                }
            }

            _listener.ConnectionClosed(channel);

        }
	}
}
