/*
 * Tests three things: package selections and options surviving a save and reload, prepacked
 * folders round-tripping through a .dat and an XML manifest, and the shipped language file. It
 * also checks that every string id in the source and config is present. LoadPackage writes each
 * zip into the FCModifiedFiles folder and loads it through a copy in BaseDir. The language tests
 * copy ModInstaller.bin from the test output into BaseDir before loading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Gibbed.Dunia2.FileFormats;
using Xunit;

namespace ModInstallerData.Tests
{
    [Collection("BaseDir")]
    public class SettingsTests : TempBaseDir
    {
        // The zip goes where GetFile opens it (BaseDir + folder + "\\" + name); its copy in BaseDir is the FileInfo that gives the name.
        private static void LoadPackage(SharedFunctions shared, string name, string info, params (string entry, byte[] data)[] files)
        {
            // The folder copy is the one the loader opens by name.
            string path = SharedFunctions.BaseDir + shared.FCModifiedFiles + "\\" + name;
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // info.xml is written after the given entries. DefaultInclude is not fixed here,
                // so callers put it in info.
                foreach (var (entry, data) in files.Append(("info.xml", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><PackageInfo><Name>" + name + "</Name><Games><Game>FC5</Game></Games>" + info + "</PackageInfo>"))))
                {
                    using Stream s = zip.CreateEntry(entry).Open();
                    s.Write(data);
                }
            }
            // Overwrites, so loading the same name twice in one BaseDir does not fail.
            File.Copy(path, SharedFunctions.BaseDir + name, true);
            // The id starts at the current count, so a second call gives the next package the next
            // id.
            int id = shared.Packages.Count;
            string errors = "", differentGame = "";
            shared.LoadAndParsePackage(new FileInfo(SharedFunctions.BaseDir + name), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);
            Assert.Equal("", errors);
        }

        private static void LoadTwoPackages(SharedFunctions shared)
        {
            // Both packages get the same two options: Colour with three values and Size with two.
            const string options = "<Options><Option ID=\"1\" name=\"Colour\"><option name=\"Red\" value=\"r\"/><option name=\"Green\" value=\"g\"/><option name=\"Blue\" value=\"b\"/></Option><Option ID=\"2\" name=\"Size\"><option name=\"S\" value=\"s\"/><option name=\"L\" value=\"l\"/></Option></Options>";
            // a.a3 starts excluded and b.a3 starts included, so a restored selection can be told
            // apart from the defaults.
            LoadPackage(shared, "a.a3", "<DefaultInclude>false</DefaultInclude>" + options + "<Pairs><Pair><Source>a.xml</Source><Target>a.xml</Target></Pair></Pairs>", ("a.xml", new byte[1]));
            LoadPackage(shared, "b.a3", "<DefaultInclude>true</DefaultInclude>" + options + "<Pairs><Pair><Source>b.xml</Source><Target>b.xml</Target></Pair></Pairs>", ("b.xml", new byte[1]));
        }

        [Fact]
        public void SavedSelectionAndOptionsComeBackOnTheNextLoad()
        {
            SharedFunctions shared = NewShared();
            LoadTwoPackages(shared);
            // Both includes are flipped from their defaults, and the options move off 0, so only
            // the saved settings can explain the later values.
            shared.Packages[0].Include = true;
            shared.Packages[0].Options[0].OptionSelected = 2;
            shared.Packages[1].Include = false;
            shared.Packages[1].Options[1].OptionSelected = 1;
            string saved = new XElement("Settings", shared.SettingsZipPairs()).ToString();

            SharedFunctions next = NewShared();
            // Settings arrive before any package is loaded, as at program start.
            next.LoadSettingsZipPairs(XElement.Parse(saved));
            // Saved again before the packages are loaded, the choices are not lost.
            Assert.True(XNode.DeepEquals(XElement.Parse(saved).Element("ZipPairs"), next.SettingsZipPairs()));
            LoadTwoPackages(next);
            Assert.Equal(new[] { true, false }, next.Packages.Select(p => p.Include));
            // a.a3 gets Colour 2 and Size 0, and b.a3 gets Colour 0 and Size 1. The choices are
            // applied when the packages load afterwards.
            Assert.Equal(new[] { 2, 0, 0, 1 }, next.Packages.SelectMany(p => p.Options.Select(o => o.OptionSelected)));
        }

        [Fact]
        public void PrepackedFolderUnpacksToTheSameFilesAndItsManifestLoads()
        {
            string folder = dir + "mod_prepacked";
            // Path.Combine gives this platform's separator. Data/A.xml is 5 bytes and b.bin is
            // bytes 0 to 39.
            var files = new Dictionary<string, byte[]> { [Path.Combine("Data", "A.xml")] = new byte[] { 1, 2, 3, 4, 5 }, ["b.bin"] = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray() };
            foreach (var f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, f.Key)));
                File.WriteAllBytes(Path.Combine(folder, f.Key), f.Value);
            }

            // Writes mod.prepacked.dat and mod.prepacked.xml next to the folder, in dir.
            SharedFunctions.PrepackedCreate(folder);
            // The source folder is deleted, so anything found after unpacking came from the
            // archive.
            Directory.Delete(folder, true);
            SharedFunctions.PrepackedUnpack(dir + "mod.prepacked.xml");
            // Same relative paths, compared in sorted order.
            Assert.Equal(files.Keys.OrderBy(k => k), Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(k => k));
            Assert.All(files, f => Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(folder, f.Key))));

            XElement manifest = XElement.Load(dir + "mod.prepacked.xml");
            // Archive offsets keep only multiples of 16, and the game finds a file by its hash.
            Assert.All(manifest.Elements("File"), e => Assert.Equal(0, long.Parse(e.Attribute("Offset").Value) % 16));
            // The 5-byte entry is Data/A.xml. Its Hash is the CRC64 of the lowercased backslash
            // form "data\\a.xml".
            Assert.Equal(CRC64.Hash("data\\a.xml"), ulong.Parse(manifest.Elements("File").First(e => e.Attribute("Length").Value == "5").Attribute("Hash").Value));

            SharedFunctions shared = NewShared();
            // The pair has Prepacked set and no Target. The .dat and its manifest are packed into
            // the zip as entries.
            LoadPackage(shared, "pre.a3", "<Pairs><Pair><Source>mod.prepacked.dat</Source><Prepacked>true</Prepacked></Pair></Pairs>",
                ("mod.prepacked.dat", File.ReadAllBytes(dir + "mod.prepacked.dat")), ("mod.prepacked.xml", File.ReadAllBytes(dir + "mod.prepacked.xml")));
            // File names come from the manifest, lowercased with backslashes.
            Assert.Equal(new[] { "b.bin", "data\\a.xml" }, shared.Packages[0].Internal_PrepackedFiles.OrderBy(n => n));
        }

        private void LoadShippedLanguage()
        {
            // ModInstaller.bin ships next to the test assembly. It is copied to where LoadLanguage
            // looks, under BaseDir.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ModInstaller.bin"), dir + "ModInstaller.bin");
            string language = "en";
            // language is passed by ref. The check expects it to stay "en".
            Languages.LoadLanguage(ref language);
            Assert.Equal("en", language);
        }

        [Fact]
        public void ShippedDataFileGivesEnglishTextsAndTheFallback()
        {
            LoadShippedLanguage();
            Assert.Equal("OK", Languages.GetString(52086));
            // The errorPackages placeholder in the text is filled with "x.a3".
            Assert.Equal("These packages could not be loaded: x.a3", Languages.GetString(81029, new() { { "errorPackages", "x.a3" } }));
            // An id with no text gives this fallback instead of throwing.
            Assert.Equal("Missing string!", Languages.GetString(12345));
        }

        /// <summary>
        /// The compiler fills in this source file's path. Two directory levels up is the folder
        /// that holds the project folders.
        /// </summary>
        private static string ThisFile([CallerFilePath] string path = "") => path;

        [Fact]
        public void EveryStringTheCodeAndConfigNameExists()
        {
            LoadShippedLanguage();
            string root = Path.GetDirectoryName(Path.GetDirectoryName(ThisFile()));
            // Every .cs file in the three projects, joined into one string.
            string code = string.Concat(new[] { "FC5ModInstaller", "FC6ModInstaller", "ModInstallerData" }
                .SelectMany(p => Directory.GetFiles(Path.Combine(root, p), "*.cs", SearchOption.AllDirectories)).Select(File.ReadAllText));
            using ZipArchive bin = ZipFile.OpenRead(dir + "ModInstaller.bin");
            // Takes five-digit numbers inside GetString's first argument, up to its first comma or
            // parenthesis. Adds config.xml attributes whose local name ends in "tringID", which
            // catches both StringID and stringID.
            var ids = Regex.Matches(code, @"GetString\(([^,)]*)").SelectMany(m => Regex.Matches(m.Groups[1].Value, @"\b\d{5}\b")).Select(m => m.Value)
                .Concat(XDocument.Load(bin.GetEntry("config.xml").Open()).Descendants().Attributes().Where(a => a.Name.LocalName.EndsWith("tringID")).Select(a => a.Value));
            // The failing id is passed as the message, so a failure names it.
            Assert.All(ids, id => Assert.True(Languages.language.ContainsKey(int.Parse(id)), id));
            // Each LangRepl.Value call written with two literal words and a number must resolve to
            // real text, not the fallback.
            Assert.All(Regex.Matches(code, @"LangRepl\.Value\(""(\w+)"", ""(\w+)"", (\d+)"), m =>
                Assert.NotEqual("Missing string!", Languages.GetString(LangRepl.Value(m.Groups[1].Value, m.Groups[2].Value, int.Parse(m.Groups[3].Value)))));
        }
    }
}
