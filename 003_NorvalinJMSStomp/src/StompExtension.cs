/*
 * Represents Norvalin protocol extensions named "x-norvalin-<kind>" and parses the comma-separated
 * extensions header that a peer sends. Each EKind has one shared instance whose wire name is built
 * from the enum name, and GetAllExtensionsHeader offers all five in a fixed order.
 * ParseExtensionsHeader splits the header and passes each entry to ParseExtension. For a bare
 * name, ParseExtension returns the shared instance; when ';' parameters follow, it returns a new
 * instance whose map is filled by the recursive ParseParameters. Equality and hashing use only the
 * kind, so parameterised and plain instances of one kind compare equal.
 */
using System;
using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Enum and fixed instances
    /// </summary>
    internal class StompExtension
    {
        /// <summary>
        /// Member names turn into wire names: TYPED_PROPERTIES becomes
        /// "x-norvalin-typed-properties".
        /// </summary>
        internal enum EKind
        {
            SELECTORS,
            TEMPDEST,
            DURABLE,
            MAP_MESSAGE,
            TYPED_PROPERTIES
        }

        private static readonly string NORVALIN_EXTENSION_PREFIX = "x-norvalin-";

        public static readonly StompExtension DURABLE = new StompExtension(EKind.DURABLE);
        public static readonly StompExtension SELECTORS = new StompExtension(EKind.SELECTORS);
        public static readonly StompExtension TEMPDEST = new StompExtension(EKind.TEMPDEST);
        internal static readonly StompExtension MAP_MESSAGE = new StompExtension(EKind.MAP_MESSAGE);
        public static readonly StompExtension TYPED_PROPERTIES = new StompExtension(EKind.TYPED_PROPERTIES);

        /// <summary>
        /// Comma-joined names in the order durable, selectors, tempdest, map-message,
        /// typed-properties. This must be declared after the instances, because static initializers
        /// run in textual order.
        /// </summary>
        private static readonly String ALL_EXTENSIONS_HEADER = DURABLE.ExtensionName + "," +
                                                       SELECTORS.ExtensionName + "," +
                                                       TEMPDEST.ExtensionName + "," +
                                                       MAP_MESSAGE.ExtensionName + "," +
                                                       TYPED_PROPERTIES.ExtensionName;

        private static readonly char QUOTE = '\"';

        /// <summary>
        /// Wire name derived once in the constructor; _parameters stays null for the shared
        /// instances.
        /// </summary>
        private string _value;
        private EKind _kind;
        private IKZMap<string, string> _parameters = null;

        private StompExtension(EKind kind)
        {
            _kind = kind;
            // ParseExtension reverses this mapping by turning '-' back into '_', so the two must
            // change together.
            _value = NORVALIN_EXTENSION_PREFIX + kind.ToString().ToLowerInvariant().Replace("_", "-");
        }

        private StompExtension(EKind kind, IKZMap<string, string> parameters)
            :
        this(kind)
        {
            _parameters = parameters;
        }


        /// <summary>
        /// Compares only the kind and ignores parameters, so a parameterised DURABLE equals
        /// DURABLE; GetHashCode follows the same rule.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is StompExtension))
            {
                return false;
            }
            StompExtension oExtension = (StompExtension)obj;
            return _kind == oExtension._kind;
        }

        public override int GetHashCode()
        {
            return _kind.GetHashCode();
        }

        public static string GetAllExtensionsHeader()
        {
            return ALL_EXTENSIONS_HEADER;
        }

        public string ExtensionName
        {
            get { return _value; }
        }

        public EKind Kind
        {
            get { return _kind; }
        }

        public String GetParameter(String name)
        {
            // Gives null when the instance has no parameter map; otherwise the result comes from
            // the map's own lookup.
            return _parameters == null ? null : _parameters.Get(name);
        }

        public static KZHashSet<StompExtension> ParseExtensionsHeader(String extensionsHeader)
        {
            // A null header gives an empty set. The header is split on ',' with no trimming, so in
            // "x-norvalin-durable, x-norvalin-tempdest" the second entry fails the prefix check
            // because of its leading space. An empty header also throws, because "" lacks the
            // prefix.
            KZHashSet<StompExtension> enabledExtensions = new KZHashSet<StompExtension>();
            if (extensionsHeader != null)
            {
                String[] enabledExtensionStrings = extensionsHeader.Split(',');
                foreach (String enabledExtension in enabledExtensionStrings)
                {
                    enabledExtensions.Add(ParseExtension(enabledExtension));
                }
            }

            return enabledExtensions;
        }

        internal static StompExtension ParseExtension(string extension)
        {
            // An entry without the prefix throws IllegalStateException with the entry as its
            // message.
            if (!extension.StartsWith(NORVALIN_EXTENSION_PREFIX))
            {
                throw new IllegalStateException(extension);
            }
            
            // Text after the first ';' is the parameter list; "x-norvalin-durable;a=1" gives key
            // "x-norvalin-durable" and parameters "a=1".
            var idxSemiColon = extension.IndexOf(";");

            String[] keyValue;
            if (idxSemiColon == -1)
            {
                keyValue = new String[] {extension};
            }
            else
            {
                keyValue = new String[] {extension.Substring(0, idxSemiColon), extension.Substring(idxSemiColon+1)};
            }
            
            String key = keyValue[0];
            String name = key.Substring(NORVALIN_EXTENSION_PREFIX.Length).Replace("-", "_");
            // Names must arrive lower case; "x-norvalin-Durable" throws even though Enum.Parse
            // below ignores case.
            if (!name.ToLowerInvariant().Equals(name))
            {
                throw new IllegalStateException(key);
            }
            
            // Upper-cases the name, so "map_message" becomes MAP_MESSAGE; a name that matches no
            // EKind makes Enum.Parse throw ArgumentException.
            EKind kind = (EKind) Enum.Parse(typeof(EKind), name .ToUpperInvariant(), true);
            
            StompExtension result = null;
            // Without parameters the shared instance is returned, so such results are also the
            // same reference as the static fields.
            if (keyValue.Length == 1)
            {
                switch (kind)
                {
                    case EKind.DURABLE:
                        result = DURABLE;
                        break;
                    case EKind.SELECTORS:
                        result = SELECTORS;
                        break;
                    case EKind.TEMPDEST:
                        result = TEMPDEST;
                        break;
                    case EKind.MAP_MESSAGE:
                        result = StompExtension.MAP_MESSAGE;
                        break;
                    case EKind.TYPED_PROPERTIES:
                        result = TYPED_PROPERTIES;
                        break;
                    default:
                        throw new IllegalStateException(extension);
                }
            }
            else
            {
                // With parameters a new instance is built. "x-norvalin-durable;" takes this path
                // too and gets an empty map, because an empty parameter segment stores nothing.
                IKZMap<string, string> parameters = new KZHashMap<string, string>();
                ParseParameters(keyValue[1], parameters);
                result = new StompExtension(kind, parameters);
            }

            return result;
        }


        /// <summary>
        /// Parses one name=value pair from the front of p, stores it, then recurses on the text
        /// after the separating ';'. Trace for a="x;y";b=2: the quoted value x;y is taken whole,
        /// including its ';', and the call then recurses on "b=2", which stores b=2.
        /// </summary>
        private static void ParseParameters(String p, IKZMap<string, string> parameters)
        {
            var idxEquals = p.IndexOf("=");

            String[] keyValue;
            if (idxEquals == -1)
            {
                keyValue = new String[] {p};
            }
            else
            {
                keyValue = new String[] { p.Substring(0, idxEquals), p.Substring(idxEquals+1)};
            }

            // A segment with no '=' stores nothing and ends the parse.
            var key = keyValue[0];
            String value = null;
                    
            int idxValueStart = 0;
            int idxValueEnd = 0;
            // stomp value quoting
            if (keyValue.Length > 1)
            {
                String stompValue = keyValue[1];
                // An empty value after '=' gives the empty string.
                if (stompValue.Length > 0 && stompValue[0] == QUOTE)
                {
                    idxValueStart = 1;
                    // A quoted value runs to the next quote, and an unterminated one throws
                    // ArgumentException. Afterwards idxValueEnd is moved one past the closing
                    // quote, onto the ';' expected before the next pair.
                    idxValueEnd = stompValue.IndexOf(QUOTE, 1);
                    if (idxValueEnd == -1)
                    {
                        throw new ArgumentException(p);
                    }
                    value = stompValue.Substring(idxValueStart, idxValueEnd - idxValueStart);
                    idxValueEnd++;
                }
                else
                {
                    // An unquoted value ends at the next ';' or at the end of the text, so "1;b=2"
                    // gives "1".
                    idxValueEnd = stompValue.IndexOf(';');
                    idxValueEnd = (idxValueEnd == -1) ? stompValue.Length : idxValueEnd;
                    value = stompValue.Substring(idxValueStart, idxValueEnd);
                }

                parameters.Put(key, value);
                // Recurses only when text remains after the separator, so a trailing ';' as in
                // "a=1;" ends the parse.
                if (idxValueEnd < (stompValue.Length - 1))
                {
                    ParseParameters(stompValue.Substring(idxValueEnd + 1), parameters);
                }
            }
        }
    }
}
