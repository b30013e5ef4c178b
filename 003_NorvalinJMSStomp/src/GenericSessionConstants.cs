/*
 * Holds one internal integer acknowledge-mode constant for use within the namespace.
 */
using System;



using Norvalin.Chai;
using Norvalin.JMS.Util;
using Norvalin.HTML5;
namespace Norvalin.JMS.Stomp
{
    internal class GenericSessionConstants
    {
        internal const int CLIENT_INDIVIDUAL_ACKNOWLEDGE = 10;
    }
}
