/*
 * Minimal output abstraction that accepts one line of text per call.
 */
using Norvalin;

namespace Norvalin.JMS.Util
{
    public interface Console
    {
        void WriteLine(string msg);
    }
}
