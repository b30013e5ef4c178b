/*
 * Writes a message to the Tracer only while Tracer._DEBUG is set.
 */
using Norvalin.JMS.Util;

namespace Norvalin.JMS.Stomp
{
    internal class GenericLogger
    {

        internal static void Log(string msg)
        {
            if (Tracer._DEBUG)
                Tracer.Trace(msg);
        }
    }

}
