/*
 * Applies XML mod instructions to game data held in memory: trees of BinaryObject nodes and Oasis
 * string documents. ReplacePackage_ReplaceObjectFields walks the "object" elements of a mod schema
 * and finds matching BinaryObject instances under docParent by hash, by primaryKey field values,
 * or as direct children. It then edits, adds, copies and deletes fields, adds, copies and reorders
 * children, and recurses into nested object elements. Nodes to delete are collected into
 * nodesToClear rather than detached here. ReplacePackage_ProcessTemplate expands "template"
 * references by copying template objects and filling their templateValueN placeholders;
 * ReplacePackage_ReplaceOasisStrings adds sections, overwrites matching string values and runs
 * global text replacements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using MessageBox = System.Windows.Forms.MessageBox;
using Gibbed.Dunia2.ConvertResource;
using System.IO.Compression;
using Gibbed.IO;
using Gibbed.Dunia2.FileFormats;
using Gibbed.Dunia2.BinaryObjectInfo.Definitions;
using Gibbed.Dunia2.BinaryObjectInfo;
using Gibbed.Dunia2.ConvertBinaryObject;
using K4os.Compression.LZ4;
using Gibbed.Dunia2.ConvertLuaDeclarationList;
using Gibbed.Dunia2.Checksum;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// parentObject holds the instruction elements, docParent is the node they apply to, and
        /// first widens the search for objects without primary keys. Every matching branch
        /// dereferences docParent, so it must be non-null whenever parentObject has a matchable
        /// object element.
        /// </summary>
        private void ReplacePackage_ReplaceObjectFields(XElement parentObject, List<BinaryObject> nodesToClear, IEnumerable<XElement> templates, BinaryObject docParent = null, Dictionary<string, string> options = null, bool first = false)
        {
            // Objects marked addNode are added by the object that holds them, never matched.
            foreach (XElement obj in parentObject.Elements("object").Where(e => e.Attribute("addNode")?.Value != "1"))
            {
                // Materialised once, because the keys are enumerated again for every candidate
                // instance.
                IEnumerable<XElement> primaryKeys = obj.Elements("primaryKey").ToList();
                List<BinaryObject> objectInstances = new List<BinaryObject>();

                // Each pair holds an original's parent and a copy of the original. The copies are
                // attached only after matching finishes, and then they are edited like any other
                // matched instance.
                List<KeyValuePair<BinaryObject, BinaryObject>> workingObjectDuplicates = new List<KeyValuePair<BinaryObject, BinaryObject>>();
                // Each descendant carrying the object's hash is tested against every key. An
                // instance that matches several keys is added once per key and is then edited that
                // many times.
                if (primaryKeys.Any())
                {
                    // Exact Object, Multiple Hash Names
                    foreach (var instance in docParent.GetDescendantChild(obj.Attribute("hash").Value.ToUInt()))
                    {
                        foreach (var pkValue in primaryKeys)
                        {
                            // Marks an instance already used for a copy or a removal, so the same
                            // key does not also add it for editing.
                            bool processed = false;

                            if (pkValue.Attribute("makeParentDuplicate")?.Value == "1")
                            {
                                // A key matches when a field's hash equals the key's hash
                                // attribute and the field's hex text equals the element text. A
                                // missing match gives the default pair with Key 0, so a field with
                                // hash 0 can never match.
                                var pkHashKvp = instance.Fields.Where(x => x.Value.ByteArrayToHexViaLookup32() == pkValue.Value && x.Key == pkValue.Attribute("hash").Value.ToUInt()).SingleOrDefault();
                                if (pkHashKvp.Key > 0)
                                {
                                    // The copy is paired with the original's parent, so it will
                                    // later sit beside the original.
                                    var duplicateInstance = BinaryObject.MakeNewInstance(null, instance, -10);
                                    workingObjectDuplicates.Add(new KeyValuePair<BinaryObject, BinaryObject>(instance.Parent, duplicateInstance));
                                    processed = true;
                                }
                            }
                            // The value picks how far up the removal reaches: "1" queues the
                            // instance, "2" its parent and "3" its grandparent. Any other number
                            // queues nothing but still marks the key processed, and text that is
                            // not a number makes Convert.ToInt32 throw.
                            var removeParent = pkValue.Attribute("removeParent")?.Value;
                            if (removeParent != null)
                            {
                                int rmvType = Convert.ToInt32(removeParent);
                                var pkHashKvp = instance.Fields.Where(x => x.Value.ByteArrayToHexViaLookup32() == pkValue.Value && x.Key == pkValue.Attribute("hash").Value.ToUInt()).SingleOrDefault();
                                if (pkHashKvp.Key > 0)
                                {
                                    if (rmvType == 1)
                                    {
                                        nodesToClear.Add(instance);
                                    }
                                    if (rmvType == 2)
                                    {
                                        nodesToClear.Add(instance.Parent);
                                    }
                                    if (rmvType == 3)
                                    {
                                        nodesToClear.Add(instance.Parent.Parent);
                                    }
                                    processed = true;
                                }
                            }

                            var contains = pkValue.Attribute("contains")?.Value;
                            KeyValuePair<uint, byte[]> kvp;

                            // With contains="1" the key's text only has to appear somewhere in the
                            // field's hex, so "0A" matches "000A0000". The copy and removal checks
                            // above always use the exact comparison.
                            if (contains != null && contains == "1")
                            {
                                kvp = instance.Fields.Where(x => x.Value.ByteArrayToHexViaLookup32().Contains(pkValue.Value) && x.Key == pkValue.Attribute("hash").Value.ToUInt()).SingleOrDefault();
                            }
                            else
                            {
                                kvp = instance.Fields.Where(x => x.Value.ByteArrayToHexViaLookup32() == pkValue.Value && x.Key == pkValue.Attribute("hash").Value.ToUInt()).SingleOrDefault();
                            }

                            // A key that already caused a copy or removal does not also make the
                            // instance an edit target.
                            if (kvp.Key > 0 && !processed)
                            {
                                objectInstances.Add(instance);
                            }
                        }
                    }
                }
                else if (first)
                {
                    // At the top level, without primary keys, all descendants with the hash are
                    // targets. If none exist, docParent itself becomes the target, which handles a
                    // schema whose object is the document root.
                    objectInstances = docParent.GetDescendantChild(obj.Attribute("hash").Value.ToUInt()).ToList();
                    if (objectInstances.Count == 0)
                    {
                        objectInstances.Add(docParent);
                    }
                }
                else
                {
                    // Single Exact Object
                    objectInstances = docParent.Children.Where(e => e.NameHash == obj.Attribute("hash").Value.ToUInt()).ToList();
                }

                // Copies are appended after the normal matches, so a count attribute reaches them
                // only through the higher indexes.
                foreach(var item in workingObjectDuplicates)
                {
                    item.Key.Children.Add(item.Value);
                    objectInstances.Add(item.Value);
                }
                // countOI is the zero-based position within objectInstances. For example,
                // count="1" with three matches edits only the second one.
                int countOI = -1;
                foreach (var objectInstance in objectInstances)
                {
                    countOI++;
                    // The double negation means the block runs when count is absent or when it
                    // equals the current position.
                    if (!obj.Attributes("count").Any() || !(obj.Attribute("count").Value != countOI.ToString()))
                    {
                        // Clearing runs before any templates or addNode objects are added, so the
                        // nodes added below survive it.
                        if (obj.Attribute("clearNodeBeforeInsert")?.Value == "1")
                        {
                            objectInstance.Children.Clear();
                        }

                        // The instance is only queued here, so the edits below still run on it.
                        if (obj.Attribute("removeObject")?.Value == "1")
                        {
                            nodesToClear.Add(objectInstance);
                        }

                        // The copy is taken before this instance's field edits, so it keeps the
                        // old field values. It is renamed to newHash and added to the same parent,
                        // which must exist.
                        if (obj.Attribute("makeObjectDuplicate")?.Value == "1")
                        {
                            uint hash = obj.Attribute("newHash").Value.ToUInt();
                            var instance = BinaryObject.MakeNewInstance(null, objectInstance, -10);
                            instance.NameHash = hash;
                            objectInstance.Parent.Children.Add(instance);
                        }

                        if (obj.Attribute("reorder_object") != null)
                        {
                            var reorder_object = obj.Attribute("reorder_object").Value;
                            var reorder_by = obj.Attribute("reorder_by").Value;
                            var reorder_type = obj.Attribute("reorder_type").Value;

                            // Matching children are pulled out and appended sorted, which moves
                            // them after all other children. Sorting compares hex text, not
                            // numeric value. A target lacking the reorder_by field makes the
                            // indexer throw. Any other reorder_type leaves them in place.
                            var targets = objectInstance.Children.Where(e => e.NameHash == reorder_object.ToUInt()).ToList();
                            if (reorder_type == "asc" || reorder_type == "desc")
                                objectInstance.Children.RemoveAll(e => e.NameHash == reorder_object.ToUInt());
                            if (reorder_type == "asc")
                            {
                                var targetsOrder = targets.OrderBy(e => e.Fields[reorder_by.ToUInt()].ByteArrayToHexViaLookup32()).ToList();
                                objectInstance.Children.AddRange(targetsOrder);
                            }
                            if (reorder_type == "desc")
                            {
                                var targetsOrder = targets.OrderByDescending(e => e.Fields[reorder_by.ToUInt()].ByteArrayToHexViaLookup32()).ToList();
                                objectInstance.Children.AddRange(targetsOrder);
                            }
                        }
                        // Templates referenced directly by obj are applied first. nodesToClear is
                        // passed on because a process="1" template can queue removals.
                        ReplacePackage_ProcessTemplate(obj, templates, false, objectInstance, nodesToClear);
                        foreach (XElement node in obj.Elements("object").Where(e => e.Attribute("addNode")?.Value == "1"))
                        {
                            // The node is copied because expanding it appends template objects
                            // into the XML. Without the copy, a node applied to several instances
                            // would gain the same expansions again each time.
                            XElement templated = new XElement(node);
                            ReplacePackage_ProcessTemplate(templated, templates, true);
                            var import2 = new Importing();
                            var binobj = import2.Import(templated.CreateNavigator());
                            objectInstance.Children.Add(binobj);
                        }

                        // Copies the bytes of field hash to newHash and overwrites any existing
                        // value there. Nothing happens when the source field is missing.
                        foreach (XElement duplicateField in obj.Elements("field").Where(e => e.Attribute("makeFieldDuplicate")?.Value == "1"))
                        {
                            var hash = duplicateField.Attribute("hash").Value.ToUInt();
                            var newHash = duplicateField.Attribute("newHash").Value.ToUInt();

                            if (objectInstance.Fields.ContainsKey(hash))
                            {
                                var hashedBytes = objectInstance.Fields[hash];
                                if (objectInstance.Fields.ContainsKey(newHash))
                                {
                                    objectInstance.Fields[newHash] = hashedBytes;
                                }
                                else
                                {
                                    objectInstance.Fields.Add(newHash, hashedBytes);
                                }
                            }
                        }

                        foreach (XElement newField in obj.Elements("field").Where(e => e.Attribute("addNode")?.Value == "1")) // New Field
                        {
                            var optionAttribute = newField.Attribute("ModInstallerOption");
                            if (optionAttribute != null)
                            {
                                // As in the edit path below, option "1" reads options["0"].
                                // options must be non-null whenever ModInstallerOption is present.
                                newField.Value = optionAttribute.Value == "1" ? options["0"] : options[optionAttribute.Value];
                            }
                            // A field with no type attribute is serialised as BinHex, and
                            // Enum.Parse throws on a type name it does not know.
                            var fieldType = newField.Attribute("type")?.Value;
                            if (fieldType == null)
                            {
                                fieldType = "BinHex";
                            }
                            // The serializer reads the field element's text through the navigator
                            // and turns it into the byte form of the named type.
                            byte[] serialisedBytes = FieldTypeSerializers.Serialize(null, Enum.Parse<FieldType>(fieldType), FieldType.Invalid, newField.CreateNavigator());
                            objectInstance.Fields.Add(newField.Attribute("hash").Value.ToUInt(), serialisedBytes);
                        }

                        // Only fields that already exist on the instance are touched. Instructions
                        // naming absent hashes are ignored here.
                        foreach (XElement childField in obj.Elements("field").Where(e => e.Attribute("addNode") == null && e.Attribute("makeFieldDuplicate") == null)) // Existing Field
                        {
                            KeyValuePair<uint, byte[]> kvp = objectInstance.Fields.Where(e => e.Key == childField.Attribute("hash").Value.ToUInt()).SingleOrDefault();
                            if (kvp.Key > 0) // Exists already, so edit it
                            {
                                // An element with empty text deletes the field instead of writing
                                // an empty value.
                                if (childField.Value == "") // Needs deletion
                                {
                                    objectInstance.Fields.Remove(kvp.Key);
                                }
                                else if (childField.Attribute("ifZeroOrNull")?.Value != null)
                                {
                                    string existingValue = kvp.Value.ByteArrayToHexViaLookup32();
                                    if (existingValue == "FFFFFFFF" || existingValue == "00000000" || existingValue == "00")
                                    {
                                        var fieldType = childField.Attribute("type")?.Value;
                                        if (fieldType == null)
                                        {
                                            fieldType = "BinHex";
                                        }
                                        objectInstance.Fields[kvp.Key] = FieldTypeSerializers.Serialize(null, Enum.Parse<FieldType>(fieldType), FieldType.Invalid, childField.CreateNavigator());
                                    }
                                }
                                else // Edit value
                                {
                                    var optionAttribute = childField.Attribute("ModInstallerOption");
                                    if (optionAttribute != null)
                                    {
                                        // The option value replaces the element text before
                                        // serialisation, so the chosen option decides the bytes
                                        // that are written.
                                        childField.Value = optionAttribute.Value == "1" ? options["0"] : options[optionAttribute.Value];

                                    }
                                    var fieldType = childField.Attribute("type")?.Value;
                                    if (fieldType == null)
                                    {
                                        fieldType = "BinHex";
                                    }
                                    objectInstance.Fields[kvp.Key] = FieldTypeSerializers.Serialize(null, Enum.Parse<FieldType>(fieldType), FieldType.Invalid, childField.CreateNavigator());
                                }
                            }
                        }
                        // Nested objects apply to this instance's children. Because first is left
                        // false, they match only direct children unless they carry primary keys.
                        if (obj.Elements("object").Where(e => e.Attribute("addNode") == null).Any()) // If has child objects
                        {
                            ReplacePackage_ReplaceObjectFields(obj, nodesToClear, templates, objectInstance, options); // Recursive call
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Expands the template references in obj using the shared templates list. With isAdd the
        /// filled objects are written back into the XML; otherwise they become children of
        /// docObject, or edit instructions run against it.
        /// </summary>
        private void ReplacePackage_ProcessTemplate(XElement obj, IEnumerable<XElement> templates, bool isAdd, BinaryObject docObject = null, List<BinaryObject> nodesToClear = null)
        {
            IEnumerable<XElement> childrenTemplates;
            if (isAdd)
            {
                // In add mode, references at any depth inside the node are expanded, because the
                // whole node is imported afterwards. Otherwise only direct references are
                // expanded.
                childrenTemplates = obj.Descendants("template");
            }
            else
            {
                childrenTemplates = obj.Elements("template");
            }
            foreach (XElement childTemplate in childrenTemplates)
            {
                // An unknown id yields null and the reference is skipped, while two templates
                // sharing an id make SingleOrDefault throw.
                IEnumerable<XElement> srcTemplate = templates.Where(e => e.Attribute("id").Value == childTemplate.Attribute("id").Value).SingleOrDefault()?.Elements("object");
                if (srcTemplate != null)
                {
                    foreach (var template in srcTemplate)
                    {
                        var replacedTemplate = new XElement(template); // Copy, so we dont overwrite the template
                        // A field or primaryKey with templateValue="N" takes its text from the
                        // reference's templateValueN attribute. For example, templateValue="2"
                        // with templateValue2="0A000000" sets the text to "0A000000". When the
                        // reference lacks that attribute, the template's own text stays.
                        foreach (var templateValue in replacedTemplate.Descendants("field").Where(e => e.Attribute("templateValue")?.Value.Length > 0).Concat(replacedTemplate.Descendants("primaryKey").Where(e => e.Attribute("templateValue")?.Value.Length > 0))) // All fields
                        {
                            if (templateValue != null)
                            {
                                string valueAttributeName = "templateValue" + templateValue.Attribute("templateValue").Value;
                                if (childTemplate.Attribute(valueAttributeName) != null)
                                {
                                    templateValue.Value = childTemplate.Attribute(valueAttributeName).Value;
                                }
                            }
                        }

                        if (isAdd)// Processed template is pushed back into the original template to be added into the object later
                        {
                            // The filled object is placed beside the reference in the copied XML,
                            // so the later Import of that copy includes it.
                            childTemplate.Parent.Add(replacedTemplate);
                        }
                        else// Make it an object and add it
                        {
                            var import = new Importing();
                            var importedObject = import.Import(replacedTemplate.CreateNavigator());
                            // With process="1", the template's objects are run as edit
                            // instructions against docObject instead of being added as new
                            // children; what they remove joins the caller's removal queue.
                            if (template.Parent.Attribute("process")?.Value == "1")
                            {
                                // The wrapper is needed because ReplacePackage_ReplaceObjectFields
                                // reads the "object" children of the element it is given. Since
                                // first is false, the template's top object must be a direct child
                                // of docObject or carry primary keys.
                                var newSchema = new XElement("tmp", replacedTemplate);
                                ReplacePackage_ReplaceObjectFields(newSchema, nodesToClear, null, docObject);
                            }
                            else
                            {
                                docObject.Children.Add(importedObject);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Works on the XML form of a string table: docParent is the document and parentObject
        /// holds the mod's sections and ReplaceString elements.
        /// </summary>
        private void ReplacePackage_ReplaceOasisStrings(XElement parentObject, XElement docParent = null)
        {
            var parentSection = parentObject.Elements("section");
            // Comparing upper-cased text makes the hash match case-insensitive.
            foreach (var sec in parentSection.Where((e) => e.Attribute("hash").Value.ToUpper() == "E52B7B7C"))
            {
                // New sections get only a name and no hash attribute, so the hash-matched
                // replacement pass below never selects them.
                var newSection = new XElement("section", new XAttribute("name", sec.Attribute("name").Value)); //Only copies the used attributes
                foreach (var str in sec.Elements("string"))
                {
                    // A null XAttribute is ignored by the XElement constructor, so only the
                    // attribute for the current game is kept. For that game the mod string must
                    // carry it, or .Value throws.
                    var newString = new XElement("string",
                        new XAttribute("enum", str.Attribute("enum").Value),
                        CurrentGame == GameType.FarCryNewDawn ? new XAttribute("extra", str.Attribute("extra").Value) : null,
                        CurrentGame == GameType.FarCry4 ? new XAttribute("main", str.Attribute("main").Value) : null,
                        new XAttribute("id", str.Attribute("id").Value),
                        new XAttribute("value", str.Attribute("value").Value));
                    newSection.Add(newString);
                }
                docParent.Add(newSection);
            }
            foreach (XElement sec in parentSection)
            {
                // Every document section with the same hash is updated, and sections without a
                // hash are skipped by the null-conditional.
                foreach (XElement docSection in docParent.Elements("section").Where((e) => e.Attribute("hash")?.Value.ToUpper() == sec.Attribute("hash").Value.ToUpper()).ToList())
                {
                    foreach (XElement childString in sec.Elements("string"))
                    {
                        // A string is matched on id, enum and main (Far Cry 4 only) together. Mod
                        // strings with no match are ignored, never added.
                        XElement targetString = docSection.Elements("string").Where((e) => e.Attribute("id").Value == childString.Attribute("id").Value && (e.Attribute("enum").Value == childString.Attribute("enum").Value) && ((string)childString.Attribute("main") == (string)e.Attribute("main"))).SingleOrDefault();
                        // Casting a missing attribute to string gives null, so two strings that
                        // both lack main still match. Two document strings sharing id, enum and
                        // main make SingleOrDefault throw.
                        if (targetString != null) // only replaces the matching strings in a section
                        {
                            targetString.Attribute("value").Value = childString.Attribute("value").Value;
                        }
                    }
                }
            }
            
            // replaces all instances, does not check for section OR ID, so shouldn't be used for Item Groups as there is an overlap, but this feature can solve a lot of other stuff.
            // Use it when you need to modify an ID that appears in multiple categories/sections (such as "Kill9/Frozen9/Innerbeast9") OR when you literally don't know which ID is being used at a particular location;
            // This is useful for hunting down string IDs within localization files.
            foreach (var replace in parentObject.Elements("ReplaceString"))
            {
                // ReplaceString elements run in order, so each one sees the output of the earlier
                // ones. For example, old "9" and new "10" turn "Kill9" into "Kill10", but they
                // also change every other "9" in every value. An empty old value makes
                // String.Replace throw.
                foreach (XElement stringe in docParent.Descendants("string"))
                {
                    stringe.Attribute("value").Value = stringe.Attribute("value").Value.Replace(replace.Attribute("old").Value, replace.Attribute("new").Value);
                }
            }


        }

    }
}
