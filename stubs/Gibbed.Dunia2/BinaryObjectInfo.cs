// Stand-in for Gibbed.Dunia2.BinaryObjectInfo (not served by any registry): the field types and
// the serializer that turns a field's XML text into its bytes, written from the mod installer's
// call sites. The installer passes no definitions (def is always null, arrayType always Invalid).
// Its own code names only BinHex and Float32; the other types are here because the type name
// comes from a mod package's type="..." attribute and is parsed with Enum.Parse<FieldType>.
// Text formats (this stand-in's own where the callers show none), bytes little-endian:
//   BinHex         hex digits, two per byte, in stored order ("0000803F")
//   Boolean        "1"/"0" or "true"/"false", one byte
//   Int8 .. UInt64 a decimal integer; Enum is an Int32
//   Float32/64     a number with "." as decimal separator (no group separators)
//   Vector2/3/4    2/3/4 Float32 separated by ","
//   String         UTF-8 text and a terminating 0 byte
//   Hash32         the CRC-32 (FileFormats.CRC32) of the text, as UInt32
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.XPath;
using Gibbed.Dunia2.BinaryObjectInfo.Definitions;
using Gibbed.Dunia2.FileFormats;

namespace Gibbed.Dunia2.BinaryObjectInfo.Definitions
{
    /// <summary>The type of Serialize's first parameter; the installer always passes null.</summary>
    public class FieldDefinition
    {
    }
}

namespace Gibbed.Dunia2.BinaryObjectInfo
{
    public enum FieldType
    {
        Invalid,
        BinHex,
        Boolean,
        Int8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float32,
        Float64,
        Vector2,
        Vector3,
        Vector4,
        String,
        Enum,
        Hash32,
    }

    public static class FieldTypeSerializers
    {
        /// <summary>The bytes of nav's text value as a field of the given type; def is not used,
        /// arrayType must be Invalid.</summary>
        public static byte[] Serialize(FieldDefinition def, FieldType type, FieldType arrayType, XPathNavigator nav)
        {
            if (arrayType != FieldType.Invalid)
            {
                throw new NotSupportedException("Array fields are not supported.");
            }
            string text = nav.Value;
            var culture = CultureInfo.InvariantCulture;
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            switch (type)
            {
                case FieldType.BinHex:
                    writer.Write(Convert.FromHexString(text.Trim()));
                    break;
                case FieldType.Boolean:
                    writer.Write(text.Trim() == "1" || (text.Trim() != "0" && bool.Parse(text.Trim())));
                    break;
                case FieldType.Int8:
                    writer.Write(sbyte.Parse(text, culture));
                    break;
                case FieldType.UInt8:
                    writer.Write(byte.Parse(text, culture));
                    break;
                case FieldType.Int16:
                    writer.Write(short.Parse(text, culture));
                    break;
                case FieldType.UInt16:
                    writer.Write(ushort.Parse(text, culture));
                    break;
                case FieldType.Int32:
                case FieldType.Enum:
                    writer.Write(int.Parse(text, culture));
                    break;
                case FieldType.UInt32:
                    writer.Write(uint.Parse(text, culture));
                    break;
                case FieldType.Int64:
                    writer.Write(long.Parse(text, culture));
                    break;
                case FieldType.UInt64:
                    writer.Write(ulong.Parse(text, culture));
                    break;
                case FieldType.Float32:
                    writer.Write(float.Parse(text, NumberStyles.Float, culture));
                    break;
                case FieldType.Float64:
                    writer.Write(double.Parse(text, NumberStyles.Float, culture));
                    break;
                case FieldType.Vector2:
                case FieldType.Vector3:
                case FieldType.Vector4:
                    string[] parts = text.Split(',');
                    if (parts.Length != type - FieldType.Vector2 + 2)
                    {
                        throw new FormatException($"{type} needs {type - FieldType.Vector2 + 2} numbers separated by \",\": \"{text}\".");
                    }
                    foreach (string part in parts)
                    {
                        writer.Write(float.Parse(part, NumberStyles.Float, culture));
                    }
                    break;
                case FieldType.String:
                    writer.Write(Encoding.UTF8.GetBytes(text));
                    writer.Write((byte)0);
                    break;
                case FieldType.Hash32:
                    writer.Write(CRC32.Hash(text));
                    break;
                default:
                    throw new NotSupportedException($"Field type {type} cannot be serialized.");
            }
            writer.Flush();
            return output.ToArray();
        }
    }
}
