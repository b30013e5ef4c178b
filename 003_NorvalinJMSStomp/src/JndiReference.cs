/*
 * A class with only a static identifier field and an empty parameterless constructor.
 */
using System;



using Norvalin.Chai;
using Norvalin.JMS.Util;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    class JndiReference
    {
        private static readonly long _serialVersionUID = -9067170042923837301L;
        public JndiReference()
        {

        }
    }
}
