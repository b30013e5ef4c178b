using System;
using Norvalin.HTML5.Util;

namespace Norvalin.JMS.Stomp
{
	/// <summary>
	/// Implementation of a ConnectionFactory for the JMS 1.1 Stomp Provider
	/// </summary>
	public class StompConnectionFactory : IConnectionFactory, JndiReferenceable
	{
		private Uri _url;
		private StompConnectionProperties _properties;
        private IGenericChannelFactory _channelFactory = null;
		
		/// <summary>
		/// The gateway location may be supplied later through GatewayLocation. It is read when the
		/// first channel is created.
		/// </summary>
		public StompConnectionFactory() : this ((Uri)null)
		{
		}
		
		public StompConnectionFactory(Uri url) : this (url, new StompConnectionProperties())
		{
		}
		
		public StompConnectionFactory(Uri url, StompConnectionProperties properties)
		{
			_url = url;
			_properties = properties;
            PlatformUtils.Init();
		}
		
		public Uri GatewayLocation {
			get {
				return this._url;
			}
			set {
			    this._url = value; }
		}
		
		public IGenericChannelFactory ChannelFactory { 
			set {
			    _channelFactory = value; }
		}

		public IConnection CreateConnection()
		{
			return CreateConnection(null, null);
		}
		
		/// <summary>
		/// JMS Section 4.3.7 153
		/// 
		/// Create a Connection with default username and password and
		/// the specified clientID.
		/// 
		/// This is the method called when the JndiObjectFactory is used
		/// to create a StompConnectionFactory instance and then addressing
		/// the StompConnectionFactory instance as a JMS ConnectionFactory.
		/// </summary>
		/// <param name="clientID">String clientID to be set as the JMS clientID.
		/// 
		/// Sets the client identifier for this connection.</param>
		/// <returns>IConnection the new Connection.</returns>
		public IConnection CreateConnection(string clientID)
		{
			return CreateConnection(null, null, clientID);
		}
		
		public IConnection CreateConnection(string username, string password)
		{
			return CreateConnection(username, password, null);
		}
		
		public IConnection CreateConnection(string username, string password, string clientID)
		{
			StompConnection connection = new StompConnection(clientID);
			
			// Stomp handler
			IStompHandler stompHandler = new StompHandlerImpl(username, password, clientID, true); //true == isEnsureOrdered
			// Stomp Start-Stop handler
			IGenericStartStopHandler startStopHandler = new GenericStartStopHandlerImpl();
			// Concentrator
			IGenericConcentrator concentrator = GenericConcentratorImpl.FACTORY.CreateConcentrator();
			
			// Inbound frames flow from the stomp handler to the start-stop handler to the
			// concentrator.
			startStopHandler.NextProcessor = concentrator;
			stompHandler.NextProcessor = startStopHandler;
			
			connection.StartStopHandler = startStopHandler;
			startStopHandler.StartStopListener = connection;
			
			connection.Concentrator = concentrator;
			
			// All wiring happens before Connect so that callbacks arriving during the handshake
			// reach the connection.
			concentrator.ExceptionListener = connection;
			startStopHandler.ExceptionListener = connection;
			stompHandler.ExceptionListener = connection;

			// Connect calls CreateChannel, so the channel factory must be set first.
			connection.StompChannelFactory = new StompChannelFactory(this, stompHandler, _properties, connection, _channelFactory);
			
			//
			// connect blocks until connected or times out waiting
			// for either condition.  Also, creates Stomp session
			// with Gateway
			//
			connection.Connect();
			return connection;
		}

		private class StompChannelFactory : IStompChannelFactory
		{
            private StompConnectionFactory _factory;
            private IStompHandler _handler;
            private StompConnectionProperties _properties;
            private StompConnection _conn;
            private IGenericChannelFactory _channelFactory;

			internal StompChannelFactory(StompConnectionFactory factory, IStompHandler handler, StompConnectionProperties properties, StompConnection conn, IGenericChannelFactory channelFactory)
			{
				this._factory = factory;
				this._handler = handler;
				this._conn = conn;
				this._properties = properties;
                this._channelFactory = channelFactory;
			}
			
			public IStompChannel CreateChannel()
            {
                // The filter sits between the channel and the stomp handler, and its channel
                // events go to the connection.
                StompChannelFilter filter = new StompChannelFilter(_handler);
                IStompCodec codec = new StompCodecImpl();
                IStompChannel answer = new StompChannelImpl(filter, _properties, codec);
                answer.ChannelListener = filter;
                filter.ChannelListener = _conn;
                answer.ExceptionListener = _conn;
                // Created lazily so that a GatewayLocation set after construction is used. The
                // result is then reused for later channels of this connection.
                if (_channelFactory == null)
                {
                    _channelFactory = new ByteSocketChannelFactory(_factory._url);
                }
                answer.ChannelFactory = _channelFactory;
				return answer;
			}

            private class ByteSocketChannelFactory : IGenericChannelFactory
            {
                private Uri _uri;
                internal ByteSocketChannelFactory(Uri uri)
                {
                    _uri = uri;
                }
                public IGenericChannel CreateChannel(IGenericChannelListener listener)
                {
                    ByteSocketChannel channel = new ByteSocketChannel(_uri);
                    channel.Listener = listener;
                    return channel;
                }
            }
		}
	}
}
