// Stand-in for Gibbed.Dunia2's LZO (not served by any registry): an LZO1X block decompressor
// for the FC3/FC4 archives, written from the format's public description.
namespace Gibbed.Dunia2.FileFormats
{
    public static class LZO
    {
        /// <summary>Decompresses one LZO1X block. Returns 0 on success and sets dstLen to the
        /// number of bytes written; a negative value on malformed or overrunning input.</summary>
        public static int Decompress(byte[] src, int srcOff, int srcLen, byte[] dst, int dstOff, ref int dstLen)
        {
            int ip = srcOff, end = srcOff + srcLen, op = dstOff, opEnd = dst.Length;
            int state = 0;
            try
            {
                if (src[ip] > 17)
                {
                    int run = src[ip++] - 17;
                    CopyLiterals(src, ref ip, dst, ref op, run);
                    state = run < 4 ? run : 4;
                }

                while (ip < end)
                {
                    int inst = src[ip++];
                    int length, distance;
                    if (inst < 16)
                    {
                        if (state == 0)
                        {
                            length = inst == 0 ? 18 + ExtendedLength(src, ref ip) : inst + 3;
                            CopyLiterals(src, ref ip, dst, ref op, length);
                            state = 4;
                            continue;
                        }
                        if (state < 4)
                        {
                            length = 2;
                            distance = (src[ip++] << 2) + ((inst >> 2) & 3) + 1;
                        }
                        else
                        {
                            length = 3;
                            distance = (src[ip++] << 2) + ((inst >> 2) & 3) + 2049;
                        }
                    }
                    else if (inst < 32)
                    {
                        length = (inst & 7) == 0 ? 9 + ExtendedLength(src, ref ip) : (inst & 7) + 2;
                        int word = src[ip] | (src[ip + 1] << 8);
                        ip += 2;
                        distance = 16384 + ((inst & 8) << 11) + (word >> 2);
                        if (distance == 16384)
                        {
                            dstLen = op - dstOff;
                            return 0;
                        }
                        inst = word;
                    }
                    else if (inst < 64)
                    {
                        length = (inst & 31) == 0 ? 33 + ExtendedLength(src, ref ip) : (inst & 31) + 2;
                        int word = src[ip] | (src[ip + 1] << 8);
                        ip += 2;
                        distance = (word >> 2) + 1;
                        inst = word;
                    }
                    else if (inst < 128)
                    {
                        length = 3 + ((inst >> 5) & 1);
                        distance = (src[ip++] << 3) + ((inst >> 2) & 7) + 1;
                    }
                    else
                    {
                        length = 5 + ((inst >> 5) & 3);
                        distance = (src[ip++] << 3) + ((inst >> 2) & 7) + 1;
                    }

                    if (distance > op - dstOff || op + length > opEnd)
                    {
                        return -1;
                    }
                    for (int i = 0; i < length; i++, op++)
                    {
                        dst[op] = dst[op - distance];
                    }
                    state = inst & 3;
                    CopyLiterals(src, ref ip, dst, ref op, state);
                }
            }
            catch (System.IndexOutOfRangeException)
            {
                return -1;
            }
            // The stream ended without its end marker.
            return -1;
        }

        private static int ExtendedLength(byte[] src, ref int ip)
        {
            int length = 0;
            while (src[ip] == 0)
            {
                length += 255;
                ip++;
            }
            return length + src[ip++];
        }

        private static void CopyLiterals(byte[] src, ref int ip, byte[] dst, ref int op, int count)
        {
            System.Array.Copy(src, ip, dst, op, count);
            ip += count;
            op += count;
        }
    }
}
