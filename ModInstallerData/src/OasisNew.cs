// Oasis string tables (*.oasis.bin, oasisstrings_compressed.bin) to the XML that
// ReplacePackage_ReplaceOasisStrings and ConfigIDChecker read, and back. The code shows nothing of
// the binary layout; this is the smallest one that the reader and writer below agree on
// (little-endian; a text is BinaryWriter's: 7-bit-encoded byte length, then UTF-8):
//   file    = u32 sectionCount, sectionCount * section
//   section = u32 hash, text name, u32 stringCount, stringCount * string
//   string  = u32 enum, [u32 main (Far Cry 4)], [u32 extra (New Dawn)], u32 id, text value
// XML: <stringtable><section hash="8 hex digits" name=".."><string enum=".." [main|extra]
// id=".." value=".."/></section></stringtable>. A section without hash (one that a replace
// block added) is written with the CRC-32 of its name.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gibbed.Dunia2.FileFormats;
using ModInstallerData;

namespace ModInstaller_Data
{
    public static class OasisNew
    {
        private static string[] NumberAttributes(GameType currentGame)
        {
            return currentGame == GameType.FarCry4 ? new[] { "enum", "main", "id" } : currentGame == GameType.FarCryNewDawn ? new[] { "enum", "extra", "id" } : new[] { "enum", "id" };
        }

        public static void OasisDeserialize(Stream input, Stream output, GameType currentGame)
        {
            BinaryReader reader = new BinaryReader(input);
            XElement root = new XElement("stringtable");
            for (int s = reader.ReadInt32(); s > 0; s--)
            {
                XElement section = new XElement("section", new XAttribute("hash", reader.ReadUInt32().ToString("X8")), new XAttribute("name", reader.ReadString()));
                for (int n = reader.ReadInt32(); n > 0; n--)
                {
                    section.Add(new XElement("string", NumberAttributes(currentGame).Select(a => new XAttribute(a, reader.ReadUInt32())).ToList(), new XAttribute("value", reader.ReadString())));
                }
                root.Add(section);
            }
            new XDocument(root).Save(output);
        }

        public static void OasisSerialize(Stream input, Stream output, GameType currentGame)
        {
            XElement root = XDocument.Load(input).Root;
            BinaryWriter writer = new BinaryWriter(output);
            writer.Write(root.Elements("section").Count());
            foreach (XElement section in root.Elements("section"))
            {
                string name = section.Attribute("name").Value;
                XAttribute hash = section.Attribute("hash");
                writer.Write(hash != null ? uint.Parse(hash.Value, NumberStyles.HexNumber) : CRC32.Hash(name));
                writer.Write(name);
                writer.Write(section.Elements("string").Count());
                foreach (XElement str in section.Elements("string"))
                {
                    foreach (string attribute in NumberAttributes(currentGame))
                    {
                        writer.Write((uint)str.Attribute(attribute));
                    }
                    writer.Write(str.Attribute("value").Value);
                }
            }
            writer.Flush();
        }
    }
}
