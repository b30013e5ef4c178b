using System;
using System.IO;

using BitConverter = System.BitConverter;

namespace Norvalin.Chai
{
	/// <summary>Supports Java interop on .NET by re-mapping receiving calls to the System class.</summary>
	public class KZSystem
	{

		public static TextWriter Out { get { return _out; } }
		public static TextWriter Error { get { return _err; } }
		public static TextReader In { get { return _in; } }

		// Java System.In if there is a keyboard input
		private static TextReader _in = TextReader.Null;

		// Java System.Out
		private static TextWriter _out = new ConsoleTextWriter();

		// Java System.Err
		private static TextWriter _err = new ConsoleTextWriter();

		public static void Arraycopy(sbyte[] src, int srcOffset, sbyte[] dst, int dstOffset, int len)
		{
            // Array.Copy throws when either range falls outside its array.
            System.Array.Copy(src, srcOffset, dst, dstOffset, len);
		}

		public static void Arraycopy(byte[] src, int srcOffset, byte[] dst, int dstOffset, int len)
		{
            System.Array.Copy(src, srcOffset, dst, dstOffset, len);
		}

        /// <summary>
        /// The tick count of the Unix epoch in UTC, subtracted so that time counts from that point.
        /// </summary>
        private static readonly long T01011970 = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        /// Gives milliseconds since the Unix epoch at 10,000 ticks per millisecond. The division
        /// truncates, so 25,000 elapsed ticks give 2.
        /// </summary>
        public static long CurrentTimeMillis()
		{
            return (DateTime.UtcNow.Ticks - T01011970) / TimeSpan.TicksPerMillisecond;
		}
		/// <summary>
		/// A per-instance code that ignores any GetHashCode override; null gives 0.
		/// </summary>
		public static int IdentityHashCode(object o)
		{
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
		}
    }
}
