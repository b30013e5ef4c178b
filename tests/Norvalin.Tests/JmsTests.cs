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
        readonly List<IConnection> _connections = new List<IConnection>();
        readonly string _name = "test-" + Guid.NewGuid().ToString("N");

        IConnection Connect(string clientID = null)
        {
            IConnection connection = new StompConnectionFactory(Servers.Gateway).CreateConnection("guest", "guest", clientID);
            _connections.Add(connection);
            connection.Start();
            return connection;
        }

        class Listener : IMessageListener
        {
            public readonly BlockingCollection<IMessage> Messages = new BlockingCollection<IMessage>();

            public void OnMessage(IMessage message)
            {
                Messages.Add(message);
            }

            public IMessage Next()
            {
                IMessage message;
                return Messages.TryTake(out message, Servers.Wait) ? message : null;
            }
        }

        class Exceptions : IExceptionListener
        {
            public readonly BlockingCollection<JMSException> Seen = new BlockingCollection<JMSException>();

            public void OnException(JMSException exception)
            {
                Seen.Add(exception);
            }
        }

        public void Dispose()
        {
            foreach (IConnection connection in _connections)
            {
                try { connection.Close(); } catch (Exception) { }
            }
        }

        [Fact]
        public void ConnectStartAndClosePromptly()
        {
            IConnection connection = new StompConnectionFactory(Servers.Gateway).CreateConnection("guest", "guest");
            Assert.Equal("1.1", connection.MetaData.JMSVersion);
            connection.Start();
            Stopwatch watch = Stopwatch.StartNew();
            connection.Close();
            Assert.True(watch.ElapsedMilliseconds < 2000, "Close took " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void RefusedLoginThrowsSecurityException()
        {
            Assert.Throws<JMSSecurityException>(() => new StompConnectionFactory(Servers.Gateway).CreateConnection("guest", "wrong"));
        }

        [Fact]
        public void NoServerThrowsConnectionFailed()
        {
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.Throws<ConnectionFailedException>(() => new StompConnectionFactory(new Uri("ws://127.0.0.1:" + port + "/")).CreateConnection("guest", "guest"));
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
            Assert.Null(consumer.ReceiveNoWait());

            Timer later = new Timer(_ => producer.Send(session.CreateTextMessage("two")), null, 200, Timeout.Infinite);
            Assert.Equal("two", ((ITextMessage)consumer.Receive()).Text);

            producer.Send(session.CreateTextMessage("three"));
            Listener listener = new Listener();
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
                Assert.True(first.Messages.TryTake(out message, 200) || second.Messages.TryTake(out message, Servers.Wait));
                texts.Add(((ITextMessage)message).Text);
            }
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
            IMessageConsumer first = subscribing.CreateConsumer(topic);
            IMessageConsumer second = subscribing.CreateConsumer(topic);
            ISession publishing = Connect().CreateSession(true, ISession_Fields.SESSION_TRANSACTED);
            publishing.CreateProducer(topic).Send(publishing.CreateTextMessage("news"));
            publishing.Commit();
            Assert.Equal("news", ((ITextMessage)first.Receive(10000)).Text);
            Assert.Equal("news", ((ITextMessage)second.Receive(10000)).Text);
        }

        [Fact]
        public void SessionsInEveryAcknowledgeMode()
        {
            foreach (int mode in new[] { ISession_Fields.AUTO_ACKNOWLEDGE, ISession_Fields.CLIENT_ACKNOWLEDGE, ISession_Fields.DUPS_OK_ACKNOWLEDGE, 10 })
            {
                IConnection connection = Connect();
                ISession session = connection.CreateSession(false, mode);
                Assert.Equal(mode, session.AcknowledgeMode);
                IQueue queue = session.CreateQueue(_name + mode);
                session.CreateProducer(queue).Send(session.CreateTextMessage("in mode " + mode));
                IMessage message = session.CreateConsumer(queue).Receive(10000);
                Assert.Equal("in mode " + mode, ((ITextMessage)message).Text);
                message.Acknowledge();
                session.Close();
            }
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
            bytes.WriteBytes(new byte[] { 9, 8, 7, 6 }, 1, 2);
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
            producer.Send(bytes, IDeliveryMode_Fields.NON_PERSISTENT, 7, 60000);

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
            Assert.Equal(2, got.ReadBytes(two, 2));
            Assert.Equal(new byte[] { 8, 7 }, two);
            Assert.Equal(42, got.ReadInt());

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
            map.SetBytes("part", new byte[] { 1, 2, 3, 4 }, 2, 2);
            map.SetObject("o", "object");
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
    }
}
