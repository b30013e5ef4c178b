/*
 * Wraps an Encoding behind a name lookup. The shared UTF8 instance writes no byte-order mark.
 */
using System.Text;

namespace Norvalin.Chai
{
    public class KZCharset
    {
        public static readonly KZCharset UTF8 = new KZCharset(new UTF8Encoding(false));

        private Encoding _encoding;

        private KZCharset(Encoding encoding)
        {
            _encoding = encoding;
        }

        public static KZCharset ForName(string name)
        {
            // Any casing of "UTF-8" returns the shared UTF8 instance. Every other name builds a
            // new wrapper, and Encoding.GetEncoding throws for names it does not know.
            return "UTF-8".Equals(name, System.StringComparison.OrdinalIgnoreCase) ? UTF8 : new KZCharset(Encoding.GetEncoding(name));
        }

        public Encoding Encoding
        {
            get { return _encoding; }
        }
    }
}
