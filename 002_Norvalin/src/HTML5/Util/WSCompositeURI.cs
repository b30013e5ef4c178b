/*
 * Parses a location whose scheme is ws, wss, wse or wse+ssl and maps it to the plain ws or wss
 * scheme. Scheme is read from the URI text and cached. The static table drives validation, the
 * security check and the ws/wss conversion.
 */
using System;
using System.Collections.Generic;

namespace Norvalin.HTML5.Util
{
    class WSCompositeURI : GenericURI<WSCompositeURI>
    {
        /// <summary>
        /// The key is an accepted scheme and the value its ws/wss equivalent; wse+ssl, for example,
        /// maps to wss.
        /// </summary>
        private static Dictionary<String, String> _wsEquivalent = CreateWsEquivalents();
        private String _scheme;

        private static Dictionary<String, String> CreateWsEquivalents()
        {
            Dictionary<String, String> wsEquivalent = new Dictionary<string,string>();

            wsEquivalent["ws"] = "ws";
            wsEquivalent["wss"] = "wss";
            wsEquivalent["wse"] = "ws";
            wsEquivalent["wse+ssl"] = "wss";

            return wsEquivalent;
        }

        protected override bool IsValidScheme(String scheme)
        {
            return _wsEquivalent.ContainsKey(scheme);
        }

        public WSCompositeURI(String location)
            : base(location)
        {
        }


        public WSCompositeURI(Uri uri)
            : base(uri)
        {
        }


        protected override WSCompositeURI Duplicate(Uri uri)
        {
            return new WSCompositeURI(uri);
        }

        /// <summary>
        /// True when the scheme maps to wss, which holds for both wss and wse+ssl.
        /// </summary>
        public bool IsSecure
        {
            get
            {
                String scheme = this.Scheme;
                return "wss".Equals(_wsEquivalent[scheme]);
            }
        }

        /// <summary>
        /// Asks WSURI to rebuild the URI with the mapped scheme; a wse location, for example,
        /// yields ws.
        /// </summary>
        public WSURI WSEquivalent
        {
            get
            {
                String scheme = _wsEquivalent[this.Scheme];
                return WSURI.ReplaceScheme(_uri, scheme);
            }
        }

        public override string Scheme
        {
            get
            {
                if (_scheme == null)
                {
                    string s = _uri.ToString();
                    int index = s.IndexOf("://");
                    // index cannot be 0 as scheme javascript is not supported
                    if (index != -1)
                    {
                        _scheme = s.Substring(0, index);
                    }
                    else
                    {

                        _scheme = _uri.ToString();
                    }
                }
                return _scheme;
            }
        }
    }
}
