/*
 * An exception type with an optional explanation message; both constructors pass straight through
 * to the base Exception.
 */
using System;



using Norvalin.Chai;
using Norvalin.JMS.Util;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    class JndiNamingException : Exception
    {
        private static readonly long _serialVersionUID = -8907389736898081840L;
        public JndiNamingException() : base()
        {

        }

        public JndiNamingException(string explanation) : base(explanation)
        {

        }
    }
}
