/*
 * Copies a slice of an sbyte array into a new array of exactly length elements, leaving the tail
 * zero when the source runs short.
 */
using Norvalin.Chai;
using System;

namespace Norvalin.JMS.Stomp
{
    internal class ArrayUtils
    {
        public static sbyte[] CopyOfRange(sbyte[] original, int offset, int length)
        {
            System.Diagnostics.Debug.Assert(length > 0);
            System.Diagnostics.Debug.Assert(offset >= 0 && offset < original.Length);
            sbyte[] b = new sbyte[length];
            // For a source of 5, offset 3 and length 4, only 2 elements are copied and the last 2
            // stay zero.
            KZSystem.Arraycopy(original, offset, b, 0, Math.Min(original.Length - offset, length));
            return b;
        }
    }
}
