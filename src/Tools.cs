using System;

namespace CH341A_Programmer
{
    public static class Tools
    {
        /// <summary>
        /// Upper-case hex with no separators. For example, EF 40 18 gives "EF4018".
        /// </summary>
        public static string ByteToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Bits count from 0 at the least significant bit.
        /// </summary>
        public static bool IsBitSet(this byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// Returns the new byte. For example, SetBit(1) on 0x50 gives 0x52.
        /// </summary>
        public static byte SetBit(this byte b, int pos)
        {
            return (byte)(b | (1 << pos));
        }

        public static byte ClearBit(this byte b, int pos)
        {
            return (byte)(b & ~(1 << pos));
        }
    }
}
