/*
 * Checks the reward and weapon editors of SharedFunctions against small binary object files built
 * in memory. Each test reads a file into entries, changes some values, saves them as a package
 * under the temporary base folder, and then reads the same original bytes again. The edits should
 * come back from that package while the defaults still come from the file. Objects and fields are
 * keyed by CRC32 hashes of their names, and strings are stored as UTF-8 with a closing NUL.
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
    public class EditorTests : TempBaseDir
    {
        /// <summary>
        /// Paths inside the game's data. The editors take them as the file their package replaces,
        /// and the reward path must come back as the package's RequiredFile.
        /// </summary>
        internal const string RewardFile = @"databases\generic\rewardobject.ndb", WeaponFile = @"generated\nomadobjecttemplates_rt.fcb";
        /// <summary>
        /// Item IDs for the reward editor, each 16 hex digits of an 8-byte key. The bear's only
        /// Item uses the first one, which the editor reports as ItemSpring; ItemTitanium reads 0
        /// because the file holds none of it.
        /// </summary>
        internal static readonly string[] ItemIDs = { "9D78A1F366072000", "3545A4F366072000", "29E198F366072000", "D258A1F366072000", "B38AB6F364072000", "772CB7F364072000", "8216B7F364072000", "0603B7F364072000", "2318564A67072000" };
        private readonly SharedFunctions shared = NewShared();

        /// <summary>
        /// Gives the object a NameHash and field keys that are the CRC32 hashes of the given names,
        /// and links it both ways. Parent is always set, and unless parent is null (the root) the
        /// object is appended to the parent's Children, so the order of calls fixes the child order
        /// in the file.
        /// </summary>
        private static BinaryObject Obj(BinaryObject parent, string name, params (string field, byte[] value)[] fields)
        {
            var obj = new BinaryObject { NameHash = CRC32.Hash(name), Parent = parent };
            foreach (var (field, value) in fields)
            {
                obj.Fields[CRC32.Hash(field)] = value;
            }
            parent?.Children.Add(obj);
            return obj;
        }

        /// <summary>
        /// Strings in these files are UTF-8 bytes ending in a NUL, so "Bear hunt" becomes 10 bytes.
        /// </summary>
        private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s + "\0");

        /// <summary>
        /// Turns a tree into the bytes of a whole file, which is the form the editors read.
        /// </summary>
        private static byte[] Serialize(BinaryObject root)
        {
            var output = new MemoryStream();
            new BinaryObjectFile { Root = root }.Serialize(output);
            return output.ToArray();
        }

        /// <summary>
        /// Two rewards. The bear has money 100, XP 50, one perk point and an Item child with a
        /// count of two of the first item ID. The fish has money 10 only, so its other values are
        /// absent from the file. The method is internal so the pack tests can store the same file
        /// in a game folder.
        /// </summary>
        internal static byte[] RewardObjects()
        {
            var root = Obj(null, "root");
            var bear = Obj(root, "ManagedObject", ("disLibItemId", Convert.FromHexString("0100000000000000")), ("hidName", Text("Bear hunt")),
                ("iMoney", BitConverter.GetBytes(100)), ("iXP", BitConverter.GetBytes(50)), ("iPerkPoints", BitConverter.GetBytes(1)));
            Obj(bear, "Item", ("disLibItemId", Convert.FromHexString(ItemIDs[0])), ("iCount", BitConverter.GetBytes(2)));
            Obj(root, "ManagedObject", ("disLibItemId", Convert.FromHexString("0200000000000000")), ("hidName", Text("Fish trophy")), ("iMoney", BitConverter.GetBytes(10)));
            return Serialize(root);
        }

        /// <summary>
        /// Three templates. The M16 keeps its fire rate and clip size two levels down (Properties,
        /// then Firing) and its damage one level down. The AK47 keeps its fire rate on the template
        /// itself. The vehicle's FullName lies outside "Weapons.", and the editor is expected to
        /// leave it out.
        /// </summary>
        private static byte[] WeaponTemplates()
        {
            var root = Obj(null, "root");
            var m16 = Obj(root, "Template", ("FullName", Text("Weapons.M16")));
            Obj(Obj(m16, "Properties"), "Firing", ("fFireRate", BitConverter.GetBytes(600f)), ("iClipSize", BitConverter.GetBytes(30)));
            Obj(m16, "Damage", ("fDamage", BitConverter.GetBytes(25.4f)));
            Obj(root, "Template", ("FullName", Text("Weapons.AK47")), ("fFireRate", BitConverter.GetBytes(500f)));
            Obj(root, "Template", ("FullName", Text("Vehicles.Car")), ("fSpeed", BitConverter.GetBytes(80f)));
            return Serialize(root);
        }

        [Fact]
        public void RewardEditorShowsTheFileAndItsSavedPackageGivesTheEditsBack()
        {
            byte[] file = RewardObjects();
            List<RewardEntry> entries = shared.RewardEditorRead(RewardFile, file, "rewards.a3", ItemIDs);

            Assert.Equal(new[] { "Bear hunt", "Fish trophy" }, entries.Select(e => e.Name));
            RewardEntry bear = entries[0];
            // The ID is the 8 disLibItemId bytes written out in hex. RP comes from iXP and Perks
            // from iPerkPoints, and the count of 2 on the first item ID shows as ItemSpring.
            Assert.Equal(("0100000000000000", 100, 50, 1, 2, 0), (bear.ID, bear.Money, bear.RP, bear.Perks, bear.ItemSpring, bear.ItemTitanium));
            Assert.Equal((100, 2), (bear.MoneyDefault, bear.ItemSpringDefault));

            bear.Money = 500;
            bear.ItemSpring = 7;
            bear.ItemTitanium = 3;
            // The bytes in file are not touched, so the later read can see the edits only through
            // the saved package.
            shared.RewardEditorWrite(RewardFile, "rewards.a3", entries, ItemIDs);

            // The path is joined with a backslash, the same way the editor writes it.
            using (ZipArchive zip = ZipFile.OpenRead(dir + shared.FCModifiedFiles + "\\rewards.a3"))
            {
                XElement replace = XDocument.Load(zip.GetEntry("info_replace.xml").Open()).Descendants("Replace").Single();
                Assert.Equal(RewardFile, replace.Attribute("RequiredFile").Value);
                // The fish was not edited, so no object element may carry its key, and each
                // element present must name the bear.
                Assert.All(replace.Elements("object"), o => Assert.Equal("0100000000000000", o.Element("primaryKey").Value));
            }
            // Same original bytes, same package name: values now come from the package, defaults
            // from the file.
            entries = shared.RewardEditorRead(RewardFile, file, "rewards.a3", ItemIDs);
            bear = entries[0];
            Assert.Equal((500, 50, 7, 3), (bear.Money, bear.RP, bear.ItemSpring, bear.ItemTitanium));
            // The defaults stay the file's values: 100 money, 2 of the first item, and 0 of the
            // second, which the file never held.
            Assert.Equal((100, 2, 0), (bear.MoneyDefault, bear.ItemSpringDefault, bear.ItemTitaniumDefault));
            Assert.Equal(10, entries[1].Money);
            // An entry that was never touched reads as unchanged.
            Assert.False(SharedFunctions.RewardChanged(entries[1]));
        }

        [Fact]
        public void AValueSetBackToTheGamesOwnLeavesThePackage()
        {
            byte[] file = RewardObjects();
            List<RewardEntry> entries = shared.RewardEditorRead(RewardFile, file, "rewards.a3", ItemIDs);
            entries[0].Money = 500;
            entries[0].ItemTitanium = 3;
            shared.RewardEditorWrite(RewardFile, "rewards.a3", entries, ItemIDs);

            // This read starts from the package saved above, so money reads 500 and titanium reads
            // 3 before money is set back to the file's 100.
            entries = shared.RewardEditorRead(RewardFile, file, "rewards.a3", ItemIDs);
            entries[0].Money = 100;
            shared.RewardEditorWrite(RewardFile, "rewards.a3", entries, ItemIDs);

            RewardEntry bear = shared.RewardEditorRead(RewardFile, file, "rewards.a3", ItemIDs)[0];
            // Money matches the game's value again, while the titanium edit from the first write
            // is still kept.
            Assert.Equal((100, 3), (bear.Money, bear.ItemTitanium));
        }

        [Fact]
        public void WeaponEditorShowsTheWeaponsAndItsSavedPackageGivesTheEditsBack()
        {
            byte[] file = WeaponTemplates();
            List<WeaponEntry> entries = shared.WeaponEditorRead(WeaponFile, file, "weapons.a3");

            // Only names under "Weapons." are listed, in file order.
            Assert.Equal(new[] { "Weapons.M16", "Weapons.AK47" }, entries.Select(e => e.Name));
            WeaponEntry m16 = entries[0];
            // The fire rate and clip size come from the nested Firing object, and damage 25.4
            // reads as the whole number 25. The M16 has no NearFOV field, so it reads 0.
            Assert.Equal((600, 30, 25, 0), (m16.FireRate, m16.MagSize, m16.Damage, m16.NearFOV));

            m16.FireRate = 900;
            m16.Damage = 40;
            m16.NearFOV = 70;
            shared.WeaponEditorWrite(WeaponFile, "weapons.a3", entries);

            entries = shared.WeaponEditorRead(WeaponFile, file, "weapons.a3");
            m16 = entries[0];
            // Fire rate and damage come back, but NearFOV 70 does not, because the M16 has no such
            // field to hold it. The defaults still read the file's 600 and 25.
            Assert.Equal((900, 30, 40, 0), (m16.FireRate, m16.MagSize, m16.Damage, m16.NearFOV));
            Assert.Equal((600, 25), (m16.FireRateDefault, m16.DamageDefault));
            // The AK47 was not edited and reads its own fire rate of 500.
            Assert.Equal(500, entries[1].FireRate);
        }

        [Fact]
        public void SearchFiltersByName()
        {
            List<WeaponEntry> entries = shared.WeaponEditorRead(WeaponFile, WeaponTemplates(), "weapons.a3");

            // The query " ak" finds Weapons.AK47 but not Weapons.M16, so the leading space and
            // letter case must not block a match. An empty query matches both weapons.
            Assert.Equal(new[] { "Weapons.AK47" }, entries.Where(e => SharedFunctions.EditorNameMatches(e.Name, " ak")).Select(e => e.Name));
            Assert.Equal(2, entries.Count(e => SharedFunctions.EditorNameMatches(e.Name, "")));
        }
    }
}
