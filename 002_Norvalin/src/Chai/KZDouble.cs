/*
 * Converts doubles and floats to and from their IEEE 754 bit patterns through BitConverter, so
 * each round trip is exact.
 */
using System;

namespace Norvalin.Chai
{
    public static class KZDouble
    {
        public static double LongBitsToDouble(long bits)
        {
            // For example, the bits 0x3FF0000000000000 give 1.0, and DoubleToLongBits(1.0) gives
            // them back.
            return BitConverter.Int64BitsToDouble(bits);
        }

        public static long DoubleToLongBits(double value)
        {
            return BitConverter.DoubleToInt64Bits(value);
        }
    }

    public static class KZFloat
    {
        public static float IntBitsToFloat(int bits)
        {
            return BitConverter.Int32BitsToSingle(bits);
        }

        public static int FloatToIntBits(float value)
        {
            return BitConverter.SingleToInt32Bits(value);
        }
    }
}
