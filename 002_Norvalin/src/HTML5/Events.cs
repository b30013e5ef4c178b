/*
 * Declares the signatures of the open, close, text-message and binary-message events, with their
 * argument types. Each message argument exposes only its payload through Data.
 */
using System;
using Norvalin.HTML5.Impl;

namespace Norvalin.HTML5
{
    public delegate void OpenEventHandler(object sender, OpenEventArgs e);
    public delegate void CloseEventHandler(object sender, CloseEventArgs e);
    public delegate void MessageEventHandler(object sender, MessageEventArgs e);
    public delegate void ByteMessageEventHandler(object sender, ByteMessageEventArgs e);

    public class OpenEventArgs : EventArgs
    {
    }

    public class CloseEventArgs : EventArgs
    {
    }

    public class MessageEventArgs : EventArgs
    {
        private string _data;

        internal MessageEventArgs(string data, Origin origin, string lastEventId)
        {
            _data = data;
        }

        public string Data
        {
            get { return _data; }
        }
    }

    public class ByteMessageEventArgs : EventArgs
    {
        private ByteBuffer _data;

        internal ByteMessageEventArgs(ByteBuffer data, Origin origin, string lastEventId)
        {
            // Keeps the buffer it was given, without a copy, so a reader that moves Data's
            // Position changes it for every other handler of the same event.
            _data = data;
        }

        public ByteBuffer Data
        {
            get { return _data; }
        }
    }
}
