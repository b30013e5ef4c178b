/*
 * Wraps a Uri and rejects, at construction, any scheme the subclass's IsValidScheme refuses. The
 * string constructor parses through Uri first, so malformed text fails there before the scheme
 * check.
 */
using System;

namespace Norvalin.HTML5.Util
{
    internal abstract class GenericURI<T>
    {
        protected Uri _uri;

        protected GenericURI(String location) : this(new Uri(location))
        {
        }

        protected GenericURI(Uri uri)
        {
            _uri = uri;
            // IsValidScheme runs from the base constructor, before a subclass constructor body, so
            // it must not depend on subclass fields.
            if (!IsValidScheme(Scheme))
            {
                throw new ArgumentException("Invalid scheme: " + Scheme);
            }
        }

        protected abstract bool IsValidScheme(String scheme);

        protected abstract T Duplicate(Uri uri);

        public virtual String Scheme
        {
            get { return _uri.Scheme; }
        }

        public Uri URI
        {
            get { return _uri; }
        }

        public override String ToString()
        {
            return _uri.OriginalString;
        }
    }
}
