/*
 * Builds one game's installer settings from a GameType, and gives the launcher ID for that game on
 * a named platform. The constructor is the only place that assigns the readonly fields. It fills
 * them from whichever game branch matches: file and folder names, a minimum version string, file
 * names for settings, saves and version, a spacer byte array, and a table of accepted hash strings
 * for each game file. If no branch matches, the readonly strings stay "" and the spacer, hash
 * table and saves list stay null. The constructor ends by writing a start-up banner through
 * Logging. GetLauncherGameID reads CurrentGame, so it returns answers only for the game chosen at
 * construction.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// Mutable state with public setters; this class only declares these and never reads or
        /// fills them.
        /// </summary>
        public List<Package> Packages { get; set; }
        public GameType CurrentGame { get; set; }
        public Dictionary<string, bool> IncludeFile { get; set; }
        public Dictionary<string, Dictionary<string, int>> IncludeFileOption { get; set; }
        public string FatPath { get; set; }
        public bool EnablePack { get; set; }
        public readonly string HDFileName = "";
        public readonly string FCShortCode = "";
        public readonly string FCVer = "";
        public readonly string FCExe = "";
        public readonly string FCDataPath = "";
        public readonly string FCMainModifyFile = "";
        public readonly string FCMinVersion = "";
        public readonly string FCModifiedFiles = "";
        /// <summary>
        /// Unlike the other FC* names, this one is writable. The constructor sets it to
        /// FCSettingsFileBase, so later code can swap in another settings name and still find the
        /// base one.
        /// </summary>
        public string FCSettingsFile = "";
        public readonly string FCSettingsFileBase = "";
        public readonly string FCSavesFile = "";
        public readonly string FCVersionFile = "";
        /// <summary>
        /// Holds the ASCII bytes of a game-specific marker sentence. It stays null when no game
        /// branch in the constructor matches.
        /// </summary>
        public readonly byte[] datFileSpacer;

        /// <summary>
        /// Maps a path relative to the game folder to every hash string accepted for that file. A
        /// list with several entries means any one of them counts as a match.
        /// </summary>
        public readonly Dictionary<string, List<string>> filesToCheckHashes;

        ///////////////////////////////
        /////////// FatBak ////////////
        ///////////////////////////////

        public const int fatBakHeader = 1869771858; // 0x6F727452
        public const string fatBakExt = ".rtroBak";
        public const string creditsFile = "credits.xml";
        public const string noName = "--noname--";
        /// <summary>
        /// Each game keeps this default except Far Cry 4, which lowers it to 50 000 000, and Far
        /// Cry 6, which sets it to 0.
        /// </summary>
        public readonly long datHashLastBytes = 100000000; // 100 MB
        /// <summary>
        /// Save file names for the current game, set in each game branch; null when no branch
        /// matches.
        /// </summary>
        public readonly List<string> savesFiles;
        /// <summary>
        /// Created empty in the constructor. Being a ConcurrentBag, it can take adds from several
        /// threads without extra locking, and the same value can be added twice.
        /// </summary>
        public ConcurrentBag<string> ConfigIDCheckerDuplicated;

        private readonly string version;

        /// <summary>The folder of the running exe with a trailing backslash; "?" until it is known.</summary>
        public static string BaseDir = "?";
        /// <summary>Marks the part of a log line that is meant for developers.</summary>
        public static string devNote = " [dev note] ";

        /// <summary>Enum values that each game's oasis strings hold more than once by design.</summary>
        public readonly string[] OasisIDDuplicatesFC3 = Array.Empty<string>();
        /// <summary>
        /// Like the array above, starts empty; this class never assigns anything to it.
        /// </summary>
        public readonly string[] OasisIDDuplicatesFC4 = Array.Empty<string>();
        public readonly string[] OasisIDDuplicates = Array.Empty<string>();
        public readonly string[] OasisIDDuplicatesND = Array.Empty<string>();
        public readonly string[] OasisIDDuplicatesFC6 = Array.Empty<string>();

        /// <summary>
        /// The version string is kept only for the log banner. Each game branch is a separate if,
        /// not else-if. Because CurrentGame is set once before they run, at most one branch sets
        /// the fields.
        /// </summary>
        public SharedFunctions(string Version, GameType gameType)
        {
            // Must be assigned before the branches below, because each branch tests it.
            this.CurrentGame = gameType;
            this.version = Version;
            this.FatPath = "";
            // Created here for every game type, so it is never null after construction, even for
            // an unmatched game.
            this.ConfigIDCheckerDuplicated = new ConcurrentBag<string>();

            // Variables per game
            if (this.CurrentGame == GameType.FarCry6)
            {
                datFileSpacer = System.Text.Encoding.ASCII.GetBytes("Far Cry 6 Mod Installer starts here.");
                HDFileName = "\\worlds\\fctworlds_hd.fat";
                FCExe = "FarCry6.exe";
                FCDataPath = "data_final\\pc\\";
                FCMainModifyFile = "patch";
                FCVer = "6";
                FCMinVersion = "1.1.0";
                FCShortCode = "FC6";
                FCModifiedFiles = "ModifiedFilesFC6";
                FCSettingsFileBase = "SettingsFC6";
                FCSavesFile = "ModInstallerSavesFC6.bin";
                FCVersionFile = "VersionFC6";
                filesToCheckHashes = new Dictionary<string, List<string>>();
                // Keys built from FCMainModifyFile follow the game's name choice. For Far Cry 4,
                // FCMainModifyFile is "patch_hd", so the keys become "patch_hd.fat" and
                // "patch_hd.dat".
                filesToCheckHashes.Add(FCMainModifyFile + ".fat", new List<string>() { { "8B6C13117DDD97DC7BF47347434FC390" } });
                filesToCheckHashes.Add(FCMainModifyFile + ".dat", new List<string>() { { "D41D8CD98F00B204E9800998ECF8427E" } });
                filesToCheckHashes.Add("bin\\FC_m64d3d12.dll", new List<string>() { { "DF9AA18B17B01C8FCCBEABA09193418D" } });
                filesToCheckHashes.Add("bin\\upc_r2_loader64.dll", new List<string>() { { "62D3DBDD9F92F9221D60A1C4E28CCF5B" } });
                filesToCheckHashes.Add("bin_plus\\FC_m64d3d12.dll", new List<string>() { { "9CF1AF9346DA6CF2FBC104B704D3D6DB" } });
                filesToCheckHashes.Add("bin_plus\\upc_r2_loader64.dll", new List<string>() { { "62D3DBDD9F92F9221D60A1C4E28CCF5B" } });
                //Can't add DATA_<Num> hashes because this is generate the RTRO1->2 path bug.
                datHashLastBytes = 0;
                // Far Cry 6, New Dawn, Far Cry 5 and Far Cry 4 all list the same two save names.
                savesFiles = new List<string>() { { "1.save" }, { "2.save" } };
            }

            if (this.CurrentGame == GameType.FarCryNewDawn)
            {
                datFileSpacer = System.Text.Encoding.ASCII.GetBytes("Scavenger mod starts here.");
                HDFileName = "\\worlds\\fcbworlds_hd.fat";
                FCExe = "FarCryNewDawn.exe";
                FCDataPath = "data_final\\pc\\";
                FCMainModifyFile = "patch";
                FCVer = "New Dawn";
                FCMinVersion = "1.0.5";
                FCShortCode = "FCND";
                FCModifiedFiles = "ModifiedFilesND";
                FCSettingsFileBase = "SettingsND";
                FCSavesFile = "ModInstallerSavesND.bin";
                FCVersionFile = "VersionND";
                filesToCheckHashes = new Dictionary<string, List<string>>();
                filesToCheckHashes.Add(FCMainModifyFile + ".fat", new List<string>() { { "09E2E3BF29BF95DCA3868ACCAEB7D8D2" } });
                filesToCheckHashes.Add(FCMainModifyFile + ".dat", new List<string>() { { "166B681EF362DBF67C3572C32B2175D0" } });
                filesToCheckHashes.Add("bin\\FC_m64.dll", new List<string>() { { "F9079BBDB68FE9DB4D70BC1286AAED97" } });
                filesToCheckHashes.Add("bin\\uplay_r1_loader64.dll", new List<string>() { { "1B0E4AA78445DBEDF69DBA010EB107C1" } });
                savesFiles = new List<string>() { { "1.save" }, { "2.save" } };
            }

            if (this.CurrentGame == GameType.FarCry5)
            {
                datFileSpacer = System.Text.Encoding.ASCII.GetBytes("Resistance mod starts here.");
                HDFileName = "\\worlds\\installpkg_hd.fat";
                FCExe = "FarCry5.exe";
                FCDataPath = "data_final\\pc\\";
                FCMainModifyFile = "patch";
                FCVer = "5";
                FCMinVersion = "1.014";
                FCShortCode = "FC5";
                FCModifiedFiles = "ModifiedFiles";
                FCSettingsFileBase = "Settings";
                FCSavesFile = "ModInstallerSaves.bin";
                FCVersionFile = "Version";
                filesToCheckHashes = new Dictionary<string, List<string>>();
                filesToCheckHashes.Add(FCMainModifyFile + ".fat", new List<string>() { { "4F4DEEF865F8BA8C5454076DBAF1F341" } });
                filesToCheckHashes.Add(FCMainModifyFile + ".dat", new List<string>() { { "C0270A52C4414CC537F37017F033D2F2" } });
                filesToCheckHashes.Add("bin\\FC_m64.dll", new List<string>() { { "5C291D9FDFC77F6C142D68FBA1C06E42" } });
                filesToCheckHashes.Add("bin\\uplay_r1_loader64.dll", new List<string>() { { "24D4DB836B473A13F502B3A8488CDED9" } });
                savesFiles = new List<string>() { { "1.save" }, { "2.save" } };
            }

            if (this.CurrentGame == GameType.FarCry4)
            {
                datFileSpacer = System.Text.Encoding.ASCII.GetBytes("Golden Path mod starts here.");
                HDFileName = "\\worlds\\fcc_main\\fcc_main_hd.fat";
                FCExe = "FarCry4.exe";
                FCDataPath = "data_win32\\";
                FCMainModifyFile = "patch_hd";
                FCVer = "4";
                FCMinVersion = "1.10.0";
                FCShortCode = "FC4";
                FCModifiedFiles = "ModifiedFilesFC4";
                FCSettingsFileBase = "SettingsFC4";
                FCSavesFile = "ModInstallerSavesFC4.bin";
                FCVersionFile = "VersionFC4";
                // Overrides the field initializer. Because the field is readonly, this constructor
                // is the last place it can change.
                datHashLastBytes = 50000000; // 50 MB
                filesToCheckHashes = new Dictionary<string, List<string>>();
                filesToCheckHashes.Add(FCMainModifyFile + ".fat", new List<string>() { { "7A2DA34B6FDFC7DE3C60D3A1D9108CC6" } });
                filesToCheckHashes.Add(FCMainModifyFile + ".dat", new List<string>() { { "96189F5B936B06B9DC0F65434D92DCC4" } });
                // Three accepted hashes for this file; a local copy matching any one of them is
                // listed as acceptable.
                filesToCheckHashes.Add("bin\\FC64.dll", new List<string>() { { "D1CD0BB9D8FE42277B163B162D107EA7" },
                                                                             { "CBFCCF70B8811D26C4DC5ACF753C159A" },
                                                                             { "BF12BCD9A561C704F35B0FADDAB5DBAD" }
                });
                filesToCheckHashes.Add("bin\\uplay_r1_loader64.dll", new List<string>() {{ "9474D1B51FF891080AACA4F9E613DF59" },
                                                                                          {"9274BB3E1962BCF90898CE0B6557858E" },
                                                                                          {"9474D1B51FF891080AACA4F9E613DF59" }
                });

                savesFiles = new List<string>() { { "1.save" }, { "2.save" } };
            }

            if (this.CurrentGame == GameType.FarCry3)
            {
                datFileSpacer = System.Text.Encoding.ASCII.GetBytes("Far Cry 3 Mod Installer starts here.");
                // Far Cry 3 has no HD world file, so the name stays empty here, as it is for an
                // unmatched game type.
                HDFileName = "";
                FCExe = "FarCry3.exe";
                FCDataPath = "data_win32\\";
                FCMainModifyFile = "patch";
                FCVer = "3";
                FCMinVersion = "1.05";
                FCShortCode = "FC3";
                FCModifiedFiles = "ModifiedFilesFC3";
                FCSettingsFileBase = "SettingsFC3";
                FCSavesFile = "ModInstallerSavesFC3.bin";
                FCVersionFile = "VersionFC3";
                filesToCheckHashes = new Dictionary<string, List<string>>();
                filesToCheckHashes.Add(FCMainModifyFile + ".fat", new List<string>() { { "C829E677C352BB8CA5B4CAA70C7A374D" } });
                filesToCheckHashes.Add(FCMainModifyFile + ".dat", new List<string>() { { "FD04480C0037C50169ACA9DC202D805F" } });
                // Far Cry 3 checks four binaries, more than any other game, and two of them have
                // two accepted hashes each.
                filesToCheckHashes.Add("bin\\ubiorbitapi_r2_loader.dll", new List<string>() { { "BA6015E566C91F808B9A65558BD9C252" },
                                                                                              { "F4C38E31A6E8D29E6A0A75DA98A69DCD" }
                });
                filesToCheckHashes.Add("bin\\uplay_r1_loader.dll", new List<string>() { { "8313DE5EB4F4FE9FCA57551E69CCDC60" },
                                                                                          {"6D133AB121D761017FDAAFF9D4D1F568" }
                });

                filesToCheckHashes.Add("bin\\FC3.dll", new List<string>() { { "D442707DD13CAEDA2B18379CE0DA28E5" } });
                filesToCheckHashes.Add("bin\\FC3_d3d11.dll", new List<string>() { { "9C4ACEFE5A1EBD6C7EF7E3B7B20A3EA6" } });
                // Far Cry 3 has six save names rather than the two used by the other games.
                savesFiles = new List<string>() { { "1.save" }, { "2.save" }, { "3.save" }, { "5.save"}, { "6.save"}, { "7.save"} };


            }

            // Runs after the branches, so the settings name starts as the chosen game's base name,
            // or "" when no branch matched.
            FCSettingsFile = FCSettingsFileBase;

            //Initialise Logging....
            Logging.Write("", false);
            // The banner is written even when no game matched. In that case FCVer is "" and the
            // title line reads "Far Cry  Mod Installer" with two spaces.
            Logging.Write("*****************************************************************", false);
            Logging.Write("Far Cry " + FCVer + " Mod Installer", false);
            Logging.Write("  Starting new instance of Mod Installer Dynamic Link Library...", false);
            Logging.Write("  Current version: " + version, false);
            Logging.Write("*****************************************************************", false);

        }

        /// <summary>
        /// Matches platformType against "uplay" and "steam" exactly, case-sensitively, with ==. Any
        /// other value, including null or "Steam", skips both blocks and returns "wrong".
        /// </summary>
        public string GetLauncherGameID(string platformType)
        {
            // Sentinel returned when the platform or game has no entry; callers compare against it
            // instead of getting null.
            string launcherGameID = "wrong";
            if (platformType == "uplay")
            {
                if (this.CurrentGame == GameType.FarCry3) { launcherGameID = "46"; }
                if (this.CurrentGame == GameType.FarCry4) { launcherGameID = "420"; }
                if (this.CurrentGame == GameType.FarCry5) { launcherGameID = "1803"; }
                if (this.CurrentGame == GameType.FarCryNewDawn) { launcherGameID = "5210"; }
                if (this.CurrentGame == GameType.FarCry6) { launcherGameID = "5266"; }
            }
            // The two platform blocks cannot both run because platformType can equal only one
            // literal. The Steam block has no Far Cry 6 line, so steam with FarCry6 returns
            // "wrong".
            if (platformType == "steam")
            {
                if (this.CurrentGame == GameType.FarCry3) { launcherGameID = "46"; }
                // Worked case: platformType "steam" with CurrentGame FarCry4 fails the uplay test,
                // matches here and returns "856". The same game on "uplay" returns "420".
                if (this.CurrentGame == GameType.FarCry4) { launcherGameID = "856"; }
                if (this.CurrentGame == GameType.FarCry5) { launcherGameID = "4311"; }
                if (this.CurrentGame == GameType.FarCryNewDawn) { launcherGameID = "5211"; }
            }
            // Returns either the matched ID or the unchanged "wrong" sentinel; this method never
            // returns null or an empty string.
            return launcherGameID;
        }
    }
}
