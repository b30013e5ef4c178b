/*
 * Plain field holder for one frame: header, channel, type, body buffer, method name, arguments and
 * content properties.
 */
using System.Collections.Generic;
using Norvalin.HTML5;

namespace Norvalin.AMQP {
    class AmqpFrame {
        internal FrameHeader Header;
        internal ushort channel;
        internal ushort type;
        internal ByteBuffer body;
        internal string methodName;
        internal Dictionary<string,object>contentProperties;
        internal Arg[] args;
    }
} 
