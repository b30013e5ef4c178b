/*
 * A GenericException subtype for a reconnect that did not succeed; each constructor forwards a
 * reason, a reason with error code, or a wrapped cause to the base.
 */
using System;

namespace Norvalin.JMS.Stomp
{
    public class ReconnectFailedException : GenericException
    {
        private static readonly long _serialVersionUID = 2603754022854160354L;

        public ReconnectFailedException(string reason) : base(reason)
        {
        }

        public ReconnectFailedException(string reason, string errorCode) : base(reason, errorCode)
        {
        }

        public ReconnectFailedException(Exception e) : base(e)
        {
        }
    }
}
