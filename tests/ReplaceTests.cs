/*
 * Tests replace packages, whose info_replace.xml lists Replace elements keyed by RequiredFile, as
 * ReplacePackage_ProccessOnFile applies them to binary object files, XML, ndb resources, rcache,
 * oasis string tables and dependency loader files. Each test builds the original file in memory
 * and runs it through the replace step. It then reads the result back with the matching format
 * reader and checks that only the targeted parts changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Gibbed.Dunia2.FileFormats;
using Xunit;

namespace ModInstallerData.Tests
{
    [Collection("BaseDir")]
    public class ReplaceTests : TempBaseDir
    {

        /// <summary>
        /// Same as the overload below with no Options element.
        /// </summary>
        private SharedFunctions Load(params (string name, bool include, string replaces)[] packages) => Load("", packages);

        /// <summary>Writes each package as an .a3 with info_replace.xml (and the given Options) and loads it as the program does.</summary>
        private SharedFunctions Load(string options, params (string name, bool include, string replaces)[] packages)
        {
            var shared = NewShared();
            int id = 0;
            string errors = "", differentGame = "";
            foreach (var (name, include, replaces) in packages)
            {
                string path = dir + shared.FCModifiedFiles + "\\" + name;
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("info_replace.xml").Open()))
                {
                    // include is interpolated as "True" or "False", which sets whether the package
                    // starts selected. options goes between DefaultInclude and Replaces.
                    writer.Write($"<?xml version=\"1.0\" encoding=\"utf-8\"?><PackageInfoReplace><Name>{name}</Name><Games><Game>FC5</Game></Games><DefaultInclude>{include}</DefaultInclude>{options}<Replaces>{replaces}</Replaces></PackageInfoReplace>");
                }
                shared.LoadAndParsePackage(new FileInfo(path), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);
            }
            Assert.Equal("", errors);
            return shared;
        }

        /// <summary>
        /// Root 0x11111111 has one 4-byte field. Its one child 0x22222222 has a float 1 field
        /// (0xBBBBBBBB) and a one-byte field (0xCCCCCCCC) that replaces aim at.
        /// </summary>
        private static byte[] ObjectFile()
        {
            var root = new BinaryObject { NameHash = 0x11111111 };
            root.Fields[0xAAAAAAAA] = new byte[] { 1, 0, 0, 0 };
            var child = new BinaryObject { NameHash = 0x22222222, Parent = root };
            child.Fields[0xBBBBBBBB] = BitConverter.GetBytes(1f);
            child.Fields[0xCCCCCCCC] = new byte[] { 5 };
            root.Children.Add(child);
            var output = new MemoryStream();
            new BinaryObjectFile { Root = root }.Serialize(output);
            return output.ToArray();
        }

        private static BinaryObject ReadObjectFile(byte[] bytes)
        {
            var bof = new BinaryObjectFile();
            bof.Deserialize(new MemoryStream(bytes));
            return bof.Root;
        }

        [Fact]
        public void ObjectFileGetsTheFieldOfItsOwnReplaceOnly()
        {
            // The first Replace writes RequiredFile with capitals and a slash, yet it must match
            // "weapons\\test.fcb". The second is for other.fcb and must not touch this file.
            SharedFunctions shared = Load(("sight.a3", true,
                "<Replace RequiredFile=\"Weapons/Test.fcb\"><object hash=\"22222222\"><field hash=\"BBBBBBBB\" type=\"Float32\">2.5</field></object></Replace>" +
                "<Replace RequiredFile=\"weapons/other.fcb\"><object hash=\"22222222\"><field hash=\"CCCCCCCC\">09</field></object></Replace>"));

            BinaryObject root = ReadObjectFile(shared.ReplacePackage_ProccessOnFile("weapons\\test.fcb", ObjectFile()));

            // The root field has no Replace, so it keeps its bytes.
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, root.Fields[0xAAAAAAAA]);
            BinaryObject child = Assert.Single(root.Children);
            // The Float32 text 2.5 is stored as the four bytes of 2.5f.
            Assert.Equal(BitConverter.GetBytes(2.5f), child.Fields[0xBBBBBBBB]);
            // Still 5, because the 09 write belongs to the Replace for other.fcb.
            Assert.Equal(new byte[] { 5 }, child.Fields[0xCCCCCCCC]);
        }

        [Fact]
        public void NewFieldTakesTheSelectedOptionValue()
        {
            // Option ID 0 has two values. The field has no value of its own; addNode creates it,
            // and ModInstallerOption ties its value to the option.
            SharedFunctions shared = Load("<Options><Option ID=\"0\" name=\"Zoom\"><option name=\"Near\" value=\"0000803F\"/><option name=\"Far\" value=\"00002040\"/></Option></Options>",
                ("zoom.a3", true, "<Replace RequiredFile=\"weapons\\test.fcb\"><object hash=\"22222222\"><field hash=\"DDDDDDDD\" addNode=\"1\" ModInstallerOption=\"1\"/></object></Replace>"));
            // Set after loading and before processing. Index 1 picks the second value, "00002040",
            // which the assertion expects as the bytes of 2.5f.
            shared.Packages[0].Options[0].OptionSelected = 1;

            BinaryObject child = ReadObjectFile(shared.ReplacePackage_ProccessOnFile("weapons\\test.fcb", ObjectFile())).Children[0];

            Assert.Equal(BitConverter.GetBytes(2.5f), child.Fields[0xDDDDDDDD]);
        }

        [Fact]
        public void ReplaceOfAPackageThatIsNotSelectedChangesNothing()
        {
            // DefaultInclude is false, so the package is not selected.
            SharedFunctions shared = Load(("off.a3", false, "<Replace RequiredFile=\"weapons\\test.fcb\"><object hash=\"22222222\"><field hash=\"CCCCCCCC\">09</field></object></Replace>"));
            byte[] original = ObjectFile();

            Assert.False(shared.ReplacePackage_HasReplaces("weapons\\test.fcb"));
            // With no selected replace, the bytes come back equal to the input.
            Assert.Equal(original, shared.ReplacePackage_ProccessOnFile("weapons\\test.fcb", original));
        }

        [Fact]
        public void XmlFileGetsAttributeChangedAndNodeAdded()
        {
            // The first Item has no id of its own. Its primaryKey id="2" picks the existing Item
            // to change v on. The second Item, with addNode, adds a new element with id 3.
            SharedFunctions shared = Load(("menu.a3", true, "<Replace RequiredFile=\"ui\\menu.xml\"><Item v=\"z\"><primaryKey id=\"2\"/></Item><Item id=\"3\" addNode=\"1\"/></Replace>"));
            byte[] original = Encoding.UTF8.GetBytes("<Root><Item id=\"1\" v=\"a\"/><Item id=\"2\" v=\"b\"><Sub>x</Sub></Item></Root>");

            XElement root = XDocument.Load(new MemoryStream(shared.ReplacePackage_ProccessOnFile("ui\\menu.xml", original))).Root;

            // The new Item comes last and has no v, so the string cast gives null and the pair
            // reads "3:".
            Assert.Equal(new[] { "1:a", "2:z", "3:" }, root.Elements("Item").Select(e => e.Attribute("id").Value + ":" + (string)e.Attribute("v")));
            // Changing an attribute keeps the element's children.
            Assert.Equal("x", root.Elements("Item").ElementAt(1).Element("Sub").Value);
        }

        [Fact]
        public void RmlNdbGetsValueChangedAndNodeRemoved()
        {
            // Money becomes 500 on the Generic keyed by disLibItemId 200, and the one keyed by 300
            // is removed.
            SharedFunctions shared = Load(("rewards.a3", true, "<Replace RequiredFile=\"databases\\generic\\rewardobject.ndb\"><Generic Money=\"500\"><primaryKey disLibItemId=\"200\"/></Generic><Generic removeNode=\"1\"><primaryKey disLibItemId=\"300\"/></Generic></Replace>"));
            var ndb = new MemoryStream();
            // FromXML turns the readable XML into the binary ndb form that the replace step gets.
            new XmlResourceFile().FromXML(new MemoryStream(Encoding.UTF8.GetBytes("<RewardObjects><Generic disLibItemId=\"100\" Money=\"10\"/><Generic disLibItemId=\"200\" Money=\"20\"/><Generic disLibItemId=\"300\" Money=\"30\"/></RewardObjects>")), ndb);

            var xml = new MemoryStream();
            // FromRML turns the result back into XML, so it can be checked by attribute.
            new XmlResourceFile().FromRML(new MemoryStream(shared.ReplacePackage_ProccessOnFile("databases\\generic\\rewardobject.ndb", ndb.ToArray())), xml);
            // Rewound so XDocument.Load reads from the start of what FromRML wrote.
            xml.Seek(0, SeekOrigin.Begin);

            // Item 100 is untouched, 200 has its new Money, and 300 is gone.
            Assert.Equal(new[] { "100:10", "200:500" }, XDocument.Load(xml).Root.Elements("Generic").Select(e => e.Attribute("disLibItemId").Value + ":" + e.Attribute("Money").Value));
        }

        [Fact]
        public void RcacheGetsTheFileAddedToItsType()
        {
            // The replace adds the file a\b.xbt to the type named CTextureResource.
            SharedFunctions shared = Load(("cache.a3", true, "<Replace RequiredFile=\"generated\\test.rcache\"><Type id=\"CTextureResource\"><File name=\"a\\b.xbt\"/></Type></Replace>"));
            var root = new BinaryObject { NameHash = 1 };
            // The root field holds a 32-bit 1, which the assertion expects to become 2 once a file
            // is added.
            root.Fields[0x44186B66] = BitConverter.GetBytes(1);
            var type = new BinaryObject { NameHash = 2, Parent = root };
            // The type child is matched by the CRC32 of its name.
            type.Fields[0x9C5891A6] = BitConverter.GetBytes(CRC32.Hash("CTextureResource"));
            // The file list is a uint32 count (1) followed by one uint64 entry (7).
            type.Fields[0x6F0AC77A] = BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(7UL)).ToArray();
            root.Children.Add(type);
            var file = new MemoryStream();
            new BinaryObjectFile { Root = root }.Serialize(file);

            BinaryObject result = ReadObjectFile(shared.ReplacePackage_ProccessOnFile("generated\\test.rcache", file.ToArray()));

            Assert.Equal(BitConverter.GetBytes(2), result.Fields[0x44186B66]);
            byte[] files = result.Children[0].Fields[0x6F0AC77A];
            // After the add: count 2, the old entry 7 kept first, then the CRC64 of "a\\b.xbt"
            // appended.
            Assert.Equal(new[] { 2UL, 7UL, CRC64.Hash("a\\b.xbt") }, new[] { BitConverter.ToUInt32(files, 0), BitConverter.ToUInt64(files, 4), BitConverter.ToUInt64(files, 12) });
        }

        [Fact]
        public void OasisGetsItsStringChangedAndANewSectionAdded()
        {
            const string file = "languages\\english\\oasisstrings_compressed.bin";
            // The section with hash 0000000A gets string id 5 set to "new". The second section,
            // named Added, is not in the file and must be created.
            SharedFunctions shared = Load(("strings.a3", true, "<Replace RequiredFile=\"" + file + "\"><section hash=\"0000000A\"><string enum=\"1\" id=\"5\" value=\"new\"/></section>" +
                "<section hash=\"E52B7B7C\" name=\"Added\"><string enum=\"2\" id=\"6\" value=\"added\"/></section></Replace>"));
            var oasis = new MemoryStream();
            // Builds the FarCry5 binary string table from a single section, Menu, whose string id
            // 5 is "old".
            ModInstaller_Data.OasisNew.OasisSerialize(new MemoryStream(Encoding.UTF8.GetBytes("<stringtable><section hash=\"0000000A\" name=\"Menu\"><string enum=\"1\" id=\"5\" value=\"old\"/></section></stringtable>")), oasis, GameType.FarCry5);

            var xml = new MemoryStream();
            ModInstaller_Data.OasisNew.OasisDeserialize(new MemoryStream(shared.ReplacePackage_ProccessOnFile(file, oasis.ToArray())), xml, GameType.FarCry5);
            xml.Seek(0, SeekOrigin.Begin);

            // The existing section keeps its name and gets the new value. The added section's hash
            // is expected as the CRC32 of its name, in eight hex digits.
            Assert.Equal(new[] { "0000000A:Menu:new", CRC32.Hash("Added").ToString("X8") + ":Added:added" },
                XDocument.Load(xml).Root.Elements("section").Select(e => e.Attribute("hash").Value + ":" + e.Attribute("name").Value + ":" + e.Element("string").Attribute("value").Value));
        }

        /// <summary>A dependency loader file: each file's children, all of type CTextureResource.</summary>
        private static byte[] Depload(params (string file, string[] deps)[] items)
        {
            // Layout: item count, then per file its start index, child count and CRC64 hash. Then
            // the child total and every child's CRC64, then the total again with one zero byte per
            // child, then a type list of one entry, CTextureResource. For a.ent→b.ent and
            // b.ent→c.xbt the records are (0,1,a) and (1,1,b), the total is 2, and the names are
            // b.ent and c.xbt.
            var output = new MemoryStream();
            var w = new BinaryWriter(output);
            w.Write(items.Length);
            int start = 0;
            foreach (var (file, deps) in items)
            {
                w.Write(start);
                w.Write(deps.Length);
                w.Write(CRC64.Hash(file));
                // start counts the children written so far, so each file's children are a run in
                // the shared name list.
                start += deps.Length;
            }
            w.Write(start);
            foreach (string dep in items.SelectMany(i => i.deps))
                w.Write(CRC64.Hash(dep));
            w.Write(start);
            w.Write(new byte[start]);
            w.Write(1);
            w.Write(CRC32.Hash("CTextureResource"));
            return output.ToArray();
        }

        /// <summary>Each file's hash with the hashes of its children.</summary>
        private static Dictionary<ulong, ulong[]> ReadDepload(byte[] bytes)
        {
            var r = new BinaryReader(new MemoryStream(bytes));
            // Reads only the item table and the name list. The type bytes after them are not
            // needed for the check.
            var items = Enumerable.Range(0, r.ReadInt32()).Select(_ => (start: r.ReadInt32(), count: r.ReadInt32(), hash: r.ReadUInt64())).ToList();
            ulong[] names = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadUInt64()).ToArray();
            // A file's children are names[start .. start+count).
            return items.ToDictionary(i => i.hash, i => names.Skip(i.start).Take(i.count).ToArray());
        }

        /// <summary>
        /// The same change written in two syntaxes: File/Dependency with fileName and type, and
        /// elements named by resource type with ID and hash. Both must give the same result.
        /// </summary>
        [Theory]
        [InlineData("<File name=\"a.ent\" type=\"add\"><Dependency fileName=\"b.ent\" type=\"remove\"/><Dependency fileName=\"d.xbt\" type=\"add\"/></File>")]
        [InlineData("<CBinaryResourceContainer ID=\"a.ent\" hash=\"add\"><CTextureResource ID=\"b.ent\" hash=\"remove\"/><CTextureResource ID=\"d.xbt\" hash=\"add\"/></CBinaryResourceContainer>")]
        public void DeploadChangesOnlyTheNamedFile(string file)
        {
            SharedFunctions shared = Load(("deps.a3", true, "<Replace RequiredFile=\"generated\\test_depload.dat\">" + file + "</Replace>"));

            // Original links: a.ent has child b.ent, and b.ent has child c.xbt.
            Dictionary<ulong, ulong[]> result = ReadDepload(shared.ReplacePackage_ProccessOnFile("generated\\test_depload.dat", Depload(("a.ent", new[] { "b.ent" }), ("b.ent", new[] { "c.xbt" }))));

            // a.ent loses b.ent and gains d.xbt.
            Assert.Equal(new[] { CRC64.Hash("d.xbt") }, result[CRC64.Hash("a.ent")]);
            // b.ent is not named in the replace, so its child stays.
            Assert.Equal(new[] { CRC64.Hash("c.xbt") }, result[CRC64.Hash("b.ent")]);
        }
    }
}
