/*
 * Handles the installer window's own work. It installs a dropped .a3 package into the
 * modified-files folder after reading a title from its manifest, and cycles package options while
 * refreshing conflict state. It also sizes the window, watches the modified-files folder to reload
 * packages, probes whether the game's patch files can be written, writes MD5 listings, runs the
 * first-run language and settings picker, and exports or imports presets. The field
 * watchModifiedFiles is shared between PackageInstall and the watcher's refresh thread, so a
 * refresh waits while an install is moving files. The watcher handler drops its watcher after the
 * first event, so watching stops until WatchModifiedFilesDir runs again. Discord presence is
 * started in InitWindow on a timer and disposed in CloseWindow.
 */
using Discord;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Linq;
using TheArtOfDev.HtmlRenderer.WPF;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ModInstallerData {
    public partial class MainClass {
        private const long DiscordApplicationId = 0L;

        /// <summary>
        /// Validates a package by its extension and by finding a manifest title inside the zip,
        /// asks the user, and then moves the file into the modified-files folder. Moving it into
        /// that watched folder raises a watcher event, and the refresh thread that event starts
        /// waits until watchModifiedFiles is true again.
        /// </summary>
        private void PackageInstall(string file) {
            string filename = Path.GetFileName(file);
            // Refresh is paused for the whole install, and every return path below sets it back to
            // true.
            watchModifiedFiles = false;

            // The comparison is exact and case-sensitive, so "mod.A3" yields ".A3" and is rejected
            // here.
            if (Path.GetExtension(file) != ".a3") {
                showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 4, true),
                        new LangRepl { { "file", filename } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                        false, "", false);
                Logging.Write(file + " is not valid a3 package.");
                watchModifiedFiles = true;
                return;
            }

            // Stays empty when no manifest gives a title, which is checked after the scan.
            string packageName = "";

            try {
                bool titleFound = false;
                using ZipArchive archive = ZipFile.OpenRead(file);
                // Entries are matched by file name only, case-insensitively, so a manifest in any
                // folder of the archive counts.
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    if (entry.Name.ToLowerInvariant() == "info.xml" || entry.Name.ToLowerInvariant() == "info_replace.xml" || entry.Name.ToLowerInvariant() == "info_binary.xml") {
                        // Only the first info file that yields a title is read, with the root names
                        // that LoadAndParsePackage accepts. Within that one document, a later root
                        // element (InfoReplace, then InfoBinary) overrides the name taken from an
                        // earlier one.
                        if (!titleFound) {
                            XDocument doc = XDocument.Load(entry.Open());
                            sharedFunctions.CheckXMLDeclaration(doc, filename);

                            // An XML document has a single root element, so at most one of root,
                            // rootReplace and rootBinary is non-null for a given file; each is
                            // looked up under a long and a short name.
                            XElement root = doc.Element("PackageInfo") ?? doc.Element("Info");
                            XElement rootReplace = doc.Element("PackageInfoReplace") ?? doc.Element("InfoReplace");
                            XElement rootBinary = doc.Element("PackageInfoBinary") ?? doc.Element("InfoBinary");
                            if (root != null) {
                                // When both are present, Name wins over Description.
                                XElement descriptionElement = root.Element("Name") ?? root.Element("Description");
                                if (descriptionElement != null) {
                                    // The Name is taken where the manifest has one, else only the
                                    // first line of the description, whichever line-break style
                                    // the text uses. For example, "Better guns\r\nAdds..." gives
                                    // "Better guns".
                                    packageName = descriptionElement.Value.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[0];
                                    titleFound = true;
                                }
                            }
                            if (rootReplace != null) {
                                XElement descriptionElement = rootReplace.Element("Name") ?? rootReplace.Element("Description");
                                if (descriptionElement != null) {
                                    packageName = descriptionElement.Value.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[0];
                                    titleFound = true;
                                }
                            }
                            if (rootBinary != null) {
                                XElement descriptionElement = rootBinary.Element("Name") ?? rootBinary.Element("Description");
                                if (descriptionElement != null) {
                                    packageName = descriptionElement.Value.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[0];
                                    titleFound = true;
                                }
                            }
                        }
                    }
                }
                // The using declaration would only dispose at the end of the try block, which
                // comes after File.Move below, so the archive is closed here to release the file
                // before it is moved.
                archive.Dispose();

                // An archive with no info file, or with no Name or Description, is rejected here
                // just like a wrong extension.
                if (packageName == "") {
                    showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 4, true),
                        new LangRepl { { "file", filename } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                        false, "", false);
                    Logging.Write(file + " is not valid a3 package. No info found. Package name is empty.");
                    watchModifiedFiles = true;
                    return;
                }

                // The calls that pass true with a second button label read showDialog's result as
                // the user's answer; a false result ends the install with nothing moved.
                bool install = showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 5, true),
                        new LangRepl { { "package", packageName } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 3, true)),
                        true, Languages.GetString(LangRepl.Value("Toast", "Btn", 4, true)), false);

                if (install) {
                    // An installed package is recognised only by having the same file name in the
                    // modified-files folder, not by its manifest title.
                    if (File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + filename)) {
                        Logging.Write("Package is installed. Overwrite?");
                        bool owerwriteCheck = showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 6, true),
                        new LangRepl { { "package", packageName } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 3, true)),
                        true, Languages.GetString(LangRepl.Value("Toast", "Btn", 4, true)), false);

                        if (!owerwriteCheck) {
                            Logging.Write("No.");
                            watchModifiedFiles = true;
                            return;
                        }

                        // The old copy is deleted first because File.Move without an overwrite
                        // flag throws when the target exists.
                        File.Delete(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + filename);
                    }

                    // The package leaves the location the user picked; it exists only in the
                    // modified-files folder afterwards.
                    File.Move(file, SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + filename);
                    showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 7, true),
                        new LangRepl { { "package", packageName } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                        false, "", false);

                    Logging.Write("Package successfully installed.");
                }
            }
            catch (Exception err) {
                // Any failure in the try block, such as an unreadable zip, malformed XML or an IO
                // error during the move, ends with the same invalid-package dialog as a wrong
                // extension.
                Logging.Write(SharedFunctions.devNote + err.ToString());
                showDialog(Languages.GetString(LangRepl.Value("Toast", "Installator", 3, true)),
                        Languages.GetString(LangRepl.Value("Toast", "Installator", 4, true),
                        new LangRepl { { "file", filename } }),
                        Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                        false, "", false);
                watchModifiedFiles = true;
            }

            watchModifiedFiles = true;
        }

        /// <summary>
        /// fwd 0 rebuilds the indicator rectangles, 1 steps to the next option and 2 to the
        /// previous one, both with wraparound. The selection is then clamped, its name displayed
        /// and the rectangles restyled. Example with three options: selected 2 and fwd 1 gives 3,
        /// which wraps to 0; selected 0 and fwd 2 gives -1, which wraps to 2. Any other fwd value
        /// only redraws.
        /// </summary>
        public void OptionChangeSelected(int fwd, int optionInternalID) {
            // Declared outside the try so the catch can log which package failed.
            Package p = null;
            try {
                p = sharedFunctions.Packages[optionSelectedPackage];
                // If no option has this id, o is null, and the dereference below throws into the
                // catch, which only logs the error.
                PackageOption o = p.Options.Where(o => o.OptionInternalID == optionInternalID).FirstOrDefault();
                Panel optionPanel = packageOptionUIs.PackageOptionPanels[optionInternalID];
                TextBlock selectedText = packageOptionUIs.PackageOptionSelecteds[optionInternalID];
                string[] opts = o.OptionNames.ToArray();

                if (fwd == 0) {
                    // One Rectangle is created per option name, and the styling loop further down
                    // indexes into these.
                    optionPanel.Children.Clear();
                    for (int j = 0; j < o.OptionNames.Count; j++) {
                        optionPanel.Children.Add(new Rectangle());
                    }
                }
                else if (fwd == 1) {
                    o.OptionSelected++;
                    if (o.OptionSelected >= opts.Length)
                        o.OptionSelected = 0;
                    // Each step is persisted right away, so the choice survives even if the rest
                    // of this method fails.
                    SaveSettings();
                }
                else if (fwd == 2) {
                    o.OptionSelected--;
                    if (o.OptionSelected < 0)
                        o.OptionSelected = opts.Length - 1;
                    SaveSettings();
                }

                // This clamp covers fwd 0 with a stored index that no longer fits, for example a
                // saved 5 for a package that now has three options, which shows option 0.
                if (o.OptionSelected >= opts.Length || o.OptionSelected < 0)
                    o.OptionSelected = 0;

                selectedText.Text = opts[o.OptionSelected];
                Style rectStyle = Application.Current.FindResource("SelectButtonRect") as Style,
                    selectedRectStyle = Application.Current.FindResource("SelectButtonRectSel") as Style;


                // Only the first seven rectangles are restyled, so a selection at index 7 or above
                // leaves none of them in the selected style.
                int max = optionPanel.Children.Count > 7 ? 7 : optionPanel.Children.Count;
                for (int l = 0; l < max; l++) {
                    if (l == o.OptionSelected) {
                        ((Rectangle)optionPanel.Children[l]).Style = selectedRectStyle;
                    }
                    else {
                        ((Rectangle)optionPanel.Children[l]).Style = rectStyle;
                    }
                }

                // A choice affects other packages only when this package's options decide file
                // existence or its dependencies. In that case selection is rechecked, each listed
                // package's State is copied to its list button, and packages with ListItemIndex -1
                // are skipped as not listed.
                if (p.OptionForFileExist || p.DependencyHasOption) {
                    sharedFunctions.VerifySelectedPackages();
                    foreach (Package a in sharedFunctions.Packages) {
                        if (a.ListItemIndex != -1) {
                            ((ListButton)ic.Items[a.ListItemIndex]).ButtonState = a.State;
                        }
                    }
                    ShowConflictingPackages(true);

                    if (p.DependencyHasOption) {
                        // The description is rebuilt because the dependency text it shows can
                        // change with the option.
                        ParseDescription(p, true);
                    }
                }
            }
            catch (Exception err) {
                Logging.Write("Error in option selection for " + p?.Filename + ", Pkgs: " + sharedFunctions.Packages.Count + ", Fwd:" +
                    fwd + SharedFunctions.devNote + err.ToString());
            }
        }

        /// <summary>
        /// Without a stored scale (0) and on a primary screen under 1000 px tall, the window is set
        /// to 600 px high. Any stored scale above 490 overrides that. A scale from 1 to 490 leaves
        /// the size unchanged. Width follows height times aspectRatio and the window is centred.
        /// Example: on a 1920×900 screen with aspectRatio 1.5, the window is 900 wide, Left is 960
        /// − 450 = 510 and Top is 450 − 300 = 150.
        /// </summary>
        private void ScaleWindow() {
            Logging.Write("Scaling the UI...");
            if (SystemParameters.PrimaryScreenHeight < 1000.0 && scale == 0) {
                window.Height = 600;
                window.Width = window.Height * aspectRatio;
                window.Left = SystemParameters.PrimaryScreenWidth / 2 - window.Width / 2;
                window.Top = SystemParameters.PrimaryScreenHeight / 2 - window.Height / 2;
            }

            if (scale > 490) {
                window.Height = scale;
                window.Width = window.Height * aspectRatio;
                window.Left = SystemParameters.PrimaryScreenWidth / 2 - window.Width / 2;
                window.Top = SystemParameters.PrimaryScreenHeight / 2 - window.Height / 2;
            }
        }

        /// <summary>
        /// Locks width to the current height so the aspect ratio holds, and records the height
        /// (truncated to int) in scale, which ScaleWindow reads.
        /// </summary>
        public void ResizeWindow() {
            window.Width = window.ActualHeight * aspectRatio;
            scale = (int)window.ActualHeight;
        }

        /// <summary>
        /// Clears the maximize-box bit from the Win32 window style. The WindowInteropHelper handle
        /// is zero until the window's source exists, so this must run after the window has been
        /// created.
        /// </summary>
        public void DisableMaximize() {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            _ = SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// Empties tempDir but keeps the directory itself. The first failure stops the loop and is
        /// logged, and anything deleted before it stays deleted.
        /// </summary>
        private void ClearTempDir() {
            try {
                DirectoryInfo di = new DirectoryInfo(tempDir);
                foreach (FileInfo file in di.GetFiles()) {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories()) {
                    dir.Delete(true);
                }
            }
            catch (Exception err) {
                Logging.Write("Error when cleaning TEMP dir!" + SharedFunctions.devNote + err.ToString());
            }
        }

        /// <summary>
        /// The app cannot run without the modified-files folder, so the process exits after telling
        /// the user. The watcher only covers .a3 file names and writes directly in that folder, not
        /// its subfolders.
        /// </summary>
        public void WatchModifiedFilesDir() {
            if (!Directory.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles)) {
                showDialog(Languages.GetString(LangRepl.Value("Toast", "ModifiedMissing", 0)),
                          Languages.GetString(LangRepl.Value("Toast", "ModifiedMissing", 1)),
                          Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                          false, "", false);

                Environment.Exit(0);
                return;
            }

            modifiedFilesWatcher = new FileSystemWatcher {
                Path = SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                Filter = "*.a3"
            };

            modifiedFilesWatcher.Changed += OnModifiedFilesDirChanged;
            modifiedFilesWatcher.Created += OnModifiedFilesDirChanged;
            modifiedFilesWatcher.Deleted += OnModifiedFilesDirChanged;
            modifiedFilesWatcher.Renamed += OnModifiedFilesDirChanged;

            modifiedFilesWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A single copy raises several events (Created plus one or more Changed). Disabling and
        /// dropping the watcher on the first one means only one refresh thread starts. The thread
        /// waits 2 s, then polls every 2 s until watchModifiedFiles is true, so an install in
        /// progress finishes first.
        /// </summary>
        private void OnModifiedFilesDirChanged(object sender, FileSystemEventArgs e) {
            if (modifiedFilesWatcher != null) {
                modifiedFilesWatcher.EnableRaisingEvents = false;
                modifiedFilesWatcher = null;

                refreshThread = new Thread(() => {
                    Thread.Sleep(2000);
                    Logging.Write("Catched file: " + e.FullPath);
                    while (!watchModifiedFiles) {
                        Thread.Sleep(2000);
                    }

                    // The reload runs through the window's Dispatcher so the package list is
                    // rebuilt on the UI thread rather than on this background thread.
                    window.Dispatcher.Invoke(new Action(() => {
                        Logging.Write("Refreshing packages...");
                        LoadSettings();
                        LoadPackages(false);
                    }));
                });
                refreshThread.Start();
            }
        }

        /// <summary>
        /// All work runs inside the callback given to SelectPatchFile. In saves-only mode the wiki,
        /// packages and loading texts are skipped, but Discord presence still starts.
        /// </summary>
        public void InitWindow(ItemsControl wic) {
            SelectPatchFile(() => {
                ProcessArguments();
                if (!OnlySaves) {
                    WikiLoadPages(wic);
                    LoadPackages(false);
                    LoadingTextsLoad();
                }

                #region Discord SDK
                if (enableDiscord) {
                    try {
                        // Captured once so the presence shows elapsed time since launch rather
                        // than since the last update.
                        startTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                        // The NoRequireDiscord flag asks the SDK not to require a running Discord
                        // client; if construction still throws, the catch below only logs and
                        // presence stays off.
                        discordClient = new Discord.Discord(DiscordApplicationId, (ulong)CreateFlags.NoRequireDiscord);
                        discordClient.SetLogHook(LogLevel.Debug, (level, message) => {
                            Logging.Write("Discord SDK: " + SharedFunctions.devNote + level.ToString() + " - " + message);
                        });
                        // Ticks every 16 ms on thread-pool threads starting immediately; each tick
                        // pumps SDK callbacks and occasionally pushes an activity.
                        discordTimer = new System.Threading.Timer((_) => { DiscordTimer_Tick(); }, null, 0, 16);

                    }
                    catch (Exception err) {
                        Logging.Write("Discord SDK: " + SharedFunctions.devNote + err.ToString());
                    }
                }
                #endregion

            });
        }

        /// <summary>
        /// discordUpdateCnt counts ticks down. When it goes below zero it is reset to 300 and the
        /// activity is rebuilt, so an update happens every 301 ticks, about 4.8 s at 16 ms.
        /// Callbacks run on every tick.
        /// </summary>
        private void DiscordTimer_Tick() {
            if (discordUpdateCnt < 0) {
                discordUpdateCnt = 300;
                // Whether the game is running is judged by a process named like FCExe with ".exe"
                // removed.
                Process[] processes = Process.GetProcessesByName(sharedFunctions.FCExe.Replace(".exe", ""));
                string gameName = "", imageKey = "";
                // The display name and image key are picked per game type; any other value leaves
                // both empty.
                if (sharedFunctions.CurrentGame == GameType.FarCry3) {
                    gameName = "Far Cry 3";
                    imageKey = "fc3mi";
                }
                if (sharedFunctions.CurrentGame == GameType.FarCry4) {
                    gameName = "Far Cry 4";
                    imageKey = "fc4mi";
                }
                if (sharedFunctions.CurrentGame == GameType.FarCry5) {
                    gameName = "Far Cry 5";
                    imageKey = "fc5mi";
                }
                if (sharedFunctions.CurrentGame == GameType.FarCryNewDawn) {
                    gameName = "Far Cry New Dawn";
                    imageKey = "fcndmi";
                }
                if (sharedFunctions.CurrentGame == GameType.FarCry6) {
                    gameName = "Far Cry 6";
                    imageKey = "fc6mi";
                }
                var activityManager = discordClient.GetActivityManager();
                var activity = new Discord.Activity {
                    State = processes.Length != 0 ? "Playing the game" : "",
                    Details = "Game: " + gameName,
                    Assets = {
                        LargeImage = imageKey,
                        LargeText = "Mod Installer for " + gameName
                    },
                    Timestamps = {
                        Start = startTimestamp
                    }
                };

                activityManager.UpdateActivity(activity, (res) => {

                });
            }

            try {
                // Exceptions from the SDK are swallowed so the timer keeps ticking and the counter
                // still moves.
                discordClient.RunCallbacks();
            } catch (Exception) {
            }
            discordUpdateCnt--;
        }

        /// <summary>
        /// Saves whichever settings set is active, then disposes the timer before the client so no
        /// new ticks are scheduled against the released client.
        /// </summary>
        public void CloseWindow() {
            if (OnlySaves) {
                SavesSaveSettings();
            }
            else {
                SaveSettings();
            }

            if (enableDiscord) {
                try {
                    discordTimer.Dispose();
                    discordClient.Dispose();
                }
                catch (Exception err) {
                    Logging.Write("Discord SDK: " + SharedFunctions.devNote + err.ToString());
                }
            }
        }

        /// <summary>
        /// Probes write access by renaming each patch file to its name plus "test" and back, then
        /// writing and deleting a test file in the data folder. The probe runs only when the fat
        /// and dat files exist and the fat path ends with the main modify file name. Otherwise the
        /// method returns true without probing. Any exception shows the read-only dialog and
        /// returns false.
        /// </summary>
        private bool WritePermission() {
            // Replace changes every ".fat" in the path, e.g. "D:\\G\\data\\x.fat" becomes
            // "D:\\G\\data\\x.dat".
            string pathdat = sharedFunctions.FatPath.Replace(".fat", ".dat");
            if (File.Exists(sharedFunctions.FatPath) && File.Exists(pathdat) &&
                sharedFunctions.FatPath.EndsWith(sharedFunctions.FCMainModifyFile + ".fat")) {
                try {
                    File.Move(sharedFunctions.FatPath, sharedFunctions.FatPath + "test");
                    File.Move(sharedFunctions.FatPath + "test", sharedFunctions.FatPath);
                    File.Move(pathdat, pathdat + "test");
                    File.Move(pathdat + "test", pathdat);

                    if (File.Exists(sharedFunctions.FatPath + SharedFunctions.fatBakExt)) {
                        string rtro = sharedFunctions.FatPath + SharedFunctions.fatBakExt;
                        File.Move(rtro, rtro + "test");
                        File.Move(rtro + "test", rtro);
                    }

                    // Removing "\\name.fat" leaves the folder without a trailing separator, and
                    // HDFileName is appended directly, so it has to carry its own leading
                    // separator. For example, "D:\\G\\data\\x.fat" gives "D:\\G\\data" +
                    // HDFileName.
                    string HDfat = sharedFunctions.FatPath.Replace("\\" + sharedFunctions.FCMainModifyFile + ".fat", "") + sharedFunctions.HDFileName;
                    string HDdat = HDfat.Replace(".fat", ".dat");
                    if (File.Exists(HDfat) && File.Exists(HDdat)) {
                        File.Move(HDfat, HDfat + "test");
                        File.Move(HDfat + "test", HDfat);
                        File.Move(HDdat, HDdat + "test");
                        File.Move(HDdat + "test", HDdat);
                    }

                    // Stripping the data path and main file name yields the game root, and the
                    // executable is expected under its bin folder; unlike the HD files, this one
                    // is probed unconditionally.
                    string fcExe = sharedFunctions.FatPath.Replace(sharedFunctions.FCDataPath + sharedFunctions.FCMainModifyFile + ".fat", "") + "bin\\" + sharedFunctions.FCExe;
                    File.Move(fcExe, fcExe + "test");
                    File.Move(fcExe + "test", fcExe);

                    // The test file sits beside the main fat file, so this checks that new files
                    // can be created in that folder, not just renamed.
                    string testf = sharedFunctions.FatPath.Replace(sharedFunctions.FCMainModifyFile + ".fat", "") + "testFile";
                    File.WriteAllText(testf, "test");
                    File.Delete(testf);
                }
                catch (Exception er) {
                    Logging.Write("Patch files aren't writable! Low permissions!" + SharedFunctions.devNote + er.ToString());
                    showDialog(Languages.GetString(LangRepl.Value("Toast", "RO", 0, true)),
                                Languages.GetString(LangRepl.Value("Toast", "RO", 1, true)),
                                Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                                false, "", false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each BaseDir folder named FCModifiedFiles_*, writes a per-folder .md5 listing every
        /// .a3 as "hash *name". It also builds hashes_.md5 from each archive and each folder list
        /// by relative path, then appends the updater, data file and version file, and closes with
        /// "END".
        /// </summary>
        private void CalculateMD5() {
            GetConsole();
            Logging.Write("Calculating MD5 of ModifiedFiles directories...");

            Dictionary<string, string> hashRules = new Dictionary<string, string>();
            if (File.Exists(SharedFunctions.BaseDir + "hashes_rules.txt")) {
                foreach (string line in File.ReadAllLines(SharedFunctions.BaseDir + "hashes_rules.txt")) {
                    // A rule line reads "PREFIX*relative\\path". For example, "X*Mods_1\\pkg.a3"
                    // turns that entry into "hash *X_Mods_1\\pkg.a3", and prefix "D" drops it. A
                    // line without '*' or a path listed twice throws here, and nothing in this
                    // method catches it.
                    string[] ls = line.Split('*');
                    hashRules.Add(ls[1], ls[0]);
                }
            }

            List<string> md5List = new List<string>();
            DirectoryInfo d = new DirectoryInfo(SharedFunctions.BaseDir);
            foreach (DirectoryInfo dm in d.GetDirectories($"{sharedFunctions.FCModifiedFiles}_*")) {
                FileInfo[] archives = dm.GetFiles("*.a3");
                List<string> md5l = new List<string>();

                foreach (FileInfo archive in archives) {
                    string fhash = CalculateMD5File(archive.FullName);
                    md5l.Add(fhash + " *" + archive.Name);

                    string archiveRelPath = dm.Name + "\\" + archive.Name;
                    string rulePrefix = hashRules.Keys.Contains(archiveRelPath) ? hashRules[archiveRelPath] + "_" : "";

                    // The archive always appears in its own folder's list; only the combined list
                    // honours the D rule.
                    if (rulePrefix != "D_") {
                        md5List.Add(fhash + " *" + rulePrefix + archiveRelPath);
                    }
                }

                // The list is named after its folder and kept inside it, e.g. "M_1\\M_1.md5". It
                // is written before its own hash is taken, and GetFiles("*.a3") keeps it out of
                // the archive list.
                string fpathrel = dm.Name + "\\" + dm.Name + ".md5";
                string fpath = SharedFunctions.BaseDir + fpathrel;
                File.WriteAllLines(fpath, md5l.ToArray());

                string md5RulePrefix = hashRules.Keys.Contains(fpathrel) ? hashRules[fpathrel] + "_" : "";
                if (md5RulePrefix != "D_") {
                    md5List.Add(CalculateMD5File(fpath) + " *" + md5RulePrefix + fpathrel);
                }

                Logging.Write("MD5 for the directory " + dm.Name + " has been created!");
            }
            // These three files must exist, or the FileStream in CalculateMD5File throws.
            md5List.Add(CalculateMD5File(SharedFunctions.BaseDir + updaterExeName) + " *" + updaterExeName);
            md5List.Add(CalculateMD5File(SharedFunctions.BaseDir + dataFile) + " *" + dataFile);
            md5List.Add(CalculateMD5File(SharedFunctions.BaseDir + sharedFunctions.FCVersionFile) + " *" + sharedFunctions.FCVersionFile);
            md5List.Add("END");
            File.WriteAllLines(SharedFunctions.BaseDir + "hashes_.md5", md5List.ToArray());

            Logging.Write("Calculating MD5 of ModifiedFiles directories done.");
        }

        /// <summary>
        /// Files longer than hashSize are hashed over their last hashSize bytes only; shorter ones
        /// are hashed whole. For example, if hashSize were 1048576, a 5242880-byte file would be
        /// read from offset 4194304. The result is 32 lowercase hex digits with no dashes.
        /// FileShare.ReadWrite lets files that are open elsewhere for writing still be read.
        /// </summary>
        private string CalculateMD5File(string filename) {

            Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fileStream.Length > hashSize)
                fileStream.Seek(fileStream.Length - hashSize, SeekOrigin.Begin);
            else
                fileStream.Seek(0, SeekOrigin.Begin);
            string hash = BitConverter.ToString(MD5.Create().ComputeHash(fileStream)).Replace("-", "").ToLower();
            fileStream.Close();

            return hash;
        }

        /// <summary>
        /// Shows the first-run panel when the default settings file is missing or any alternate
        /// FCSettingsFile_*.xml exists, and returns true. Otherwise it goes straight to the main
        /// controls and returns false. The language list starts with a "Select by system" entry
        /// carrying an empty code, then one button per language keyed by its code.
        /// </summary>
        public bool PrepareFirstRunWindow(ItemsControl fric_langs, ItemsControl fric_settings, Label fi_settings_header,
            Grid mainControls, Grid firstRunControls) {

            DirectoryInfo d = new DirectoryInfo(SharedFunctions.BaseDir);
            FileInfo[] settings = d.GetFiles(sharedFunctions.FCSettingsFile + "_*.xml");

            if (!File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt) || settings.Length != 0) {
                mainControls.Visibility = Visibility.Hidden;
                firstRunControls.Visibility = Visibility.Visible;
                packageDescription.Visibility = Visibility.Hidden;

                Dictionary<string, string> allLangs = Languages.GetAllLanguages();
                List<ListButton> lbButtons = new List<ListButton>();

                lbButtons.Add(new ListButton {
                    ButtonContent = "Select by system",
                    ButtonID = "0",
                    ButtonOtherData = "",
                    ButtonState = 1,
                    ButtonStyle = Application.Current.FindResource("ListButton") as Style
                });

                int dex = 1;
                foreach (var lang in allLangs) {
                    lbButtons.Add(new ListButton {
                        ButtonContent = lang.Value,
                        ButtonID = dex.ToString(),
                        ButtonOtherData = lang.Key,
                        ButtonState = 0,
                        ButtonStyle = Application.Current.FindResource("ListButton") as Style
                    });

                    dex++;
                }
                fric_langs.ItemsSource = lbButtons;

                // With no alternate settings files there is nothing to pick, so the settings list
                // and its header are hidden.
                if (settings.Length != 0) {
                    List<ListButton> lbSettings = new List<ListButton>();

                    lbSettings.Add(new ListButton {
                        ButtonContent = "Default",
                        ButtonID = "0",
                        ButtonOtherData = "",
                        ButtonState = 1,
                        ButtonStyle = Application.Current.FindResource("ListButton") as Style
                    });

                    dex = 1;
                    foreach (var setting in settings) {
                        // The suffix is the file name without the base name and extension. With
                        // settingsFileExt equal to ".xml", "Settings_coop.xml" for base "Settings"
                        // gives "coop", stored as "_coop".
                        string setOther = setting.Name.Replace(sharedFunctions.FCSettingsFile + "_", "").Replace(settingsFileExt, "");
                        lbSettings.Add(new ListButton {
                            ButtonContent = setting.Name,
                            ButtonID = dex.ToString(),
                            ButtonOtherData = "_" + setOther,
                            ButtonState = 0,
                            ButtonStyle = Application.Current.FindResource("ListButton") as Style
                        });

                        dex++;
                    }
                    fric_settings.ItemsSource = lbSettings;
                }
                else {
                    fric_settings.Visibility = Visibility.Hidden;
                    fi_settings_header.Visibility = Visibility.Hidden;
                }


                return true;
            }
            else {
                PrepareFirstRunWindowContinue(mainControls, firstRunControls);
                return false;
            }
        }

        /// <summary>
        /// Marks only selIndx as selected in the given list. act 0 sets the language code, where
        /// the first entry gives an empty code. act 1 appends the stored suffix to
        /// FCSettingsFileBase, and "Default" appends nothing. The choice must come before
        /// PrepareFirstRunWindowContinue, since that is where settings load.
        /// </summary>
        public void PrepareFirstRunWindowSelect(int act, ItemsControl fric_ic, int selIndx) {
            for (int i = 0; i < fric_ic.Items.Count; i++) {
                ((ListButton)fric_ic.Items[i]).ButtonState = 0;
            }
            ((ListButton)fric_ic.Items[selIndx]).ButtonState = 1;
            string val = ((ListButton)fric_ic.Items[selIndx]).ButtonOtherData;

            if (act == 0) {
                currentLanguage = val;
            }

            if (act == 1) {
                sharedFunctions.FCSettingsFile = sharedFunctions.FCSettingsFileBase + val;
            }
        }

        public void PrepareFirstRunWindowContinue(Grid mainControls, Grid firstRunControls) {
            mainControls.Visibility = Visibility.Visible;
            firstRunControls.Visibility = Visibility.Hidden;
            packageDescription.Visibility = Visibility.Visible;

            // LoadSettings reads whichever settings file the picker left in FCSettingsFile.
            LoadSettings();
        }

        /// <summary>
        /// Only for the FarCry4 game type. The companion fat and dat pair is derived by replacing
        /// "patch_hd" with "patch_chn". With bak true, both are renamed to .bak, replacing older
        /// backups, but only when both exist. With bak false, they are restored only when both
        /// backups exist and neither original does.
        /// </summary>
        private void FC4PatchFix(bool bak) {
            if (sharedFunctions.CurrentGame != GameType.FarCry4)
                return;
            string pat = sharedFunctions.FatPath, pad = sharedFunctions.FatPath.Replace(".fat", ".dat"),
                patc = pat.Replace("patch_hd", "patch_chn"),
                padc = pad.Replace("patch_hd", "patch_chn");

            if (bak) {
                if (File.Exists(patc) && File.Exists(padc)) {
                    File.Move(patc, patc + ".bak", true);
                    File.Move(padc, padc + ".bak", true);
                }
            }
            else {
                if (File.Exists(patc + ".bak") && File.Exists(padc + ".bak") && !File.Exists(patc) && !File.Exists(padc)) {
                    File.Move(patc + ".bak", patc);
                    File.Move(padc + ".bak", padc);
                }
            }
        }

        /// <summary>
        /// state true exports the included, named packages with their option selections to a file
        /// the user picks; state false imports the preset at path.
        /// </summary>
        public void PresetImportExport(bool state, string path = "") {
            if (state) {
                SaveFileDialog sf = new SaveFileDialog();
                sf.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                sf.Filter = "Mod Installer Preset|*.a3p";
                sf.Title = window.Title;
                sf.FileName = "My Preset";
                if (sf.ShowDialog() == true) {
                    XDocument preset = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
                    XElement root = new XElement("ModInstallerPreset");
                    // The game type is stored as its integer enum value, and import refuses a
                    // preset whose value differs from the current game.
                    root.Add(new XElement("GameType", (int)sharedFunctions.CurrentGame));

                    XElement packages = new XElement("Packages");
                    foreach (Package pkg in sharedFunctions.Packages) {
                        if (pkg.Name != SharedFunctions.noName && pkg.Include) {
                            XElement x = new XElement("Package");
                            x.Add(new XAttribute("FileName", pkg.Filename));
                            if (pkg.OptionExist) {
                                XElement o = new XElement("Options");
                                foreach (var opt in pkg.Options) {
                                    // Each option is saved as its selected index with the option's
                                    // ID, so import matches options by ID rather than by position.
                                    o.Add(new XElement("Option", opt.OptionSelected.ToString(), new XAttribute("ID", opt.OptionID)));
                                }
                                x.Add(o);
                            }
                            packages.Add(x);
                        }
                    }
                    root.Add(packages);
                    preset.Add(root);
                    preset.Save(sf.FileName);

                    showDialog(Languages.GetString(LangRepl.Value("Toast", "ImpExp", 3, true)),
                            Languages.GetString(LangRepl.Value("Toast", "ImpExp", 4, true), new LangRepl { { "file", sf.FileName } }),
                            Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                            false, "", false);
                }
            }
            else {
                // The extension check is case-sensitive, and any other file is ignored without a
                // message.
                if (!path.EndsWith(".a3p"))
                    return;

                string missingFiles = "";
                XDocument preset = XDocument.Load(path);
                XElement root = preset.Element("ModInstallerPreset");

                // A missing GameType element or a non-numeric value throws here, and this method
                // does not catch it.
                int presetGame = int.Parse(root.Element("GameType").Value);
                if (presetGame != (int)sharedFunctions.CurrentGame) {
                    showDialog(Languages.GetString(LangRepl.Value("Toast", "ImpExp", 3, true)),
                            Languages.GetString(LangRepl.Value("Toast", "ImpExp", 5, true)),
                            Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                            false, "", false);
                    return;
                }

                bool load = showDialog(Languages.GetString(LangRepl.Value("Toast", "ImpExp", 3, true)),
                            Languages.GetString(LangRepl.Value("Toast", "ImpExp", 6, true)),
                            Languages.GetString(LangRepl.Value("Toast", "Btn", 3, true)),
                            true, Languages.GetString(LangRepl.Value("Toast", "Btn", 4, true)), false);

                if (load) {
                    //Reset packages
                    foreach (var pp in sharedFunctions.Packages) {
                        // Every package is cleared first, so the preset replaces the selection
                        // rather than adding to it.
                        pp.Include = false;
                        pp.State = 0;
                    }

                    //Apply preset
                    var pkgs = root.Element("Packages").Elements("Package");
                    foreach (XElement pkg in pkgs) {
                        string filename = pkg.Attribute("FileName").Value;
                        // An optional Selected attribute of "false" skips the entry; the export
                        // branch above never writes this attribute.
                        string include = pkg.Attribute("Selected")?.Value;
                        if (include != null && include == "false")
                            continue;

                        // Matching ignores case and only looks at named packages; if two of them
                        // share a file name ignoring case, SingleOrDefault throws.
                        Package p = sharedFunctions.Packages
                            .Where(p => p.Name != SharedFunctions.noName && p.Filename.ToLower() == filename.ToLower()).SingleOrDefault();

                        if (p == null) {
                            // Unknown names are joined with ", ", for example "a.a3, b.a3", for
                            // the dialog shown after applying.
                            missingFiles += (missingFiles != "" ? ", " : "") + filename;
                        }

                        if (p != null) {
                            p.Include = true;
                            p.State = 1;
                            // A package without an Options element yields an empty sequence, so
                            // the loop is skipped. Indices are stored as given, with no range
                            // check here.
                            var opts = pkg.Elements("Options")?.Elements("Option");
                            foreach (XElement opt in opts) {
                                string id = opt.Attribute("ID").Value;
                                foreach (var j in p.Options) {
                                    if (j.OptionID == id) {
                                        j.OptionSelected = int.Parse(opt.Value);
                                    }
                                }
                            }
                        }
                    }
                    // After the selection is applied, selection rules are rechecked, the list and
                    // conflicts are refreshed, and only then are missing packages reported.
                    sharedFunctions.VerifySelectedPackages();
                    UpdateList();
                    ShowConflictingPackages(true);

                    if (missingFiles != "") {
                        showDialog(Languages.GetString(LangRepl.Value("Toast", "ImpExp", 3, true)),
                            Languages.GetString(LangRepl.Value("Toast", "ImpExp", 7, true), new LangRepl { { "list", missingFiles } }),
                            Languages.GetString(LangRepl.Value("Toast", "Btn", 0, true)),
                            false, "", false);
                    }
                }
            }
        }

        /// <summary>
        /// The arrow points "&lt;" while the menu is hidden and "&gt;" while it is shown.
        /// </summary>
        public void ExpandMenuToggle(Button expandButton, Grid ExpandMenu) {
            if (ExpandMenu.Visibility == Visibility.Visible) {
                expandButton.Content = "<";
                ExpandMenu.Visibility = Visibility.Hidden;
            }
            else {
                expandButton.Content = ">";
                ExpandMenu.Visibility = Visibility.Visible;
            }
        }
    }
}
