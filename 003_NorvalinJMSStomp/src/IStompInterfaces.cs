/*
 * Contracts for a STOMP client pipeline. A channel connects, reports whether it is connected, and
 * closes. A codec decodes incoming bytes and encodes frames into bytes; since Decode returns
 * nothing, its frames come back through IStompCodecListener.OnFrame. Filters and handlers take
 * frames, and a handler passes work on to the processor set through NextProcessor. Factories make
 * channels, and they make handlers from a username and password.
 */
using Norvalin.HTML5;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Also implements IStompHandlerListener, so a channel can itself be told when a frame is
    /// written.
    /// </summary>
    internal interface IStompChannel : IStompHandlerListener, IGenericChannelListener
    {
        void Connect();
        bool IsConnected();
        void Close();
        IStompChannelListener ChannelListener { set; }
        IExceptionListener ExceptionListener { set; }
        IGenericChannelFactory ChannelFactory { get; set; }
    }

    internal interface IStompChannelFactory
    {
        IStompChannel CreateChannel();
    }

    internal interface IStompChannelFilter
    {
        void ProcessFrame(StompFrame frame);

        void OnDropped();

        /// <summary>
        /// Write-only, like the other listener properties here: the wiring is set from outside and
        /// cannot be read back.
        /// </summary>
        IStompHandlerListener Listener { set; }
    }

    internal interface IStompChannelListener
    {
        void OnOpen();
        void OnClose();
        void OnDropped();
        void OnReconnect();
        void OnReconnectFailed();
        void OnGatewayConnected();
        void OnGatewayDisconnected();
        void OnAuthenticationFailed();
        void OnConnectionFailed(string errorMessage);
        void OnBrokerConnectionInterrupted();
        void OnBrokerConnectionRestored();
    }

    internal interface IStompCodec
    {
        void Decode(ByteBuffer buffer);
        ByteBuffer Encode(StompFrame frame);

        IStompCodecListener Listener { set; }
    }

    internal interface IStompCodecListener
    {
        void OnFrame(StompFrame frame);
    }

    internal interface IStompConnectionListener
    {
        void OnConnect(StompConnection connection);
        void OnStart(StompConnection connection);
        void OnStop(StompConnection connection);
        void OnClose(StompConnection connection);
    }

    internal interface IStompHandler
    {
        string Username { get; }
        string ClientID { get; }
        void ProcessOpen(bool reconnecting);
        void ProcessClose();
        void ProcessFrame(StompFrame frame);

        IStompHandlerListener Listener { set; }
        IGenericMessageProcessor NextProcessor { set; }
        IExceptionListener ExceptionListener { set; }
    }

    internal interface IStompHandlerFactory
    {
        IStompHandler CreateHandler(string username, string password);
    }

    internal interface IStompHandlerListener
    {
        void FrameWritten(StompFrame frame);
    }
}
