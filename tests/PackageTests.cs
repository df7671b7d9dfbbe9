/*
 * Covers four things: package zips with an info.xml loading into SharedFunctions, verification
 * blocking the pack on a missing dependency or a shared target, a new FAT table reading back, and
 * BbCode descriptions becoming HTML. Each test runs in a fresh temporary BaseDir. The Load helper
 * writes each package and loads it in the order given, with one id counter and one error string
 * shared across all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cyotek.Web.BbCodeFormatter;
using Gibbed.Dunia2.FileFormats;
using Xunit;

namespace ModInstallerData.Tests
{
    [Collection("BaseDir")]
    public class PackageTests : TempBaseDir
    {

        /// <summary>
        /// Writes each tuple as a zip in the FCModifiedFiles folder under dir and loads it. The
        /// test fails at once if any load reported an error.
        /// </summary>
        private SharedFunctions Load(params (string name, string info)[] packages)
        {
            var shared = NewShared();
            // id and errors go by ref to every load, so ids keep counting and errors from every
            // package gather in one string.
            int id = 0;
            string errors = "", differentGame = "";
            foreach (var (name, info) in packages)
            {
                string path = dir + shared.FCModifiedFiles + "\\" + name;
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("info.xml").Open()))
                    {
                        // Name, the FC5 game and DefaultInclude true are fixed here. The caller's
                        // info adds Pairs or Dependencies after them.
                        writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><PackageInfo><Name>" + name + "</Name><Games><Game>FC5</Game></Games><DefaultInclude>true</DefaultInclude>" + info + "</PackageInfo>");
                    }
                    // Only a.xml is written, and it is empty.
                    zip.CreateEntry("a.xml");
                }
                shared.LoadAndParsePackage(new FileInfo(path), ref id, ref errors, shared.FCModifiedFiles, ref differentGame);
            }
            Assert.Equal("", errors);
            return shared;
        }

        [Fact]
        public void PackageWithTwoPairsIsParsedAndPassesVerification()
        {
            // Targets are written in two styles, "Data/A.xml" with a slash and capitals and
            // "data\\b.xml", to check how they are normalised.
            SharedFunctions shared = Load(("mod.a3", "<Pairs><Pair><Source>a.xml</Source><Target>Data/A.xml</Target></Pair><Pair><Source>b.xml</Source><Target>data\\b.xml</Target></Pair></Pairs>"));

            Package package = Assert.Single(shared.Packages);
            // Both targets come back lowercased with backslashes, so "Data/A.xml" becomes
            // "data\\a.xml".
            Assert.Equal(new[] { "data\\a.xml", "data\\b.xml" }, package.Files.Select(f => f.Target));
            // The hash is taken from the normalised target, not from the text as written.
            Assert.Equal(CRC64.Hash("data\\a.xml"), package.Files[0].TargetHash);
            shared.VerifySelectedPackages();
            Assert.True(shared.EnablePack);
            // State 1 goes with a passed check here, and 2 with a failed one in the next test.
            Assert.Equal(1, package.State);
        }

        [Fact]
        public void MissingDependencyOrSharedTargetStopsThePack()
        {
            // The "and" dependency names absent.a3, which is never loaded, so it cannot be met.
            SharedFunctions shared = Load(("needs.a3", "<Dependencies><Dependency Action=\"and\"><Package>absent.a3/Included//</Package></Dependency></Dependencies><Pairs><Pair><Source>a.xml</Source><Target>x.xml</Target></Pair></Pairs>"));
            shared.VerifySelectedPackages();
            Assert.False(shared.EnablePack);
            Assert.Equal(2, shared.Packages[0].State);

            // Two packages that both write same.xml. Each is marked 2, not just the second one.
            shared = Load(("one.a3", "<Pairs><Pair><Source>a.xml</Source><Target>same.xml</Target></Pair></Pairs>"), ("two.a3", "<Pairs><Pair><Source>a.xml</Source><Target>same.xml</Target></Pair></Pairs>"));
            shared.VerifySelectedPackages();
            Assert.False(shared.EnablePack);
            Assert.All(shared.Packages, p => Assert.Equal(2, p.State));
        }

        [Theory]
        [InlineData(GameType.FarCry5)]
        [InlineData(GameType.FarCry6)]
        public void NewTableReadsBackWithTheSameEntries(GameType game)
        {
            var shared = new SharedFunctions("v1.0", game);
            // The offset 0x123456780 needs more than 32 bits, so the round trip also checks that
            // wide offsets survive.
            var entries = new SortedDictionary<ulong, FatEntry>
            {
                [CRC64.Hash("a.xml")] = new FatEntry { NameHash = CRC64.Hash("a.xml"), UncompressedSize = 100, CompressedSize = 60, Offset = 0x123456780, CompressionScheme = CompressionScheme.LZ4 },
                [CRC64.Hash("b.xml")] = new FatEntry { NameHash = CRC64.Hash("b.xml"), UncompressedSize = 7, CompressedSize = 7, Offset = 48, CompressionScheme = CompressionScheme.None },
            };
            shared.CreateNewFat(dir + "patch.fat", entries);

            SortedDictionary<ulong, FatEntry> read = shared.GetFatEntries(dir + "patch.fat", false, out _);
            Assert.Equal(entries, read);
            // Another game's reader refuses the table's version.
            Assert.Null(new SharedFunctions("v1.0", game == GameType.FarCry5 ? GameType.FarCry6 : GameType.FarCry5).GetFatEntries(dir + "patch.fat", false, out _));
        }

        [Fact]
        public void DescriptionBbCodeBecomesHtml()
        {
            // Expected HTML for bold, a link with its address, and a list whose [*] items become
            // li elements.
            Assert.Equal("<strong>Bold</strong> <a href=\"https://example.org\">site</a><ul><li>one</li><li>two</li></ul>",
                BbCodeProcessor.Format("[b]Bold[/b] [url=https://example.org]site[/url][list][*]one[*]two[/list]"));
            // The header and the dependency box that the library itself writes around a description.
            Assert.Equal("<h2 class=\"header-text\">Mod</h2><table class=\"bdr\"><tr><td><strong class=\"header-text\">Needs</strong><br /><div>a<br />b</div></td></tr></table>",
                BbCodeProcessor.Format("[mainheader]Mod[/mainheader][box][boxheader]Needs[/boxheader][boxdesc]a\nb[/boxdesc][/box]"));
        }
    }
}
