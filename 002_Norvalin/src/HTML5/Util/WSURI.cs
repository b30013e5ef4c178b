using System;

namespace Norvalin.HTML5.Util
{
    internal class WSURI : GenericURI<WSURI>
    {
        public WSURI(Uri uri) : base(uri)
        {
        }

        protected override bool IsValidScheme(String scheme)
        {
            return "ws".Equals(scheme) || "wss".Equals(scheme);
        }

        protected override WSURI Duplicate(Uri uri)
        {
            return new WSURI(uri);
        }

        public static WSURI ReplaceScheme(Uri uri, String scheme)
        {
            return new WSURI(new Uri(scheme + "://" + uri.Host + ":" + uri.Port + uri.AbsolutePath + uri.Query));
        }
    }
}
