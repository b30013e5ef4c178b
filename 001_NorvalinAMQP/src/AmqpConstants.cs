/*
 * Holds AMQP frame type codes, the minimum frame size, the frame end marker and reply codes as
 * ushort constants; AmqpClient.Disconnect sends REPLY_SUCCESS as its close reply code.
 */
namespace Norvalin.AMQP
{
    class AmqpConstants
    {
        /// <summary>
        /// Frame type codes 1 through 4, plus 8 under a separate heartbeat name.
        /// </summary>
        public const ushort FRAME_METHOD         = 1;
        public const ushort FRAME_HEADER         = 2;
        public const ushort FRAME_BODY           = 3;
        public const ushort FRAME_HEARTBEAT      = 4;
        public const ushort FRAME_RABBITMQ_HEARTBEAT = 8;
        /// <summary>
        /// Minimum frame size of 4096 bytes.
        /// </summary>
        public const ushort FRAME_MIN_SIZE       = 4096;

        // FRAME_END (comes after frame body)
        public const ushort FRAME_END            = 206;
        // REPLY_SUCCESS
        public const ushort REPLY_SUCCESS        = 200;

        // SOFT ERRORS
        public const ushort CONTENT_TOO_LARGE    = 311;
        /// <summary>
        /// Soft codes run from 311 to 406; the hard codes below run from 501 to 541.
        /// </summary>
        public const ushort NO_CONSUMERS         = 313;
        public const ushort CONNECTION_FORCED    = 320;
        public const ushort INVALID_PATH         = 402;
        public const ushort ACCESS_REFUSED       = 403;
        public const ushort NOT_FOUND            = 404;
        public const ushort RESOURCE_LOCKED      = 405;
        public const ushort PRECONDITION_FAILED  = 406;

        // HARD ERRORS
        public const ushort FRAME_ERROR          = 501;
        public const ushort SYNTAX_ERROR         = 502;
        public const ushort COMMAND_INVALID      = 503;
        public const ushort CHANNEL_ERROR        = 504;
        public const ushort UNEXPECTED_FRAME     = 505;
        public const ushort RESOURCE_ERROR       = 506;
        public const ushort NOT_ALLOWED          = 530;
        public const ushort NOT_IMPLEMENTED      = 540;
        public const ushort INTERNAL_ERROR       = 541;
    }
}
