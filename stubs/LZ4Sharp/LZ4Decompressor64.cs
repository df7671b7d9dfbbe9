// Stand-in for LZ4Sharp (not served by any registry): decompresses one raw LZ4 block through
// K4os.Compression.LZ4.
using System.IO;
using K4os.Compression.LZ4;

namespace LZ4Sharp
{
    public class LZ4Decompressor64
    {
        /// <summary>Fills dst, whose length is the uncompressed size, from the block in src.</summary>
        public int Decompress(byte[] src, byte[] dst)
        {
            int written = LZ4Codec.Decode(src, 0, src.Length, dst, 0, dst.Length);
            if (written < 0)
            {
                throw new InvalidDataException("LZ4 block is corrupt.");
            }
            return written;
        }
    }
}
