// soundinfo.bin to the XML that ReplacePackage_ReplaceSoundInfo reads, and back. The code shows
// nothing of the binary layout, only that events of the base game carry SoundBankID and those of
// the updates Priority, MemoryNodeId, MaxRadius, Unknown and Duration; this is the smallest layout
// that the reader and writer below agree on (little-endian, every number u32):
//   file  = u32 version (1 base game, 2 update), u32 eventCount, eventCount * event,
//           u32 initBankCount, initBankCount * u32 ShortID, u32 bankCount, bankCount * u32 ShortID
//   event = u32 ShortID, then version 1: u32 SoundBankID; version 2: u32 Priority,
//           u32 MemoryNodeId, u32 MaxRadius, u32 Unknown, u32 Duration
// XML: <SoundInfo Version="1|2"><Events><Event ShortID=".." ../></Events><InitSoundBanks>
// <InitBank ShortID=".."/></InitSoundBanks><SoundBanks><Bank ShortID=".."/></SoundBanks>
// </SoundInfo>. Other attributes (such as addNode on an added event) are not written.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ModInstaller_Data
{
    public static class SoundInfo
    {
        private static readonly string[][] lists = { new[] { "Events", "Event" }, new[] { "InitSoundBanks", "InitBank" }, new[] { "SoundBanks", "Bank" } };

        private static string[] Attributes(string list, uint version)
        {
            return list != "Events" ? new[] { "ShortID" } : version == 1 ? new[] { "ShortID", "SoundBankID" } : new[] { "ShortID", "Priority", "MemoryNodeId", "MaxRadius", "Unknown", "Duration" };
        }

        public static void ConvertBin(Stream input, Stream output)
        {
            BinaryReader reader = new BinaryReader(input);
            uint version = reader.ReadUInt32();
            XElement root = new XElement("SoundInfo", new XAttribute("Version", version));
            foreach (string[] list in lists)
            {
                XElement listElement = new XElement(list[0]);
                for (int n = reader.ReadInt32(); n > 0; n--)
                {
                    listElement.Add(new XElement(list[1], Attributes(list[0], version).Select(a => new XAttribute(a, reader.ReadUInt32()))));
                }
                root.Add(listElement);
            }
            new XDocument(root).Save(output);
        }

        public static void ConvertXml(Stream input, Stream output)
        {
            XElement root = XDocument.Load(input).Root;
            BinaryWriter writer = new BinaryWriter(output);
            uint version = (uint)root.Attribute("Version");
            writer.Write(version);
            foreach (string[] list in lists)
            {
                writer.Write(root.Element(list[0]).Elements(list[1]).Count());
                foreach (XElement item in root.Element(list[0]).Elements(list[1]))
                {
                    foreach (string attribute in Attributes(list[0], version))
                    {
                        writer.Write((uint)item.Attribute(attribute));
                    }
                }
            }
            writer.Flush();
        }
    }
}
