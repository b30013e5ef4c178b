/*
 * A class that holds no state and has only an empty constructor.
 */
using System;



using Norvalin.Chai;
using Norvalin.JMS.Util;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    class JndiStringRefAddr
    {
        public JndiStringRefAddr()
        {
        }
    }
}
