/*
 * Extension helpers for hex text and collections, plus a string comparer. The byte-to-hex
 * converter uses a 256-entry table built once, in which each entry packs the two upper-case hex
 * characters of a byte into one uint. The reverse direction parses two characters at a time.
 */
using Gibbed.Dunia2.FileFormats;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModInstallerData
{
    class NameLengthComparer : IComparer<string>
    {
        /// <summary>
        /// When a contains b and is longer, a sorts after b. Every other pair, including equal
        /// lengths or b containing a, falls back to the culture-sensitive CompareTo.
        /// </summary>
        public int Compare(string a, string b)
        {
            if (!a.Contains(b))
            {
                return a.CompareTo(b);
            }
            else
            {
                if( a.Length == b.Length)
                {
                    return a.CompareTo(b);
                }
                else
                {
                    return a.Length.CompareTo(b.Length);
                }
            }
        }
    }

    public static class StringExtensions
    {
        private static readonly uint[] _lookup32 = CreateLookup32();
        private static uint[] CreateLookup32()
        {
            uint[] result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                // The low 16 bits hold the first hex character and the high 16 bits the second, so
                // for 0xAB the entry is 'A' plus 'B' shifted left 16.
                result[i] = ((uint)s[0]) + ((uint)s[1] << 16);
            }
            return result;
        }

        /// <summary>
        /// Utility function to convert a byte array to a hex string using a lookup table.
        /// </summary>
        /// <see cref="https://stackoverflow.com/a/24343727"/>
        public static string ByteArrayToHexViaLookup32(this byte[] bytes)
        {
            var lookup32 = _lookup32;
            var result = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                var val = lookup32[bytes[i]];
                // The two characters are taken back out of the entry in that same order.
                result[2 * i] = (char)val;
                result[2 * i + 1] = (char)(val >> 16);
            }
            return new string(result);
        }

        /// <summary>
        /// Converts a string of hex characters into a byte array.
        /// </summary>
        /// <see cref="https://stackoverflow.com/a/17980048"/>
        public static byte[] StringToByteArray(this string hex)
        {
            // Each even index starts a two-digit pair. An odd-length string makes the last
            // Substring throw ArgumentOutOfRangeException.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        /// <summary>
        /// Converts a string of hex byte characters to uint.
        /// </summary>
        public static uint ToUInt(this string input)
        {
            // Accepts hex digits only, without a 0x prefix. Surrounding white space is allowed,
            // and values above FFFFFFFF throw OverflowException.
            return uint.Parse(input, NumberStyles.HexNumber);
        }
    }

    public static class CollectionHelper
    {
        /// <summary>
        /// Adds a dictionary range to a larger one
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dic,
                    IDictionary<TKey, TValue> dicToAdd)
        {
            // Add throws on a key already present in dic, and the entries added before that point
            // stay added.
            dicToAdd.ForEach(x => dic.Add(x.Key, x.Value));
        }
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
    public static class ConcurrentHelper
    {
        public static void AddRange<T>(this System.Collections.Concurrent.ConcurrentBag<T> @this, IEnumerable<T> toAdd)
        {
            foreach (var element in toAdd)
            {
                @this.Add(element);
            }
        }
    }
}
