/*
 * Runs the JMS client against a STOMP gateway: connecting and closing, queue and topic delivery,
 * message types and headers, transactions and acknowledge modes, temporary destinations, durable
 * subscriptions, selectors, and how the client reports a dropped socket or frames the gateway
 * sends unasked. Connect starts each connection and records it, and Dispose closes the recorded
 * ones on threads of their own. Messages and exceptions that the client hands over on its own
 * threads are queued by Listener and Exceptions, from which a test takes them with a wait. Some
 * tests swap the factory's channel: DroppableChannels makes real sockets the test can close, and
 * FedChannel answers the client itself, so a test can script what the gateway says.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Norvalin.JMS;
using Norvalin.JMS.Stomp;
using Xunit;

namespace Norvalin.Tests
{
    public class JmsTests : IDisposable
    {
        /// <summary>
        /// Only connections made through Connect are here; a test that calls CreateConnection
        /// itself closes its connection on its own.
        /// </summary>
        readonly List<IConnection> _connections = new List<IConnection>();
        /// <summary>
        /// Each test instance gets its own base name, and its queues and topics add suffixes to it,
        /// so tests on the same gateway do not see each other's messages.
        /// </summary>
        readonly string _name = "test-" + Guid.NewGuid().ToString("N");

        IConnection Connect(string clientID = null, StompConnectionFactory factory = null)
        {
            // Without a factory a plain one to the gateway is made; a clientID is only passed
            // where a durable subscription needs one.
            IConnection connection = (factory ?? new StompConnectionFactory(Servers.Gateway)).CreateConnection("guest", "guest", clientID);
            _connections.Add(connection);
            // Started before it is returned, so consumers of the connection receive at once.
            connection.Start();
            return connection;
        }

        static string TextOf(IMessage message)
        {
            // A null message gives null rather than an exception, so an Assert.Equal on the text
            // fails as a plain mismatch; a message that is not a text message throws
            // InvalidCastException.
            return message == null ? null : ((ITextMessage)message).Text;
        }

        class Listener : IMessageListener
        {
            public readonly BlockingCollection<IMessage> Messages = new BlockingCollection<IMessage>();

            public void OnMessage(IMessage message)
            {
                // Called by the client, so the blocking collection takes the message across
                // threads.
                Messages.Add(message);
            }

            public IMessage Next()
            {
                // Waits up to Servers.Wait, and gives null when nothing came in time.
                IMessage message;
                return Messages.TryTake(out message, Servers.Wait) ? message : null;
            }
        }

        class Exceptions : IExceptionListener
        {
            public readonly BlockingCollection<JMSException> Seen = new BlockingCollection<JMSException>();

            public void OnException(JMSException exception)
            {
                // Keeps every reported exception, in order, for Next to take.
                Seen.Add(exception);
            }
        }

        /// <summary>
        /// Runs the call on a thread of its own and fails when it has not ended within the time
        /// or has thrown.
        /// </summary>
        static void Within(int milliseconds, ThreadStart call)
        {
            Exception failure = null;
            // failure is written on the worker and read only after Join has returned true, so the
            // read sees the worker's write; a call that runs over time fails the first assertion
            // instead.
            Thread thread = new Thread(() => { try { call(); } catch (Exception e) { failure = e; } });
            // A background thread does not keep the test process alive if the call never ends.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(milliseconds), "did not end within " + milliseconds + " ms");
            Assert.Null(failure);
        }

        /// <summary>
        /// A loopback address where nothing listens.
        /// </summary>
        static Uri NoServer()
        {
            // Port 0 makes the system pick a free port; stopping the listener frees it again, so
            // connecting to the address is refused unless another socket binds the port in
            // between.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            return new Uri("ws://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// A started connection through channels that the test can drop, telling exceptions.
        /// </summary>
        IConnection ConnectDroppable(StompConnectionProperties properties, DroppableChannels channels, Exceptions exceptions)
        {
            StompConnectionFactory factory = new StompConnectionFactory(Servers.Gateway, properties);
            factory.ChannelFactory = channels;
            // Goes through Connect, so the connection is started and later closed in Dispose.
            IConnection connection = Connect(null, factory);
            // Set after Start, so an exception reported while connecting does not reach this
            // listener.
            connection.ExceptionListener = exceptions;
            return connection;
        }

        public void Dispose()
        {
            // Each close gets up to Servers.Wait; one that runs over is left behind on its
            // background thread, and its exceptions are ignored.
            foreach (IConnection connection in _connections)
            {
                // On a thread of its own, so a Close that hangs fails its test, not the run.
                Thread closing = new Thread(() => { try { connection.Close(); } catch (Exception) { } });
                closing.IsBackground = true;
                closing.Start();
                closing.Join(Servers.Wait);
            }
        }

        [Fact]
        public void ConnectStartAndClosePromptly()
        {
            // Not made through Connect, so it is not in the list Dispose closes; the test closes
            // it itself.
            IConnection connection = new StompConnectionFactory(Servers.Gateway).CreateConnection("guest", "guest");
            connection.Start();
            Stopwatch watch = Stopwatch.StartNew();
            connection.Close();
            // Close is timed with a stopwatch and has to return in under 2000 ms.
            Assert.True(watch.ElapsedMilliseconds < 2000, "Close took " + watch.ElapsedMilliseconds + " ms");

            // A gateway that leaves the socket open after DISCONNECT: it is closed after the
            // shutdown delay.
            StompConnectionProperties properties = new StompConnectionProperties();
            properties._shutdownDelay = 100;
            // FedChannel answers CONNECT and receipts but never closes the channel on its own, so
            // only the client's close after the delay sets Closed.
            FedChannel fed = new FedChannel();
            StompConnectionFactory factory = new StompConnectionFactory(Servers.Gateway, properties);
            factory.ChannelFactory = fed;
            IConnection quiet = factory.CreateConnection("guest", "guest");
            // The connection was never started; Close alone has to end within 2000 ms and close
            // the channel.
            Within(2000, quiet.Close);
            Assert.True(fed.Closed);
        }

        [Fact]
        public void RefusedLoginThrowsSecurityException()
        {
            // A refused login must surface as JMSSecurityException from CreateConnection itself.
            Assert.Throws<JMSSecurityException>(() => new StompConnectionFactory(Servers.Gateway).CreateConnection("guest", "wrong"));
        }

        [Fact]
        public void NoServerThrowsConnectionFailed()
        {
            // Nothing listens at the address, so the connection attempt is refused.
            Assert.Throws<ConnectionFailedException>(() => new StompConnectionFactory(NoServer()).CreateConnection("guest", "guest"));
        }

        [Fact]
        public void QueueSendAndEveryKindOfReceive()
        {
            ISession session = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            IMessageProducer producer = session.CreateProducer(queue);
            IMessageConsumer consumer = session.CreateConsumer(queue);

            producer.Send(session.CreateTextMessage("one"));
            Assert.Equal("one", ((ITextMessage)consumer.Receive(10000)).Text);
            // The one message sent was taken by the Receive above, so nothing is waiting.
            Assert.Null(consumer.ReceiveNoWait());

            // A producer of its own: the main thread sends again before this send's receipt comes.
            IMessageProducer timed = session.CreateProducer(queue);
            // Fires once, 200 ms from now, on a timer thread, while the Receive below blocks with
            // no timeout until "two" comes.
            Timer later = new Timer(_ => timed.Send(session.CreateTextMessage("two")), null, 200, Timeout.Infinite);
            Assert.Equal("two", ((ITextMessage)consumer.Receive()).Text);

            producer.Send(session.CreateTextMessage("three"));
            Listener listener = new Listener();
            // "three" was sent before the listener is set, so a message already waiting has to go
            // to the listener too.
            consumer.MessageListener = listener;
            Assert.Equal("three", ((ITextMessage)listener.Next()).Text);
            producer.Send(session.CreateTextMessage("four"));
            Assert.Equal("four", ((ITextMessage)listener.Next()).Text);
        }

        [Fact]
        public void EachQueueMessageGoesToOneConsumer()
        {
            ISession session = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            Listener first = new Listener(), second = new Listener();
            session.CreateConsumer(queue).MessageListener = first;
            session.CreateConsumer(queue).MessageListener = second;
            IMessageProducer producer = session.CreateProducer(queue);
            for (int i = 0; i < 4; i++)
            {
                producer.Send(session.CreateTextMessage("m" + i));
            }
            List<string> texts = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                IMessage message;
                // Tries the first listener for 200 ms and then the second for up to Servers.Wait,
                // so the messages may be split in any way between them; each pass takes one
                // message or fails.
                Assert.True(first.Messages.TryTake(out message, 200) || second.Messages.TryTake(out message, Servers.Wait));
                texts.Add(((ITextMessage)message).Text);
            }
            // Sorted because the order across the two listeners is not fixed; equal to m0 to m3
            // means each message came once, and the empty collections show no extra copy had
            // arrived by then.
            texts.Sort();
            Assert.Equal(new[] { "m0", "m1", "m2", "m3" }, texts);
            Assert.Empty(first.Messages);
            Assert.Empty(second.Messages);
        }

        [Fact]
        public void EveryTopicSubscriberGetsEachMessage()
        {
            ISession subscribing = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            ITopic topic = subscribing.CreateTopic(_name);
            // Both subscribers are made before anything is published, since a topic delivers only
            // to subscribers that exist when a message is published.
            IMessageConsumer first = subscribing.CreateConsumer(topic);
            IMessageConsumer second = subscribing.CreateConsumer(topic);
            ISession publishing = Connect().CreateSession(true, ISession_Fields.SESSION_TRANSACTED);
            // In a transacted session the publish is held until Commit, so the message reaches the
            // topic only on the next line.
            publishing.CreateProducer(topic).Send(publishing.CreateTextMessage("news"));
            publishing.Commit();
            Assert.Equal("news", ((ITextMessage)first.Receive(10000)).Text);
            Assert.Equal("news", ((ITextMessage)second.Receive(10000)).Text);
        }

        [Fact]
        public void BytesMapHeadersAndPropertiesSurviveTheRoundTrip()
        {
            IConnection connection = Connect();
            ISession session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            IQueue replies = session.CreateQueue(_name + "-replies");
            IMessageProducer producer = session.CreateProducer(queue);
            IMessageConsumer consumer = session.CreateConsumer(queue);

            IBytesMessage bytes = session.CreateBytesMessage();
            bytes.WriteBoolean(true);
            bytes.WriteByte(0xF1);
            bytes.WriteShort(-12345);
            bytes.WriteChar('é');
            bytes.WriteInt(-7654321);
            bytes.WriteLong(1234567890123456789L);
            bytes.WriteFloat(1.5f);
            bytes.WriteDouble(-2.25);
            bytes.WriteUTF("grüße");
            // Writes 8 and 7, the two bytes from offset 1.
            bytes.WriteBytes(new byte[] { 9, 8, 7, 6 }, 1, 2);
            // An int 42, written as four bytes; the reads below take them as 0, 0, 0 and 42.
            bytes.WriteObject(42);
            bytes.JMSCorrelationID = "corr-1";
            bytes.JMSReplyTo = replies;
            bytes.JMSType = "kind";
            bytes.SetBooleanProperty("flag", true);
            bytes.SetByteProperty("small", 7);
            bytes.SetShortProperty("short", -3);
            bytes.SetIntProperty("count", 42);
            bytes.SetLongProperty("big", 1L << 40);
            bytes.SetFloatProperty("ratio", 0.5f);
            bytes.SetDoubleProperty("pi", 3.14159);
            bytes.SetStringProperty("name", "value");
            // Non-persistent, priority 7, and a time to live of 60000 ms, which the receiver sees
            // as JMSExpiration equal to JMSTimestamp + 60000.
            producer.Send(bytes, IDeliveryMode_Fields.NON_PERSISTENT, 7, 60000);

            // Fields must be read in the order they were written; each read takes the width of its
            // type.
            IBytesMessage got = (IBytesMessage)consumer.Receive(10000);
            Assert.True(got.ReadBoolean());
            Assert.Equal(0xF1, got.ReadByte());
            Assert.Equal(-12345, got.ReadShort());
            Assert.Equal('é', got.ReadChar());
            Assert.Equal(-7654321, got.ReadInt());
            Assert.Equal(1234567890123456789L, got.ReadLong());
            Assert.Equal(1.5f, got.ReadFloat());
            Assert.Equal(-2.25, got.ReadDouble());
            Assert.Equal("grüße", got.ReadUTF());
            byte[] two = new byte[2];
            // Asks for at most 2 bytes and gets the 8 and 7 written from offset 1.
            Assert.Equal(2, got.ReadBytes(two, 2));
            Assert.Equal(new byte[] { 8, 7 }, two);
            // Reads a full buffer's worth, here the first two bytes of the int 42, both 0.
            Assert.Equal(2, got.ReadBytes(two));
            Assert.Equal(new byte[] { 0, 0 }, two);
            // A size of 0 reads what fits.
            byte[] one = new byte[1];
            Assert.Equal(1, got.ReadBytes(one, 0));
            Assert.Equal(42, got.ReadByte());

            // Send set the message ID and timestamp on the sent message, and the received one
            // carries the same values.
            Assert.Equal(bytes.JMSMessageID, got.JMSMessageID);
            Assert.Equal("corr-1", got.JMSCorrelationID);
            Assert.Equal(replies.QueueName, ((IQueue)got.JMSReplyTo).QueueName);
            Assert.Equal("kind", got.JMSType);
            Assert.Equal(7, got.JMSPriority);
            Assert.Equal(IDeliveryMode_Fields.NON_PERSISTENT, got.JMSDeliveryMode);
            Assert.Equal(bytes.JMSTimestamp, got.JMSTimestamp);
            Assert.Equal(bytes.JMSTimestamp + 60000, got.JMSExpiration);
            Assert.False(got.JMSRedelivered);
            Assert.Equal(queue.QueueName, ((IQueue)got.JMSDestination).QueueName);
            Assert.True(got.GetBooleanProperty("flag"));
            Assert.Equal(7, got.GetByteProperty("small"));
            Assert.Equal(-3, got.GetShortProperty("short"));
            Assert.Equal(42, got.GetIntProperty("count"));
            Assert.Equal(1L << 40, got.GetLongProperty("big"));
            Assert.Equal(0.5f, got.GetFloatProperty("ratio"));
            Assert.Equal(3.14159, got.GetDoubleProperty("pi"));
            Assert.Equal("value", got.GetStringProperty("name"));

            // Reset makes a written body readable up to its end.
            IBytesMessage written = session.CreateBytesMessage();
            written.WriteInt(7);
            written.Reset();
            // WriteInt wrote 4 bytes, so the body is 4 long after Reset.
            Assert.Equal(4, written.BodyLength);
            Assert.Equal(7, written.ReadInt());
            // The 4 bytes are used up, so any further read ends in MessageEOFException.
            Assert.Throws<MessageEOFException>(() => written.ReadByte());

            IMapMessage map = session.CreateMapMessage();
            map.SetBoolean("b", true);
            map.SetByte("y", 200);
            map.SetShort("s", -5);
            map.SetChar("c", 'ß');
            map.SetInt("i", int.MinValue);
            map.SetLong("l", long.MaxValue);
            map.SetFloat("f", 2.5f);
            map.SetDouble("d", 1e-9);
            map.SetString("t", "text");
            map.SetBytes("a", new byte[] { 1, 2, 3 });
            // Takes 2 bytes from offset 2, which are 3 and 4.
            map.SetBytes("part", new byte[] { 1, 2, 3, 4 }, 2, 2);
            map.SetObject("o", "object");
            // Sent on the same producer and queue; the same consumer takes it after the bytes
            // message.
            producer.Send(map);
            IMapMessage gotMap = (IMapMessage)consumer.Receive(10000);
            Assert.True(gotMap.GetBoolean("b"));
            Assert.Equal(200, gotMap.GetByte("y"));
            Assert.Equal(-5, gotMap.GetShort("s"));
            Assert.Equal('ß', gotMap.GetChar("c"));
            Assert.Equal(int.MinValue, gotMap.GetInt("i"));
            Assert.Equal(long.MaxValue, gotMap.GetLong("l"));
            Assert.Equal(2.5f, gotMap.GetFloat("f"));
            Assert.Equal(1e-9, gotMap.GetDouble("d"));
            Assert.Equal("text", gotMap.GetString("t"));
            Assert.Equal(new byte[] { 1, 2, 3 }, gotMap.GetBytes("a"));
            Assert.Equal(new byte[] { 3, 4 }, gotMap.GetBytes("part"));
            Assert.Equal("object", gotMap.GetObject("o"));
            Assert.True(gotMap.ItemExists("t"));
        }

        [Fact]
        public void RefusedRequestsThrowAndTheSessionGoesOn()
        {
            ISession session = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            // Both are refused: no subscription has the name, and the selector's string literal is
            // never closed. Each refusal must come back as a JMSException within 1000 ms rather
            // than hang.
            Within(1000, () => Assert.Throws<JMSException>(() => session.Unsubscribe("no-such-name")));
            Within(1000, () => Assert.Throws<JMSException>(() => session.CreateConsumer(queue, "color = 'red")));

            IMessageProducer producer = session.CreateProducer(queue);
            ITextMessage refused = session.CreateTextMessage("refused");
            // A value with a line break is refused with ArgumentException, and the next send on
            // the same producer and session still arrives.
            refused.JMSCorrelationID = "two\nlines";
            Assert.Throws<ArgumentException>(() => producer.Send(refused));
            producer.Send(session.CreateTextMessage("sent"));
            Assert.Equal("sent", TextOf(session.CreateConsumer(queue).Receive(10000)));
        }

        [Fact]
        public void CommitDeliversSendsRollbackDropsThemAndRedeliversReceived()
        {
            ISession transacted = Connect().CreateSession(true, ISession_Fields.SESSION_TRANSACTED);
            IQueue queue = transacted.CreateQueue(_name);
            IMessageProducer producer = transacted.CreateProducer(queue);
            // The observer is on another connection and not transacted, so it sees only what the
            // transacted session has committed.
            IMessageConsumer observer = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE).CreateConsumer(queue);

            producer.Send(transacted.CreateTextMessage("dropped"));
            // Throws the uncommitted "dropped" away; "kept" is then sent in a new transaction.
            transacted.Rollback();
            producer.Send(transacted.CreateTextMessage("kept"));
            // Before the commit "kept" is held, so the observer finds nothing within 300 ms.
            Assert.Null(observer.Receive(300));
            transacted.Commit();
            Assert.Equal("kept", TextOf(observer.Receive(10000)));
            // Only "kept" arrives; the rolled back "dropped" never does.
            Assert.Null(observer.Receive(300));

            IQueue inbound = transacted.CreateQueue(_name + "-in");
            // Sent from a third connection outside any transaction, so it is on the queue at once.
            Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE).CreateProducer(inbound).Send(transacted.CreateTextMessage("work"));
            IMessageConsumer consumer = transacted.CreateConsumer(inbound);
            Assert.False(consumer.Receive(10000).JMSRedelivered);
            // Rolling back the receive puts "work" back, and it comes again marked as redelivered.
            transacted.Rollback();
            IMessage again = consumer.Receive(10000);
            Assert.Equal("work", TextOf(again));
            Assert.True(again.JMSRedelivered);
            // The commit acknowledges the redelivered message, so after the consumer closes a new
            // consumer finds the queue empty.
            transacted.Commit();
            consumer.Close();
            Assert.Null(transacted.CreateConsumer(inbound).Receive(300));
        }

        [Fact]
        public void ClientAcknowledgeRecoverAndIndividualAcknowledge()
        {
            IConnection connection = Connect();
            ISession client = connection.CreateSession(false, ISession_Fields.CLIENT_ACKNOWLEDGE);
            IQueue queue = client.CreateQueue(_name);
            IMessageProducer producer = client.CreateProducer(queue);
            IMessageConsumer consumer = client.CreateConsumer(queue);
            producer.Send(client.CreateTextMessage("a"));
            producer.Send(client.CreateTextMessage("b"));
            Assert.Equal("a", TextOf(consumer.Receive(10000)));
            Assert.Equal("b", TextOf(consumer.Receive(10000)));
            // Neither message was acknowledged, so Recover starts delivery again from "a", which
            // now carries JMSRedelivered.
            client.Recover();
            IMessage first = consumer.Receive(10000);
            Assert.Equal("a", TextOf(first));
            Assert.True(first.JMSRedelivered);
            Assert.Equal("b", TextOf(consumer.Receive(10000)));
            // In this mode acknowledging one message acknowledges every message the session has
            // received so far, here "a" and "b"; the check session therefore finds the queue
            // empty.
            first.Acknowledge();
            client.Close();
            ISession check = connection.CreateSession(false, ISession_Fields.CLIENT_ACKNOWLEDGE);
            Assert.Null(check.CreateConsumer(queue).Receive(300));
            check.Close();

            // Only "y" is acknowledged below; "x" is received but left unacknowledged.
            ISession individual = connection.CreateSession(false, 10);
            IMessageProducer sender = individual.CreateProducer(queue);
            IMessageConsumer receiver = individual.CreateConsumer(queue);
            sender.Send(individual.CreateTextMessage("x"));
            sender.Send(individual.CreateTextMessage("y"));
            receiver.Receive(10000);
            receiver.Receive(10000).Acknowledge();
            individual.Close();
            // Closing the session left "x" unacknowledged, so it goes to the next consumer, marked
            // as redelivered.
            IMessage left = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE).CreateConsumer(queue).Receive(10000);
            Assert.Equal("x", TextOf(left));
            Assert.True(left.JMSRedelivered);
        }

        [Fact]
        public void StoppedConnectionDeliversNothingUntilStart()
        {
            IConnection connection = Connect();
            ISession session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            Listener listener = new Listener();
            session.CreateConsumer(queue).MessageListener = listener;
            // Stopped after the listener is set, so the listener is in place and only delivery is
            // held.
            connection.Stop();
            // Sent through another, started connection, so the message reaches the queue while
            // this one is stopped.
            Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE).CreateProducer(queue).Send(session.CreateTextMessage("held"));
            IMessage early;
            // Nothing within 500 ms shows the stopped connection held the message; Start then lets
            // it through.
            Assert.False(listener.Messages.TryTake(out early, 500));
            connection.Start();
            Assert.Equal("held", TextOf(listener.Next()));
        }

        [Fact]
        public void ClosingAConsumerReleasesABlockedReceive()
        {
            ISession session = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IMessageConsumer consumer = session.CreateConsumer(session.CreateQueue(_name));
            // Starts non-null, so a null after the join shows Receive returned null rather than
            // never returning.
            IMessage received = session.CreateTextMessage("not yet");
            Thread receiver = new Thread(() => received = consumer.Receive());
            receiver.Start();
            // Gives the receiver time to block in Receive before Close.
            Thread.Sleep(300);
            consumer.Close();
            Assert.True(receiver.Join(Servers.Wait));
            // A Receive ended by Close gives null.
            Assert.Null(received);
        }

        [Fact]
        public void TemporaryQueueServesAsReplyToUntilDeleted()
        {
            ISession requester = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            ISession responder = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue service = requester.CreateQueue(_name);
            ITemporaryQueue replies = requester.CreateTemporaryQueue();
            // Made before any reply is sent, so the reply to the temporary queue has a consumer
            // waiting.
            IMessageConsumer replyConsumer = requester.CreateConsumer(replies);

            ITextMessage request = requester.CreateTextMessage("ping");
            request.JMSReplyTo = replies;
            requester.CreateProducer(service).Send(request);
            IMessageConsumer serving = responder.CreateConsumer(service);
            IMessage served = serving.Receive(10000);
            // A producer with no destination takes one on each Send; here the JMSReplyTo of the
            // received request.
            IMessageProducer answer = responder.CreateProducer(null);
            answer.Send(served.JMSReplyTo, responder.CreateTextMessage("pong"));
            Assert.Equal("pong", TextOf(replyConsumer.Receive(10000)));

            ITemporaryTopic topic = requester.CreateTemporaryTopic();
            // The topic consumer exists before the reply is published, so the topic has someone to
            // deliver it to.
            IMessageConsumer topicConsumer = requester.CreateConsumer(topic);
            request = requester.CreateTextMessage("ping all");
            request.JMSReplyTo = topic;
            requester.CreateProducer(service).Send(request);
            answer.Send(serving.Receive(10000).JMSReplyTo, responder.CreateTextMessage("pong all"));
            Assert.Equal("pong all", TextOf(topicConsumer.Receive(10000)));
            // The consumer is closed first, so the temporary topic is deleted with nothing
            // subscribed.
            topicConsumer.Close();
            topic.Delete();

            // A consumer whose temporary queue was deleted still closes: its Receive ends.
            IMessage pending = requester.CreateTextMessage("not yet");
            // Starts non-null, so null after the join shows the blocked Receive returned.
            Thread receiver = new Thread(() => pending = replyConsumer.Receive());
            receiver.Start();
            Thread.Sleep(300);
            // Deleted while replyConsumer is open and blocked in Receive.
            replies.Delete();
            // Close then throws, yet it still ends the receiver's Receive with null.
            Assert.Throws<JMSException>(() => replyConsumer.Close());
            Assert.True(receiver.Join(Servers.Wait));
            Assert.Null(pending);
            // Sending to the deleted queue fails as an invalid destination.
            Assert.Throws<InvalidDestinationException>(() => requester.CreateProducer(replies).Send(requester.CreateTextMessage("late")));
        }

        [Fact]
        public void DurableSubscriberGetsWhatWasSentWhileClosedUntilUnsubscribed()
        {
            // A durable subscription needs a client ID on its connection; this one is unique to
            // the test instance.
            ISession subscriber = Connect("client-" + _name).CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            ITopic topic = subscriber.CreateTopic(_name);
            ISession publisher = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IMessageProducer producer = publisher.CreateProducer(topic);

            // Creating and closing the subscriber registers the subscription under "durable", so a
            // message sent while it is closed is kept for it.
            subscriber.CreateDurableSubscriber(topic, "durable").Close();
            producer.Send(publisher.CreateTextMessage("while away"));
            ITopicSubscriber again = subscriber.CreateDurableSubscriber(topic, "durable");
            Assert.Equal("while away", TextOf(again.Receive(10000)));
            again.Close();
            subscriber.Unsubscribe("durable");
            producer.Send(publisher.CreateTextMessage("after unsubscribe"));
            // Unsubscribe removed the subscription, so this call makes a new one that starts after
            // "after unsubscribe" was sent and gets nothing within 300 ms.
            Assert.Null(subscriber.CreateDurableSubscriber(topic, "durable").Receive(300));
        }

        [Fact]
        public void SelectorsAndNoLocalChooseWhatArrives()
        {
            IConnection local = Connect();
            ISession session = local.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            IMessageConsumer selective = session.CreateConsumer(queue, "color = 'red' AND (size > 3 OR JMSType = 'big') AND NOT flag");
            IMessageProducer producer = session.CreateProducer(queue);
            // Traced through the selector, with flag false on all so NOT flag is true: red/5/small
            // matches on 5 > 3; blue/9/big fails on color; red/1/big matches on JMSType = 'big';
            // red/1/small fails since 1 > 3 is false and its type is small. So two arrive, in send
            // order.
            foreach (object[] values in new[] { new object[] { "red", 5, "small" }, new object[] { "blue", 9, "big" }, new object[] { "red", 1, "big" }, new object[] { "red", 1, "small" } })
            {
                ITextMessage message = session.CreateTextMessage(values[0] + "/" + values[1] + "/" + values[2]);
                message.SetStringProperty("color", (string)values[0]);
                message.SetIntProperty("size", (int)values[1]);
                message.SetBooleanProperty("flag", false);
                message.JMSType = (string)values[2];
                producer.Send(message);
            }
            Assert.Equal("red/5/small", TextOf(selective.Receive(10000)));
            Assert.Equal("red/1/big", TextOf(selective.Receive(10000)));
            Assert.Null(selective.Receive(300));

            ITopic topic = session.CreateTopic(_name);
            // No selector, and no-local set: messages published on this same connection are not
            // delivered to this consumer.
            IMessageConsumer notMine = session.CreateConsumer(topic, null, true);
            session.CreateProducer(topic).Send(session.CreateTextMessage("mine"));
            ISession other = Connect().CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            other.CreateProducer(topic).Send(other.CreateTextMessage("theirs"));
            // "mine" came from the same connection and is skipped; only "theirs" arrives.
            Assert.Equal("theirs", TextOf(notMine.Receive(10000)));
            Assert.Null(notMine.Receive(300));
        }

        /// <summary>
        /// Makes real socket channels to the gateway, or to a given place, and can drop the last.
        /// </summary>
        class DroppableChannels : IGenericChannelFactory
        {
            /// <summary>
            /// Can be changed between drops, so later reconnect attempts go where the test points
            /// them.
            /// </summary>
            public Uri Target = Servers.Gateway;
            public IGenericChannel Last;

            public IGenericChannel CreateChannel(IGenericChannelListener listener)
            {
                ByteSocketChannel channel = new ByteSocketChannel(Target);
                channel.Listener = listener;
                // Last is the most recent channel, so after a reconnect closing Last drops the new
                // socket, not the first one.
                Last = channel;
                return channel;
            }
        }

        static JMSException Next(Exceptions exceptions)
        {
            JMSException next;
            // Null on timeout, so an Assert.IsType on the result fails as a type mismatch.
            return exceptions.Seen.TryTake(out next, Servers.Wait) ? next : null;
        }

        [Fact]
        public void DroppedSocketReconnectsOrReportsTheFailure()
        {
            StompConnectionProperties properties = new StompConnectionProperties();
            // Short delays keep each reconnect step within the Servers.Wait that Next allows; the
            // cap of 2 attempts bounds the failing case below.
            properties._reconnectInitialDelay = 100;
            properties._reconnectDelay = 100;
            properties._reconnectAttemptsMax = 2;
            DroppableChannels channels = new DroppableChannels();
            Exceptions exceptions = new Exceptions();
            IConnection connection = ConnectDroppable(properties, channels, exceptions);
            ISession session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            // Made before the drop; receiving after the reconnect shows the subscription was set
            // up again on the new socket.
            IMessageConsumer consumer = session.CreateConsumer(queue);

            // Closing the socket under the client is reported first as ConnectionDroppedException,
            // then as ConnectionRestoredException once the new socket is up.
            channels.Last.Close();
            Assert.IsType<ConnectionDroppedException>(Next(exceptions));
            Assert.IsType<ConnectionRestoredException>(Next(exceptions));
            session.CreateProducer(queue).Send(session.CreateTextMessage("after the reconnect"));
            Assert.Equal("after the reconnect", TextOf(consumer.Receive(10000)));

            // Later reconnects now go to an address where nothing listens, so they fail and end in
            // ReconnectFailedException.
            channels.Target = NoServer();
            channels.Last.Close();
            Assert.IsType<ConnectionDroppedException>(Next(exceptions));
            Assert.IsType<ReconnectFailedException>(Next(exceptions));
            // With no connection left, a send must fail with a JMSException within 2000 ms rather
            // than wait, and Close must still return.
            Within(2000, () => Assert.ThrowsAny<JMSException>(() => session.CreateProducer(queue).Send(session.CreateTextMessage("lost"))));
            Within(2000, connection.Close);
        }

        [Fact]
        public void RequestsThatCannotBeSentFailAndCloseReturnsPromptly()
        {
            // Reconnect off: the drop is reported, a send fails, Close returns.
            StompConnectionProperties properties = new StompConnectionProperties();
            properties._reconnectDelay = 0;
            DroppableChannels channels = new DroppableChannels();
            Exceptions exceptions = new Exceptions();
            IConnection connection = ConnectDroppable(properties, channels, exceptions);
            ISession session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            IQueue queue = session.CreateQueue(_name);
            session.CreateConsumer(queue);
            IMessageProducer producer = session.CreateProducer(queue);
            channels.Last.Close();
            Assert.IsType<ConnectionDroppedException>(Next(exceptions));
            // The send fails within 2000 ms rather than waiting for a socket that does not come
            // back.
            Within(2000, () => Assert.ThrowsAny<JMSException>(() => producer.Send(session.CreateTextMessage("lost"))));
            Within(2000, connection.Close);

            // Close while reconnecting to a gateway that is not there.
            properties = new StompConnectionProperties();
            properties._reconnectDelay = 100;
            // Fresh channels and exception listener, so Last and Next refer only to this
            // connection.
            connection = ConnectDroppable(properties, channels = new DroppableChannels(), exceptions = new Exceptions());
            session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
            session.CreateConsumer(queue);
            // Reconnect attempts now go to an address where nothing listens; Close must return
            // within 2000 ms while the client is still trying.
            channels.Target = NoServer();
            channels.Last.Close();
            Assert.IsType<ConnectionDroppedException>(Next(exceptions));
            Within(2000, connection.Close);

            // The gateway's DISCONNECTED, then its close of the socket, with a consumer open.
            FedChannel fed = new FedChannel();
            StompConnectionFactory factory = new StompConnectionFactory(Servers.Gateway);
            // FedChannel answers CONNECT itself, so nothing goes to the gateway.
            factory.ChannelFactory = fed;
            connection = factory.CreateConnection("guest", "guest");
            connection.ExceptionListener = exceptions = new Exceptions();
            connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE).CreateConsumer(queue);
            // A DISCONNECTED without keep-alive; the next test shows the keep-alive:true form is
            // reported differently, as an interruption.
            fed.Feed("DISCONNECTED\n\n\0");
            // Closing on another thread leaves the test thread free to wait for the exception
            // while the client handles the close.
            new Thread(fed.Close).Start();
            Assert.IsType<ConnectionDisconnectedException>(Next(exceptions));
        }

        /// <summary>
        /// A channel that answers CONNECT itself and lets the test feed in what the gateway says.
        /// </summary>
        class FedChannel : IGenericChannel, IGenericChannelFactory
        {
            /// <summary>
            /// Set by CreateChannel; every call into the client goes through it.
            /// </summary>
            IGenericChannelListener _listener;
            /// <summary>
            /// Set by Close, so a test can see that the client closed the channel.
            /// </summary>
            public bool Closed;

            /// <summary>
            /// The channel is its own factory and returns itself, so one FedChannel serves one
            /// connection, and the factory's URI plays no part.
            /// </summary>
            public IGenericChannel CreateChannel(IGenericChannelListener listener)
            {
                _listener = listener;
                return this;
            }

            public void Connect()
            {
                // Opens at once, on the caller's thread.
                _listener.OnOpen();
            }

            public void Close()
            {
                Closed = true;
                _listener.OnClose();
            }

            public void Send(Norvalin.HTML5.ByteBuffer buffer)
            {
                string frame = Norvalin.JMS.Util.ByteBufferUtils.AsString(buffer);
                if (frame.StartsWith("CONNECT\n"))
                {
                    // Answered within the call to Send, so the reply reaches the client before
                    // Send returns.
                    Feed("CONNECTED\n\n\0");
                }
                // Finds a receipt header on any line but the first. For a frame holding
                // "\nreceipt:7\n" the id is the text up to the next line break, "7", and the
                // answer is "RECEIPT\nreceipt-id:7\n\n\0".
                int receipt = frame.IndexOf("\nreceipt:");
                if (receipt >= 0)
                {
                    receipt += "\nreceipt:".Length;
                    Feed("RECEIPT\nreceipt-id:" + frame.Substring(receipt, frame.IndexOf('\n', receipt) - receipt) + "\n\n\0");
                }
            }

            public void Feed(string frame)
            {
                // Hands the frame to the client on the caller's thread; the text must hold a whole
                // frame, ending in the NUL character.
                _listener.OnMessage(Norvalin.JMS.Util.ByteBufferUtils.AsByteBuffer(frame));
            }
        }

        [Fact]
        public void GatewayDisconnectedAndErrorReachTheExceptionListener()
        {
            FedChannel channel = new FedChannel();
            StompConnectionFactory factory = new StompConnectionFactory(Servers.Gateway);
            factory.ChannelFactory = channel;
            // Not started; the frames below arrive only through Feed.
            IConnection connection = factory.CreateConnection("guest", "guest");
            Exceptions exceptions = new Exceptions();
            connection.ExceptionListener = exceptions;

            // With keep-alive:true, the DISCONNECTED is reported as an interruption, and the
            // CONNECTED that follows as a restore.
            channel.Feed("DISCONNECTED\nkeep-alive:true\n\n\0");
            Assert.IsType<ConnectionInterruptedException>(Next(exceptions));
            channel.Feed("CONNECTED\n\n\0");
            Assert.IsType<ConnectionRestoredException>(Next(exceptions));
            // The ERROR frame's message header becomes the exception's Message.
            channel.Feed("ERROR\nmessage:broker trouble\n\n\0");
            Assert.Equal("broker trouble", Next(exceptions).Message);
        }
    }
}
