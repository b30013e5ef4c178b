/*
 * Runs the AMQP client against a broker reached over a WebSocket, one test per feature:
 * connection, channel flow and close, exchange and queue methods, publish and consume, get, reject
 * and recover, transactions and broker-side channel errors. Each test instance owns a fresh client
 * and a queue name no other instance uses. Every event handler and method callback is made by
 * Record, so all replies land in one ordered queue, and Expect reads that queue forward to the
 * entry it names; a test therefore states the order in which replies must come. Open is the shared
 * setup for the channel tests, and Dispose disconnects after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Norvalin.AMQP;
using Norvalin.HTML5;
using Xunit;

namespace Norvalin.Tests
{
    public class AmqpTests : IDisposable
    {
        // Every event and callback lands here as (name, args), in the order they came.
        readonly BlockingCollection<Tuple<string, AmqpEventArgs>> _events = new BlockingCollection<Tuple<string, AmqpEventArgs>>();
        readonly AmqpClient _client = new AmqpClient();
        /// <summary>
        /// A typed null for the properties argument of PublishBasic, used where a message carries
        /// no properties.
        /// </summary>
        static readonly AmqpProperties NoProperties = null;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so the name differs per test
        /// instance and queues or exchanges made from it do not meet those of other tests on the
        /// same broker.
        /// </summary>
        readonly string _queue = "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The handler may run on the client's own thread; the blocking collection takes adds from
        /// any thread and keeps their order, which is what lets Expect check the order of events
        /// and callbacks together.
        /// </summary>
        AmqpEventHandler Record(string name)
        {
            return (sender, e) => _events.Add(Tuple.Create(name, e));
        }

        /// <summary>
        /// Waits up to Servers.Wait for each next entry, not for the whole search, and throws away
        /// every entry with another name on the way. So after Expect("b") has returned, an "a" that
        /// arrived before it can no longer be expected, and a test that expects two names in turn
        /// fails when they come the other way round.
        /// </summary>
        AmqpEventArgs Expect(string name)
        {
            Tuple<string, AmqpEventArgs> next;
            while (_events.TryTake(out next, Servers.Wait))
            {
                if (next.Item1 == name)
                {
                    return next.Item2;
                }
            }
            throw new Xunit.Sdk.XunitException("no " + name);
        }

        AmqpChannel Open()
        {
            // Each step waits for its reply before the next, so the channel is opened only on a
            // connection the broker has accepted.
            _client.Connect(Servers.AmqpWebSocket, "/", "guest", "guest", Record("connected"));
            Expect("connected");
            AmqpChannel channel = _client.OpenChannel(Record("channelOpened"));
            Expect("channelOpened");
            // These handlers are attached only after the channel is open; events raised before
            // this point are not recorded.
            channel.MessageEvent += Record("message");
            channel.ErrorEvent += Record("channelError");
            channel.CloseEvent += Record("channelClosed");
            return channel;
        }

        static string Text(AmqpEventArgs e)
        {
            // Decodes only the bytes from the buffer's position onward, Remaining of them; for an
            // empty body that is 0 bytes and the text is "".
            return Encoding.UTF8.GetString(e.Body.Array(), e.Body.Position, e.Body.Remaining());
        }

        static ByteBuffer Bytes(string text)
        {
            return ByteBuffer.Wrap(Encoding.UTF8.GetBytes(text));
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and calls Dispose after it, so every test
            // ends with its client disconnected, also after a failed assertion.
            _client.Disconnect();
        }

        [Fact]
        public void ConnectOpensAndDisconnectCloses()
        {
            _client.OpenEvent += Record("open");
            _client.CloseEvent += Record("close");
            _client.Connect(Servers.AmqpWebSocket, "/", "guest", "guest", Record("connected"));
            // Expect drops what it passes over, so "open" must come before the connected callback
            // for both lines to succeed.
            Expect("open");
            Assert.Equal("openOkConnection", Expect("connected").Type);
            _client.Disconnect();
            Expect("close");
        }

        [Fact]
        public void WrongPasswordEndsInClose()
        {
            _client.ErrorEvent += Record("error");
            _client.CloseEvent += Record("close");
            // A refused login is expected to end in the close event; the error handler only gives
            // an error event somewhere to go.
            _client.Connect(Servers.AmqpWebSocket, "/", "guest", "wrong", Record("connected"));
            Expect("close");
            // Checks the entries still queued after the close, so no connected callback may arrive
            // after it.
            Assert.DoesNotContain(_events, e => e.Item1 == "connected");
        }

        [Fact]
        public void UnknownVirtualHostEndsInErrorAndClose()
        {
            _client.ErrorEvent += Record("error");
            _client.CloseEvent += Record("close");
            // No callback is given here; the failure comes only through ErrorEvent and CloseEvent.
            _client.Connect(Servers.AmqpWebSocket, "no-such-vhost", "guest", "guest");
            AmqpEventArgs error = Expect("error");
            // 530 is AMQP's not-allowed reply code. The code is carried as a boxed ushort, and
            // Assert.Equal compares boxed values by type too, so the expected value is cast to
            // match.
            Assert.Equal((ushort)530, error.Arguments["replyCode"]);
            Expect("close");
        }

        [Fact]
        public void ChannelOpenedBeforeTheConnectionOpensOnceItDoes()
        {
            // OpenChannel is called before the connected reply has come, and the handler is
            // attached after OpenChannel returns; the open event is expected later, once the
            // connection is up.
            _client.Connect(Servers.AmqpWebSocket, "/", "guest", "guest");
            AmqpChannel channel = _client.OpenChannel();
            channel.OpenEvent += Record("channelOpen");
            Expect("channelOpen");
        }

        [Fact]
        public void ChannelFlowAndClose()
        {
            AmqpChannel channel = Open();
            channel.FlowEvent += Record("flow");
            // The FlowEvent is expected before the callback, and its "active" argument is checked
            // as a boxed bool.
            channel.FlowChannel(true, Record("flowed"));
            Assert.Equal(true, Expect("flow").Arguments["active"]);
            Expect("flowed");
            // 200 is AMQP's reply-success code. The close event is expected before the close
            // callback.
            channel.CloseChannel(200, "bye", 0, 0, Record("closedCallback"));
            Expect("channelClosed");
            Expect("closedCallback");
        }

        [Fact]
        public void ExchangeDeclareAndDeleteWithAndWithoutNoWait()
        {
            AmqpChannel channel = Open();
            // Derived from the queue name, so the exchange is also unique to this test instance.
            string exchange = _queue + "-x";
            channel.DeclareExchangeEvent += Record("declared");
            channel.DeleteExchangeEvent += Record("deleted");
            channel.DeclareExchange(exchange, "direct", false, false, false, null, Record("declaredCallback"));
            Expect("declared");
            Expect("declaredCallback");
            // No reply is awaited for this delete or the following declare; the last delete then
            // has to be answered with both its event and its callback on the same channel.
            channel.DeleteExchange(exchange, false, true);
            channel.DeclareExchange(exchange, "fanout", false, false, true, null);
            channel.DeleteExchange(exchange, false, false, Record("deletedCallback"));
            Expect("deleted");
            Expect("deletedCallback");
        }

        [Fact]
        public void QueueDeclareBindUnbindPurgeDeleteCarryReplyFields()
        {
            AmqpChannel channel = Open();
            // The message counts in the replies are boxed uint values, hence the 0u and 1u
            // literals below.
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            AmqpEventArgs declared = Expect("declared");
            Assert.Equal(_queue, declared.Arguments["queue"]);
            Assert.Equal(0u, declared.Arguments["messageCount"]);

            channel.BindQueue(_queue, "amq.direct", "key", false, null, Record("bound"));
            Expect("bound");
            // Publishing has no reply; this message is routed while the binding exists because it
            // goes out on the channel after the bind was confirmed and before the unbind.
            channel.PublishBasic(Bytes("one"), NoProperties, "amq.direct", "key", false, false);
            channel.UnbindQueue(_queue, "amq.direct", "key", null, Record("unbound"));
            Expect("unbound");
            // After the unbind, this message matches no binding of amq.direct and is dropped, so
            // the purge counts only "one": 1 message purged, then 0 left for the delete to report.
            channel.PublishBasic(Bytes("lost"), NoProperties, "amq.direct", "key", false, false);
            channel.PurgeQueue(_queue, false, Record("purged"));
            Assert.Equal(1u, Expect("purged").Arguments["messageCount"]);
            channel.DeleteQueue(_queue, false, false, false, Record("deleted"));
            Assert.Equal(0u, Expect("deleted").Arguments["messageCount"]);
        }

        [Fact]
        public void PublishConsumeAckCancelCarryBodyDeliveryFieldsAndProperties()
        {
            AmqpChannel channel = Open();
            channel.DeclareQueue(_queue, false, false, true, false, false, null, Record("declared"));
            Expect("declared");
            channel.QosBasic(0, 10, false, Record("qos"));
            Expect("qos");
            // The consumer tag "tag1" is checked on the delivery below and used again to cancel.
            channel.ConsumeBasic(_queue, "tag1", false, false, false, false, null, Record("consuming"));
            Expect("consuming");

            // Each property and header set here is checked on the delivered message, so a change
            // of type in encoding or decoding fails the test.
            AmqpProperties properties = new AmqpProperties();
            properties.Properties["contentType"] = "text/plain";
            // Sent as an int 2 and expected back as a byte, the width AMQP gives delivery-mode.
            properties.Properties["deliveryMode"] = 2;
            properties.Properties["correlationId"] = "corr";
            // AMQP timestamps hold whole seconds, so a time with no fractional second comes back
            // equal.
            properties.Properties["timestamp"] = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Dictionary<string, object> headers = new Dictionary<string, object>();
            headers["count"] = 7;
            headers["name"] = "seven";
            // The unsigned, decimal and list headers are each expected back as the same .NET type,
            // since Assert.Equal on boxed values fails on a type change.
            headers["ub"] = (byte)200;
            headers["us"] = (ushort)65000;
            headers["ui"] = 4000000000u;
            headers["dec"] = 12.34m;
            headers["arr"] = new List<object> { 1, "two", true };
            properties.Properties["headers"] = headers;
            channel.PublishBasic(Bytes("hello"), properties, "", _queue, false, false);

            AmqpEventArgs message = Expect("message");
            Assert.Equal("deliverBasic", message.Type);
            Assert.Equal("hello", Text(message));
            Assert.Equal("tag1", message.Arguments["consumerTag"]);
            Assert.Equal(false, message.Arguments["redelivered"]);
            Assert.Equal(_queue, message.Arguments["routingKey"]);
            Assert.Equal("text/plain", message.Properties["contentType"]);
            Assert.Equal((byte)2, message.Properties["deliveryMode"]);
            Assert.Equal("corr", message.Properties["correlationId"]);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), message.Properties["timestamp"]);
            Dictionary<string, object> received = (Dictionary<string, object>)message.Properties["headers"];
            Assert.Equal(7, received["count"]);
            Assert.Equal("seven", received["name"]);
            Assert.Equal((byte)200, received["ub"]);
            Assert.Equal((ushort)65000, received["us"]);
            Assert.Equal(4000000000u, received["ui"]);
            Assert.Equal(12.34m, received["dec"]);
            // xUnit compares the two lists element by element, so the array header must keep its
            // order and its element types.
            Assert.Equal(new List<object> { 1, "two", true }, received["arr"]);

            // The delivery tag arrives as a boxed ulong and AckBasic takes a long, so it is
            // unboxed as ulong first; unboxing straight to long would throw.
            channel.AckBasic((long)(ulong)message.Arguments["deliveryTag"], false);
            channel.CancelEvent += Record("cancelled");
            // CancelEvent is attached just before the cancel, so it records only this cancel's
            // reply.
            channel.CancelBasic("tag1", false);
            Assert.Equal("tag1", Expect("cancelled").Arguments["consumerTag"]);
            // Acknowledged, so nothing is left to get once the consumer is gone.
            channel.GetBasic(_queue, true, Record("empty"));
            Assert.Equal("getEmptyBasic", Expect("empty").Type);
        }

        [Fact]
        public void ReturnedMessageRaisesNoMessageEvent()
        {
            AmqpChannel channel = Open();
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            Expect("declared");
            // An empty consumer tag lets the broker assign one.
            channel.ConsumeBasic(_queue, "", false, true, false, false, null, Record("consuming"));
            Expect("consuming");
            channel.PublishBasic(Bytes("first"), NoProperties, "", _queue, false, false);
            Assert.Equal("first", Text(Expect("message")));
            // This message goes to amq.direct under a key no queue is bound to. If it raised a
            // message event, the next Expect("message") would get "returned" rather than "after",
            // so only the two queued messages may be delivered.
            channel.PublishBasic(Bytes("returned"), NoProperties, "amq.direct", "nobody-" + _queue, true, false);
            channel.PublishBasic(Bytes("after"), NoProperties, "", _queue, false, false);
            Assert.Equal("after", Text(Expect("message")));
        }

        [Fact]
        public void DisconnectWhileConnectingClosesTheSocketOnce()
        {
            // Accepts the TCP connection but never answers the WebSocket handshake.
            System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port; the listener accepts the TCP connection,
            // which is all the client gets.
            silent.Start();
            try
            {
                _client.CloseEvent += Record("close");
                _client.Connect("ws://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, "/", "guest", "guest");
                System.Net.Sockets.NetworkStream accepted = silent.AcceptTcpClient().GetStream();
                // Bounds each read, so a read on a socket the client never closes ends in an
                // IOException and fails the test rather than hanging.
                accepted.ReadTimeout = (int)Servers.Wait.TotalMilliseconds;
                byte[] sink = new byte[4096];
                // Returns once the client's opening bytes have come, so the client is
                // mid-handshake when Disconnect is called.
                accepted.Read(sink, 0, sink.Length);
                _client.Disconnect();
                Expect("close");
                // The socket is closed: the read ends instead of timing out.
                while (accepted.Read(sink, 0, sink.Length) > 0)
                {
                }
                // A second close event, or any other event, within 500 ms fails the assertion.
                Tuple<string, AmqpEventArgs> again;
                Assert.False(_events.TryTake(out again, 500));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void EmptyAndLargeBodiesArriveWhole()
        {
            AmqpChannel channel = Open();
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            Expect("declared");
            channel.ConsumeBasic(_queue, "", false, true, false, false, null, Record("consuming"));
            Expect("consuming");
            // 20000 one-byte characters, so the large body is 20000 bytes of UTF-8.
            string large = new string('x', 20000);
            channel.PublishBasic(Bytes(""), NoProperties, "", _queue, false, false);
            channel.PublishBasic(Bytes(large), NoProperties, "", _queue, false, false);
            // Both go to the same queue on the same channel, so they are expected in publish
            // order, the empty one first.
            Assert.Equal("", Text(Expect("message")));
            Assert.Equal(large, Text(Expect("message")));
        }

        [Fact]
        public void GetBasicGivesAMessageOrEmpty()
        {
            AmqpChannel channel = Open();
            // GetEvent carries the message body, while the callback carries the get reply's method
            // arguments.
            channel.GetEvent += Record("get");
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            Expect("declared");
            channel.PublishBasic(Bytes("got"), NoProperties, "", _queue, false, false);
            channel.GetBasic(_queue, true, Record("gotCallback"));
            Assert.Equal("got", Text(Expect("get")));
            AmqpEventArgs got = Expect("gotCallback");
            Assert.Equal("getOkBasic", got.Type);
            // The count is what remains in the queue after this message was taken: one published,
            // one got, 0 left.
            Assert.Equal(0u, got.Arguments["messageCount"]);
            // The queue is now empty, so this second get is answered with get-empty.
            channel.GetBasic(_queue, true, Record("empty"));
            Assert.Equal("getEmptyBasic", Expect("empty").Type);
        }

        [Fact]
        public void RejectAndRecoverRedeliver()
        {
            AmqpChannel channel = Open();
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            Expect("declared");
            channel.ConsumeBasic(_queue, "", false, false, false, false, null, Record("consuming"));
            Expect("consuming");
            channel.PublishBasic(Bytes("again"), NoProperties, "", _queue, false, false);
            AmqpEventArgs first = Expect("message");
            Assert.Equal(false, first.Arguments["redelivered"]);

            // The rejected message comes back, now marked as redelivered.
            channel.RejectBasic((long)(ulong)first.Arguments["deliveryTag"], true);
            AmqpEventArgs second = Expect("message");
            Assert.Equal("again", Text(second));
            Assert.Equal(true, second.Arguments["redelivered"]);

            channel.RecoverEvent += Record("recovered");
            // The second delivery is still unacknowledged, so recovering hands it out again under
            // a new delivery tag; AMQP numbers deliveries on a channel upward, hence the
            // greater-than check on the unboxed ulong tags.
            channel.RecoverBasic(true);
            Expect("recovered");
            AmqpEventArgs third = Expect("message");
            Assert.Equal(true, third.Arguments["redelivered"]);
            Assert.True((ulong)third.Arguments["deliveryTag"] > (ulong)second.Arguments["deliveryTag"]);
        }

        [Fact]
        public void RolledBackPublishNeverArrivesCommittedOneDoes()
        {
            AmqpChannel channel = Open();
            channel.DeclareQueue(_queue, false, false, false, true, false, null, Record("declared"));
            Expect("declared");
            channel.SelectTransactionEvent += Record("selected");
            // Once selected, publishes on the channel wait for a commit or rollback.
            channel.SelectTx();
            Expect("selected");
            channel.PublishBasic(Bytes("dropped"), NoProperties, "", _queue, false, false);
            // Rollback throws the "dropped" publish away, so a get right after gives get-empty.
            channel.RollbackTx(Record("rolledBack"));
            Expect("rolledBack");
            channel.GetBasic(_queue, true, Record("empty"));
            Assert.Equal("getEmptyBasic", Expect("empty").Type);

            channel.PublishBasic(Bytes("kept"), NoProperties, "", _queue, false, false);
            channel.CommitTx(Record("committed"));
            Expect("committed");
            // Only the committed message is in the queue, and the get callback is expected to
            // carry its body.
            channel.GetBasic(_queue, true, Record("got"));
            Assert.Equal("kept", Text(Expect("got")));
        }

        [Fact]
        public void BrokerCloseOfAChannelCarriesReplyCodeAndText()
        {
            AmqpChannel channel = Open();
            // The queue was never declared, and the broker answers this declare with 404, AMQP's
            // not-found code, and a close of the channel; no callback is given, so the failure
            // arrives only through the channel's error and close events.
            channel.DeclareQueue(_queue, true, false, false, false, false, null);
            AmqpEventArgs error = Expect("channelError");
            Assert.Equal((ushort)404, error.Arguments["replyCode"]);
            // The error text names the queue.
            Assert.Contains(_queue, error.Message);
            Assert.Equal((ushort)404, Expect("channelClosed").Arguments["replyCode"]);

            // The close was answered, so the connection goes on with a new channel.
            AmqpChannel next = _client.OpenChannel(Record("nextOpened"));
            Expect("nextOpened");
        }
    }
}
