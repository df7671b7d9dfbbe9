// Replace blocks for XML documents: RML .ndb files (converted to XML), other .xml files and
// spbarkmanager.xml. Nothing else in the code shows their replace format; it is this one, made on
// the pattern of the object-file format (ReplacePackage_ReplaceObjectFields):
//   <Replace RequiredFile="databases\generic\rewardobject.ndb">
//     <Generic Money="500">                      every element named Generic (at the top level
//       <primaryKey disLibItemId="123"/>         anywhere in the document, below only among the
//       <Reward Amount="2" count="0"/>           matched node's children) that has every
//       <Item addNode="1" Name="Gear"/>          attribute of its primaryKey elements; count="N"
//       <template id="T" templateValue1="7"/>    takes only the Nth (0-based) of them
//     </Generic>
//   </Replace>
// On each matched node: removeNode="1" removes it; clearNodeBeforeInsert="1" removes its child
// elements; every other attribute is set on it ("" deletes it, "ModInstallerOption:ID" sets the
// package option's selected value); the element's own text, if any, replaces the node's content;
// child elements are matched among its children the same way. An element with addNode="1" is
// added, as written, to the node its parent matched (at the top level: to the document root).
// <template id="T"/> adds copies of the children of the package's template with that id (with
// process="1" on the template: applies them as the replace elements above); in the copies an
// attribute whose value is templateValueN takes the reference's templateValueN attribute.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Gibbed.Dunia2.FileFormats;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        private static readonly string[] rmlControlAttributes = { "count", "addNode", "removeNode", "clearNodeBeforeInsert" };

        /// <summary>
        /// Merges the block's elements into the document by element name and first attribute
        /// (e.g. id="5"; an element without attributes matches the first one of its name). A
        /// matched element with children takes the attributes and has its children merged the
        /// same way; a matched element without children is replaced by a copy; an unmatched one
        /// is added.
        /// </summary>
        private void ReplacePackage_ReplaceSpBarkManager(XElement parentObject, XElement docParent)
        {
            foreach (XElement node in parentObject.Elements())
            {
                XAttribute key = node.Attributes().FirstOrDefault();
                XElement target = docParent.Elements(node.Name).FirstOrDefault(e => key == null || (string)e.Attribute(key.Name) == key.Value);
                if (target == null)
                {
                    docParent.Add(new XElement(node));
                }
                else if (node.HasElements)
                {
                    foreach (XAttribute attribute in node.Attributes())
                    {
                        target.SetAttributeValue(attribute.Name, attribute.Value);
                    }
                    ReplacePackage_ReplaceSpBarkManager(node, target);
                }
                else
                {
                    target.ReplaceWith(new XElement(node));
                }
            }
        }

        private void ReplacePackage_ReplaceRML(XElement parentObject, IEnumerable<XElement> templates, List<XElement> nodesToClear, XElement docParent, Dictionary<string, string> option, bool isRoot)
        {
            foreach (XElement node in parentObject.Elements().Where(e => e.Name != "primaryKey" && e.Name != "template"))
            {
                if (node.Attribute("addNode")?.Value == "1")
                {
                    XElement added = new XElement(node);
                    added.Attribute("addNode").Remove();
                    docParent.Add(added);
                    foreach (XElement reference in added.Descendants("template").ToList())
                    {
                        ReplacePackage_RMLTemplate(reference, templates, nodesToClear, reference.Parent, option);
                        reference.Remove();
                    }
                    continue;
                }

                List<XAttribute> keys = node.Elements("primaryKey").Attributes().ToList();
                List<XElement> instances = (isRoot ? docParent.DescendantsAndSelf(node.Name) : docParent.Elements(node.Name))
                    .Where(e => keys.All(k => (string)e.Attribute(k.Name) == k.Value)).ToList();
                string count = node.Attribute("count")?.Value;
                string text = string.Concat(node.Nodes().OfType<XText>().Select(t => t.Value));

                for (int i = 0; i < instances.Count; i++)
                {
                    XElement instance = instances[i];
                    if (count != null && count != i.ToString())
                    {
                        continue;
                    }
                    if (node.Attribute("removeNode")?.Value == "1")
                    {
                        nodesToClear.Add(instance);
                        continue;
                    }
                    if (node.Attribute("clearNodeBeforeInsert")?.Value == "1")
                    {
                        instance.Elements().Remove();
                    }
                    foreach (XAttribute attribute in node.Attributes().Where(a => !rmlControlAttributes.Contains(a.Name.LocalName)))
                    {
                        string value = attribute.Value.StartsWith("ModInstallerOption:") ? option[attribute.Value.Substring(19)] : attribute.Value;
                        instance.SetAttributeValue(attribute.Name, value == "" ? null : value);
                    }
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        instance.Value = text;
                    }
                    foreach (XElement reference in node.Elements("template"))
                    {
                        ReplacePackage_RMLTemplate(reference, templates, nodesToClear, instance, option);
                    }
                    ReplacePackage_ReplaceRML(node, templates, nodesToClear, instance, option, false);
                }
            }
        }

        private void ReplacePackage_RMLTemplate(XElement reference, IEnumerable<XElement> templates, List<XElement> nodesToClear, XElement target, Dictionary<string, string> option)
        {
            // An unknown id adds nothing; two templates sharing an id make SingleOrDefault throw.
            XElement template = templates?.SingleOrDefault(e => e.Attribute("id")?.Value == reference.Attribute("id").Value);
            if (template == null)
            {
                return;
            }
            XElement copies = new XElement("tmp", template.Elements());
            foreach (XAttribute attribute in copies.Descendants().Attributes().Where(a => a.Value.StartsWith("templateValue")))
            {
                attribute.Value = reference.Attribute(attribute.Value)?.Value ?? attribute.Value;
            }
            if (template.Attribute("process")?.Value == "1")
            {
                ReplacePackage_ReplaceRML(copies, templates, nodesToClear, target, option, false);
            }
            else
            {
                target.Add(copies.Elements());
            }
        }

        /// <summary>
        /// Removes the nodes that the replace blocks queued (null entries and nodes already
        /// removed are skipped) and empties both lists for the next block.
        /// </summary>
        private void ReplacePackage_ProcessNodesToClear(List<BinaryObject> nodesToClear, List<XElement> nodesToClearXml)
        {
            foreach (BinaryObject node in nodesToClear)
            {
                node?.Parent?.Children.Remove(node);
            }
            foreach (XElement node in nodesToClearXml.Where(n => n?.Parent != null))
            {
                node.Remove();
            }
            nodesToClear.Clear();
            nodesToClearXml.Clear();
        }
    }
}
