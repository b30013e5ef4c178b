/*
 * Runs one AMQP round trip through a WebSocket URL, taken from the first argument or a local
 * default. All channel work starts in the Connect callback: it opens a channel, declares the
 * queue, consumes from it and publishes to it. The message handler prints the body and
 * disconnects. Main then returns on close, on error or after ten seconds.
 */
using System;
using System.Text;
using System.Threading;
using Norvalin.AMQP;
using Norvalin.HTML5;

// Connects to RabbitMQ through websockify, declares a queue, publishes a message, consumes it,
// prints it and disconnects.
class Program
{
    static void Main(string[] args)
    {
        string url = args.Length > 0 ? args[0] : "ws://127.0.0.1:15673";
        ManualResetEvent done = new ManualResetEvent(false);
        AmqpClient client = new AmqpClient();
        client.ErrorEvent += (s, e) => { Console.WriteLine("error: " + e.Message); done.Set(); };
        client.CloseEvent += (s, e) => done.Set();
        client.Connect(url, "/", "guest", "guest", (s, e) =>
        {
            AmqpChannel channel = client.OpenChannel();
            channel.MessageEvent += (sender, message) =>
            {
                ByteBuffer body = message.Body;
                // Decoding starts at the buffer's position and covers only its remaining bytes, so
                // only the unread part of the backing array is printed.
                Console.WriteLine("received: " + Encoding.UTF8.GetString(body.Array(), body.Position, body.Remaining()));
                client.Disconnect();
            };
            channel.DeclareQueue("example", false, false, false, true, false, null);
            channel.ConsumeBasic("example", "", false, true, false, false, null);
            channel.PublishBasic(ByteBuffer.Wrap(Encoding.UTF8.GetBytes("hello, AMQP")), new AmqpProperties(), "", "example", false, false);
        });
        // WaitOne gives up after ten seconds even if no event set the handle, so Main still
        // returns against a silent server.
        done.WaitOne(10000);
    }
}
