/*
 * Defines GenericException, which carries a reason, an optional error code or a wrapped exception,
 * and a family of connection-state exceptions derived from it. WrapException turns any exception
 * into a JMSException, so callers can report failures through a single type.
 */
using Norvalin.Chai;
using System;

namespace Norvalin.JMS.Stomp
{
    public class GenericException : JMSException
    {
        private static readonly long _serialVersionUID = -1950381548103263558L;

        public GenericException(String reason)
            : base(reason)
        {
        }

        /// <summary>
        /// Goes through the two-argument JMSException constructor, which sets the simplified
        /// message, so Message returns reason even if a linked exception is attached later.
        /// </summary>
        public GenericException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Passes e.Message to the one-argument base constructor, which leaves the simplified
        /// message unset, so Message is later read from LinkedException, that is from e. A null e
        /// throws here, before any base state is set.
        /// </summary>
        public GenericException(Exception e)
            : base(e.Message)
        {
            LinkedException = e;
        }

        /// <summary>
        /// A null argument gives a plain JMSException saying "Unknown exception". An existing
        /// JMSException, including any subclass, comes back as the same instance without wrapping.
        /// Anything else is wrapped in a new GenericException whose LinkedException is the
        /// original.
        /// </summary>
        internal static JMSException WrapException(Exception e)
        {
            if (e == null)
            {
                return new JMSException("Unknown exception");
            }
            else if (e is JMSException)
            {
                return (JMSException)e;
            }
            else
            {
                return new GenericException(e);
            }
        }
    }
    
    /// <summary>
    /// Each connection exception from here down adds nothing but its type and forwards its three
    /// constructors to GenericException, so callers tell connection events apart only by testing or
    /// catching the type.
    /// </summary>
    [Obsolete("Not used")]
    public class ConnectionClosedException : GenericException
    {
        private static readonly long _serialVersionUID = -9045182584210376105L;

        public ConnectionClosedException(String reason)
            : base(reason)
        {
        }

        public ConnectionClosedException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionClosedException(Exception e)
            : base(e)
        {
        }
    }


    public class ConnectionDisconnectedException : GenericException
    {
        private static readonly long _serialVersionUID = -3875525128898192273L;

        public ConnectionDisconnectedException(String reason)
            : base(reason)
        {
        }

        public ConnectionDisconnectedException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionDisconnectedException(Exception e)
            : base(e)
        {
        }
    }

    public class ConnectionDroppedException : GenericException
    {
        private static readonly long _serialVersionUID = -3875525128898192273L;


        public ConnectionDroppedException(String reason)
            : base(reason)
        {
        }

        public ConnectionDroppedException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionDroppedException(Exception e)
            : base(e)
        {
        }
    }

    public class ConnectionFailedException : GenericException
    {
        private static readonly long _serialVersionUID = 366078387829158551L;


        public ConnectionFailedException(String reason)
            : base(reason)
        {
        }

        public ConnectionFailedException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionFailedException(Exception e)
            : base(e)
        {
        }
    }

    public class ConnectionInterruptedException : GenericException
    {
        private static readonly long _serialVersionUID = 3934507309275960422L;


        public ConnectionInterruptedException(String reason)
            : base(reason)
        {
        }

        public ConnectionInterruptedException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionInterruptedException(Exception e)
            : base(e)
        {
        }
    }

    public class ConnectionRestoredException : GenericException
    {
        private static readonly long _serialVersionUID = 3934507309275960422L;


        public ConnectionRestoredException(String reason)
            : base(reason)
        {
        }

        public ConnectionRestoredException(String reason, String errorCode)
            : base(reason, errorCode)
        {
        }

        public ConnectionRestoredException(Exception e)
            : base(e)
        {
        }
    } 
}
