using System;
using System.Collections.Generic;
using System.Diagnostics;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
	internal class StompConnection : IConnection,
                                     IStompChannelListener,
                                     IGenericSessionListener, 
                                     IGenericStartStopListener, 
                                     IExceptionListener
    {
		
		/// <summary>
		/// Close waits on _closeFuture for this long, then returns anyway.
		/// </summary>
		private long CONNECTION_CLOSE_TIMEOUT = 5000;
		
		/// <summary>
		/// Set in SessionCreated and cleared in SessionClosed for non-transacted sessions.
		/// CreateSession refuses a second non-transacted session while this is set.
		/// </summary>
		private bool _nontransactedSessionInUse;
		
		// Factories
		private IStompChannelFactory _stompChannelFactory;
		private IGenericSessionFactory _sessionFactory = GenericSessionImpl.FACTORY;

        // JMS Connection listener
        private IStompConnectionListener _connectionListener = null;
		
        // JMS exception listener
        private IExceptionListener _exceptionListener = null;

		private string _clientID = null;
		
		// The Stomp channel we are working with
		private IStompChannel _channel;
		
		// Singleton start stop handler for this connection
		// Used to process incoming STOMP MESSAGE frames
		private IGenericStartStopHandler _startStopHandler;
		
		// Singleton concentrator for this connection
		// Creates a separate Stomp subscription for each JMS consumer
		private IGenericConcentrator _concentrator;
		
		// Keeps a set of the JMS sessions associated with this JMS connection
		private IKZCollection<IGenericSession> _sessions; 
		
		private bool _closed;
		private GenericVoidFuture _connectFuture;
		private GenericVoidFuture _stopFuture;
		private GenericVoidFuture _closeFuture;
		
		private readonly GenericConnectionMetaData _metaData;
		
		public StompConnection(string clientID)
		{
			_sessions = new KZHashSet<IGenericSession>();
			_closed = false;
			_clientID = clientID;
			_metaData = new GenericConnectionMetaData();
		}
		
		/// <summary>
		/// Get and set stomp channel factory
		/// </summary>
		internal IStompChannelFactory StompChannelFactory {
			
			get {
				return _stompChannelFactory;
			}
			
			set {
				_stompChannelFactory = value;
			}
		}
		
		/// <summary>
		/// Set session factory
		/// </summary>
		internal IGenericSessionFactory SessionFactory { 
			set {
			    _sessionFactory = value; } 
		}
		
		internal IGenericStartStopHandler StartStopHandler {
			
			get {
				return _startStopHandler;
			}
			set {
			    _startStopHandler = value; } 
		}
		
		internal IGenericConcentrator Concentrator {
			
			get {
				return _concentrator;
			}
			set {
				_concentrator = value;
			}
		}
		
		public IStompConnectionListener ConnectionListener {
			get {
				return _connectionListener;
			}
			set {
				_connectionListener = value;
			}
		}
		
		/// <summary>
		/// In the jndi world set clientID right away
		/// In the non-jndi world this cannot be called
		/// after createConnection has been called
		/// </summary>
		public string ClientID { 
			get {
				return _clientID;
			}
			
			set {
				throw new System.NotSupportedException("Setting client ID only supported from StompConnectionFactory.connect");
			}
		}
		
		public bool IsConnected()
		{
			return _channel != null && _channel.IsConnected();
		}

		/// <summary>
		/// Establish the stomp connection with the Gateway
		/// 
		/// This method blocks until either the connection is established
		/// and we get a CONNECTED frame, or a timeout exception is thrown
		/// </summary>
		internal void Connect()
		{
			// A non-null channel means Connect already ran, even if Close followed.
			if (_channel != null)
			{
				throw new IllegalStateException("connect can only be called once");
			}
			
			_connectFuture = new GenericVoidFuture();
			_channel = _stompChannelFactory.CreateChannel();
			
			_channel.Connect();
			// Blocks until OnGatewayConnected fulfills the future, or until OnClose,
			// OnAuthenticationFailed, OnConnectionFailed or OnGatewayDisconnected faults it.
			_connectFuture.Await();
			// Cleared so that later failure callbacks go to HandleException instead of a finished
			// future.
			_connectFuture = null;
		}
		
		public void OnOpen()
		{
			// do nothing
		}
		
		// This is purely a transport issue
		public void OnClose()
		{
			// Faults only a pending connect. After a successful connect, a transport close is only
			// reported.
			if (_connectFuture != null && !_connectFuture.IsFulfilled())
			{
				_connectFuture.ThrowException(new ConnectionFailedException("WebSocket connection failed"));
			}
			if (_closeFuture != null)
			{
				// Releases a Close that is waiting on this future.
				_closeFuture.Fulfill();
			}
			if (_connectionListener != null)
			{
                _connectionListener.OnClose(this);
			}
		}
		
		public void OnDropped()
		{
			HandleException(new ConnectionDroppedException("WebSocket connection dropped: reconnecting"));
			
			// Sessions are told only after the exception listener has seen the drop.
			for(IEnumerator<IGenericSession> it = _sessions.GetEnumerator(); it.MoveNext(); )
			{
                IGenericSession session = it.Current;
				session.ConnectionDropped();
			}
			if (_concentrator != null)
			{
				_concentrator.RemoveSubscriptionsForTemporaryDestination();
				// If a subscriber has an unacknowledged message and the connection
				// is dropped, the subscriptions are removed (above) on the client and
				// the subscriptions are removed on the server in onBrokerConnectionInterrupted,
				// but the client doesn't know that the "pending" acknowledgements
				// have failed, nor does it know when the pending acknowledgements
				// have been processed by the server. So fault them.
				_concentrator.FaultPendingAcknowledgements();
			}
		}
		
		public void OnReconnect()
		{
			HandleException(new ConnectionRestoredException("WebSocket reconnected"));
		}
		
		public void OnReconnectFailed()
		{
			HandleException(new ReconnectFailedException("Attempt to reconnect WebSocket failed"));
		}
		
		public void OnGatewayConnected()
		{
			if (_connectFuture != null)
			{
				_connectFuture.Fulfill();
			}
			if (_connectionListener != null)
			{
                _connectionListener.OnConnect(this);
			}
		}
		
		public void OnGatewayDisconnected()
		{
			// Closes first. The check below decides whether the failure goes to Connect's caller
			// or to the exception listener.
			Close();
			if (_connectFuture != null)
			{
				if (!_connectFuture.IsFulfilled())
				{
					_connectFuture.ThrowException(new ConnectionFailedException("Connection failed"));
				}
			}
			else
			{
				HandleException(new ConnectionDisconnectedException("Gateway disconnecting, perhaps due to a fatal error"));
			}
		}
		
		public void OnAuthenticationFailed()
		{
			// Without a connect future there is no caller to receive the failure, so it is
			// reported as a state error.
			if (_connectFuture == null)
			{
				HandleException(new IllegalStateException("Connection failed without connect future"));
			}
			else
			{
				_connectFuture.ThrowException(new JMSSecurityException("Authentication failed"));
			}
		}
		
		public void OnConnectionFailed(string errorMessage)
		{
			if (_connectFuture == null)
			{
                HandleException(new IllegalStateException("Connection failed without connect future"));
			}
			else
			{
				_connectFuture.ThrowException(new ConnectionFailedException(errorMessage));
			}
		}
		
		public void OnBrokerConnectionInterrupted()
		{
			HandleException(new ConnectionInterruptedException("Gateway reported JMS Connection interrupted"));
			
			for(IEnumerator<IGenericSession> it = _sessions.GetEnumerator(); it.MoveNext(); )
			{
                IGenericSession session = it.Current;
				session.ConnectionInterrupted();
			}
			if (_concentrator != null)
			{
				// This happens automatically at the server if this connection's socket is dropped,
				// but for the case where the JMS connection has been terminated but the socket has
				// stayed open, we must do it explicitly
				_concentrator.RemoveSubscriptionsForTemporaryDestination();
			}
		}
		
		public void OnBrokerConnectionRestored()
		{
			HandleException(new ConnectionRestoredException("Gateway reported JMS Connection restored"));
		}
		
		/// JMS Section 4.3.5 150; 4.3.6 151
		public bool IsStopped() 
		{
			return _startStopHandler.IsStopped();
		}
		
		/// JMS Section 4.3.5 150
		public void Start()
		{
			CheckOpen();
			// Let the start-stop handler figure out which MessageConsumers need to
			// activate
			_startStopHandler.ProcessStart();
		}
		
		/// <summary>
		/// Implements IGenericStartStopListener
		/// </summary>
		public void OnStart() 
		{
			if (_connectionListener != null) 
			{
				_connectionListener.OnStart(this);
			}
		}
		
		/// JMS Section 4.3.6 151
		public void Stop()
		{
			CheckOpen();
			// Let the start-stop handler figure out which MessageConsumers need to
			// deactivate, and wait until it reports that it has stopped.
			_stopFuture = new GenericVoidFuture();
			// Stop blocks until the handler reports OnStop, which fulfills this future.
			_startStopHandler.ProcessStop();
			_stopFuture.Await();
		}
		
		/// <summary>
		/// Implements IGenericStartStopListener
		/// </summary>
		public void OnStop()
		{
			// OnStop is only valid after Stop has created _stopFuture.
			Debug.Assert(_stopFuture != null);
			_stopFuture.Fulfill();
			if (_connectionListener != null)
			{
				_connectionListener.OnStop(this);
			}
		}
		
		public void CheckOpen()
		{
			// The connection counts as open only if Connect has run and Close has not.
			if (_closed == true || _channel == null)
			{
				throw new System.InvalidOperationException("Connection not open");
			}
		}
		
		public void CheckClosed()
		{
			if (_closed == true)
			{
				throw new System.InvalidOperationException("Connection closed");
			}
		}
		
		public void Close()
		{
			// The lock serializes Close calls. A repeated call skips the shutdown and waits on the
			// same close future again.
			lock (this)
			{
				if (_channel == null)
				{
					throw new System.InvalidOperationException("Close called without calling connect");
				}
				if (!_closed)
				{
					_closed = true;
					_closeFuture = new GenericVoidFuture();
					if (_sessions.Size() == 0)
					{
						CloseComplete();
					}
					else
					{
						// Iterates a copy so that SessionClosed, which removes from _sessions,
						// cannot change the set being enumerated.
						IKZCollection<IGenericSession> sessionsCopy = new KZHashSet<IGenericSession>();
						for(IEnumerator<IGenericSession> it = _sessions.GetEnumerator(); it.MoveNext(); )
						{
                            IGenericSession session = it.Current;
							sessionsCopy.Add(session);
						}
						for(IEnumerator<IGenericSession> it = sessionsCopy.GetEnumerator(); it.MoveNext(); )
						{
                            IGenericSession session = it.Current;
							session.Close();
						}
					}
				}
				try
				{
					// A timeout is swallowed, so Close returns even if the channel never reports
					// closed.
					_closeFuture.Await(CONNECTION_CLOSE_TIMEOUT);
				}
				catch (UnfulfilledFutureException)
				{
				}
			} // end lock
		}
		
		/// <summary>
		/// Runs when the last session closes after Close, or directly from Close when no sessions
		/// exist.
		/// </summary>
		public void CloseComplete()
		{
			if (_channel != null)
			{
				_channel.Close();
				// A channel that was already closed reports no close.
				if (!_channel.IsConnected())
				{
					_closeFuture.Fulfill();
				}
			}
		}
		
		/// JMS Section 4.3.4 139
		public IExceptionListener ExceptionListener { 
			get {
				return _exceptionListener;
			}
			
			set {
				_exceptionListener = value;
			}
		}
		
		/// <summary>
		/// Implements IExceptionListener
		/// </summary>
		/// <param name="e">a JMSException instance</param>
		public void OnException(JMSException e)
		{
			HandleException(e);
		}
		
		private void HandleException(JMSException e)
		{
			if (_exceptionListener != null)
			{
				_exceptionListener.OnException(GenericException.WrapException(e));
			}
			else
			{
                // With no listener the error is only printed, and the linked cause is preferred
                // when present.
                if (e.LinkedException == null)
				{
                    KZSystem.Out.WriteLine(e);
				}
                else
				{
                    KZSystem.Out.WriteLine(e.LinkedException);
				}
			}
		}
		
		public ISession CreateSession(bool transacted, int acknowledgeMode)
		{
			// Transacted sessions are unlimited, but at most one non-transacted session may be
			// open.
			if (!transacted && _nontransactedSessionInUse)
			{
				throw new System.NotSupportedException("Only one non-transacted session can be active at a time");
			}
			
			IGenericSession session = _sessionFactory.CreateSession(transacted, acknowledgeMode);
			session.SessionListener = this;
			session.ExceptionListener = this;
			session.Init();
			return session;
		}
		
		/// <summary>
		/// Implements IGenericSessionListener
		/// </summary>
		public void SessionCreated(IGenericSession session)
		{
			_sessions.Add(session);
			if (!session.IsTransacted())
			{
				_nontransactedSessionInUse = true;
			}
			_concentrator.AddSession(session);
		}
		
		/// <summary>
		/// Implements IGenericSessionListener
		/// </summary>
		public void SessionClosed(IGenericSession session)
		{
			_concentrator.RemoveSession(session);
			if(!session.IsTransacted())
			{
				_nontransactedSessionInUse = false;
			}
			_sessions.Remove(session);
			// The last session to close after Close finishes the shutdown.
			if (_closed == true && _sessions.Size() == 0)
			{
				CloseComplete();
			}
		}
		
		public IConnectionConsumer CreateConnectionConsumer(IDestination destination, string messageSelector, IServerSessionPool sessionPool, int maxMessages)
		{
			throw new System.NotSupportedException("Not implemented");
		}
		
		public IConnectionConsumer CreateDurableConnectionConsumer(ITopic topic, string subscriptionName, string messageSelector, IServerSessionPool sessionPool, int maxMessages)
		{
			throw new System.NotSupportedException("Not implemented");
		}
		
		public IConnectionMetaData MetaData { 
			get {
				return _metaData;
			}
		}
	}
}
