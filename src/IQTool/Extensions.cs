using System;
using System.Collections;
using System.Collections.Generic;

namespace IQTool
{
    /// <summary>
    /// Extension methods used by IOLData, IOLDataControl and the upgrade code.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Splits a string into pieces of n characters; the last piece may be shorter.
        /// </summary>
        public static string[] SplitToChunks(this string str, int n)
        {
            string[] chunks = new string[(str.Length + n - 1) / n];
            for (int i = 0; i < chunks.Length; i++)
                chunks[i] = str.Substring(i * n, Math.Min(n, str.Length - i * n));
            return chunks;
        }

        /// <summary>
        /// Packs the bits back into bytes, bit 0 of each byte first, as new BitArray(byte[]) reads them.
        /// </summary>
        public static List<byte> ToByteArray(this BitArray bits)
        {
            byte[] bytes = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(bytes, 0);
            return new List<byte>(bytes);
        }
    }
}
