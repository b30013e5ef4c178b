using System;

#if ADOBE
using Norvalin.Adobe.Security;
using Norvalin.Core;
using Norvalin.Core.Configuration;
using Norvalin.Core.Http;
using Norvalin.Core.Service;
using Norvalin.Core.Util;
using Norvalin.Core.Util.Buffer;
#else
using Norvalin.Gateway.Management.System;
using Norvalin.Net.Configuration;
using Norvalin.Net.Http;
using Norvalin.Net.Service;
using Norvalin.Net.Util;
using Norvalin.Net.Util.Buffer;
using Norvalin.Net.Ws;
using Norvalin.Security.Encoding;
using Norvalin.Common.Util;
using Norvalin.Management.Directory;
#endif

using Int8Array = System.Byte;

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
