/*
 * Runs the connection side of an AMQP 0-9-1 client over a ByteSocket, driven by a string-keyed
 * state machine inside an AsyncClient. Connect enters "handshaking", which opens the socket, and
 * the socket's open handler sends the protocol header. SocketMessageHandler gathers received
 * bytes, rejects a reply that is itself a protocol header, and feeds each decoded frame to the
 * machine as the input "<methodName>Frame". Handlers of the starting, tuning and opening states
 * queue start-ok, tune-ok and open through _EnqueueAction and _Write; open-ok sets OPEN, opens
 * channels made earlier and calls the Connect callback. In ready, frames for other channels go to
 * the matching AmqpChannel, and the static property and header tables are filled by the first
 * instance and shared by all.
 */
using Norvalin.AMQP;
using Norvalin.HTML5;
using Norvalin.HTML5.Util;
using System;
using System.Collections.Generic;
using System.Text;

namespace Norvalin.AMQP
{
    /// <summary>
    /// Each instance owns one socket, one input buffer, one state machine and its channel map; only
    /// the two tables declared static are shared between instances.
    /// </summary>
    public class AmqpClient
    {

        /// <summary>
        /// Pairs a method name with its argument array.
        /// </summary>
        internal class ActionObject
        {
            public string methodName;
            public object[] args;

            public ActionObject() { 
            }

        }

        // Dictionary of methodname to ID
        static Dictionary<string, string> _methodsByName = new Dictionary<string, string>();

        // Basic.Properties. Defined here because we can't have a private class that belongs to another class

        internal static Dictionary<int, BasicProperties> _basicProperties = new Dictionary<int, BasicProperties>();

        // Protocol Header

        internal static Dictionary<string, byte[]> _protocolHeader = new Dictionary<string, byte[]>();

        /// <summary>
        /// Values for _readyState: Connect sets CONNECTING, the open-ok reply sets OPEN, and the
        /// socket's close event or Disconnect sets CLOSED.
        /// </summary>
        public const int CONNECTING = 0x0000;
        public const int OPEN = 0x0001;
        public const int CLOSED = 0x0002;

        /// <summary>
        /// The callback given to Connect. TuneConnectionHandler hands it to OpenConnection, so it
        /// becomes the continuation that GenericResponseHandler calls when open-ok arrives.
        /// </summary>
        AmqpEventHandler _continuation;
        /// <summary>
        /// Passed to OpenConnection together with _continuation; Connect resets it to null.
        /// </summary>
        AmqpEventHandler _error;

        /// <summary>
        /// Scratch variable used only while _Init fills the static property table.
        /// </summary>
        BasicProperties properties;

        /// <summary>
        /// _Init registers every state on this instance's own machine; the channel map is then
        /// replaced with an empty one.
        /// </summary>
        public AmqpClient()
        {
            _Init();
            _channels = new Dictionary<int, AmqpChannel>();
        }

        /// <summary>
        /// Builds the state graph handshaking, starting, started, tuning, tuned, opening, ready,
        /// closing, closed. Each Rules object maps the input names it lists to one target state,
        /// and each state gets its own list plus two handlers.
        /// </summary>
        void _Init()
        {
            // Prepares the async client whose state machine receives all the states added below.
            _asyncClient.InitAsyncClient();
            
            // Channel number used for connection-level methods written by TuneOkConnection,
            // OpenConnection, CloseConnection and CloseOkConnection; it stays 0.
            _id = 0;

            // The rules variable is reused: a fresh Rules object is made for each transition and a
            // fresh list for each state.
            var rules = new Rules();
            List<Rules> rulesArr = new List<Rules>();

            // From handshaking, the broker's start frame leads to starting and its close frame to
            // closing.
            rules.inputs = new string[] { "startConnectionFrame" };
            rules.targetState = "starting";

            rulesArr.Add(rules);

            rules = new Rules();

            rules.inputs = new string[] { "closeConnectionFrame" };
            rules.targetState = "closing";

            rulesArr.Add(rules);

            // HandshakeStartHandler is the handler that creates and connects the socket for this
            // state.
            _asyncClient._stateMachine.AddState("handshaking", rulesArr, HandshakeStartHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            // Leaves starting once the start-ok action queued by StartingHandler is fed back as an
            // input.
            rules.inputs = new string[] { "startOkConnectionAction" };
            rules.targetState = "started";

            rulesArr.Add(rules);

            _asyncClient._stateMachine.AddState("starting", rulesArr, StartingHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            rules.inputs = new string[] { "tuneConnectionFrame" };
            rules.targetState = "tuning";

            rulesArr.Add(rules);

            // started does no work of its own; it only waits for the broker's tune frame.
            _asyncClient._stateMachine.AddState("started", rulesArr, DefaultBehaviorHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            rules.inputs = new string[] { "tuneOkConnectionAction" };
            rules.targetState = "tuned";

            rulesArr.Add(rules);

            // TuneConnectionHandler queues tune-ok and open, and AdvanceActionsHandler asks the
            // async client to run its queued actions.
            _asyncClient._stateMachine.AddState("tuning", rulesArr, TuneConnectionHandler, AdvanceActionsHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            rules.inputs = new string[] { "openConnectionAction" };
            rules.targetState = "opening";

            rulesArr.Add(rules);

            // tuned also does no work; the open action queued during tuning moves it on.
            _asyncClient._stateMachine.AddState("tuned", rulesArr, DefaultBehaviorHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            // Receiving open-ok completes the handshake.
            rules.inputs = new string[] { "openOkConnectionFrame" };
            rules.targetState = "ready";

            rulesArr.Add(rules);

            // A broker that refuses the open (an unknown virtual host) closes the connection here;
            // GenericResponseHandler reports it and answers close-ok.
            rules = new Rules();
            rules.inputs = new string[] { "closeConnectionFrame" };
            rules.targetState = "closed";
            rulesArr.Add(rules);

            // RegisterSynchronousRequest records the open action as the awaited request, and
            // GenericResponseHandler matches the broker's reply against it.
            _asyncClient._stateMachine.AddState("opening", rulesArr, RegisterSynchronousRequest, GenericResponseHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            // In ready, channel-level replies, deliveries, returns and content header and body
            // frames all keep the machine in ready; IdlingHandler hands each one to its channel.
            rules.inputs = new string[] { 
                                "openOkChannelFrame",
                                "closeChannelFrame",
                                "closeOkChannelFrame",
                                "flowOkChannelFrame",
                                "flowChannelFrame",
                                "declareOkExchangeFrame",
                                "declareOkQueueFrame",
                                "bindOkQueueFrame",
                                "unbindOkQueueFrame",
                                "deleteOkQueueFrame",
                                "deleteOkExchangeFrame",
                                "commitOkTxFrame",
                                "rollbackOkTxFrame",
                                "selectOkTxFrame",
                                "purgeOkQueueFrame",
                                "cancelOkBasicFrame",
                                "getOkBasicFrame",
                                "getEmptyBasicFrame",
                                "consumeOkBasicFrame",
                                "recoverOkBasicFrame",
                                "qosOkBasicFrame",
                                "rejectOkBasicFrame",
                                "deliverBasicFrame",
                                "returnBasicFrame",
                                "bodyFrame",
                                "headerFrame"
                            };

            rules.targetState = "ready";

            rulesArr.Add(rules);

            rules = new Rules();

            // Both a close from the broker and a close started by this client lead to closing.
            rules.inputs = new string[] { "closeConnectionFrame", "closeConnectionAction" };
            rules.targetState = "closing";

            rulesArr.Add(rules);

            _asyncClient._stateMachine.AddState("ready", rulesArr, IdlingHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            // closing ends once the broker's close-ok arrives.
            rules.inputs = new string[] { "closeOkConnectionFrame" };
            rules.targetState = "closed";

            rulesArr.Add(rules);

            // GenericResponseHandler receives the close action here; for an action named
            // closeConnection it takes no further step.
            _asyncClient._stateMachine.AddState("closing", rulesArr, GenericResponseHandler, DefaultBehaviorHandler);

            rules = new Rules();
            rulesArr = new List<Rules>();

            // closed lists no frame or action input used elsewhere in this class; Connect leaves
            // it by calling EnterState directly.
            rules.inputs = new string[] {"NA"};
            rules.targetState = "";

            rulesArr.Add(rules);
            
            _asyncClient._stateMachine.AddState("closed", rulesArr, ClosedHandler, DefaultBehaviorHandler);

            // Create basic properties

            if (_basicProperties.Count == 0)
            {
                // Keys 0 through 13 fix the order of the fourteen property entries; name is the
                // field name, domain its wire type (Shortstr, Table, Octet or Timestamp) and label
                // a description.
                properties = new BasicProperties();
                properties.name = "contentType";
                properties.domain = "Shortstr";
                properties.label = "MIME content type";

                _basicProperties.Add(0, properties);

                properties = new BasicProperties();
                properties.name = "contentEncoding";
                properties.domain = "Shortstr";
                properties.label = "MIME content encoding";

                _basicProperties.Add(1, properties);

                properties = new BasicProperties();
                properties.name = "headers";
                properties.domain = "Table";
                properties.label = "message header field table";

                _basicProperties.Add(2, properties);

                properties = new BasicProperties();
                properties.name = "deliveryMode";
                properties.domain = "Octet";
                properties.label = "non-persistent (1) or persistent (2)";

                _basicProperties.Add(3, properties);

                properties = new BasicProperties();
                properties.name = "priority";
                properties.domain = "Octet";
                properties.label = "message priority, 0 to 9";

                _basicProperties.Add(4, properties);

                properties = new BasicProperties();
                properties.name = "correlationId";
                properties.domain = "Shortstr";
                properties.label = "application correlation identifier";

                _basicProperties.Add(5, properties);

                properties = new BasicProperties();
                properties.name = "replyTo";
                properties.domain = "Shortstr";
                properties.label = "address to reply to";

                _basicProperties.Add(6, properties);

                properties = new BasicProperties();
                properties.name = "expiration";
                properties.domain = "Shortstr";
                properties.label = "message expiration specification";

                _basicProperties.Add(7, properties);

                properties = new BasicProperties();
                properties.name = "messageId";
                properties.domain = "Shortstr";
                properties.label = "application message identifier";

                _basicProperties.Add(8, properties);

                properties = new BasicProperties();
                properties.name = "timestamp";
                properties.domain = "Timestamp";
                properties.label = "message timestamp";

                _basicProperties.Add(9, properties);

                properties = new BasicProperties();
                properties.name = "type";
                properties.domain = "Shortstr";
                properties.label = "message type name";

                _basicProperties.Add(10, properties);

                properties = new BasicProperties();
                properties.name = "userId";
                properties.domain = "Shortstr";
                properties.label = "creating user id";

                _basicProperties.Add(11, properties);

                properties = new BasicProperties();
                properties.name = "appId";
                properties.domain = "Shortstr";
                properties.label = "creating application id";

                _basicProperties.Add(12, properties);

                properties = new BasicProperties();
                properties.name = "reserved";
                properties.domain = "Shortstr";
                properties.label = "reserved, must be empty";

                _basicProperties.Add(13, properties);
            }

            // Filled once, like the property table; SocketOpenHandler reads the entry stored under
            // "0-9-1".
            if (_protocolHeader.Count == 0)
            {               
                // These eight bytes are sent unchanged as the first data on a newly opened socket.
                _protocolHeader.Add("0-9-1", new byte[] { 65, 77, 81, 80, 0, 0, 9, 1 });
            }
        }

        /// <summary>
        /// Only a socket with ReadyState OPEN is rejected, so a call while a socket is still opening
        /// starts a second handshake. The callback is kept and later passed to OpenConnection, and
        /// _hasNegotiated is cleared so the next reply is checked for a protocol header.
        /// </summary>
        public void Connect(string url, string virtualHost, string username, string password, AmqpEventHandler callback)
        {
            if (_socket != null && _socket.ReadyState == ByteSocket.OPEN)
            { 
                throw new Exception("AmqpClient already connected");
            }
            
            // Marking CONNECTING lets Disconnect, called before open-ok, take the path that closes
            // the socket directly.
            _readyState = CONNECTING;

            // StartingHandler later encodes the user name and password, and TuneConnectionHandler
            // sends the virtual host in the open request.
            _url = url;
            _userName = username;
            _password = password;
            _virtualHost = virtualHost;

            _continuation = callback;
            _error = null;

            _hasNegotiated = false;

            // The url travels as the state's argument; HandshakeStartHandler connects to
            // args.ToString().
            _asyncClient._stateMachine.EnterState("handshaking", "", url);
        }

        /// <summary>
        /// Same as the five-argument overload with no callback, so no continuation runs on open-ok.
        /// </summary>
        public void Connect(string url, string virtualHost, string username, string password)
        {
            Connect(url, virtualHost, username, password, null);
        }

        /// <summary>
        /// When OPEN, this sends connection close with reply code REPLY_SUCCESS (200). When
        /// CONNECTING, it closes the socket and raises CloseEvent once, with null args, so handlers
        /// must accept null. When CLOSED, it does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (_readyState == OPEN)
            {
                // The close is only queued; its arguments are reply code 200, empty text, class 0
                // and method 0, and _readyState becomes CLOSED later, when the socket reports its
                // close.
                CloseConnection(AmqpConstants.REPLY_SUCCESS, "", 0, 0, null, null);
            }
            else if (_readyState == CONNECTING)
            { 
                // The socket's own close is not reported as well.
                _socket.CloseEvent -= SocketClosedHandler;
                _socket.Close();
                // With CLOSED set, SendFrame drops any action still waiting in the queue.
                _readyState = CLOSED;
                if (this.CloseEvent != null)
                {
                    this.CloseEvent(this, null);
                }
            }
        }

        public AmqpChannel OpenChannel(AmqpEventHandler callback)
        { 
            // Numbers start at 1 because channel 0 carries connection methods. They are never
            // reused within this client.
            // The machine's lock holds back incoming frames until the channel is registered, so
            // IdlingHandler can find it when open-ok comes back.
            lock (_asyncClient._stateMachine)
            {
                // With _channelCount at 0, the first call returns channel 1 and the second channel
                // 2; the counter only grows.
                int channelNumber = ++_channelCount;
                AmqpChannel channel = new AmqpChannel(channelNumber, this, callback);
                _channels[channelNumber] = channel;

                return channel;
            }
        }

        /// <summary>
        /// Same as OpenChannel(null): no callback is passed to the new channel.
        /// </summary>
        public AmqpChannel OpenChannel()
        {
            return OpenChannel(null);
        }

        // BEGIN: State Machine

        void DefaultBehaviorHandler(object context, string input, object args, string stateName)
        {
        }

        /// <summary>
        /// Each handshake makes a new ByteSocket and subscribes the three socket handlers before
        /// connecting, so the open, close and message events reach this client.
        /// </summary>
        void HandshakeStartHandler(object context, string input, object args, string stateName)
        {
            _socket = new ByteSocket();

            _socket.OpenEvent += SocketOpenHandler;
            _socket.CloseEvent += SocketClosedHandler;
            _socket.MessageEvent += SocketMessageHandler;

            _socket.Connect(args.ToString());
        }

        /// <summary>
        /// Queues start-ok on channel 0 with client properties, the AMQPLAIN mechanism, the encoded
        /// credentials and the locale.
        /// </summary>
        void StartingHandler(object context, string input, object args, string stateName)
        {
            AmqpBuffer buffer = new AmqpBuffer();
            
            AmqpArguments clientProperties = new AmqpArguments();

            // Add client properties
            clientProperties.AddLongString("library", "NorvalinAmqpClient");
            clientProperties.AddLongString("library_version", "3.3.0");
            clientProperties.AddLongString("library_platform", ".Net Framework");

            // Use amqplain as auth mechanism
            string mechanism = "AMQPLAIN";
            // The response is built from the user name and password stored by Connect.
            string response = buffer.EncodeAuthAmqPlain(_userName, _password);

            string locale = "en_US";

            // Both handlers are static and have empty bodies, so a reply to start-ok raises
            // nothing for the caller.
            AmqpEventHandler continuationFunction = new AmqpEventHandler(OnContinuation);
            AmqpEventHandler errfunc = new AmqpEventHandler(AmqpClient.OnError);

            StartOkConnection(clientProperties, mechanism, response, locale, continuationFunction, errfunc);
        }

        /// <summary>
        /// Echoes the broker's channel maximum and frame maximum back in tune-ok with heartbeat 0,
        /// then queues open. For example, tune values 2047 and 131072 give tune-ok (2047, 131072,
        /// 0); tune-ok is queued first. The unboxing casts need args[0] to hold a ushort and
        /// args[1] a uint, or they throw InvalidCastException.
        /// </summary>
        void TuneConnectionHandler(object context, string input, object args, string stateName)
        {
            AmqpFrame frame = (AmqpFrame)args;
            ushort channelMax = (ushort)frame.args[0].value;
            uint frameMax = (uint)frame.args[1].value;
            ushort heartbeat = 0;

            TuneOkConnection(channelMax, (int)frameMax, heartbeat, null, null);
            OpenConnection(_virtualHost, _continuation, _error);
        }

        /// <summary>
        /// f is an Action when a queued action is fed in, or an AmqpFrame when a frame arrives.
        /// Only an object whose exact type is Action takes the first branch.
        /// </summary>
        void GenericResponseHandler(object context, string input, object f, string stateName)
        {
            // if this is an action, we properly fired synchronous action
            if (f.GetType() == typeof(Action))
            {
                Action actionFrame = (Action)f;

                if (actionFrame.actionName == "closeConnection")
                {
                }
            }
            else
            {
                // A "nowaitAction" input expects no reply, so the awaited action is cleared and
                // nothing else is done.
                if (input == "nowaitAction")
                {
                    _asyncClient._waitingAction = null;
                    return;
                }

                AmqpFrame frame = (AmqpFrame)f;

                int channel = frame.channel;

                // The awaited action stored by RegisterSynchronousRequest; its continuation is the
                // callback given to OpenConnection.
                Action action = (Action)_asyncClient._waitingAction;
                
                // ensure that this isn't a null action. Presumably, the only way that this would happen is if we passed the noWait rule
                if (action.actionName != null)
                {
                    // Only connection-level frames on channel 0 are handled; frames for other
                    // channels arriving in these states are ignored here.
                    if (channel == 0)
                    {
                        // Should be connection.open_ok
                        if (frame.methodName == "openOkConnection")
                        {
                            // OpenEvent handlers run while _readyState is still CONNECTING, and an
                            // exception they throw is logged by OnOpen, so the steps below still
                            // run.
                            OnOpen(frame);

                            _readyState = OPEN;

                            // Channels made before now could not open yet.
                            foreach (AmqpChannel pending in _channels.Values)
                            {
                                pending.OpenChannel();
                            }

                            // The continuation receives the string "openOkConnection" as its
                            // sender and the open-ok frame as its args.
                            action.continuation("openOkConnection", new AmqpEventArgs(frame));
                        }
                        else if (frame.methodName == "closeConnection")
                        {
                            // A refusal from the broker is reported through ErrorEvent as a frame
                            // named "error" that carries the close frame's arguments; close-ok is
                            // then written, and ClosedHandler closes channels and the socket.
                            AmqpFrame errorFrame = new AmqpFrame();
                            errorFrame.methodName = "error";
                            errorFrame.args = frame.args;
                            this.OnError(errorFrame);

                            CloseOkConnection(null, null);
                            ClosedHandler(this, "", frame, "");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the async client to run its queued actions, such as the tune-ok and open queued by
        /// TuneConnectionHandler.
        /// </summary>
        void AdvanceActionsHandler(object context, string input, object frame, string stateName)
        {
            _asyncClient.ProcessActions();            
        }

        /// <summary>
        /// Routes ready-state frames by channel number. Channel 0 is not routed here; a
        /// deliverBasicFrame on channel 2, for example, becomes
        /// _channels[2].FeedInput("deliverBasicFrame", frame).
        /// </summary>
        void IdlingHandler(object context, string input, object frame, string stateName)
        {
            // Determine which channel we should route to

            AmqpFrame f = (AmqpFrame)frame;

            if (f.channel == 0)
            {
            }
            else if (_channels.ContainsKey(f.channel))
            {
                AmqpChannel channel = _channels[f.channel];

                ChannelReadHandler(channel, input, frame);
            }
            else
            {
                // Reached for a channel number that OpenChannel never handed out.
                throw new Exception("Error and closing connection in IdlingHandler"); 
            }
        }

        void ClosingHandler(object context, string input, object frame, string stateName)
        {
           
        }

        /// <summary>
        /// Renames the frame to closeOkConnection, closes every channel with reply code 0, and
        /// closes the socket unless _readyState is already CLOSED. A null frame gets a new frame
        /// with null args.
        /// </summary>
        void ClosedHandler(object context, string input, object frame, string stateName)
        {
            AmqpEventArgs val;

            AmqpFrame f;

            if (frame == null)
            { 
                f = new AmqpFrame();
                f.args = null;
                f.methodName = "closeOkConnection";

                val = new AmqpEventArgs(f);
            }
            else
            {
                f = (AmqpFrame)frame;

                // The caller's frame object is modified in place.
                f.methodName = "closeOkConnection";

                val = new AmqpEventArgs(f);
            }

            if (_channels.Count != 0)
            {
                // The loop reads keys 1 through Count, so every number in that range must be
                // present; OpenChannel hands them out consecutively from 1.
                for (int i = 1; i <= _channels.Count; i++)
                {
                    AmqpChannel channel = _channels[i];
                    channel.CloseChannel(0, "", 0, 0);
                }
            }

            if (_readyState != CLOSED)
            {
                // Closing the socket raises SocketClosedHandler, which sets CLOSED and raises
                // CloseEvent.
                _socket.Close();
            }
        }

        /// <summary>
        /// No-op continuation given to the start-ok action.
        /// </summary>
        static void OnContinuation(object sender, AmqpEventArgs val)
        {
        }

        /// <summary>
        /// No-op error handler given to the start-ok action.
        /// </summary>
        static void OnError(object sender, AmqpEventArgs val)
        {
        }

        /// <summary>
        /// Queues the open request for the stored virtual host without callbacks.
        /// </summary>
        void TuneOkConnectionHandler(object context, string input, object args, string stateName)
        {
            OpenConnection(_virtualHost, null, null);
        }

        /// <summary>
        /// Raises OpenEvent for the given frame.
        /// </summary>
        void ConnectionOpenHandler(object context, string input, object f, string stateName)
        {
            OnOpen((AmqpFrame)f);
        }

        // END: State machine

        void SocketOpenHandler(object sender, EventArgs args)
        {
            // The protocol header goes out as soon as the socket opens, before any frame.
            var ph = _protocolHeader["0-9-1"];

            ByteBuffer b = new ByteBuffer(ph);
            _socket.Send(b);
        }

        /// <summary>
        /// Raises CloseEvent with the event name "close" and the text "WebSocket closed".
        /// Disconnect unsubscribes this handler before closing a socket that is still connecting.
        /// </summary>
        void SocketClosedHandler(object sender, EventArgs args)
        {
            _readyState = CLOSED;

            if (this.CloseEvent != null)
            {
                this.CloseEvent(this, new AmqpEventArgs("close", "WebSocket closed"));
            }
        }

        /// <summary>
        /// Reads exactly s.Length bytes as UTF-8 by narrowing Limit to Position + s.Length, then
        /// restores the old Limit. For "AMQP" at position 0 the limit is 4. Fewer unread bytes than
        /// characters returns false.
        /// </summary>
        bool CompareStringToBuffer(string s, AmqpBuffer b)
        {
            if (b.Remaining() < s.Length)
                return false;

            int oldLimit = b.Limit;
            b.Limit = b.Position + s.Length;
            string compareString = b.GetString(Encoding.UTF8);
            b.Limit = oldLimit;
            
            return s == compareString;
        }

        void SocketMessageHandler(object sender, ByteMessageEventArgs args)
        {
            // Mark saves the read position, the new data is written from the old Limit onward, and
            // Reset returns to the saved position, so leftover and new bytes are read as one
            // stream.
            _inBuffer.Mark();

            _inBuffer.Position = _inBuffer.Limit;
            _inBuffer.PutBuffer(args.Data);
            _inBuffer.Reset();

            // The header check runs only before the first frame and needs at least 8 unread bytes;
            // with 7 or fewer it waits for a later message, while frame decoding below still runs.
            if (_hasNegotiated == false && _inBuffer.Remaining() > 7)
            {
                // A reply that starts with "AMQP" is the broker's own protocol header, which means
                // it refused the header this client sent.
                if (CompareStringToBuffer("AMQP", _inBuffer))
                {                    
                    // Server will return with the ProtocolHeader

                    List<Arg> replyArgs = new List<Arg>();
                    
                    // The four bytes after the text are read; the message below quotes the last
                    // two, so bytes ending in 9 and 1 produce "...after 9-1".
                    byte[] version = new byte[] { _inBuffer.Get(), _inBuffer.Get(), _inBuffer.Get(), _inBuffer.Get() };

                    AmqpFrame closeFrame = new AmqpFrame();

                    Arg a = new Arg();
                    a.name = "replyText";
                    a.value = String.Concat("Server supports no version of the AMQP protocol after ", version[2], "-", version[3]);

                    replyArgs.Add(a);

                    closeFrame.args = replyArgs.ToArray();
                    closeFrame.methodName = "closeOkConnection";

                    this.OnError(new AmqpEventArgs("error", (string)a.value));

                    // The connection is torn down and no bytes of this message are decoded as
                    // frames.
                    ClosedHandler(this, "", closeFrame, "");
                    
                    return;
                }
                else
                {
                    // Reset undoes the bytes consumed by the comparison, so the first frame is
                    // decoded from its start.
                    _inBuffer.Reset();
                    _hasNegotiated = true;
                }
            }

            AmqpFrame f;

            // Each decoded frame is fed as methodName plus "Frame"; a frame named openOkConnection
            // becomes the input "openOkConnectionFrame", matching the rule names in _Init.
            while ((f = _inBuffer.GetFrame()) != null)
            {                
                AmqpFrame frame = f;

                // Fire the FSM

                string input = frame.methodName + "Frame";

                log("Frame: " + frame.methodName);
                _asyncClient._stateMachine.FeedInput(input, frame);

            }
            
            // Compact runs after the loop has taken every frame GetFrame could decode.
            _inBuffer.Compact();
        }

        /// <summary>
        /// Writes are dropped once _readyState is CLOSED, including actions still queued after a
        /// close.
        /// </summary>
        private void SendFrame(AmqpBuffer buffer)
        {
            if (_readyState == CLOSED)
            {
                return;
            }

            _socket.Send(buffer);         
        }

        /// <summary>
        /// arg follows the layout built by the action methods: client, method, channel, frame
        /// arguments and payload; the payload is not used here. arg[2] must hold a boxed int. Flip
        /// makes the encoded frame readable from its start before sending.
        /// </summary>
        void _Write(object client, object[] arg)
        {
            AmqpMethod method = (AmqpMethod)arg[1];
            int channel = (int)arg[2];
            object[] args = (object[])arg[3];

            AmqpBuffer srcBuffer = new AmqpBuffer();
            srcBuffer.PutMethodFrame(method, (short)channel, args);

            srcBuffer.Flip();
            SendFrame(srcBuffer); 

        }

        // BEGIN: actions

        AmqpClient StartOkConnection(AmqpArguments clientProperties, string mechanism, string response, string locale, AmqpEventHandler callback, AmqpEventHandler error)
        {
            // Every action method follows this pattern: frame arguments in the method's field
            // order, a method looked up by its id string, and _Write queued with the callback and
            // error handler; returning this allows chaining.
            object[] frameArgs = new object[] {clientProperties, mechanism, response, locale};

            AmqpBuffer payload = null;

            string actionName = "startOkConnection";
            string method_id = "1011";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            // The channel is written as the literal 0 here, while the other connection methods
            // pass _id, which is also 0.
            object[] writeArgs = new object[] {this, method, 0, frameArgs, payload};
            _asyncClient._EnqueueAction(actionName, new AsyncAction(_Write), writeArgs, callback, error);

            return this;
        }

        AmqpClient TuneOkConnection(int channelMax, int frameMax, int heartbeat, AmqpEventHandler callback, AmqpEventHandler error)
        {
            // Field order is channel maximum, frame maximum, heartbeat.
            object[] frameArgs = new object[] { channelMax, frameMax, heartbeat };

            AmqpBuffer payload = null;

            string actionName = "tuneOkConnection";
            string method_id = "1031";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            object[] writeArgs = new object[] { this, method, _id, frameArgs, payload };
            _asyncClient._EnqueueAction(actionName, new AsyncAction(_Write), writeArgs, callback, error);

            return this;
        }

        AmqpClient OpenConnection(string virtualHost, AmqpEventHandler callback, AmqpEventHandler error)
        {
            // Field order is virtual host, an empty string and false.
            object[] frameArgs = new object[] {virtualHost, "", false};

            AmqpBuffer payload = null;

            string actionName = "openConnection";
            string method_id = "1040";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            object[] writeArgs = new object[] {this, method, _id, frameArgs, payload};
            _asyncClient._EnqueueAction(actionName, new AsyncAction(_Write), writeArgs, callback, error);

            return this;
        }

        AmqpClient CloseConnection(int replyCode, string replyText, int classId, int methodId, AmqpEventHandler callback, AmqpEventHandler error)
        {
            // Field order is reply code, reply text, class id and method id.
            object[] frameArgs = new object[] { replyCode, replyText, classId, methodId };

            AmqpBuffer payload = null;

            string actionName = "closeConnection";
            string method_id = "1050";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            object[] writeArgs = new object[] { this, method, _id, frameArgs, payload };
            _asyncClient._EnqueueAction(actionName, new AsyncAction(_Write), writeArgs, callback, error);

            return this;
        }

        AmqpClient CloseOkConnection(AmqpEventHandler callback, AmqpEventHandler error)
        {
            // close-ok has no fields.
            object[] frameArgs = new object[] {};

            AmqpBuffer payload = null;

            string actionName = "closeOkConnection";
            string method_id = "1051";
            AmqpMethod method = MethodLookup.LookupMethod(method_id);

            // Written at once: after the broker's close nothing else may go before it, and the
            // socket is closed right after.
            object[] writeArgs = new object[] { this, method, _id, frameArgs, payload };
            _Write(this, writeArgs);

            return this;
        }

        /// <summary>
        /// The channel receives the same input name and frame that the connection's machine
        /// received.
        /// </summary>
        void ChannelReadHandler(AmqpChannel channel, string input, object frame)
        {
            channel.FeedInput(input, frame);
        }

        /// <summary>
        /// Reads the method from args[1] of the action, matching the writeArgs layout; only a
        /// synchronous method becomes the action GenericResponseHandler waits for.
        /// </summary>
        void RegisterSynchronousRequest(object context, string input, object frame, string stateName)
        {
            Action actionFrame = (Action)frame;

            AmqpMethod method = (AmqpMethod)actionFrame.args[1];

            if (method.synchronous == true)
            {
                _asyncClient._waitingAction = actionFrame;
            }
        }

        /// <summary>
        /// Raised by OnOpen when open-ok arrives.
        /// </summary>
        public event AmqpEventHandler OpenEvent;

        /// <summary>
        /// Exceptions from OpenEvent handlers are logged and not rethrown.
        /// </summary>
        void OnOpen(AmqpFrame frame)
        {
            log("Firing Open Event");

            if (this.OpenEvent != null)
            {
                try
                {
                    AmqpEventArgs evArgs = new AmqpEventArgs(frame);

                    OpenEvent(this, evArgs);
                }
                catch (Exception ex)
                {
                    log("Unhandled exception in Open Event: " + ex.Message);
                }
            }
        }

        public event AmqpEventHandler CloseEvent;

        /// <summary>
        /// A null frame produces args built from "close" and null; handler exceptions are logged
        /// and not rethrown.
        /// </summary>
        void OnClose(AmqpFrame frame)
        {
            log("Firing Close Event");

            if (this.CloseEvent != null)
            {
                try
                {
                    AmqpEventArgs evArgs;
                    if(frame != null) {
                        evArgs = new AmqpEventArgs(frame);
                    }
                    else { 
                        evArgs = new AmqpEventArgs("close", null);
                    }
                    
                    CloseEvent(this, evArgs);
                }
                catch (Exception ex)
                {
                    log("Unhandled exception in Close Event: " + ex.Message);
                }
            }
        }

        public event AmqpEventHandler ErrorEvent;

        /// <summary>
        /// Used when the broker closes the connection during opening; handler exceptions are logged
        /// and not rethrown.
        /// </summary>
        void OnError(AmqpFrame frame)
        {
            log("Firing Error Event");

            if (this.ErrorEvent != null)
            {
                try
                {
                    AmqpEventArgs evArgs = new AmqpEventArgs(frame);

                    ErrorEvent(this, evArgs);
                }
                catch (Exception ex)
                {
                    log("Unhandled exception in Error Event: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Used for a refused protocol version, with args built from "error" and the message text.
        /// </summary>
        void OnError(AmqpEventArgs args)
        {
            log("Firing Error Event");

            if (this.ErrorEvent != null)
            {
                try
                {

                    ErrorEvent(this, args);
                }
                catch (Exception ex)
                {
                    log("Unhandled exception in Error Event: " + ex.Message);
                }
            }
        }

        internal void fireOnOpen()
        {
        }

        /// <summary>
        /// Per-instance number taken from the static nextId; the first client logs as
        /// "AmqpClient[1]: ...".
        /// </summary>
        int id = nextId++;
        
        /// <summary>
        /// Holds the state machine and the action queue that all handlers and action methods share.
        /// </summary>
        AsyncClient _asyncClient = new AsyncClient();

        Dictionary<int, AmqpChannel> _channels = new Dictionary<int, AmqpChannel>();

        /// <summary>
        /// Keeps unread received bytes across socket messages, so a frame split over two messages
        /// is decoded once both parts have arrived.
        /// </summary>
        AmqpBuffer _inBuffer = new AmqpBuffer();

        /// <summary>
        /// Prefixes each message with the class name and this instance's id.
        /// </summary>
        void log(string msg)
        {
            Logger.log(logName + "[" + id + "]: " + msg);
        }

        static string logName = "AmqpClient";
        static int nextId = 1;

        String _userName;
        String _password;

        /// <summary>
        /// Replaced on each handshake by HandshakeStartHandler.
        /// </summary>
        internal ByteSocket _socket;

        String _virtualHost;

        int _id;

        /// <summary>
        /// Set once the first reply is found not to be a protocol header; Connect clears it.
        /// </summary>
        Boolean _hasNegotiated;
        
        internal int _readyState;

        String _url;

        /// <summary>
        /// Last channel number handed out by OpenChannel.
        /// </summary>
        int _channelCount = 0;
    }
}
