using System;

namespace Norvalin.Tests
{
    /// <summary>
    /// Where the servers that servers.sh starts listen; each can be moved by its variable.
    /// </summary>
    static class Servers
    {
        static string Port(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        public static string AmqpWebSocket { get { return "ws://127.0.0.1:" + Port("NORVALIN_AMQP_WS_PORT", "15673"); } }
        public static string StompWebSocket { get { return "ws://127.0.0.1:" + Port("NORVALIN_STOMP_WS_PORT", "15674") + "/ws"; } }

        public static Uri Gateway { get { return new Uri("ws://127.0.0.1:" + Port("NORVALIN_GATEWAY_PORT", "61614") + "/"); } }

        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    }
}
