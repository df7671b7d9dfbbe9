/*
 * Packs mod packages into a small fake game folder and checks the result through SharedFunctions
 * itself. Game writes a patch.fat/patch.dat pair holding uncompressed files, Load writes and
 * parses packages, and each test calls PackPatch and then reads files back out of the dat. The
 * cases cover repacking from the game's own data, backup and restore, a refused selection, hash
 * checks around packing, copying an LZO entry, patching the executable's bytes, and an editor
 * package that follows its Include row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Gibbed.Dunia2.FileFormats;
using Xunit;

namespace ModInstallerData.Tests
{
    [Collection("BaseDir")]
    public class PackTests : TempBaseDir
    {
        private const string Credits = "<?xml version=\"1.0\" encoding=\"utf-8\"?><stringtable><section><string enum=\"Credit_Name_1\" value=\"Ubisoft\" /></section></stringtable>";

        public PackTests()
        {
            // The executable test writes FarCry5.exe into this folder.
            Directory.CreateDirectory(dir + "game\\bin");
        }

        /// <summary>
        /// A game folder whose patch.fat/patch.dat hold the given files uncompressed; each char of
        /// a text is one byte (Latin1), so a binary file is given as Latin1 text.
        /// </summary>
        private SharedFunctions Game(GameType game, params (string name, string text)[] files)
        {
            // FatPath is set here. The pack, hash and read calls all work from it, and they find
            // the .dat by its name.
            var shared = NewShared(game);
            shared.FatPath = dir + "game\\" + shared.FCDataPath + "patch.fat";
            var entries = new SortedDictionary<ulong, FatEntry>();
            // Each file goes at the current offset, then 16 - length % 16 zero bytes, so every
            // entry starts on a 16-byte boundary. For example, "one" takes 3 bytes plus 13 of
            // padding, and the next file starts at 16. A length that is already a multiple of 16
            // gets 16 more bytes.
            using (FileStream dat = File.Create(shared.FatPath.Replace(".fat", ".dat")))
            {
                foreach (var (name, text) in files)
                {
                    byte[] bytes = Encoding.Latin1.GetBytes(text);
                    // Equal compressed and uncompressed sizes, with the default scheme, mark the
                    // entry as stored as-is. If a name is given twice only the last entry is kept,
                    // although both byte runs stay in the dat.
                    entries[CRC64.Hash(name)] = new FatEntry { NameHash = CRC64.Hash(name), UncompressedSize = (uint)bytes.Length, CompressedSize = (uint)bytes.Length, Offset = dat.Position };
                    dat.Write(bytes);
                    dat.Write(new byte[16 - bytes.Length % 16]);
                }
            }
            // Writes the fat from the entries, which the SortedDictionary keeps in name-hash
            // order.
            shared.CreateNewFat(shared.FatPath, entries);
            return shared;
        }

        /// <summary>
        /// Writes the packages (name, pairs, files) and loads them all as the program does. Loading
        /// lists the ModifiedFiles folder, packing opens BaseDir + folder + "\\" + name: on Linux
        /// these are two files.
        /// </summary>
        private void Load(SharedFunctions shared, params (string name, string pairs, string[] files)[] packages)
        {
            // Clearing first lets a test load and pack a new selection a second time.
            shared.Packages.Clear();
            // The id and the two strings are passed by ref across all packages, so ids keep
            // counting and errors collect over the whole call.
            int id = 0;
            string errors = "", differentGame = "";
            foreach (var (name, pairs, files) in packages)
            {
                string path = dir + shared.FCModifiedFiles + "/" + name;
                Directory.CreateDirectory(dir + shared.FCModifiedFiles);
                // ZipFile.Open in Create mode fails on an existing file, so a package loaded again
                // is deleted first.
                File.Delete(path);
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("info.xml").Open()))
                        writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><PackageInfo><Name>" + name + "</Name><Games><Game>" + shared.FCShortCode + "</Game></Games><DefaultInclude>true</DefaultInclude><Pairs>" + pairs + "</Pairs></PackageInfo>");
                    // The files array alternates entry name and text, so it is walked two items at
                    // a time.
                    for (int i = 0; i < files.Length; i += 2)
                        using (var writer = new StreamWriter(zip.CreateEntry(files[i]).Open()))
                            writer.Write(files[i + 1]);
                }
                File.Copy(path, dir + shared.FCModifiedFiles + "\\" + name, true);
                shared.LoadAndParsePackage(new FileInfo(path), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);
            }
            // Any parse error fails the test before packing starts.
            Assert.Equal("", errors);
        }

        /// <summary>
        /// The target may differ from the source in case and slash style. PackPatch stores
        /// "Data/A.xml" under "data\\a.xml".
        /// </summary>
        private static string Pair(string source, string target) => "<Pair><Source>" + source + "</Source><Target>" + target + "</Target></Pair>";

        /// <summary>
        /// Reads a packed file by name from FatPath's dat and decodes it as UTF-8.
        /// </summary>
        private string Read(SharedFunctions shared, string name) => Encoding.UTF8.GetString(shared.GetFileFromDat(shared.FatPath, name));

        [Fact]
        public void PackRepackAndRestore()
        {
            SharedFunctions shared = Game(GameType.FarCry5, ("orig\\one.xml", "one"), (SharedFunctions.creditsFile, Credits));
            string datPath = shared.FatPath.Replace(".fat", ".dat");
            byte[] origFat = File.ReadAllBytes(shared.FatPath), origDat = File.ReadAllBytes(datPath);
            // The targets mix case and slash style; they are read back below as data\\a.xml and
            // data\\b.xml.
            string pairs = Pair("a.xml", "Data/A.xml") + Pair("b.xml", "data\\b.xml");
            Load(shared, ("mod.a3", pairs, new[] { "a.xml", "first", "b.xml", "second file" }));

            Assert.True(shared.PackPatch(true, dir));
            Assert.Equal("first", Read(shared, "data\\a.xml"));
            Assert.Equal("second file", Read(shared, "data\\b.xml"));
            Assert.Equal("one", Read(shared, "orig\\one.xml"));
            // Packing adds the mod's credit to the credits file and keeps the game's own entries.
            Assert.Contains("RESISTANCE MOD", Read(shared, SharedFunctions.creditsFile));
            Assert.Contains("Ubisoft", Read(shared, SharedFunctions.creditsFile));
            // The first pack leaves a backup beside the fat, which RestoreBackups later uses.
            Assert.True(File.Exists(shared.FatPath + ".rtroBak"));
            long packedLength = new FileInfo(datPath).Length;

            // A second pack starts again from the game's data, not from the first pack's.
            Load(shared, ("mod.a3", pairs, new[] { "a.xml", "other", "b.xml", "second file" }));
            Assert.True(shared.PackPatch(true, dir));
            Assert.Equal("other", Read(shared, "data\\a.xml"));
            // The same content sizes give the same dat length, and the mod's credit appears once
            // rather than once per pack.
            Assert.Equal(packedLength, new FileInfo(datPath).Length);
            Assert.Equal(1, Read(shared, SharedFunctions.creditsFile).Split("FAR CRY 5 RESISTANCE MOD").Length - 1);

            // An empty result goes with the fat and dat coming back byte for byte and the backup
            // being removed.
            Assert.Empty(shared.RestoreBackups());
            Assert.Equal(origFat, File.ReadAllBytes(shared.FatPath));
            Assert.Equal(origDat, File.ReadAllBytes(datPath));
            Assert.False(File.Exists(shared.FatPath + ".rtroBak"));
        }

        [Fact]
        public void RefusedSelectionWritesNothing()
        {
            SharedFunctions shared = Game(GameType.FarCry5, ("orig\\one.xml", "one"));
            byte[] origFat = File.ReadAllBytes(shared.FatPath), origDat = File.ReadAllBytes(shared.FatPath.Replace(".fat", ".dat"));
            // Both packages put a file at same.xml, so the selection is refused.
            Load(shared, ("one.a3", Pair("a.xml", "same.xml"), new[] { "a.xml", "1" }), ("two.a3", Pair("a.xml", "same.xml"), new[] { "a.xml", "2" }));

            // A refused pack returns false, leaving the fat and dat as they were and creating no
            // backup.
            Assert.False(shared.PackPatch(true, dir));
            Assert.Equal(origFat, File.ReadAllBytes(shared.FatPath));
            Assert.Equal(origDat, File.ReadAllBytes(shared.FatPath.Replace(".fat", ".dat")));
            Assert.False(File.Exists(shared.FatPath + ".rtroBak"));
        }

        [Fact]
        public void VerifyComparesTheGameFilesAsTheyWereBeforePacking()
        {
            SharedFunctions shared = Game(GameType.FarCry6, ("orig\\one.xml", "one"));
            // The game's hashes are those of this folder (the .dat hash covers no bytes in FC6).
            foreach (string key in shared.filesToCheckHashes.Keys.Where(k => k != "patch.dat").ToList())
            {
                string path = key == "patch.fat" ? shared.FatPath : dir + "game\\" + key;
                if (key != "patch.fat")
                    File.WriteAllText(path, key);
                shared.filesToCheckHashes[key] = new List<string> { Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))) };
            }
            Assert.True(shared.VerifyPatchHashes());

            Load(shared, ("mod.a3", Pair("a.xml", "a.xml"), new[] { "a.xml", "A" }));
            // The check is still expected to pass, although patch.fat now holds the mod.
            Assert.True(shared.PackPatch(false, dir));
            Assert.Equal("A", Read(shared, "a.xml"));
            Assert.True(shared.VerifyPatchHashes());

            shared.RestoreBackups();
            // A 7-byte file in place of the 3-byte one changes patch.fat, so its hash no longer
            // matches. The returned SharedFunctions is not needed, only the files it rewrites.
            Game(GameType.FarCry6, ("orig\\one.xml", "changed"));
            Assert.False(shared.VerifyPatchHashes());
        }

        [Fact]
        public void MainTableFileIsCopiedFromItsLzoEntry()
        {
            SharedFunctions shared = Game(GameType.FarCry3);
            // LZO1X: the literal 'a', a 19-byte copy of it, the end marker.
            File.WriteAllBytes(shared.FatPath.Replace(".fat", ".dat"), new byte[] { 18, (byte)'a', 49, 0, 0, 17, 0, 0 });
            // One LZO1x entry at dat offset 0 whose 8 stored bytes unpack to 20. Writing this fat
            // replaces the empty one that Game made.
            shared.CreateNewFat(shared.FatPath, new SortedDictionary<ulong, FatEntry> { [CRC64.Hash("a.xml")] = new FatEntry { NameHash = CRC64.Hash("a.xml"), UncompressedSize = 20, CompressedSize = 8, CompressionScheme = CompressionScheme.LZO1x } });
            // FromDatFile makes the pair copy a.xml out of the game's data into b.xml, so the
            // package holds no files.
            Load(shared, ("copy.a3", "<Pair><Source>a.xml</Source><Target>b.xml</Target><FromDatFile>patch.fat</FromDatFile></Pair>", new string[0]));

            Assert.True(shared.PackPatch(false, dir));
            // Reading b.xml back must give all 20 decoded bytes.
            Assert.Equal(new string('a', 20), Read(shared, "b.xml"));
        }

        [Fact]
        public void BinaryPackagePatchesTheExeWhereAFalseStartOverlapsTheMatch()
        {
            SharedFunctions shared = Game(GameType.FarCry5);
            string exe = dir + "game\\bin\\FarCry5.exe";
            // Searching for 01 01 02 first tries index 1. That start matches 1, 1 and then meets 1
            // instead of 2. The real match starts at index 2, inside that false start, so the
            // search must retry from the next byte rather than skip the bytes it has already read.
            File.WriteAllBytes(exe, new byte[] { 9, 1, 1, 1, 2, 9 });
            string path = dir + shared.FCModifiedFiles + "\\bin.a3";
            // The binary package is written to the backslash path and loaded from that same path.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("info_binary.xml").Open()))
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><PackageInfoBinary><Name>bin.a3</Name><Games><Game>FC5</Game></Games><DefaultInclude>true</DefaultInclude><File>FarCry5.exe</File>" +
                    "<BinaryReplaces><BinaryReplace><FindBytes>010102</FindBytes><ReplaceBytes>030303</ReplaceBytes></BinaryReplace></BinaryReplaces></PackageInfoBinary>");
            int id = 0;
            string errors = "", differentGame = "";
            // Loaded directly rather than through Load, because it carries info_binary.xml and no
            // pairs.
            shared.LoadAndParsePackage(new FileInfo(path), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);

            Assert.True(shared.PackPatch(false, dir));
            // Only the three matched bytes change.
            Assert.Equal(new byte[] { 9, 1, 3, 3, 3, 9 }, File.ReadAllBytes(exe));
        }

        [Fact]
        public void AnEditorsPackageFollowsItsRow()
        {
            // Storing through Latin1 keeps each byte of the reward file as it is.
            SharedFunctions shared = Game(GameType.FarCry5, (EditorTests.RewardFile, Encoding.Latin1.GetString(EditorTests.RewardObjects())));
            byte[] file = shared.GetFileFromDat(shared.FatPath, EditorTests.RewardFile);
            List<RewardEntry> entries = shared.RewardEditorRead(EditorTests.RewardFile, file, "rewards.a3", EditorTests.ItemIDs);
            entries[0].Money = 500;
            shared.RewardEditorWrite(EditorTests.RewardFile, "rewards.a3", entries, EditorTests.ItemIDs);
            // The list loads the ModifiedFiles folder: on Linux the package is beside it.
            Directory.CreateDirectory(dir + shared.FCModifiedFiles);
            File.Copy(dir + shared.FCModifiedFiles + "\\rewards.a3", dir + shared.FCModifiedFiles + "/rewards.a3");
            int id = 0;
            string errors = "", differentGame = "";
            shared.LoadAndParsePackage(new FileInfo(dir + shared.FCModifiedFiles + "/rewards.a3"), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);
            // The only row whose name is not SharedFunctions.noName is the editor's rewards.a3.
            Package row = shared.Packages.Single(p => p.Name != SharedFunctions.noName);

            // Each pass flips the row's Include and packs. The first pass expects the edited 500
            // in the bear's iMoney; the second, with the row flipped back, expects the game's 100.
            // So leaving the row out restores the file's own value.
            foreach (int money in new[] { 500, 100 })
            {
                row.Include = !row.Include;
                Assert.True(shared.PackPatch(false, dir));
                var packed = new BinaryObjectFile();
                packed.Deserialize(new MemoryStream(shared.GetFileFromDat(shared.FatPath, EditorTests.RewardFile)));
                Assert.Equal(money, BitConverter.ToInt32(packed.Root.Children[0].Fields[CRC32.Hash("iMoney")]));
            }
        }
    }
}
