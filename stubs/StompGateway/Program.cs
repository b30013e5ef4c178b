// Stand-in for the STOMP gateway (a test server, not product code): a small WebSocket server that
// speaks the STOMP dialect of part 003 (the frames that its StompCodecImpl writes and reads and
// that its StompHandlerImpl sends and answers), with queues, topics, durable
// subscriptions, transactions, selectors and temporary destinations in memory. Settings:
// NORVALIN_GATEWAY_PORT (61614), NORVALIN_GATEWAY_LOGIN and NORVALIN_GATEWAY_PASSWORD (guest).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace StompGateway
{
    class Program
    {
        static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        static void Main()
        {
            // Each connection's writes wait on its socket; enough pool threads keep them from queueing.
            ThreadPool.SetMinThreads(64, 64);
            string port = Setting("NORVALIN_GATEWAY_PORT", "61614");
            Gateway gateway = new Gateway(Setting("NORVALIN_GATEWAY_LOGIN", "guest"), Setting("NORVALIN_GATEWAY_PASSWORD", "guest"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("gateway on ws://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.IsWebSocketRequest)
                {
                    Task.Run(() => gateway.Serve(context));
                }
                else
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
        }
    }

    class Message
    {
        public Frame Send;
        public string Destination;
        public string MessageId;
        public Connection From;
        public bool Redelivered;
        private Dictionary<string, object> _properties;

        public Message Copy()
        {
            return (Message)MemberwiseClone();
        }

        /// <summary>
        /// A JMS header or a property, as a selector sees it.
        /// </summary>
        public object Lookup(string name)
        {
            switch (name)
            {
                case "JMSCorrelationID": return Send["correlation-id"];
                case "JMSType": return Send["type"];
                case "JMSMessageID": return MessageId;
                case "JMSDeliveryMode": return Send["persistent"] == "false" ? "NON_PERSISTENT" : "PERSISTENT";
                case "JMSPriority": return Number(Send["priority"]);
                case "JMSTimestamp": return Number(Send["timestamp"]);
            }
            if (_properties == null) _properties = Properties.Parse(Send.Properties);
            object value;
            return _properties.TryGetValue(name, out value) ? value : null;
        }

        private static object Number(string text)
        {
            return text == null ? null : (object)double.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    class Subscription
    {
        public Connection Connection;
        public string Id;
        public string Destination;
        public bool ClientAck;
        public Selector Selector;
        public bool NoLocal;
        public Durable Durable;
        public List<Message> Unacked = new List<Message>();

        public bool Accepts(Message message)
        {
            return (!NoLocal || message.From != Connection) && (Selector == null || Selector.Matches(message.Lookup));
        }
    }

    class Durable
    {
        public string ClientId;
        public string Topic;
        public Selector Selector;
        public bool NoLocal;
        public Subscription Active;
        public List<Message> Pending = new List<Message>();
    }

    class Connection
    {
        public WebSocket Socket;
        public string ClientId;
        public bool Connected;
        public Dictionary<string, Subscription> Subscriptions = new Dictionary<string, Subscription>();
        public Dictionary<string, List<System.Action>> Transactions = new Dictionary<string, List<System.Action>>();
        public List<string> Temporary = new List<string>();
    }

    class Gateway
    {
        private static readonly string[] Extensions = { "durable", "selectors", "tempdest", "map-message", "typed-properties" };
        private static readonly string[] PassedOn = { "persistent", "priority", "expires", "timestamp", "correlation-id", "reply-to", "type", "content-type", "content-length" };

        private readonly string _login;
        private readonly string _password;
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<Message>> _queues = new Dictionary<string, List<Message>>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<string, Durable> _durables = new Dictionary<string, Durable>();
        private int _nextMessageId;
        private int _roundRobin;

        public Gateway(string login, string password)
        {
            _login = login;
            _password = password;
        }

        public async Task Serve(HttpListenerContext context)
        {
            Connection connection = new Connection();
            connection.Socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            FrameReader reader = new FrameReader();
            byte[] buffer = new byte[65536];
            bool open = true;
            try
            {
                while (open)
                {
                    WebSocketReceiveResult result = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    reader.Add(buffer, result.Count);
                    Frame frame;
                    while (open && (frame = reader.Next()) != null)
                    {
                        lock (_lock) open = Handle(connection, frame);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (_lock) Drop(connection);
            try
            {
                await connection.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            // The client waits for the TCP connection to end after the closing handshake.
            connection.Socket.Dispose();
            context.Response.Abort();
        }

        /// <summary>
        /// False when the connection is to close.
        /// </summary>
        private bool Handle(Connection connection, Frame frame)
        {
            if (frame.Command == "CONNECT")
            {
                if (frame["login"] != _login || frame["passcode"] != _password)
                {
                    Write(connection, Error("Authentication failed", null));
                    return false;
                }
                connection.ClientId = frame["client-id"];
                connection.Connected = true;
                Frame connected = new Frame { Command = "CONNECTED" };
                connected["extensions"] = string.Join(",", (frame["extensions"] ?? "").Split(',').Where(e => Extensions.Any(x => e.EndsWith(x))));
                Write(connection, connected);
                return true;
            }
            if (!connection.Connected)
            {
                Write(connection, Error("Not connected", frame["receipt"]));
                return false;
            }
            try
            {
                if (!Perform(connection, frame)) return false;
            }
            catch (Exception e)
            {
                Write(connection, Error(e.Message, frame["receipt"]));
                return true;
            }
            if (frame["receipt"] != null)
            {
                Frame receipt = new Frame { Command = "RECEIPT" };
                receipt["receipt-id"] = frame["receipt"];
                Write(connection, receipt);
            }
            return frame.Command != "DISCONNECT";
        }

        private bool Perform(Connection connection, Frame frame)
        {
            string transaction = frame["transaction"];
            switch (frame.Command)
            {
                case "SEND":
                    Message message = new Message { Send = frame, Destination = frame["destination"], From = connection };
                    message.MessageId = frame["message-id"] ?? "gw-" + (++_nextMessageId);
                    Later(connection, transaction, () => Route(message));
                    break;
                case "ACK":
                    string subscription = frame["subscription"], messageId = frame["message-id"];
                    Later(connection, transaction, () => Ack(connection, subscription, messageId));
                    break;
                case "SUBSCRIBE":
                    Subscribe(connection, frame);
                    break;
                case "UNSUBSCRIBE":
                    if (frame["durable-subscriber-name"] != null) DeleteDurable(connection.ClientId + "/" + frame["durable-subscriber-name"]);
                    else Unsubscribe(connection, frame["id"]);
                    break;
                case "BEGIN":
                    connection.Transactions[transaction] = new List<System.Action>();
                    break;
                case "COMMIT":
                    foreach (System.Action action in connection.Transactions[transaction]) action();
                    connection.Transactions.Remove(transaction);
                    break;
                case "ABORT":
                    connection.Transactions.Remove(transaction);
                    break;
                case "CREATE":
                    connection.Temporary.Add(frame["destination"]);
                    break;
                case "DELETE":
                    DeleteTemporary(connection, frame["destination"]);
                    break;
                case "DISCONNECT":
                    break;
                default:
                    throw new InvalidOperationException("Unknown command " + frame.Command);
            }
            return true;
        }

        private static void Later(Connection connection, string transaction, System.Action action)
        {
            if (transaction == null) action();
            else connection.Transactions[transaction].Add(action);
        }

        private static bool IsTopic(string destination)
        {
            return destination.StartsWith("/topic/") || destination.StartsWith("/temp-topic/");
        }

        private List<Message> Queue(string destination)
        {
            List<Message> queue;
            if (!_queues.TryGetValue(destination, out queue)) _queues[destination] = queue = new List<Message>();
            return queue;
        }

        private void Route(Message message)
        {
            if (!IsTopic(message.Destination))
            {
                Queue(message.Destination).Add(message);
                Dispatch(message.Destination);
                return;
            }
            foreach (Subscription subscription in _subscriptions.Where(s => s.Destination == message.Destination && s.Accepts(message)).ToList())
            {
                Deliver(subscription, message.Copy());
            }
            foreach (Durable durable in _durables.Values.Where(d => d.Active == null && d.Topic == message.Destination))
            {
                if ((!durable.NoLocal || message.From.ClientId != durable.ClientId) && (durable.Selector == null || durable.Selector.Matches(message.Lookup)))
                    durable.Pending.Add(message.Copy());
            }
        }

        /// <summary>
        /// Each waiting message of a queue goes to one subscriber that accepts it, in turn.
        /// </summary>
        private void Dispatch(string destination)
        {
            List<Message> queue = Queue(destination);
            for (int i = 0; i < queue.Count;)
            {
                Message message = queue[i];
                List<Subscription> takers = _subscriptions.Where(s => s.Destination == destination && s.Accepts(message)).ToList();
                if (takers.Count == 0)
                {
                    i++;
                    continue;
                }
                queue.RemoveAt(i);
                Deliver(takers[_roundRobin++ % takers.Count], message);
            }
        }

        private void Deliver(Subscription subscription, Message message)
        {
            if (subscription.ClientAck) subscription.Unacked.Add(message);
            Frame frame = new Frame { Command = "MESSAGE" };
            frame["destination"] = message.Destination;
            frame["message-id"] = message.MessageId;
            frame["subscription"] = subscription.Id;
            if (message.Redelivered) frame["redelivered"] = "true";
            foreach (string header in PassedOn) frame[header] = message.Send[header];
            frame.Properties = message.Send.Properties;
            frame.Body = message.Send.Body;
            Write(subscription.Connection, frame);
        }

        private void Ack(Connection connection, string subscriptionId, string messageId)
        {
            Subscription subscription;
            if (connection.Subscriptions.TryGetValue(subscriptionId, out subscription))
                subscription.Unacked.RemoveAll(m => m.MessageId == messageId);
        }

        private void Subscribe(Connection connection, Frame frame)
        {
            Subscription subscription = new Subscription
            {
                Connection = connection,
                Id = frame["id"],
                Destination = frame["destination"],
                ClientAck = frame["ack"] == "client",
                Selector = frame["selector"] == null ? null : new Selector(frame["selector"]),
                NoLocal = frame["no-local"] == "true"
            };
            connection.Subscriptions[subscription.Id] = subscription;
            _subscriptions.Add(subscription);
            string durableName = frame["durable-subscriber-name"];
            if (durableName != null)
            {
                Durable durable;
                string key = connection.ClientId + "/" + durableName;
                if (!_durables.TryGetValue(key, out durable)) _durables[key] = durable = new Durable { ClientId = connection.ClientId, Topic = subscription.Destination };
                durable.Selector = subscription.Selector;
                durable.NoLocal = subscription.NoLocal;
                durable.Active = subscription;
                subscription.Durable = durable;
                List<Message> kept = durable.Pending;
                durable.Pending = new List<Message>();
                foreach (Message message in kept) Deliver(subscription, message);
            }
            else if (!IsTopic(subscription.Destination))
            {
                Dispatch(subscription.Destination);
            }
        }

        /// <summary>
        /// Unacknowledged messages go back to be delivered again, marked redelivered.
        /// </summary>
        private void Unsubscribe(Connection connection, string id)
        {
            Subscription subscription;
            if (!connection.Subscriptions.TryGetValue(id, out subscription)) return;
            connection.Subscriptions.Remove(id);
            _subscriptions.Remove(subscription);
            foreach (Message message in subscription.Unacked) message.Redelivered = true;
            if (subscription.Durable != null)
            {
                subscription.Durable.Active = null;
                subscription.Durable.Pending.InsertRange(0, subscription.Unacked);
            }
            else if (!IsTopic(subscription.Destination))
            {
                Queue(subscription.Destination).InsertRange(0, subscription.Unacked);
                Dispatch(subscription.Destination);
            }
        }

        private void DeleteDurable(string key)
        {
            Durable durable;
            if (!_durables.TryGetValue(key, out durable)) throw new InvalidOperationException("No durable subscription " + key);
            if (durable.Active != null) Unsubscribe(durable.Active.Connection, durable.Active.Id);
            _durables.Remove(key);
        }

        private void DeleteTemporary(Connection connection, string destination)
        {
            connection.Temporary.Remove(destination);
            _queues.Remove(destination);
            foreach (Subscription subscription in _subscriptions.Where(s => s.Destination == destination).ToList())
            {
                subscription.Connection.Subscriptions.Remove(subscription.Id);
                _subscriptions.Remove(subscription);
            }
        }

        private void Drop(Connection connection)
        {
            foreach (string id in connection.Subscriptions.Keys.ToList()) Unsubscribe(connection, id);
            foreach (string destination in connection.Temporary.ToList()) DeleteTemporary(connection, destination);
        }

        private static Frame Error(string message, string receipt)
        {
            Frame error = new Frame { Command = "ERROR" };
            error["message"] = message;
            error["receipt-id"] = receipt;
            return error;
        }

        private static void Write(Connection connection, Frame frame)
        {
            byte[] bytes = frame.Encode();
            try
            {
                lock (connection)
                {
                    connection.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
