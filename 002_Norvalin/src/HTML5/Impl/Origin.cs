using System;

namespace Norvalin.HTML5.Impl
{
    /// <summary>
    /// The scheme, host and port that a message came from.
    /// </summary>
    internal class Origin
    {
        private String _origin;

        public Origin(String url)
        {
            Uri uri = new Uri(url);
            _origin = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
        }

        /// <summary>
        /// A desktop program is loaded from no page, so it has no source origin.
        /// </summary>
        public static Origin GetSourceOrigin()
        {
            return null;
        }

        public override String ToString()
        {
            return _origin;
        }
    }
}
