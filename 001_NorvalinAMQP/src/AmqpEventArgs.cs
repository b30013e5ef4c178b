using System;
using System.Collections.Generic;
using Norvalin.HTML5;

namespace Norvalin.AMQP
{
    public delegate void AmqpEventHandler(object sender, AmqpEventArgs e);

    /// <summary>
    /// What an event tells its subscribers: the method's name and arguments (by parameter name),
    /// and for a message its body and content properties. An error or close built from text has
    /// only a type and a message.
    /// </summary>
    public class AmqpEventArgs : EventArgs
    {
        private string _type;
        private string _message;
        private Dictionary<string, object> _arguments = new Dictionary<string, object>();
        private ByteBuffer _body;
        private Dictionary<string, object> _properties;

        internal AmqpEventArgs(AmqpFrame frame) : this(frame, null)
        {
        }

        internal AmqpEventArgs(AmqpFrame frame, Dictionary<string, object> properties)
        {
            _type = frame.methodName;
            if (frame.args != null)
            {
                foreach (Arg arg in frame.args)
                {
                    _arguments[arg.name] = arg.value;
                }
            }
            object replyText;
            if (_arguments.TryGetValue("replyText", out replyText))
            {
                _message = (string)replyText;
            }
            _body = frame.body;
            _properties = properties ?? frame.contentProperties;
        }

        public AmqpEventArgs(string type, string message)
        {
            _type = type;
            _message = message;
        }

        /// <summary>
        /// The method name (such as "declareOkQueue" or "deliverBasic"), or "error" / "close".
        /// </summary>
        public string Type
        {
            get { return _type; }
        }

        public string Message
        {
            get { return _message; }
        }

        public Dictionary<string, object> Arguments
        {
            get { return _arguments; }
        }

        public ByteBuffer Body
        {
            get { return _body; }
        }

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }
    }

    /// <summary>
    /// An AMQP field table, written in the order the entries were added.
    /// </summary>
    public class AmqpArguments
    {
        internal List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public void AddLongString(string key, string value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }
    }

    /// <summary>
    /// Content properties of a message, keyed by the basic property names (contentType,
    /// contentEncoding, headers, deliveryMode, priority, correlationId, replyTo, expiration,
    /// messageId, timestamp, type, userId, appId).
    /// </summary>
    public class AmqpProperties
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }
    }
}
