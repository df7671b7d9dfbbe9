/*
 * Applies mod patch XML to loaded game data: dependency-loader item lists, a resource-cache XML
 * table, a sound-info XML tree, and combined move-file trees. Each method walks the patch
 * element's children and adds new entries, edits matching ones in place, or marks them for
 * removal. The two dependency methods work in two passes: first they append fresh items built from
 * replace-marked entries, then they adjust the child lists of existing items whose hash matches an
 * add-marked entry. Sound-info removals are only collected into the caller's nodesToClear list.
 * Combined-move patches recurse through nested elements, matching items by their Fields values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Controls;
using Gibbed.Dunia2.FileFormats;
using Microsoft.Win32;
using System.Globalization;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Net.Http.Headers;
using K4os.Compression.LZ4;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// Entries are told apart by the "type" attribute on File elements, and names are turned
        /// into ulong keys through Helpers.FileNameToHash. A File with no type counts as "replace".
        /// It is appended as a new item even if docParent already holds one with the same hash, so
        /// nothing is deduplicated here.
        /// </summary>
        private void ReplacePackage_ReplaceDeploadOld(XElement parentObject, List<DependencyLoaderItem> docParent)
        {
            // first create all the nodes, part 1
            foreach (XElement xItem in parentObject.Elements("File").Where(e => e.Attribute("type") == null || e.Attribute("type")?.Value == "replace"))
            {
                DependencyLoaderItem dlItem = new DependencyLoaderItem();
                dlItem.FileName = Helpers.FileNameToHash(xItem.Attribute("name").Value);
                dlItem.Children = new List<DependencyLoaderItemChild>();

                foreach (XElement dependency in xItem.Elements("Dependency"))
                {
                    DependencyLoaderItemChild dlChild = new DependencyLoaderItemChild();
                    dlChild.FileName = Helpers.FileNameToHash(dependency.Attribute("fileName").Value);
                    // Every Dependency under a replace File must carry both fileName and type; a
                    // missing attribute makes Attribute return null and .Value throws.
                    dlChild.Type = dependency.Attribute("type").Value;

                    dlItem.Children.Add(dlChild);
                }

                docParent.Add(dlItem);
            }

            // then do the children
            foreach (XElement xItem in parentObject.Elements("File").Where(e => e.Attribute("type")?.Value == "add"))
            {
                // Add-marked Files never create items. They only patch items already in docParent,
                // including those appended by the first loop, so a replace and an add for the same
                // name in one patch combine.
                ulong hash = Helpers.FileNameToHash(xItem.Attribute("name").Value);
                // Listed before hash is reused for the dependencies below.
                foreach (DependencyLoaderItem dlItem in docParent.Where(e => e.FileName == hash).ToList())
                {
                    // Within one item the order is replace, then add, then remove. With children
                    // A,B and a patch that replaces A by C, adds D and removes D, the list goes
                    // C,B then C,B,D then C,B.
                    foreach (XElement xChild in xItem.Elements("Dependency").Where(e => e.Attribute("type")?.Value == "replace"))
                    {
                        hash = Helpers.FileNameToHash(xChild.Attribute("fileName").Value);
                        // SingleOrDefault throws InvalidOperationException if two children share
                        // the hash. A replace naming a child that is not present is silently
                        // ignored.
                        DependencyLoaderItemChild dlChild = dlItem.Children.Where(e => e.FileName == hash).SingleOrDefault();
                        if (dlChild != null)
                        {
                            hash = Helpers.FileNameToHash(xChild.Attribute("newFileName").Value);
                            dlChild.FileName = hash;
                            // The replacement needs both newFileName and newType; the child keeps
                            // its list position and only its name and type change.
                            dlChild.Type = xChild.Attribute("newType").Value;
                        }
                    }
                    foreach (XElement xChild in xItem.Elements("Dependency").Where(e => e.Attribute("type")?.Value == "add"))
                    {
                        DependencyLoaderItemChild dlChild = new DependencyLoaderItemChild();
                        dlChild.FileName = Helpers.FileNameToHash(xChild.Attribute("fileName").Value);
                        // Unlike the replace branch, the type written here is the attribute value
                        // that selected this branch, so an added child always gets the type "add".
                        dlChild.Type = xChild.Attribute("type").Value;

                        dlItem.Children.Add(dlChild);
                    }
                    foreach (XElement xChild in xItem.Elements("Dependency").Where(e => e.Attribute("type")?.Value == "remove"))
                    {
                        hash = Helpers.FileNameToHash(xChild.Attribute("fileName").Value);
                        // A remove for a hash that is not present does nothing; duplicates throw
                        // as in the replace lookup.
                        DependencyLoaderItemChild dlChild = dlItem.Children.Where(e => e.FileName == hash).SingleOrDefault();
                        if (dlChild != null)
                        {
                            dlItem.Children.Remove(dlChild);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same two-pass scheme as ReplacePackage_ReplaceDeploadOld, but for
        /// CBinaryResourceContainer elements. The operation marker is the "hash" attribute, names
        /// come from ID, and a dependency's type is its element name rather than an attribute.
        /// </summary>
        private void ReplacePackage_ReplaceDepload(XElement parentObject, List<DependencyLoaderItem> docParent)
        {
            // first create all the nodes, part 1
            foreach (XElement xItem in parentObject.Elements("CBinaryResourceContainer").Where(e => e.Attribute("hash") == null || e.Attribute("hash")?.Value == "replace"))
            {
                DependencyLoaderItem dlItem = new DependencyLoaderItem();
                dlItem.FileName = Helpers.FileNameToHash(xItem.Attribute("ID").Value);
                dlItem.Children = new List<DependencyLoaderItemChild>();

                // Every child element counts as a dependency regardless of its name, so each one
                // must have an ID attribute.
                foreach (XElement dependency in xItem.Elements())
                {
                    DependencyLoaderItemChild dlChild = new DependencyLoaderItemChild();
                    dlChild.FileName = Helpers.FileNameToHash(dependency.Attribute("ID").Value);
                    dlChild.Type = dependency.Name.ToString();

                    dlItem.Children.Add(dlChild);
                }

                docParent.Add(dlItem);
            }

            // then do the children
            foreach (XElement xItem in parentObject.Elements("CBinaryResourceContainer").Where(e => e.Attribute("hash")?.Value == "add"))
            {
                ulong hash = Helpers.FileNameToHash(xItem.Attribute("ID").Value);
                // Listed before hash is reused for the dependencies below.
                foreach (DependencyLoaderItem dlItem in docParent.Where(e => e.FileName == hash).ToList())
                {
                    // Replace, add and remove run in that order here too, with the same effect on
                    // a child that is touched by more than one operation.
                    foreach (XElement xChild in xItem.Elements().Where(e => e.Attribute("hash")?.Value == "replace"))
                    {
                        hash = Helpers.FileNameToHash(xChild.Attribute("ID").Value);
                        DependencyLoaderItemChild dlChild = dlItem.Children.Where(e => e.FileName == hash).SingleOrDefault();
                        if (dlChild != null)
                        {
                            hash = Helpers.FileNameToHash(xChild.Attribute("newID").Value);
                            dlChild.FileName = hash;
                            dlChild.Type = xChild.Attribute("newType").Value;
                        }
                    }
                    foreach (XElement xChild in xItem.Elements().Where(e => e.Attribute("hash")?.Value == "add"))
                    {
                        DependencyLoaderItemChild dlChild = new DependencyLoaderItemChild();
                        dlChild.FileName = Helpers.FileNameToHash(xChild.Attribute("ID").Value);
                        // The element name becomes the child's type, so an added dependency keeps
                        // the same kind of type as the ones built in the first loop.
                        dlChild.Type = xChild.Name.ToString();

                        dlItem.Children.Add(dlChild);
                    }
                    foreach (XElement xChild in xItem.Elements().Where(e => e.Attribute("hash")?.Value == "remove"))
                    {
                        hash = Helpers.FileNameToHash(xChild.Attribute("ID").Value);
                        DependencyLoaderItemChild dlChild = dlItem.Children.Where(e => e.FileName == hash).SingleOrDefault();
                        if (dlChild != null)
                        {
                            dlItem.Children.Remove(dlChild);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The document keeps a global table count and, per type, a hex blob whose first 8
        /// characters are a byte-swapped file count followed by 16-character file hashes. Each File
        /// in the patch appends one hash and bumps both counts.
        /// </summary>
        private void ReplacePackage_ReplaceRcache(XElement parentObject, XElement docParent = null)
        {
            // The global count is found through the fixed attribute hash 44186B66 and must occur
            // exactly once. More than one match makes SingleOrDefault throw.
            XElement docTableCount = docParent.Descendants().Where(e => e.Attribute("hash")?.Value == "44186B66").SingleOrDefault();
            // The stored hex is byte-swapped before use. For example "02000000" parses to
            // 0x02000000, and the swap gives 2.
            uint colossusTableCount = Gibbed.IO.NumberHelpers.Swap(uint.Parse(docTableCount.Value, NumberStyles.HexNumber));

            foreach (XElement xItem in parentObject.Elements("Type"))
            {
                // A type is located by comparing element values with the byte-swapped CRC32 of its
                // id, formatted as 8 uppercase hex digits. The parent of that match holds the
                // type's data.
                XElement idCheckElement = docParent.Descendants().Where(e => e.Attribute("hash")?.Value == "9C5891A6" && e.Value == Gibbed.IO.NumberHelpers.Swap(CRC32.Hash(xItem.Attribute("id").Value)).ToString("X8")).SingleOrDefault()?.Parent;
                XElement docFileData = idCheckElement.Elements().Where(e => e.Attribute("hash")?.Value == "6F0AC77A").SingleOrDefault();
                // Everything after the 8-character count prefix is the existing list of hashes,
                // which new ones are appended to.
                string hashList = docFileData.Value.Remove(0, 8);
                uint docFileCount = Gibbed.IO.NumberHelpers.Swap(uint.Parse(docFileData.Value.Substring(0, 8), NumberStyles.HexNumber));


                foreach (XElement xFile in xItem.Elements("File"))
                {
                    // Each file name is CRC64-hashed, byte-swapped and written as 16 hex digits.
                    // This matches the width of the entries already in hashList.
                    string fileHash = Gibbed.IO.NumberHelpers.Swap(Gibbed.Dunia2.FileFormats.CRC64.Hash(xFile.Attribute("name").Value)).ToString("X16");
                    hashList = hashList + fileHash;
                    docFileCount++;
                    // The global count grows across every type in the patch, while docFileCount is
                    // reset for each type.
                    colossusTableCount++;
                }
                // Example: "01000000" followed by one 16-digit hash, plus one patched File,
                // becomes "02000000" followed by 32 digits.
                docFileData.Value = Gibbed.IO.NumberHelpers.Swap(docFileCount).ToString("X8") + hashList;
            }

            // Written once, after all types have been processed, so it reflects every file added
            // in this call.
            docTableCount.Value = Gibbed.IO.NumberHelpers.Swap(colossusTableCount).ToString("X8");

        }


        /// <summary>
        /// Patch entries are marked with addNode="1" or removeNode="1". For Events only, unmarked
        /// entries edit an existing node in place.
        /// </summary>
        private void ReplacePackage_ReplaceSoundInfo(XElement parentObject, List<XElement> nodesToClear, XElement docParent = null)
        {
            #region ReplaceEvents
            XElement eventElement = parentObject.Element("Events");
            if (eventElement != null)
            {
                XElement docEventElement = docParent.Element("Events");

                foreach (XElement xEvent in eventElement.Elements("Event").Where(e => e.Attribute("addNode")?.Value == "1"))
                {
                    XElement newEvent = new XElement(xEvent);
                    // The patch element is deep-copied with the XElement copy constructor, so the
                    // patch tree itself stays unchanged.
                    docEventElement.Add(newEvent);
                }

                foreach (XElement xEvent in eventElement.Elements("Event").Where(e => e.Attribute("addNode") == null && e.Attribute("removeNode") == null))
                {
                    string PrimaryKeyShortID = xEvent.Attribute("PrimaryKeyShortID").Value;
                    // Existing events are matched where their ShortID equals the patch's
                    // PrimaryKeyShortID, and the first match wins. If nothing matches, the entry
                    // is skipped. Every document Event must have a ShortID, or the lookup throws.
                    XElement eventNode = docEventElement.Elements("Event").Where(e => e.Attribute("ShortID").Value == PrimaryKeyShortID).FirstOrDefault();
                    if (eventNode != null)
                    {
                        // only exists in base game's soundinfo
                        string SoundBankID = xEvent.Attribute("SoundBankID")?.Value;

                        // these only exists in updates
                        string Priority = xEvent.Attribute("Priority")?.Value;
                        string MemoryNodeId = xEvent.Attribute("MemoryNodeId")?.Value;
                        string MaxRadius = xEvent.Attribute("MaxRadius")?.Value;
                        string Unknown = xEvent.Attribute("Unknown")?.Value;	
                        string Duration = xEvent.Attribute("Duration")?.Value;

                        // Each field is overwritten only when the patch supplies it. The target
                        // event must already have that attribute, because setting .Value on a
                        // missing attribute throws.
                        if (SoundBankID != null)
                        {
                            eventNode.Attribute("SoundBankID").Value = SoundBankID;
                        }

                        if (Priority != null)
                        {
                            eventNode.Attribute("Priority").Value = Priority;
                        }

                        if (MemoryNodeId != null)
                        {
                            eventNode.Attribute("MemoryNodeId").Value = MemoryNodeId;
                        }

                        if (MaxRadius != null)
                        {
                            eventNode.Attribute("MaxRadius").Value = MaxRadius;
                        }

                        if (Unknown != null)
                        {
                            eventNode.Attribute("Unknown").Value = Unknown;
                        }

                        if (Duration != null)
                        {
                            eventNode.Attribute("Duration").Value = Duration;
                        }

                    }
                }

                // Adds run before removals, so a removal can match an event added earlier in the
                // same call. Matches are only queued in nodesToClear; detaching them is left to
                // whoever consumes that list.
                foreach(XElement removeEvent in eventElement.Elements("Event").Where(e => e.Attribute("removeNode")?.Value == "1"))
                {
                    XElement removeNode = docEventElement.Elements("Event").Where(e => e.Attribute("ShortID").Value == removeEvent.Attribute("ShortID").Value).FirstOrDefault();
                    nodesToClear.Add(removeNode);
                }

            }
            #endregion
            #region ReplaceInitSoundBanks
            // Init banks support only add and remove, with no in-place edits; removals are queued
            // the same way as for events.
            XElement initSoundBanks = parentObject.Element("InitSoundBanks");
            if (initSoundBanks != null)
            {
                XElement docInitSoundBanks = docParent.Element("InitSoundBanks");

                foreach (XElement xInit in initSoundBanks.Elements("InitBank").Where(e => e.Attribute("addNode")?.Value == "1"))
                {
                    XElement newInit = new XElement(xInit);
                    docInitSoundBanks.Add(newInit);
                }

                foreach (XElement removeInitSoundBank in initSoundBanks.Elements("InitBank").Where(e => e.Attribute("removeNode")?.Value == "1"))
                {
                    XElement removeNode = docInitSoundBanks.Elements("InitBank").Where(e => e.Attribute("ShortID").Value == removeInitSoundBank.Attribute("ShortID").Value).FirstOrDefault();
                    nodesToClear.Add(removeNode);
                }
            }
            #endregion
            #region ReplaceSoundBanks
            // Banks follow the same add-then-queue-removal pattern, keyed by ShortID.
            XElement soundBanks = parentObject.Element("SoundBanks");
            if (soundBanks != null)
            {
                XElement docSoundBanks = docParent.Element("SoundBanks");

                foreach (XElement xSound in soundBanks.Elements("Bank").Where(e => e.Attribute("addNode")?.Value == "1"))
                {
                    XElement newSound = new XElement(xSound);
                    docSoundBanks.Add(newSound);
                }

                foreach (XElement removeSoundBank in soundBanks.Elements("Bank").Where(e => e.Attribute("removeNode")?.Value == "1"))
                {
                    XElement removeNode = docSoundBanks.Elements("Bank").Where(e => e.Attribute("ShortID").Value == removeSoundBank.Attribute("ShortID").Value).FirstOrDefault();
                    nodesToClear.Add(removeNode);
                }
            }
            #endregion
        }

        /// <summary>
        /// Root entries are chosen by their count attribute: missing or -1 removes, 0 inserts, and
        /// any other value patches existing roots whose Fields["count"] holds that same string.
        /// </summary>
        private void ReplacePackage_ReplaceCombined(XElement parentObject, MoveBinDataChunkItem docParent)
        {
            foreach (XElement xChild in parentObject.Elements("CMove_BlendRoot_DTRoot").Where(e => e.Attribute("count") == null || e.Attribute("count").Value == "-1"))
            {
                string nodeHash = xChild.Attribute("hash").Value;
                // Removal runs before insertion. A root sent once with count -1 and once with
                // count 0 under the same hash is therefore replaced rather than duplicated.
                docParent.Children.RemoveAll(e => e.Fields["hash"] == nodeHash);
            }

            foreach (XElement xChild in parentObject.Elements("CMove_BlendRoot_DTRoot").Where(e => e.Attribute("count")?.Value == "0"))
            {
                docParent.Children.Add(CCombinedMoveFile.ParseXML(xChild));
            }

            foreach (XElement moveRoot in parentObject.Elements("CMove_BlendRoot_DTRoot").Where(e => e.Attribute("count")?.Value != null && e.Attribute("count")?.Value != "0" && e.Attribute("count")?.Value != "-1"))
            {
                foreach (MoveBinDataChunkItem moveRootItem in docParent.Children.Where(e => e.Fields["count"] == moveRoot.Attribute("count").Value))
                {
                    ReplacePackage_ReplaceCombinedSub(moveRoot, moveRootItem);

                }
            }

            // Any direct child with a uniqueID, including a CMove_BlendRoot_DTRoot, also patches
            // every item GetDescendantChild returns for that id. All of its attributes, uniqueID
            // included, are written into Fields.
            foreach (XElement xChild in parentObject.Elements().Where(e => e.Attribute("uniqueID") != null))
            {
                foreach (MoveBinDataChunkItem moveRootItem in docParent.GetDescendantChild(xChild.Attribute("uniqueID").Value))
                {
                    foreach (XAttribute val in xChild.Attributes())
                    {
                        // The indexer assignment adds a missing key or overwrites an existing one.
                        moveRootItem.Fields[val.Name.ToString()] = val.Value;
                    }
                    ReplacePackage_ReplaceCombinedSub(xChild, moveRootItem);
                }
            }
        }

        /// <summary>
        /// Matches patch elements to document children by element name against Fields["Class"], and
        /// recurses into nested elements.
        /// </summary>
        private void ReplacePackage_ReplaceCombinedSub(XElement parentObject, MoveBinDataChunkItem docParent)
        {
            foreach (XElement cMoveClass in parentObject.Elements())
            {
                // The counter gives each same-class child a zero-based position. With three
                // children of class X and count="1", only the second is touched. Without count,
                // all three are.
                int cMoveClassCounter = -1;
                List<MoveBinDataChunkItem> removeClasses = new List<MoveBinDataChunkItem>();
                foreach (MoveBinDataChunkItem moveClassItem in docParent.Children.Where(e => e.Fields["Class"] == cMoveClass.Name.ToString()))
                {
                    // The counter advances before the count check, so it counts every same-class
                    // child, not only those that end up patched.
                    cMoveClassCounter++;

                    if (cMoveClass.Attributes("count").Count() > 0 && cMoveClass.Attribute("count").Value != cMoveClassCounter.ToString())
                    { continue; }

                    if (cMoveClass.Attribute("removeNode")?.Value == "1")
                    {
                        removeClasses.Add(moveClassItem);
                        // Removals are gathered and applied after the loop, because removing from
                        // docParent.Children while the Where query is enumerating it would throw
                        // InvalidOperationException.
                        continue;
                    }

                    // The count attribute only selects the target and is never stored in Fields;
                    // every other attribute overwrites or adds a field.
                    foreach (XAttribute val in cMoveClass.Attributes().Where(e => e.Name.ToString() != "count"))
                    {
                        moveClassItem.Fields[val.Name.ToString()] = val.Value;
                    }

                    // Nested patch elements are applied against the matched item's own children,
                    // so the same name and position matching repeats one level down.
                    if (cMoveClass.Elements().Count() > 0)
                    {
                        ReplacePackage_ReplaceCombinedSub(cMoveClass, moveClassItem);
                    }
                }
                foreach (MoveBinDataChunkItem removeClass in removeClasses)
                {
                    docParent.Children.Remove(removeClass);
                }
            }
        }

    }

}
