/*
 * Handles the package browser's UI side: it filters the list as the user types, builds the markup
 * shown for a selected package, sizes the option panel, builds the category list, launches the
 * game, and routes command-line arguments and dropped files to the installer. Package descriptions
 * are built on a BackgroundWorker and passed to the string overload of ParseDescription; the
 * completion handler then sets optionSelectedPackage before calling ChangeUI(1), which looks that
 * package up again. Game, backup and bin paths are all derived by string replacement on
 * sharedFunctions.FatPath, so SelectPatchFile has to set it first. The installedPackagesOpened
 * flag cuts description and help rendering short while the installed-packages page is shown.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Data;
using System.Security.Cryptography;

namespace ModInstallerData
{
    public partial class MainClass
    {
        #region Parse & UI

        /// <summary>
        /// Refreshes the list only at certain lengths, to avoid filtering on every keystroke of a
        /// short term. Longer than two characters always filters. Exactly two characters filters
        /// only when shrinking from a longer stored term: going from "abc" to "ab" stores "ab", but
        /// typing "ab" up from "a" changes nothing. An empty box always resets the filter. One
        /// character leaves the previous searchTerm in place.
        /// </summary>
        public void SearchPackages(TextBox term)
        {
            if (term.Text.Length > 2)
            {
                searchTerm = term.Text;
                UpdateList();

                // The list has already been filtered with this exact text before the special-case
                // check runs. The box is then cleared after EasterEgg runs.
                if (term.Text == "4 8 15 16 23 42")
                {
                    EasterEgg();
                    term.Text = "";
                }
            }
            else if (term.Text.Length == 2 && term.Text.Length < searchTerm.Length || term.Text.Length == 0)
            {
                searchTerm = term.Text;
                UpdateList();
            }
        }

        /// <summary>
        /// Builds the markup for one package off the UI thread, then updates the option panel on
        /// completion. The DoWork body concatenates, in order, a title, a dependency box, optional
        /// debug details and the package's own description. It hands that string, the package file
        /// path and a separate header block to the string overload. When onlyDesc is true, only the
        /// text is refreshed and the option panel is left untouched.
        /// </summary>
        public void ParseDescription(Package package, bool onlyDesc = false)
        {
            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (object o, DoWorkEventArgs ea) =>
            {
                // Returning here still counts as success, so RunWorkerCompleted runs with no error
                // and still resets and fills the option panel unless onlyDesc is set.
                if (installedPackagesOpened) //if change the page quickly, the parser will not be called
                    return;

                string debug_info = "";
                // The debug block uses the same bracket markup as descriptions. Each flag that
                // differs from the plain case is wrapped in a colour tag, so non-default settings
                // stand out.
                if (debug)
                {
                    debug_info += "[size=3][color=::main:color::]======Basic settings======[/color][/size]\n";
                    debug_info += (package.DefaultInclude ? "[color=red]" : "") + "Default: " + package.DefaultInclude + (package.DefaultInclude ? "[/color]" : "") + "\n";
                    debug_info += (package.OnlyOne.Count > 0 ? "[color=red]" : "") + "OnlyOne: " + string.Join(",", package.OnlyOne.ToArray()) + (package.OnlyOne.Count > 0 ? "[/color]" : "") + "\n";
                    debug_info += (package.IsReplacePackage ? "[color=red]" : "") + "IsReplace: " + package.IsReplacePackage + (package.IsReplacePackage ? "[/color]" : "") + "\n";
                    debug_info += "File: " + package.Filename + "\n";
                    debug_info += "\n";
                    if (package.OnlyOne.Count > 0)
                    {
                        debug_info += "[size=3][color=::main:color::]======Packages with the same OnlyOne======[/color][/size]\n";
                        // Lists every package that has at least one OnlyOne value in common with
                        // this one. That includes this package itself if it is in
                        // sharedFunctions.Packages.
                        foreach (Package p in sharedFunctions.Packages)
                        {
                            if (package.OnlyOne.Count(oo => p.OnlyOne.Contains(oo)) > 0)
                                debug_info += p.Name + "\n";
                        }
                        debug_info += "\n";
                    }
                    if (package.Files != null)
                    {
                        debug_info += "[size=3][color=::main:color::]======Files in the package======[/color][/size]\n";
                        foreach (PackageFile file in package.Files)
                        {
                            // A non-empty FromDatFile or a true UseHD is shown in green; other
                            // fields are printed as they are.
                            debug_info += (file.FromDatFile != "" ? "[color=lightgreen]" : "") + "FromDatFile: " + file.FromDatFile + (file.FromDatFile != "" ? "[/color]" : "") + "\n";
                            debug_info += (file.UseHD ? "[color=lightgreen]" : "") + "UseHD: " + file.UseHD + (file.UseHD ? "[/color]" : "") + "\n";
                            debug_info += "Source: " + file.Source + "\n";
                            debug_info += "Target: " + file.Target + "\n";
                            debug_info += "\n";
                        }
                    }
                    if (package.RequiredFile != null)
                    {
                        debug_info += "[size=3][color=::main:color::]======Required files in the package======[/color][/size]\n";
                        foreach (string file in package.RequiredFile)
                        {
                            debug_info += file + "\n";
                        }
                        debug_info += "\n";
                    }
                    debug_info += "[size=3][color=::main:color::]======Package description======[/color][/size]\n";
                }

                #region Headers
                // A header counts as present only when it is neither null nor empty. If either one
                // is set, both table cells are emitted, and a missing header becomes an empty cell
                // so the other keeps its column.
                bool head1 = (package.Header1 != null && package.Header1 != ""),
                head2 = (package.Header2 != null && package.Header2 != "");
                string headers = "";
                // Font and colour in both cells are chosen from CurrentGame: one game type gets a
                // named title font instead of bold, and another gets a yellow colour instead of
                // white.
                if (head1 || head2)
                    headers = $"<table width=100%><tr><td style=\"text-align:center;{(sharedFunctions.CurrentGame == GameType.FarCry5 ? "font-family:'FCZ Title';" : "font-weight:bold;")}font-size:18px;color:#{(sharedFunctions.CurrentGame == GameType.FarCry4 ? "f0cf28" : "fff")}\">" + (head1 ? package.Header1 : "") + "</td><td style=\"text-align:center;" + (sharedFunctions.CurrentGame == GameType.FarCry5 ? "font-family:'FCZ Title';" : "font-weight:bold;") + $"font-size:18px;color:#{(sharedFunctions.CurrentGame == GameType.FarCry4 ? "f0cf28" : "fff")}" + "\">" + (head2 ? package.Header2 : "") + "</td></tr></table>";

                bool pic1 = (package.HeaderPicture1 != null && package.HeaderPicture1 != ""), pic2 = (package.HeaderPicture2 != null && package.HeaderPicture2 != "");
                // Each set picture becomes a clickable image wrapped in [imgpath] tokens and
                // marked isHeader="1". A missing picture falls back to the [hdrimgpath]
                // placeholder image, so the two-column layout always keeps both cells.
                if (pic1 || pic2)
                    headers += "<table width=100% style=\"margin-bottom:10px\"><tr><td>" + (pic1 ? "<a href=\"[imgpath]" + package.HeaderPicture1 + "[/imgpath]\" isHeader=\"1\"><img src=\"[imgpath]" + package.HeaderPicture1 + "[/imgpath]\" style=\"width:320px;height:180px;\" /></a>" : "<img src=\"[hdrimgpath]\" style=\"width:320px;height:180px;\" />") + "</td><td>" + (pic2 ? "<a href=\"[imgpath]" + package.HeaderPicture2 + "[/imgpath]\" isHeader=\"1\"><img src=\"[imgpath]" + package.HeaderPicture2 + "[/imgpath]\" style=\"width:318px;height:178px;\" /></a>" : "<img src=\"[hdrimgpath]\" style=\"width:320px;height:180px;\" />") + "</td></tr></table>";
                #endregion

                #region Geps

                string title = "[mainheader]" + package.Name + "[/mainheader]";
                string strdeps = "";
                if (package.Dependencies != null)
                {
                    string deps = "";
                    string depsurl = "";
                    // Only dependencies whose IsAllowedByOption check passes for this package are
                    // listed or linked. Their display names go into a [list] item, each on its own
                    // line.
                    foreach (PackageDependency dep in package.Dependencies)
                    {
                        if (dep.IsAllowedByOption(package))
                        {
                            deps += "\n[*][color=::main:color::]" + dep.Name + "[/color]";
                            if (dep.Packages != null)
                                depsurl += string.Join("*", dep.Packages.ToArray()) + ",";
                        }
                    }

                    // The box is emitted whenever Dependencies is non-null, even if every entry
                    // was filtered out; in that case it holds only the header, the description and
                    // an empty list.
                    strdeps = "[box][boxheader]" + Languages.GetString(74320) + "[/boxheader][boxdesc]" + Languages.GetString(21007) + "\n";
                    // The select link appears only when at least one allowed dependency named
                    // packages.
                    if (depsurl != "")
                        strdeps += "[url=select_deps;" + depsurl + "]" + Languages.GetString(65120) + "[/url]";
                    strdeps += "[list]" + deps + "[/list]";
                    strdeps += "[/boxdesc][/box]";
                }
                #endregion

                // The path points at the package file inside the modified-files folder under
                // BaseDir. Headers go as a separate argument rather than into the text.
                ParseDescription(title + strdeps + debug_info + package.Description, SharedFunctions.BaseDir + package.Internal_ModifiedFilesDir + "\\" + package.Filename, headers);
            };

            worker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                // RunWorkerCompleted is raised on the thread that started the worker, so the UI
                // controls below can be touched directly.
                if (ea.Error == null)
                {
                    if (!onlyDesc)
                    {
                        //Description
                        ChangeUI(0);

                        if (package.OptionExist)
                        {
                            // This must be set before ChangeUI(1), which finds the package by
                            // optionSelectedPackage to size the panel and decide how many rows to
                            // show.
                            optionSelectedPackage = package.ID;
                            for (int i = 0; i < packageOptionUIs.PackageOptions.Count; i++) //RadioButtons
                            {
                                // Only rows that have a matching option are relabelled and given a
                                // default selection via OptionChangeSelected(0, i). Rows past the
                                // option count keep their old text and are collapsed by
                                // ChangeUI(1).
                                if (i < package.Options.Count)
                                {
                                    packageOptionUIs.PackageOptionNames[i].Text = package.Options[i].OptionName;

                                    OptionChangeSelected(0, i);
                                }
                            }
                            ChangeUI(1);
                        }
                    }
                }
                else
                {
                    //Try to prevent a crash
                    showDialog.Invoke(Languages.GetString(88506), Languages.GetString(38789), Languages.GetString(52086), false, "", false, true, false);

                    // The error is logged twice: first a note with the package file name, then the
                    // full exception text.
                    Logging.Write("And error occured when reading package description!" + SharedFunctions.devNote + package.Filename);
                    Logging.Write(ea.Error.ToString());
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Derives the game's bin folder from FatPath, checks that the executable exists, and
        /// starts it with bin as the working directory. Any exception from path handling or
        /// Process.Start is reported as a permission problem.
        /// </summary>
        public void RunTheGame()
        {
            try
            {
                // Replaces the "\" + data path + main file + ".fat" tail with "\bin". For example,
                // if FatPath were C:\G\data\p.fat with data path "data" and main file "p", the
                // result would be C:\G\bin. If the tail doesn't match, FatPath is left unchanged.
                string fcpath = this.sharedFunctions.FatPath.Replace("\\" + this.sharedFunctions.FCDataPath + this.sharedFunctions.FCMainModifyFile + ".fat", "\\bin");
                string fcexe = fcpath + "\\" + this.sharedFunctions.FCExe;

                if (!File.Exists(fcexe))
                {
                    showDialog(Languages.GetString(85751), Languages.GetString(17749, new LangRepl { { "type", this.sharedFunctions.FCVer }, { "exefile", this.sharedFunctions.FCExe } }), Languages.GetString(52086), false, "", false, true, false);
                    return;
                }
                Process proc = new Process();
                proc.StartInfo.FileName = fcexe;
                proc.StartInfo.WorkingDirectory = fcpath;
                // Only one game type gets an extra launch argument; the rest start with none.
                if (this.sharedFunctions.CurrentGame == GameType.FarCry4)
                    proc.StartInfo.Arguments = "-skipintro";
                proc.Start();
            }
            catch (Exception)
            {
                Logging.Write("Can't launch the game. Low permissions!");

                showDialog(Languages.GetString(54002), Languages.GetString(44930), Languages.GetString(52086), false, "", false, true, false);
            }
        }

        /// <summary>
        /// Rebuilds the category list in three stages, giving each new entry the next ListID. First
        /// come package-defined OwnCategory names, then the configured categories for the current
        /// game, and last a catch-all "other" entry. Each entry's collapsed state is restored from
        /// categoriesCollapsed by ID, and an ID with no stored state starts expanded because
        /// TryGetValue yields false.
        /// </summary>
        public void LoadCategories()
        {
            Logging.Write("Loading categories...");

            categories.Clear();
            int listid = 0;
            bool collapsed;

            //Add "own categories" first
            var ownCategoryPackages = from pkg in sharedFunctions.Packages where pkg.OwnCategory != null select pkg;
            if (ownCategoryPackages.Count() > 0)
            {
                foreach (Package package in ownCategoryPackages)
                {
                    // Repeated OwnCategory names from different packages produce one category.
                    if (categories.Where(ctg => ctg.Name == package.OwnCategory).Count() == 0)
                    {
                        // IDs are assigned from 100000 by current list size, so the first own
                        // category is "100000" and the next is "100001". The list holds only own
                        // categories at this point.
                        Category ownCategory = new Category { ID = (categories.Count() + 100000).ToString(), ListID = listid, Name = package.OwnCategory };
                        categoriesCollapsed.TryGetValue(ownCategory.ID, out collapsed);
                        ownCategory.IsCollapsed = collapsed;

                        categories.Add(ownCategory);

                        listid++;

                        Logging.Write("Added own category: " + package.OwnCategory);
                    }
                }
            }

            //Next add hard-coded categories with stringID
            string fc = "";
            // The suffix selects the <FC…> element in the Categories config. An unmatched game
            // type leaves it empty, so the lookup is for "FC".
            if (this.sharedFunctions.CurrentGame == GameType.FarCry3)
                fc = "3";
            if (this.sharedFunctions.CurrentGame == GameType.FarCry4)
                fc = "4";
            if (this.sharedFunctions.CurrentGame == GameType.FarCry5)
                fc = "5";
            if (this.sharedFunctions.CurrentGame == GameType.FarCryNewDawn)
                fc = "ND";
            if (this.sharedFunctions.CurrentGame == GameType.FarCry6)
                fc = "6";

            var categoriesConfig = Config.GetConfig("Categories");
            if (categoriesConfig != null)
            {
                // This local shadows the categories field, which is why the Category list is
                // reached through this.categories below.
                var categories = categoriesConfig.Element("FC" + fc)?.Elements("category");
                if (categories != null)
                {
                    foreach (var category in categories)
                    {
                        // Empty element text means the name comes from the language table via the
                        // stringID attribute. int.Parse throws if that attribute is missing or not
                        // numeric.
                        string categName = (category.Value == "" || category.Value == null ? Languages.GetString(int.Parse(category.Attribute("stringID").Value)) : category.Value);

                        //Join OwnCategory with same name...
                        Category ctg = this.categories.Where(i => i.Name == categName).FirstOrDefault();
                        // A configured category whose name equals an own category takes over that
                        // entry by switching its ID to the configured one. It keeps its earlier
                        // ListID and the collapsed state already read under its 100000-range ID,
                        // and listid is not advanced.
                        if (ctg != null)
                        {
                            ctg.ID = category.Attribute("id").Value;
                            Logging.Write("Category " + categName + " was joined with OwnCategory.");
                        }
                        else
                        {

                            Category categ = new Category();
                            categ.ID = category.Attribute("id").Value;
                            categ.ListID = listid;
                            categ.Name = categName;
                            //Restore collapsed state (by default ("0" - downloads) expanded)
                            categoriesCollapsed.TryGetValue(categ.ID, out collapsed);
                            categ.IsCollapsed = collapsed;
                            // Category "99" always starts collapsed, whatever state was stored for
                            // it.
                            if (categ.ID == "99")
                                categ.IsCollapsed = true;

                            this.categories.Add(categ);

                            listid++;
                        }
                    }
                }
            }

            //Last item "other"
            Category otherCategory = new Category();
            // Added last with ID "0" and the next ListID, so it always ends the list.
            otherCategory.ID = "0";
            otherCategory.ListID = listid;
            otherCategory.Name = Languages.GetString(97361);
            categoriesCollapsed.TryGetValue(otherCategory.ID, out collapsed);
            otherCategory.IsCollapsed = collapsed;
            this.categories.Add(otherCategory);

            Logging.Write("Loading categories completed.");
        }

        #endregion

        #region Common

        /// <summary>
        /// Walks the command-line arguments from index 1, since index 0 is the program path. Each
        /// argument takes the first branch it matches: exact flags first, then file-name suffixes,
        /// and finally any existing file path is sent to PackageInstall. Arguments that match
        /// nothing are ignored.
        /// </summary>
        public void ProcessArguments()
        {
            string[] args = System.Environment.GetCommandLineArgs();

            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-hashes")
                {
                    ShowPatchHashes();
                }
                else if (args[i] == "-saves")
                {
                    OnlySaves = true;
                    // Raises the button's Click event as if the user had pressed it, after
                    // OnlySaves is set so the handler can see it.
                    savesButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                else if (args[i] == "-console")
                {
                    GetConsole();
                }
                else if (args[i].EndsWith("_prepacked"))
                    Prepacked_Create(args[i]);
                else if (args[i].EndsWith(".prepacked.xml"))
                    Prepacked_Unpack(args[i]);
                else if (args[i].EndsWith(".a3p"))
                    argumentLoadPreset = args[i];
                else if (args[i] == "-md5")
                    CalculateMD5();
                else if (File.Exists(args[i]))
                    PackageInstall(args[i]);
            }
        }

        /// <summary>
        /// Maps a control name to its localized help text and shows it in the description pane,
        /// then hides the option panel. Unknown names give empty text, which clears the pane.
        /// </summary>
        public void UIHelpDescriptions(string ui_control_name = "")
        {
            // While the installed-packages page is open, only the option panel is hidden and no
            // help is rendered.
            if (installedPackagesOpened) //if change the page quickly, the help parser will not be called
            {
                ChangeUI(0);
                return;
            }

            string helpText = "";
            if (ui_control_name == "search_field")
                helpText = Languages.GetString(24398);
            else if (ui_control_name == "button_editor")
                helpText = Languages.GetString(41543);
            else if (ui_control_name == "button_run")
                helpText = Languages.GetString(99054);
            else if (ui_control_name == "button_clear")
                helpText = Languages.GetString(36443);
            else if (ui_control_name == "button_restore")
                helpText = Languages.GetString(43770);
            else if (ui_control_name == "button_pack")
                helpText = Languages.GetString(83610);
            else if (ui_control_name == "fat_path")
                helpText = Languages.GetString(17749, new LangRepl { { "type", sharedFunctions.FCVer }, { "exefile", sharedFunctions.FCExe } });
            else if (ui_control_name == "profile_path")
                helpText = Languages.GetString(49620);
            else if (ui_control_name == "button_sadd")
                helpText = Languages.GetString(45780);
            else if (ui_control_name == "button_saves")
                helpText = Languages.GetString(40687);
            else if (ui_control_name == "button_patch")
                helpText = Languages.GetString(84320);
            else if (ui_control_name == "button_conflicting")
                helpText = Languages.GetString(44518);
            else if (ui_control_name == "button_preset")
                helpText = Languages.GetString(98034);
            else if (ui_control_name == "button_expand")
                helpText = Languages.GetString(40358);
            else if (ui_control_name == "button_wiki")
                helpText = Languages.GetString(84892);
            else if (ui_control_name == "button_installed")
                helpText = Languages.GetString(64035);

            // Normalizes line breaks from the language table to the platform newline before
            // parsing.
            helpText = helpText.Replace("\n", Environment.NewLine);

            if (helpText != "")
                ParseDescription(helpText, "", "");
            else
                packageDescription.Text = null;

            // "button_updates" has no entry in the chain above, so the pane is first cleared and
            // then filled with the heading string plus the updater changelog.
            if (ui_control_name == "button_updates")
            {
                ParseDescription(Languages.GetString(47032) + updaterChangelog, "", "");
            }

            ChangeUI(0);
        }

        /// <summary>
        /// Rolls the game files back from backups after a write-permission check and a patch-file
        /// verification. It runs only when verification leaves enablePackHash set. Backups are
        /// looked for as .fat backup files and .rtroBak DLL copies in bin, and the user must
        /// confirm before RestoreBackups runs.
        /// </summary>
        public void RestorePatchFiles()
        {
            if (!WritePermission())
                return;

            VerifyPatchFiles(delegate ()
            {
                // AfterPatchFilesIsOk
                if (enablePackHash)
                {
                    Logging.Write("Restoring patch files...");

                    string originalPFatPath = sharedFunctions.FatPath;
                    string backupPFatPath = originalPFatPath + SharedFunctions.fatBakExt;

                    // The HD archive path is the folder that contains the main .fat file, with
                    // HDFileName appended directly and no separator added here.
                    string originalHDFatPath = sharedFunctions.FatPath.Replace("\\" + sharedFunctions.FCMainModifyFile + ".fat", "") + sharedFunctions.HDFileName;
                    string backupHDFatPath = originalHDFatPath + SharedFunctions.fatBakExt;

                    // Keeps the separator before the data path and appends "bin", giving the same
                    // bin folder as RunTheGame. Any *.rtroBak file there means DLLs were replaced.
                    string fcpath = sharedFunctions.FatPath.Replace(sharedFunctions.FCDataPath + sharedFunctions.FCMainModifyFile + ".fat", "") + "bin";
                    string[] backupDllFiles = Directory.GetFiles(fcpath, "*.rtroBak");
                    bool exoticDllchanged = backupDllFiles.Length > 0;

                    if ((File.Exists(backupPFatPath) || File.Exists(backupHDFatPath)) || exoticDllchanged)
                    {
                        if (showDialog(Languages.GetString(27583), Languages.GetString(60713), Languages.GetString(39552), true, Languages.GetString(49607), false, true, false))
                        {
                            Logging.Write("FAT files were changed, restoring original files...");

                            // RestoreBackups returns the files it couldn't restore, and each one
                            // gets its own dialog. The rest of the restore continues regardless.
                            foreach (string failedFile in sharedFunctions.RestoreBackups())
                            {
                                showDialog(Languages.GetString(27583), Languages.GetString(70023, new LangRepl { { "file", failedFile } }), Languages.GetString(52086), false, "", false, true, false);
                            }

                            // After restoring, FC4PatchFix(false) and InstalledPackagesOps(1,
                            // null, null) run before the success dialog. A final VerifyPatchFiles
                            // with an empty callback then rechecks the files.
                            FC4PatchFix(false);
                            InstalledPackagesOps(1, null, null);

                            Logging.Write("Restoring done.");

                            showDialog(Languages.GetString(27583), Languages.GetString(80318), Languages.GetString(52086), false, "", false, true, false);
                            VerifyPatchFiles(delegate () { });
                        }
                    }
                    else
                    {
                        Logging.Write("No files changed.");

                        showDialog(Languages.GetString(27583), Languages.GetString(92711), Languages.GetString(52086), false, "", false, true, false);
                    }
                }
            });
        }

        /// <summary>
        /// Sets patch file path, it is needed for further read /write operations
        /// </summary>
        public void SelectPatchFile(Action afterDone, bool forceSelect = false, bool badVerify = false)
        {
            // When forceSelect is true, the permission check is skipped here and the file picker
            // opens even if FatPath is already valid.
            if (!forceSelect && !WritePermission())
                return;

            //Make sure that game folder exists. This will get a FC3/4/5 path from registry
            if (!File.Exists(this.sharedFunctions.FatPath) && !forceSelect)
            {
                Logging.Write("Trying to find the game via Uplay registry keys...");

                // The launcher's game ID selects the registry key under HKLM's 32-bit view whose
                // InstallDir holds the install folder.
                string uplayID = this.sharedFunctions.GetLauncherGameID("uplay");

                using RegistryKey regkey_game = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Ubisoft\Launcher\Installs\" + uplayID);
                if (regkey_game != null)
                {
                    Object res = regkey_game.GetValue("InstallDir");
                    if (res != null)
                    {
                        string gamepath = (string)res;
                        // Forward slashes become backslashes before the data path and main .fat
                        // name are appended. The InstallDir value must therefore end with a
                        // separator for the result to be a valid path.
                        gamepath = gamepath.Replace(@"/", @"\") + this.sharedFunctions.FCDataPath + this.sharedFunctions.FCMainModifyFile + ".fat";
                        if (File.Exists(gamepath))
                        {
                            // A registry path that exists is saved and verified, and afterDone
                            // then runs exactly once on this path before the method returns.
                            this.sharedFunctions.FatPath = gamepath;
                            Logging.Write("Got game path from registry key.");

                            SaveSettings();

                            if (!WritePermission())
                            {
                                afterDone();
                                return;
                            }

                            VerifyPatchFiles(delegate ()
                            {
                                afterDone();
                            });
                            return;
                        }
                        else
                        {
                            // A registry path with no .fat file clears FatPath, so the code falls
                            // through to the manual file picker.
                            this.sharedFunctions.FatPath = "";
                        }
                    }
                }
            }

            Action SelectFile = delegate ()
            {
                // The picker opens only when verification did not enable pack hashing, or when the
                // caller forces it.
                if (!enablePackHash || forceSelect)
                {
                    try
                    {
                        // Turns the stored .fat path back into bin\<exe> so the dialog can
                        // preselect the executable if it is still there.
                        string fcexe = sharedFunctions.FatPath.Replace(sharedFunctions.FCDataPath + sharedFunctions.FCMainModifyFile + ".fat", @"bin\" + sharedFunctions.FCExe);

                        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                        if (File.Exists(fcexe))
                        {
                            dlg.InitialDirectory = Path.GetDirectoryName(fcexe);
                            dlg.FileName = fcexe;
                        }
                        dlg.Title = Languages.GetString(17749, new LangRepl { { "type", sharedFunctions.FCVer }, { "exefile", sharedFunctions.FCExe } });
                        // The filter has a single entry whose pattern is the exact executable
                        // name, so only that file can be picked.
                        dlg.Filter = sharedFunctions.FCExe + "|" + sharedFunctions.FCExe;

                        bool? result = dlg.ShowDialog();

                        if (result == true)
                        {
                            // The whole chosen path is lower-cased before replacement, so the
                            // replace always matches the lower-cased bin\<exe> tail. For example,
                            // C:\G\Bin\Game.exe becomes c:\g\ followed by the data path, main file
                            // and ".fat"; the saved FatPath is lower-case.
                            sharedFunctions.FatPath = dlg.FileName.ToLowerInvariant().Replace("bin\\" + sharedFunctions.FCExe.ToLowerInvariant(), sharedFunctions.FCDataPath + sharedFunctions.FCMainModifyFile + ".fat");

                            SaveSettings();

                            // afterDone runs once, after SelectFile returns.
                            if (!WritePermission())
                            {
                                return;
                            }

                            VerifyPatchFiles(delegate ()
                            {
                                // If the chosen folder still fails verification, the picker is
                                // shown again with badVerify set. This repeats until a valid
                                // folder is chosen or the dialog is cancelled; afterDone has run
                                // already, so the repeat doesn't run it again.
                                if (!enablePackHash)
                                    SelectPatchFile(delegate () { }, forceSelect, true);
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in the picker or in the follow-up is logged with the
                        // developer note and shown as an error dialog. afterDone still runs
                        // afterwards, because the exception is caught inside SelectFile.
                        Logging.Write(SharedFunctions.devNote + e.ToString());

                        showDialog(Languages.GetString(16545), Languages.GetString(50892), Languages.GetString(52086), false, "", false, true, false);
                    }
                }
            };

            // The normal path verifies the current files first and only then offers the picker.
            // Forced or retry calls skip straight to the picker; either way afterDone runs once,
            // right after SelectFile returns.
            if (!forceSelect && !badVerify)
            {
                VerifyPatchFiles(delegate ()
                {
                    SelectFile();
                    afterDone();
                });
            }
            else
            {
                SelectFile();
                afterDone();
            }
        }

        /// <summary>
        /// To summon other side column or not
        /// </summary>
        /// <param name="state">1 = showing header and options, 0 - hidden</param>
        public void ChangeUI(int state)
        {
            if (state == 0)
            {
                packageOptionScrollView.Visibility = Visibility.Hidden;
                packageOptionHeader.Visibility = Visibility.Hidden;

                //Default U.I.
                packageDescription.Height = 675;
            }
            if (state == 1)
            {
                // The package is found by optionSelectedPackage, so callers must set that ID
                // before asking for state 1.
                Package selPackage = sharedFunctions.Packages.FirstOrDefault(p => p.ID == optionSelectedPackage);
                if (this.sharedFunctions.CurrentGame == GameType.FarCryNewDawn)
                {
                    // Layout is chosen by option count: one, two, or more than two rows. Each step
                    // moves the panel and its header up and shortens the description by the same
                    // amount; for example, two options here give a 130-high panel at top 655 and a
                    // description height of 525. A package with zero options matches no branch,
                    // and any game type not handled below keeps its current sizes.
                    if (selPackage.Options.Count == 1)
                    {
                        packageOptionScrollView.Height = 65;
                        packageOptionScrollView.Margin = new Thickness(0, 720, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 675, 27, 0);
                        packageDescription.Height = 580;
                    }
                    if (selPackage.Options.Count == 2)
                    {
                        packageOptionScrollView.Height = 130;
                        packageOptionScrollView.Margin = new Thickness(0, 655, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 625, 27, 0);
                        packageDescription.Height = 525;
                    }
                    if (selPackage.Options.Count > 2)
                    {
                        packageOptionScrollView.Height = 220;
                        packageOptionScrollView.Margin = new Thickness(0, 560, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 525, 27, 0);
                        packageDescription.Height = 430;
                    }
                }
                if (this.sharedFunctions.CurrentGame == GameType.FarCry5 || this.sharedFunctions.CurrentGame == GameType.FarCry3)
                {
                    if (selPackage.Options.Count == 1)
                    {
                        packageOptionScrollView.Height = 45;
                        packageOptionScrollView.Margin = new Thickness(0, 720, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 675, 27, 0);
                        packageDescription.Height = 580;
                    }
                    if (selPackage.Options.Count == 2)
                    {
                        packageOptionScrollView.Height = 90;
                        packageOptionScrollView.Margin = new Thickness(0, 675, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 630, 27, 0);
                        packageDescription.Height = 535;
                    }
                    if (selPackage.Options.Count > 2)
                    {
                        packageOptionScrollView.Height = 200;
                        packageOptionScrollView.Margin = new Thickness(0, 570, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 525, 27, 0);
                        packageDescription.Height = 430;
                    }
                }
                if (this.sharedFunctions.CurrentGame == GameType.FarCry4)
                {
                    if (selPackage.Options.Count == 1)
                    {
                        packageOptionScrollView.Height = 50;
                        packageOptionScrollView.Margin = new Thickness(0, 730, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 690, 27, 0);
                        packageDescription.Height = 590;
                    }
                    if (selPackage.Options.Count == 2)
                    {
                        packageOptionScrollView.Height = 100;
                        packageOptionScrollView.Margin = new Thickness(0, 680, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 640, 27, 0);
                        packageDescription.Height = 540;
                    }
                    if (selPackage.Options.Count > 2)
                    {
                        packageOptionScrollView.Height = 200;
                        packageOptionScrollView.Margin = new Thickness(0, 580, 27, 0);
                        packageOptionHeader.Margin = new Thickness(630, 540, 27, 0);
                        packageDescription.Height = 440;
                    }
                }

                // Only the first Options.Count rows are shown. Extra rows are collapsed, not
                // hidden, so they take no space in the scroll view.
                for (int i = 0; i < packageOptionUIs.PackageOptions.Count; i++)
                    packageOptionUIs.PackageOptions[i].Visibility = i < selPackage.Options.Count ? Visibility.Visible : Visibility.Collapsed;

                packageOptionScrollView.Visibility = Visibility.Visible;
                packageOptionHeader.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fades the full-size header picture and its backdrop in or out over 0.15 seconds. When
        /// hiding, both elements are hidden only after the fade-out completes, so the fade stays
        /// visible.
        /// </summary>
        public void ShowHeaderPictureViewer(bool state, ImageSource source)
        {
            if (state)
            {
                headerPictureViewerBg.Visibility = Visibility.Visible;
                headerPictureViewer.Visibility = Visibility.Visible;
                headerPictureViewer.Opacity = 1;
                headerPictureViewer.Source = source;

                DoubleAnimation animation = new DoubleAnimation();
                // Starting from 0 makes every show begin fully transparent, whatever opacity the
                // previous hide left behind.
                animation.From = 0;
                animation.To = 1;
                animation.Duration = new Duration(TimeSpan.FromSeconds(0.15));
                headerPictureViewer.BeginAnimation(UIElement.OpacityProperty, animation);
            }
            else
            {
                DoubleAnimation animation = new DoubleAnimation();
                animation.From = 1;
                animation.To = 0;
                animation.Duration = new Duration(TimeSpan.FromSeconds(0.15));
                animation.Completed += delegate (object s, EventArgs e)
                {
                    headerPictureViewerBg.Visibility = Visibility.Hidden;
                    headerPictureViewer.Visibility = Visibility.Hidden;
                    // Local opacity is reset to 1 once the fade-out completes. The next show
                    // begins a fresh animation from 0 anyway.
                    headerPictureViewer.Opacity = 1;
                };
                headerPictureViewer.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }
        #endregion

        #region Drag&Drop

        /// <summary>
        /// Sends each dropped file to a handler by its suffix, checking the same suffix order as
        /// ProcessArguments. Presets are imported at once through PresetImportExport rather than
        /// just stored, and anything else goes to PackageInstall with no existence check.
        /// </summary>
        public void DragDropInstallFile(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                foreach (string file in files)
                {
                    if (file.EndsWith("_prepacked"))
                        Prepacked_Create(file);
                    else if (file.EndsWith(".prepacked.xml"))
                        Prepacked_Unpack(file);
                    else if (file.EndsWith(".a3p"))
                        PresetImportExport(false, file);
                    else
                        PackageInstall(file);
                }
            }
        }

        /// <summary>
        /// Returns the drop hint for the first dropped file only, because every branch returns on
        /// the first loop pass. It returns "" when the drag carries no file list or the list is
        /// empty.
        /// </summary>
        public string DragDropInstallFileText(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                foreach (string file in files)
                {
                    if (file.EndsWith("_prepacked"))
                        return Languages.GetString(87003);
                    else if (file.EndsWith(".prepacked.xml"))
                        return Languages.GetString(40976);
                    else if (file.EndsWith(".a3p"))
                        return Languages.GetString(72935);
                    else
                        return Languages.GetString(77517);
                }
            }
            return "";
        }
        #endregion
    }
}
