/*
 * Holds a text message's body as a string and sends it over the wire as UTF-8 bytes.
 * CreateGenericMessage and Clone both carry the acknowledgement listener into the new message, and
 * Clone also copies the text.
 */
using System.Text;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// A text message; its body goes over the wire as UTF-8.
    /// </summary>
    internal class GenericTextMessageImpl : GenericMessageImpl, IGenericTextMessage
    {
        private string _text;

        internal GenericTextMessageImpl(IGenericAcknowledgementListener acknowledgementListener)
            : base(acknowledgementListener)
        {
            // Only this constructor sets _writable, so a message built empty accepts Text. The
            // text constructor, which ToMessage uses for received frames, leaves the flag as the
            // base sets it.
            _writable = true;
        }

        internal GenericTextMessageImpl(string text, IGenericAcknowledgementListener acknowledgementListener)
            : base(acknowledgementListener)
        {
            _text = text;
        }

        public string Text
        {
            get { return _text; }
            set
            {
                CheckWritable();
                _text = value;
            }
        }

        public override void ClearBody()
        {
            base.ClearBody();
            _text = null;
        }

        public override byte[] BodyAsBytes
        {
            // A null text yields an empty array rather than null, so a SEND built from a cleared
            // message still gets a body.
            get { return _text == null ? new byte[0] : Encoding.UTF8.GetBytes(_text); }
        }

        internal override GenericBaseMessageImpl CreateGenericMessage()
        {
            return new GenericTextMessageImpl(_acknowledgementListener);
        }

        public override IGenericBaseMessage Clone()
        {
            GenericTextMessageImpl clone = (GenericTextMessageImpl)base.Clone();
            // Strings are immutable, so sharing the reference gives the clone an independent text.
            clone._text = _text;
            return clone;
        }
    }
}
