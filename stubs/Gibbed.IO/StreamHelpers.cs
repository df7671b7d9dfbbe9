// Stand-in for Gibbed.IO (not served by any registry): the stream and number helpers that the
// mod installer calls, written from its call sites. Values are little-endian unless Endian.Big
// is given.
using System;
using System.IO;

namespace Gibbed.IO
{
    public enum Endian
    {
        Little,
        Big,
    }

    public static class StreamHelpers
    {
        public static byte ReadValueU8(this Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        public static byte[] ReadBytes(this Stream stream, int length)
        {
            byte[] data = new byte[length];
            stream.ReadExactly(data, 0, length);
            return data;
        }

        public static void WriteBytes(this Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        private static void WriteOrdered(Stream stream, byte[] data, Endian endian)
        {
            if ((endian == Endian.Big) == BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            stream.Write(data, 0, data.Length);
        }

        public static void WriteValueU16(this Stream stream, ushort value, Endian endian = Endian.Little)
        {
            WriteOrdered(stream, BitConverter.GetBytes(value), endian);
        }

        public static void WriteValueU32(this Stream stream, uint value, Endian endian = Endian.Little)
        {
            WriteOrdered(stream, BitConverter.GetBytes(value), endian);
        }

        public static void WriteValueS32(this Stream stream, int value, Endian endian = Endian.Little)
        {
            WriteOrdered(stream, BitConverter.GetBytes(value), endian);
        }

        public static void WriteValueU64(this Stream stream, ulong value, Endian endian = Endian.Little)
        {
            WriteOrdered(stream, BitConverter.GetBytes(value), endian);
        }
    }

    public static class NumberHelpers
    {
        /// <summary>Rounds value up to the next multiple of align.</summary>
        public static long Align(long value, long align)
        {
            return (value + align - 1) / align * align;
        }

        public static uint Swap(uint value)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
        }

        public static ulong Swap(ulong value)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
        }
    }
}
