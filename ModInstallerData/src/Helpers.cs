/*
 * Static byte and string utilities: unpacking a count-prefixed array of fixed-size records,
 * mapping file names to 64-bit hashes, hex conversions, byte pattern search and replace, and
 * random 40-character identifiers. FindBytes and BytesIndexOf return the first match. SearchBytes
 * starts at a given index, and SearchBytesMultiple collects non-overlapping matches by calling
 * SearchBytes repeatedly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using Gibbed.Dunia2.FileFormats;
using System.IO.Compression;
using Gibbed.Dunia2.FileFormats.SnowWorldDatabase;

namespace ModInstallerData
{
    class Helpers
    {
        /// <summary>
        /// Reads a 32-bit record count from the first four bytes, then copies that many records of
        /// size bytes each. For count 3 and size 8, bytes 4 to 27 become three 8-byte arrays. If
        /// the buffer is shorter than the count implies, BlockCopy throws.
        /// </summary>
        public static List<byte[]> UnpackArray(byte[] buffer, int size)
        {
            int inputCount = BitConverter.ToInt32(buffer, 0);
            int ptr = sizeof(int);
            List<byte[]> items = new List<byte[]>(); ;

            for (int i = 0; i < inputCount; i++)
            {
                byte[] tempBuf = new byte[size];
                Buffer.BlockCopy(buffer, ptr, tempBuf, 0, size);
                items.Add(tempBuf);
                ptr += size;
            }

            return items;
        }

        public static ulong FileNameToHash(string fileName)
        {
            // Names containing __unknown carry their hash as hex in the file name. Up to 16
            // characters of the name, without directory or extension, are parsed as a 64-bit hex
            // value. Any other name is hashed with CRC64.
            if (fileName.Contains("__unknown"))
            {
                string temp = Path.GetFileNameWithoutExtension(fileName);

                if (temp.Length > 16)
                {
                    temp = temp.Substring(0, 16);
                }

                return ulong.Parse(temp, NumberStyles.AllowHexSpecifier);
            }
            else
            {
                return CRC64.Hash(fileName);
            }
        }

        /// <summary>
        /// Each level adds two spaces and a dot, so a count of 2 gives "  .  ." and 0 gives an
        /// empty string.
        /// </summary>
        public static string PadString(int count)
        {
            string padding = "";

            for (int i = 0; i < count; i++)
            {
                padding += "  .";
            }

            return padding;
        }

        /// <summary>
        /// Decodes each pair of hex digits to a byte and reads the bytes as UTF-8. With an odd
        /// length the last digit is ignored, because the byte count rounds down.
        /// </summary>
        public static string FromHexString(string hexString)
        {
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static string ReverseHexString(string hexString)
        {
            // The hex text is parsed as a 32-bit integer and its bytes are written back in machine
            // order, so on a little-endian machine "12345678" becomes "78563412".
            byte[] bytes = BitConverter.GetBytes(Convert.ToInt32(hexString, 16));
            string s = "";
            foreach (byte b in bytes)
                s += b.ToString("X2");
            return s;
        }

        public static float FloatFromHexString(string s)
        {
            // Reinterprets the 32 bits as a float without numeric conversion, so "3F800000" yields
            // 1.0.
            byte[] bytes = BitConverter.GetBytes(Convert.ToInt32(s, 16));
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// matchIndex counts the bytes of find matched so far, and the result is the first index
        /// where all of find matches, or -1. For src AAB and find AB, the mismatch at index 1 steps
        /// i back, so the scan retries from index 1 and returns 1.
        /// </summary>
        public static int FindBytes(byte[] src, byte[] find)
        {
            int index = -1;
            int matchIndex = 0;
            // handle the complete source array
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == find[matchIndex])
                {
                    if (matchIndex == (find.Length - 1))
                    {
                        index = i - matchIndex;
                        break;
                    }
                    matchIndex++;
                }
                else if(matchIndex > 0)
                {
                    // Start again one byte after the failed candidate, so overlapping
                    // candidates are not skipped.
                    i -= matchIndex;
                    matchIndex = 0;
                }
                else
                {
                    matchIndex = 0;
                }

            }
            return index;
        }

        /// <summary>
        /// Only the first occurrence is replaced. When none is found, the same src array is
        /// returned, not a copy. For a 10-byte src with a 3-byte match at index 4 and a 5-byte
        /// repl, dst has 12 bytes: src 0 to 3, repl at 4 to 8, then src 7 to 9 at 9 to 11.
        /// </summary>
        public static byte[] ReplaceBytes(byte[] src, byte[] search, byte[] repl)
        {
            byte[] dst = src;
            int index = FindBytes(src, search);
            if (index >= 0)
            {
                dst = new byte[src.Length - search.Length + repl.Length];
                // before found array
                Buffer.BlockCopy(src, 0, dst, 0, index);
                // repl copy
                Buffer.BlockCopy(repl, 0, dst, index, repl.Length);
                // rest of src array
                Buffer.BlockCopy(
                    src,
                    index + search.Length,
                    dst,
                    index + repl.Length,
                    src.Length - (index + search.Length));
            }
            return dst;
        }

        // Search bytes in parent array
        public static int SearchBytes(byte[] haystack, byte[] needle, int start_index)
        {
            int len = needle.Length;
            // limit is the last start at which the whole needle still fits, so haystack[i + k]
            // stays in bounds. A needle longer than the haystack gives a negative limit and a
            // result of -1.
            int limit = haystack.Length - len;
            for (int i = start_index; i <= limit; i++)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                if (k == len) return i;
            }
            return -1;
        }

        public static int[] SearchBytesMultiple(byte[] haystack, byte[] needle)
        {
            int lastInstance = 0;
            List<int> results = new List<int>();
            while (true)
            {
                lastInstance = SearchBytes(haystack, needle, lastInstance);

                if (lastInstance != -1)
                {
                    results.Add(lastInstance);
                    // Resuming past the needle keeps matches from overlapping, so needle AA in
                    // AAAA yields 0 and 2.
                    lastInstance += needle.Length;
                }
                else
                {
                    break;
                }
            }

            return results.ToArray();
        }

        public static string RandomString()
        {
            var random = new Random();
            int length = 40;

            return new string(Enumerable.Repeat("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Draws again until the result is not already in strings, and each retry recurses. The
        /// result is added to strings, so the next call does not draw it again.
        /// </summary>
        public static string RandomString(ICollection<string> strings)
        {
            var random = new Random();
            int length = 40;

            string randomString = new string(Enumerable.Repeat("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());

            // Is it already used

            if (strings.Contains(randomString))
            {
                return RandomString(strings);
            }

            strings.Add(randomString);
            return randomString;
        }

        /// <summary>
        /// Integer division truncates, so 2047 bytes gives "1" and anything under 1024 gives "0".
        /// </summary>
        public static string ShowSizekB(long size)
        {
            int kSize = (int)(size / 1024);

            return kSize.ToString();
        }

        /// <summary>
        /// Searches at the byte level for a given pattern within a byte array.
        /// </summary>
        public static int BytesIndexOf(byte[] arrayToSearchThrough, byte[] patternToFind)
        {
            // Tries every start position in turn and returns the first full match, or -1. An empty
            // pattern matches at 0.
            if (patternToFind.Length > arrayToSearchThrough.Length)
                return -1;
            for (int i = 0; i <= arrayToSearchThrough.Length - patternToFind.Length; i++)
            {
                bool found = true;
                for (int j = 0; j < patternToFind.Length; j++)
                {
                    if (arrayToSearchThrough[i + j] != patternToFind[j])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
