/*
 * Exception for Stomp protocol errors, built from a reason and optionally an error code, both
 * passed to JMSException.
 */
using System;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    internal class StompException : JMSException
    {
        private static readonly long _serialVersionUID = 3133405522109686467L;

        public StompException(String reason)
            : base(reason)
        {
        }

        public StompException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }
    }
}
