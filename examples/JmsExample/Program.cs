/*
 * Sends a text message and then a map message to one queue over a STOMP-based connection. A single
 * consumer reads them back in the same order, and each one is cast to the type that was sent. Each
 * Receive waits up to ten seconds.
 */
using System;
using Norvalin.JMS;
using Norvalin.JMS.Stomp;

// Connects to the STOMP gateway, sends a text and a map message to a queue, receives and prints
// them, and closes.
class Program
{
    static void Main(string[] args)
    {
        Uri gateway = new Uri(args.Length > 0 ? args[0] : "ws://127.0.0.1:61614/");
        IConnection connection = new StompConnectionFactory(gateway).CreateConnection("guest", "guest");
        connection.Start();
        ISession session = connection.CreateSession(false, ISession_Fields.AUTO_ACKNOWLEDGE);
        IQueue queue = session.CreateQueue("example");
        IMessageConsumer consumer = session.CreateConsumer(queue);
        IMessageProducer producer = session.CreateProducer(queue);

        producer.Send(session.CreateTextMessage("hello, JMS"));
        IMapMessage map = session.CreateMapMessage();
        map.SetString("city", "Lisbon");
        map.SetInt("temperature", 21);
        producer.Send(map);

        // The casts rely on the messages arriving in sending order, text first and map second.
        Console.WriteLine("text: " + ((ITextMessage)consumer.Receive(10000)).Text);
        IMapMessage received = (IMapMessage)consumer.Receive(10000);
        Console.WriteLine("map: city=" + received.GetString("city") + " temperature=" + received.GetInt("temperature"));
        connection.Close();
    }
}
