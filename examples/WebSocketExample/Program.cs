/*
 * Sends a hand-written STOMP CONNECT frame as soon as the socket opens and prints the first reply.
 * The trailing NUL that ends a STOMP frame is stripped from the reply before printing.
 */
using System;
using System.Threading;
using Norvalin.HTML5;

// Connects to RabbitMQ's web-stomp endpoint, sends a STOMP CONNECT and prints what comes back.
class Program
{
    static void Main(string[] args)
    {
        string url = args.Length > 0 ? args[0] : "ws://127.0.0.1:15674/ws";
        ManualResetEvent replied = new ManualResetEvent(false);
        WebSocket socket = new WebSocket();
        // The blank line ends the headers, and the NUL ends the frame.
        socket.OpenEvent += (s, e) => socket.Send("CONNECT\naccept-version:1.2\nhost:/\nlogin:guest\npasscode:guest\n\n\0");
        socket.MessageEvent += (s, e) =>
        {
            Console.WriteLine(e.Data.TrimEnd('\0'));
            replied.Set();
        };
        socket.CloseEvent += (s, e) => replied.Set();
        socket.Connect(url);
        // Returns after the first reply, a close, or ten seconds.
        replied.WaitOne(10000);
        socket.Close();
    }
}
