/*
 * Holds public, mutable connection timing settings, which the connection factory hands to each
 * channel it creates.
 */
namespace Norvalin.JMS.Stomp
{
	public class StompConnectionProperties
    {
		public int _connectionTimeout = 5000; // millisec
		public int _shutdownDelay = 5000; // millisec
		public int _reconnectInitialDelay = 0; // millisec, 0 = disabled
		public int _reconnectDelay = 3000; // millisec, 0 = disabled
		public int _reconnectAttemptsMax = -1;
	}
}
