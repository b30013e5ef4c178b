/*
 * Holds a frame header's type, size and channel without any validation.
 */
namespace Norvalin.AMQP {
    class FrameHeader {
        internal ushort frameType;
        internal uint size;
        internal ushort channel;
    }
} 
