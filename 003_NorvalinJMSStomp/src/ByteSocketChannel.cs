/*
 * Adapts a ByteSocket to the generic channel interface. Connect opens the socket at the stored
 * location and Send pushes buffers through it. The socket's open, message and close events are
 * forwarded to the single listener set through Listener.
 */
using Norvalin.HTML5;
using System;
using System.IO;

namespace Norvalin.JMS.Stomp
{
    internal class ByteSocketChannel : IGenericChannel
    {
        private ByteSocket _byteSocket;
        private Uri _location;
        private String _protocol;

        private IGenericChannelListener _listener;

        public ByteSocketChannel(Uri location) : this(location, null)
        {

        }

        public ByteSocketChannel(Uri location, String protocol)
        {
            this._byteSocket = new ByteSocket();
            this._location = location;
            this._protocol = protocol;
            // All three handlers call _listener without a null check, so Listener must be set
            // before Connect, or the first event throws a NullReferenceException.
            _byteSocket.OpenEvent += delegate(Object obj, OpenEventArgs args)
            {
                _listener.OnOpen();
            };

            _byteSocket.MessageEvent += delegate(Object obj, ByteMessageEventArgs args)
            {
                _listener.OnMessage(args.Data);
            };

            _byteSocket.CloseEvent += delegate(Object obj, CloseEventArgs args)
            {
                _listener.OnClose();
            };
        }

        public void Connect()
        {
            // A null protocol means no subprotocol is requested; the one-argument constructor
            // passes null here.
            if (_protocol == null)
            {
                _byteSocket.Connect(_location.AbsoluteUri);
            }
            else
            {
                _byteSocket.Connect(_location.AbsoluteUri, _protocol);
            }
        }

        public void Close()
        {
            // Skips Close when ReadyState is already CLOSED, so calling Close twice does not call the
            // socket's Close again.
            if (_byteSocket.ReadyState != ByteSocket.CLOSED)
            {
                _byteSocket.Close();
            }
        }

        public void Send(ByteBuffer buf)
        {
            bool success = false;

            // Every failure surfaces as an IOException. An InvalidOperationException is reported
            // as a closed connection, any other exception keeps its message, and a false return
            // from Send gets a plain "Send failed".
            try
            {
                if (_byteSocket.Send(buf))
                {
                    success = true;
                }
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Send failed: ByteSocket connection closed");
            }
            catch (Exception e)
            {
                throw new IOException("Send failed: " + e.Message);
            }

            if (!success)
            {
                throw new IOException("Send failed");
            }
        }

        public IGenericChannelListener Listener
        {
            set
            {
                this._listener = value;
            }
        }
    }
}
