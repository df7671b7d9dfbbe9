using Gibbed.Dunia2.FileFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ModInstallerData
{
    /// <summary>
    /// The window-free part of the reward and weapon editors. Both files are object files. The
    /// editors read them as laid out below (field and object names are CRC32-hashed) and save the
    /// user's own package, whose info_replace.xml ReplacePackage_ReplaceObjectFields applies on
    /// the next pack.
    /// Rewards: every object "ManagedObject" with a "disLibItemId" (8 bytes, the entry's ID) is a
    /// reward, named by its String field "hidName"; its Int32 fields are listed in RewardValues,
    /// and each crafting material it gives is a child object "Item" with the material's
    /// "disLibItemId" (one of the item IDs) and an Int32 "iCount".
    /// Weapons: every object "Template" with a String "FullName" that holds at least one field of
    /// WeaponValues, at any depth, is a weapon.
    /// </summary>
    public partial class SharedFunctions
    {
        // Entry property (its twin is property + "Default"), field name, field type.
        static readonly string[][] RewardValues = { new[] { "Money", "iMoney", "Int32" }, new[] { "RP", "iXP", "Int32" }, new[] { "Perks", "iPerkPoints", "Int32" } };
        // In the order of the item IDs that the editor is given (MainClass.rewardEditorItemsIDs).
        static readonly string[] RewardItems = { "ItemSpring", "ItemTitanium", "ItemCarbonFiber", "ItemGear", "ItemCopper", "ItemComponents", "ItemCircuitBoard", "ItemDuctTape", "ItemEthanol" };
        static readonly string[][] WeaponValues = { new[] { "FireRate", "fFireRate", "Float32" }, new[] { "MagSize", "iClipSize", "Int32" }, new[] { "Damage", "fDamage", "Float32" }, new[] { "BulletDropDistance", "fBulletDropDistance", "Float32" }, new[] { "NearFOV", "fNearFOV", "Float32" } };

        private static string EditorHash(string name) => CRC32.Hash(name).ToString("X8");

        public List<RewardEntry> RewardEditorRead(string fileName, byte[] file, string packageFile, string[] itemIDs)
        {
            List<RewardEntry> entries = new List<RewardEntry>();
            Dictionary<string, BinaryObject> custom = new Dictionary<string, BinaryObject>();
            foreach (BinaryObject c in EditorObjects(EditorApplyPackage(fileName, file, packageFile), "ManagedObject", "disLibItemId"))
            {
                custom.TryAdd(Convert.ToHexString(c.Fields[CRC32.Hash("disLibItemId")]), c);
            }
            foreach (BinaryObject r in EditorObjects(file, "ManagedObject", "disLibItemId"))
            {
                RewardEntry entry = new RewardEntry { ID = Convert.ToHexString(r.Fields[CRC32.Hash("disLibItemId")]) };
                r.Fields.TryGetValue(CRC32.Hash("hidName"), out byte[] name);
                entry.NameHex = name == null ? "" : Convert.ToHexString(name);
                entry.Name = name == null ? "" : Encoding.UTF8.GetString(name).TrimEnd('\0');
                BinaryObject c = custom.GetValueOrDefault(entry.ID, r);
                foreach (string[] v in RewardValues)
                {
                    EditorSet(entry, v[0], EditorValue(c.Fields.GetValueOrDefault(CRC32.Hash(v[1])), v[2]), EditorValue(r.Fields.GetValueOrDefault(CRC32.Hash(v[1])), v[2]));
                }
                for (int i = 0; i < RewardItems.Length; i++)
                {
                    EditorSet(entry, RewardItems[i], EditorValue(RewardItem(c, itemIDs[i]), "Int32"), EditorValue(RewardItem(r, itemIDs[i]), "Int32"));
                }
                entries.Add(entry);
            }
            return entries;
        }

        public void RewardEditorWrite(string fileName, string packageFile, IEnumerable<RewardEntry> entries, string[] itemIDs)
        {
            XmlDocument doc = EditorReplaceDocument(fileName, out XmlNode replace);
            foreach (RewardEntry re in entries.Where(RewardChanged))
            {
                XmlNode reward = RewardNode(doc, replace, re.ID);
                foreach (string[] v in RewardValues.Where(v => EditorChanged(re, v[0])))
                {
                    EditorSaveWriteNode(doc, reward, 1, EditorHash(v[1]), EditorGet(re, v[0]).ToString(), v[2]);
                }
                for (int i = 0; i < RewardItems.Length; i++)
                {
                    if (!EditorChanged(re, RewardItems[i])) { continue; }
                    // An item that the game's reward lacks (its default is 0) is added; one that
                    // it lists is found by its ID and changed. An item listed with a count of 0
                    // therefore gets a second one.
                    XmlNode item;
                    if (EditorGet(re, RewardItems[i] + "Default") == 0)
                    {
                        item = EditorSaveWriteNode(doc, reward, 0, EditorHash("Item"));
                        ((XmlElement)item).SetAttribute("addNode", "1");
                        EditorSaveWriteNode(doc, item, 1, EditorHash("disLibItemId"), itemIDs[i], "BinHex");
                    }
                    else
                    {
                        item = EditorSaveWriteNode(doc, reward, 0, EditorHash("Item"));
                        EditorSaveWriteNode(doc, item, 2, EditorHash("disLibItemId"), itemIDs[i]);
                    }
                    EditorSaveWriteNode(doc, item, 1, EditorHash("iCount"), EditorGet(re, RewardItems[i]).ToString(), "Int32");
                }
            }
            EditorWritePackage(packageFile, doc, "My Rewards", fileName);
        }

        private static XmlNode RewardNode(XmlDocument doc, XmlNode replace, string id)
        {
            XmlNode reward = EditorSaveWriteNode(doc, replace, 0, EditorHash("ManagedObject"));
            EditorSaveWriteNode(doc, reward, 2, EditorHash("disLibItemId"), id);
            return reward;
        }

        public static bool RewardChanged(RewardEntry entry) => RewardValues.Select(v => v[0]).Concat(RewardItems).Any(p => EditorChanged(entry, p));

        public List<WeaponEntry> WeaponEditorRead(string fileName, byte[] file, string packageFile)
        {
            List<WeaponEntry> entries = new List<WeaponEntry>();
            Dictionary<string, BinaryObject> custom = new Dictionary<string, BinaryObject>();
            foreach (BinaryObject c in EditorObjects(EditorApplyPackage(fileName, file, packageFile), "Template", "FullName"))
            {
                custom.TryAdd(Convert.ToHexString(c.Fields[CRC32.Hash("FullName")]), c);
            }
            foreach (BinaryObject t in EditorObjects(file, "Template", "FullName"))
            {
                byte[] name = t.Fields[CRC32.Hash("FullName")];
                WeaponEntry entry = new WeaponEntry { Name = Encoding.UTF8.GetString(name).TrimEnd('\0'), NameHex = Convert.ToHexString(name) };
                BinaryObject c = custom.GetValueOrDefault(entry.NameHex, t);
                foreach (string[] v in WeaponValues)
                {
                    List<string> path = new List<string>();
                    BinaryObject holder = EditorFieldHolder(t, CRC32.Hash(v[1]), path);
                    if (holder == null) { continue; }
                    entry.Paths[v[0]] = path.ToArray();
                    EditorSet(entry, v[0], EditorValue(EditorFieldHolder(c, CRC32.Hash(v[1]), new List<string>())?.Fields[CRC32.Hash(v[1])], v[2]), EditorValue(holder.Fields[CRC32.Hash(v[1])], v[2]));
                }
                // Templates without any of the values (vehicles, characters, ...) are not listed.
                if (entry.Paths.Count > 0) { entries.Add(entry); }
            }
            return entries;
        }

        public void WeaponEditorWrite(string fileName, string packageFile, IEnumerable<WeaponEntry> entries)
        {
            XmlDocument doc = EditorReplaceDocument(fileName, out XmlNode replace);
            foreach (WeaponEntry we in entries.Where(WeaponChanged))
            {
                XmlNode template = EditorSaveWriteNode(doc, replace, 0, EditorHash("Template"));
                EditorSaveWriteNode(doc, template, 2, EditorHash("FullName"), we.NameHex);
                foreach (string[] v in WeaponValues.Where(v => EditorChanged(we, v[0]) && we.Paths.ContainsKey(v[0])))
                {
                    // Objects without a primary key are matched among the direct children, so the
                    // whole path down to the field's object is written.
                    XmlNode parent = template;
                    foreach (string hash in we.Paths[v[0]])
                    {
                        parent = EditorSaveWriteNode(doc, parent, 0, hash);
                    }
                    EditorSaveWriteNode(doc, parent, 1, EditorHash(v[1]), EditorGet(we, v[0]).ToString(), v[2]);
                }
            }
            EditorWritePackage(packageFile, doc, "My Weapons Stats", fileName);
        }

        public static bool WeaponChanged(WeaponEntry entry) => WeaponValues.Any(v => EditorChanged(entry, v[0]));

        /// <summary>
        /// Case-insensitive; an empty search matches every name.
        /// </summary>
        public static bool EditorNameMatches(string name, string search) => name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Type 0 writes an object, 1 a field (with its type when one is given) and 2 a primary
        /// key, in the shape that ReplacePackage_ReplaceObjectFields reads, under parent.
        /// </summary>
        public static XmlNode EditorSaveWriteNode(XmlDocument doc, XmlNode parent, int type, string hash, string value = "", string fieldType = "")
        {
            XmlElement node = doc.CreateElement(type == 0 ? "object" : type == 1 ? "field" : "primaryKey");
            node.SetAttribute("hash", hash);
            if (fieldType != "") { node.SetAttribute("type", fieldType); }
            node.InnerText = value;
            return parent.AppendChild(node);
        }

        /// <summary>
        /// The file with only the user's own package applied by the replace engine, as the next
        /// pack writes it, or the file itself when the package does not exist.
        /// </summary>
        private byte[] EditorApplyPackage(string fileName, byte[] file, string packageFile)
        {
            string path = BaseDir + FCModifiedFiles + "\\" + packageFile;
            if (!File.Exists(path)) { return file; }
            List<Package> packages = Packages;
            Packages = new List<Package>();
            try
            {
                int id = 0;
                string errors = "", differentGame = "";
                LoadAndParsePackage(new FileInfo(path), ref id, ref errors, FCModifiedFiles, ref differentGame);
                Packages.ForEach(p => p.Include = true);
                return ReplacePackage_ProccessOnFile(fileName, file);
            }
            finally
            {
                Packages = packages;
            }
        }

        private static IEnumerable<BinaryObject> EditorObjects(byte[] file, string objectName, string keyField)
        {
            BinaryObjectFile bof = new BinaryObjectFile();
            bof.Deserialize(new MemoryStream(file));
            return bof.Root.GetDescendantChild(CRC32.Hash(objectName)).Where(o => o.Fields.ContainsKey(CRC32.Hash(keyField)));
        }

        private static byte[] RewardItem(BinaryObject reward, string itemID) => reward.GetDescendantChild(CRC32.Hash("Item"))
            .FirstOrDefault(i => i.Fields.TryGetValue(CRC32.Hash("disLibItemId"), out byte[] id) && Convert.ToHexString(id) == itemID)?.Fields.GetValueOrDefault(CRC32.Hash("iCount"));

        /// <summary>
        /// The first object, in pre-order from o itself, that holds the field; path gets the
        /// hashes of the objects below o that lead to it.
        /// </summary>
        private static BinaryObject EditorFieldHolder(BinaryObject o, uint field, List<string> path)
        {
            if (o.Fields.ContainsKey(field)) { return o; }
            foreach (BinaryObject child in o.Children)
            {
                path.Add(child.NameHash.ToString("X8"));
                BinaryObject holder = EditorFieldHolder(child, field, path);
                if (holder != null) { return holder; }
                path.RemoveAt(path.Count - 1);
            }
            return null;
        }

        // The window's fields take whole numbers, so a Float32 value is shown rounded.
        private static int EditorValue(byte[] value, string type) => value == null ? 0 : type == "Float32" ? (int)Math.Round(BitConverter.ToSingle(value, 0)) : BitConverter.ToInt32(value, 0);
        private static int EditorGet(object entry, string property) => (int)entry.GetType().GetProperty(property).GetValue(entry);
        private static bool EditorChanged(object entry, string property) => EditorGet(entry, property) != EditorGet(entry, property + "Default");

        private static void EditorSet(object entry, string property, int value, int defaultValue)
        {
            entry.GetType().GetProperty(property).SetValue(entry, value);
            entry.GetType().GetProperty(property + "Default").SetValue(entry, defaultValue);
        }

        private static XmlDocument EditorReplaceDocument(string fileName, out XmlNode replace)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            XmlElement replaceElement = doc.CreateElement("Replace");
            replaceElement.SetAttribute("RequiredFile", fileName);
            replace = doc.AppendChild(doc.CreateElement("InfoReplace")).AppendChild(doc.CreateElement("Replaces")).AppendChild(replaceElement);
            return doc;
        }

        /// <summary>
        /// Replaces the user's package with info_replace.xml and an info.xml whose one Pair takes
        /// the file from the main patch archive, so the pack hands it to the replace engine.
        /// </summary>
        private void EditorWritePackage(string packageFile, XmlDocument infoReplace, string description, string fileName)
        {
            XDocument info = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("Info",
                new XElement("DefaultInclude", "false"), new XElement("Description", description), new XElement("Category", "19"),
                new XElement("Pairs", new XElement("Pair", new XElement("FromDatFile", FCMainModifyFile + ".fat"), new XElement("Source", fileName), new XElement("Target", fileName)))));
            string path = BaseDir + FCModifiedFiles + "\\" + packageFile;
            File.Delete(path);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (Stream s = archive.CreateEntry("info_replace.xml").Open()) { infoReplace.Save(s); }
                using (Stream s = archive.CreateEntry("info.xml").Open()) { info.Save(s); }
            }
        }
    }
}
