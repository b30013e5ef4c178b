using System;
using System.Linq;
namespace Norvalin.Chai
{
    /**
     * This class contains various methods for manipulating arrays. It is similar
     * to the "Arrays" class but being non final allows overriting.
     */
    public class ArrayUtil
    {
        /**
         * Clones the specified array, assigning the type of the original to the
         * type of the copy.
         * 
         * @param original
         *            the array to be cloned.
         * @return the cloned array.
         */
        public static sbyte[] Clone(sbyte[] original)
        {
            return CopyOfRange(original, 0, original.Length);
        }

        public static byte[] Clone(byte[] original)
        {
            return CopyOfRange(original, 0, original.Length);
        }

        /// <summary>
        /// The length argument sets the result size. If offset plus length runs past the source
        /// end, only the available elements are copied and the rest stay zero. Example: a 4-element
        /// source with offset 2 and length 5 gives 5 elements; 2 are copied and the last 3 are
        /// zero.
        /// </summary>
        public static sbyte[] CopyOfRange(sbyte[] original, int offset, int length)
        {
            sbyte[] dest = new sbyte[length];
            KZSystem.Arraycopy(original, offset, dest, 0, System.Math.Min(original.Length - offset, length));
            return dest;
        }

        public static byte[] CopyOfRange(byte[] original, int offset, int length)
        {
            byte[] dest = new byte[length];
            KZSystem.Arraycopy(original, offset, dest, 0, System.Math.Min(original.Length - offset, length));
            return dest;
        }

        /// <summary>
        /// Two null references count as equal, and null against non-null does not. Otherwise the
        /// arrays must match in length and in every element.
        /// </summary>
        public static bool AreArraysEqual(byte[] a, byte[] a2)
        {
            if (a == a2)
                return true;
            if (a == null || a2 == null)
                return false;

            int length = a.Length;
            if (a2.Length != length)
                return false;

            for (int i = 0; i < length; i++)
                if (a[i] != a2[i])
                    return false;

            return true;
        }

    }
}
