// Stand-in for Gibbed.Dunia2.ConvertBinaryObject (not served by any registry): an object tree to
// XML and back, written from the mod installer's call sites. Export writes, and Import reads:
//   <object hash="XXXXXXXX">                      name hash, 8 uppercase hex digits
//     <field hash="XXXXXXXX">0000803F</field>     value as BinHex, bytes in stored order
//     <object hash="XXXXXXXX">...</object>        children, after the fields
//   </object>
// Export writes no type attribute, so what it writes is read back as BinHex. Import also accepts
// type="..." on a field (a FieldType name, text as FieldTypeSerializers reads it), and skips other
// elements (template, primaryKey) and attributes.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Gibbed.Dunia2.BinaryObjectInfo;
using Gibbed.Dunia2.FileFormats;

namespace Gibbed.Dunia2.ConvertBinaryObject
{
    public class Importing
    {
        /// <summary>The object at nav (an object element, or a document whose root is one). The
        /// result's Parent is null: the caller attaches it.</summary>
        public BinaryObject Import(XPathNavigator nav)
        {
            if (nav.NodeType == XPathNodeType.Root)
            {
                nav = nav.Clone();
                nav.MoveToChild(XPathNodeType.Element);
            }
            var obj = new BinaryObject { NameHash = ReadHash(nav) };
            XPathNavigator child = nav.Clone();
            if (child.MoveToFirstChild())
            {
                do
                {
                    if (child.NodeType != XPathNodeType.Element)
                    {
                        continue;
                    }
                    if (child.LocalName == "field")
                    {
                        string type = child.GetAttribute("type", "");
                        FieldType fieldType = type == "" ? FieldType.BinHex : Enum.Parse<FieldType>(type);
                        obj.Fields.Add(ReadHash(child), FieldTypeSerializers.Serialize(null, fieldType, FieldType.Invalid, child));
                    }
                    else if (child.LocalName == "object")
                    {
                        BinaryObject sub = Import(child);
                        sub.Parent = obj;
                        obj.Children.Add(sub);
                    }
                }
                while (child.MoveToNext());
            }
            return obj;
        }

        private static uint ReadHash(XPathNavigator nav)
        {
            return uint.Parse(nav.GetAttribute("hash", ""), NumberStyles.HexNumber);
        }
    }

    public static class Exporting
    {
        /// <summary>Writes bof's root object as an XML document (UTF-8) to output, which is left
        /// open at its end.</summary>
        public static void Export(Stream output, BinaryObjectFile bof)
        {
            new XDocument(ToXml(bof.Root)).Save(output);
        }

        private static XElement ToXml(BinaryObject obj)
        {
            return new XElement("object",
                new XAttribute("hash", obj.NameHash.ToString("X8")),
                obj.Fields.Select(f => new XElement("field", new XAttribute("hash", f.Key.ToString("X8")), Convert.ToHexString(f.Value))),
                obj.Children.Select(ToXml));
        }
    }
}
