// Stand-in for Gibbed.Dunia2.FileFormats.XmlResourceFile (not served by any registry): the binary
// XML ("RML") of .ndb files, written from the mod installer's call sites. The callers show only
// that such a file's first byte is 0; the rest of the layout is this stand-in's own, the smallest
// that round-trips element names, attributes, text and children (little-endian; a string is
// BinaryWriter's: 7-bit-encoded byte length, then UTF-8):
//   file    = u8 0, element
//   element = string name, u32 attributeCount, attributeCount * (string name, string value),
//             string text, u32 childCount, childCount * element
// Names are written as XName.ToString(), "{namespace}local" when in a namespace. The text is the
// element's own text nodes joined and comes back before the children; comments and processing
// instructions are not kept.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Gibbed.Dunia2.FileFormats
{
    public class XmlResourceFile
    {
        /// <summary>Binary XML from input's current position to XML text in output.</summary>
        public void FromRML(Stream input, Stream output)
        {
            var reader = new BinaryReader(input, Encoding.UTF8, true);
            if (reader.ReadByte() != 0)
            {
                throw new FormatException("Not a binary XML file: the first byte is not 0.");
            }
            new XDocument(ReadElement(reader)).Save(output);
        }

        /// <summary>XML text from input to binary XML in output.</summary>
        public void FromXML(Stream input, Stream output)
        {
            XElement root = XDocument.Load(input).Root;
            var writer = new BinaryWriter(output, Encoding.UTF8, true);
            writer.Write((byte)0);
            WriteElement(writer, root);
            writer.Flush();
        }

        private static XElement ReadElement(BinaryReader reader)
        {
            var element = new XElement(XName.Get(reader.ReadString()));
            for (uint i = reader.ReadUInt32(); i > 0; i--)
            {
                element.Add(new XAttribute(XName.Get(reader.ReadString()), reader.ReadString()));
            }
            string text = reader.ReadString();
            if (text.Length > 0)
            {
                element.Add(new XText(text));
            }
            for (uint i = reader.ReadUInt32(); i > 0; i--)
            {
                element.Add(ReadElement(reader));
            }
            return element;
        }

        private static void WriteElement(BinaryWriter writer, XElement element)
        {
            writer.Write(element.Name.ToString());
            var attributes = element.Attributes().ToList();
            writer.Write((uint)attributes.Count);
            foreach (var attribute in attributes)
            {
                writer.Write(attribute.Name.ToString());
                writer.Write(attribute.Value);
            }
            writer.Write(string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)));
            var children = element.Elements().ToList();
            writer.Write((uint)children.Count);
            foreach (var child in children)
            {
                WriteElement(writer, child);
            }
        }
    }
}
