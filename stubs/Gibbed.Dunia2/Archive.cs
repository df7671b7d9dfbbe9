// Stand-in for the archive part of Gibbed.Dunia2.FileFormats (not served by any registry): the
// entry of a patch.fat table, its compression schemes and the two name hashes, written from the
// mod installer's call sites.
using System.Text;

namespace Gibbed.Dunia2.FileFormats
{
    public enum CompressionScheme : byte
    {
        None = 0,
        LZO1x = 1,
        LZ4 = 2,
    }

    public struct FatEntry
    {
        public ulong NameHash;
        public uint UncompressedSize;
        public uint CompressedSize;
        public long Offset;
        public CompressionScheme CompressionScheme;
    }

    /// <summary>The standard (IEEE, reflected) CRC-32 over the string's UTF-8 bytes.</summary>
    public static class CRC32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        public static uint Hash(string input)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(input))
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }
    }

    /// <summary>The archive's file-name hash: CRC-64 (ECMA-182 polynomial, reflected) over the
    /// string's UTF-8 bytes.</summary>
    public static class CRC64
    {
        private static readonly ulong[] Table = MakeTable();

        private static ulong[] MakeTable()
        {
            var table = new ulong[256];
            for (ulong i = 0; i < 256; i++)
            {
                ulong c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xC96C5795D7870F42UL ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        public static ulong Hash(string input)
        {
            ulong crc = ulong.MaxValue;
            foreach (byte b in Encoding.UTF8.GetBytes(input))
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ ulong.MaxValue;
        }
    }
}
