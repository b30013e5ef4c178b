/*
 * Signals a frame or operation that was attempted with no live connection; each constructor
 * forwards a reason, an error code or a cause to GenericException.
 */
using System;

namespace Norvalin.JMS.Stomp
{
    public class NotConnectedException : GenericException
    {
        private static readonly long _serialVersionUID = 366078387829158551L;

        public NotConnectedException(string reason) : base(reason)
        {
        }

        public NotConnectedException(string reason, string errorCode) : base(reason, errorCode)
        {
        }

        public NotConnectedException(Exception e) : base(e)
        {
        }
    }
}
