/*
 * Converts between strings and bytes with one shared UTF-8 encoder taken from KZCharset.UTF8, and
 * tests whether a regular expression matches anywhere in a string.
 */
using System;
using System.Text.RegularExpressions;
using Encoding = System.Text.Encoding;

namespace Norvalin.Chai
{
    public class StringUtil
    {
        /// <summary>
        /// The cast makes the class fail on first use if KZCharset.UTF8.Encoding is not a
        /// UTF8Encoding.
        /// </summary>
        private static System.Text.UTF8Encoding UTF8 = (System.Text.UTF8Encoding) KZCharset.UTF8.Encoding;

        public static String FromBytes(byte[] bytes)
        {
            return UTF8.GetString(bytes, 0, bytes.Length);
        }


        public static String FromBytes(byte[] bytes, int offset, int len)
        {
            return UTF8.GetString(bytes, offset, len);
        }

        public static byte[] ToBytes(String s)
        {
            return UTF8.GetBytes(s);
        }

        public static byte[] ToUTF8Bytes(String s)
        {
            return ToBytes(s);
        }

        /// <summary>
        /// Match searches anywhere in s, so pattern "b" against "abc" gives true; a new Regex is
        /// built on every call.
        /// </summary>
        public static bool Matches(String s, String pattern)
        {
            Regex r = new Regex(pattern);
            Match m = r.Match(s);
            return m.Success;
        }
    }
}
