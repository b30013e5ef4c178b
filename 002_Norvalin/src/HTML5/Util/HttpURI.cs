/*
 * Narrows GenericURI to http and https by overriding IsValidScheme, and can rebuild a WSURI
 * location as an HttpURI under a given scheme.
 */
using System;

namespace Norvalin.HTML5.Util
{
    internal class HttpURI : GenericURI<HttpURI>
    {
        protected override bool IsValidScheme(String scheme)
        {
            // The comparison is case-sensitive, so only lower-case scheme strings pass.
            return "http".Equals(scheme) || "https".Equals(scheme);
        }

        public HttpURI(String location) : this(new System.Uri(location))
        {
        }

        private HttpURI(System.Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Wraps the given Uri in a new HttpURI, so the result keeps this subtype.
        /// </summary>
        protected override HttpURI Duplicate(System.Uri uri)
        {
            return new HttpURI(uri);
        }

        // -----------------------------------------------------

        public bool IsSecure
        {
            // System.Uri reports the scheme in lower case, so this matches however the location
            // was cased.
            get { return "https".Equals(_uri.Scheme); }
        }

        // -----------------------------------------------------

        public static HttpURI ReplaceScheme(WSURI location, String scheme)
        {
            return ReplaceScheme(location.URI, scheme);
        }

        private static HttpURI ReplaceScheme(System.Uri uri, String scheme)
        {
            System.Uri target = new System.Uri(scheme + "://" + uri.Host + ":" + uri.Port + uri.AbsolutePath + uri.Query);
            return new HttpURI(target);
        }
    } // class HttpURI
} // namespace Norvalin.HTML5.Util
