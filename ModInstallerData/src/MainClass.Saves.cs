/*
 * Keeps game save snapshots in one zip archive and restores them into the game's profile folder.
 * The archive holds a saves.xml index: Save elements with Name and Index, each listing Item
 * children with Name, Time and ID, where the ID is the name of the zip entry holding that file's
 * bytes. SavesLoadArchive reads the index into the shared saves list and a matching button list,
 * and rewrites an older attribute-only layout in the newer format. Adding and deleting edit
 * saves.xml and then reload. SavesDelete, SavesUse and SavesParseDescription index into saves, so
 * it must be loaded first, and their indices count from the newest snapshot. profilePath,
 * platformType and savesLastSlot are shared with the settings file through SavesSaveSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Browser = System.Windows.Controls.WebBrowser;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace ModInstallerData
{
    public partial class MainClass
    {
        #region saves module

        public void SavesToggle(bool open, Grid mainControls, Grid savesControls, ItemsControl savesList, TextBlock lastSave, Button profilePathB)
        {
            UIHelpDescriptions();
            // Opening starts an asynchronous load when the archive exists, so the label and path
            // button are filled before the list appears.
            if (open)
            {
                mainControls.Visibility = Visibility.Hidden;
                savesControls.Visibility = Visibility.Visible;
                SavesLoadArchive(savesList);
                lastSave.Text = savesLastSlot;
                profilePathB.Content = profilePath;
            }
            else
            {
                mainControls.Visibility = Visibility.Visible;
                savesControls.Visibility = Visibility.Hidden;
                // Settings are written on close, which is how a slot chosen in SavesUse reaches
                // the settings file.
                SavesSaveSettings();
                // Emptying saves makes SavesDelete return early until the panel is opened again.
                saves.Clear();
            }
        }

        /// <summary>
        /// btn is a position in the reversed saves list, the same number as the clicked button's
        /// ButtonID.
        /// </summary>
        public void SavesParseDescription(int btn)
        {
            // Builds a culture-dependent format such as "M/d/yyyy h:mm tt" under en-US.
            string fmtTime = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            // The text uses the bracket markup that ParseDescription renders. It has a header, two
            // localized lines and a table with one row per stored file.
            string txt = string.Empty;
            txt += "[mainheader]" + saves[btn].Name + "[/mainheader]" + Environment.NewLine;
            txt += "[size=1][b][color=::main:color::]" + Languages.GetString(10221) + "[/color][/b][/size]" + Environment.NewLine;
            txt += Languages.GetString(44856) + Environment.NewLine + Environment.NewLine;
            txt += "[table]";
            txt += "[tr][td][color=::main:color::]" + Languages.GetString(10223) + "[/color][/td][td][color=::main:color::]" + Languages.GetString(10455) + "[/color][/td][td][color=::main:color::]" + Languages.GetString(15630) + "[/color][/td][/tr]";
            for (int i = 0; i < saves[btn].Files.Count; i++)
            {
                // Times are stored as DateTime tick counts in string form, so they are parsed back
                // into a DateTime here.
                DateTime modifytime = new DateTime(long.Parse(saves[btn].Times[i]));
                // Sizes are already formatted by Helpers.ShowSizekB when the archive is read, so
                // only the unit is appended.
                txt += "[tr][td]" + saves[btn].Files[i] + "[/td][td]" + modifytime.ToString(fmtTime) + "[/td][td]" + saves[btn].Sizes[i] + " kB[/td][/tr]";
            }

            txt += "[/table]";

            ParseDescription(txt, SharedFunctions.BaseDir + dataFile);
        }

        /// <summary>
        /// Refills saves and the list's buttons from the archive, or creates an empty archive when
        /// there is none. In that case saves stays empty and ItemsSource is not touched.
        /// </summary>
        private void SavesLoadArchive(ItemsControl savesList)
        {
            Logging.Write("Loading saves...");

            // Set when at least one Save element uses the old layout. This makes the whole index
            // be rewritten after reading.
            bool usesOld = false;
            saves = new List<SavesEntry>();
            List<ListButton> buttons = new List<ListButton>();
            if (File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile))
            {
                // The window stays disabled behind the loading dialog until the worker finishes.
                window.IsEnabled = false;
                headerPictureViewerBg.Visibility = Visibility.Visible;

                Window loadingDialog = showDialogLoading(Languages.GetString(47110), Languages.GetString(44001), "", "", "");

                BackgroundWorker readingArchive = new BackgroundWorker();
                // Runs off the UI thread. It fills the captured saves and buttons lists, and the
                // completed handler only reads them after this work ends.
                readingArchive.DoWork += new DoWorkEventHandler(delegate (object o, DoWorkEventArgs ea)
                {
                    #region reading

                    using ZipArchive savesArchive = ZipFile.Open(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile, ZipArchiveMode.Update);
                    // Matches the index entry case-insensitively. SingleOrDefault throws if two
                    // entries match, and that error reaches the completed handler.
                    ZipArchiveEntry savesXml = savesArchive.Entries.Where(a => a.FullName.ToLowerInvariant() == "saves.xml").SingleOrDefault();
                    if (savesXml != null)
                    {
                        Stream fileStream = savesXml.Open();
                        XDocument xml = XDocument.Load(fileStream);
                        fileStream.Close();

                        XElement root = xml.Element("ModInstallerSaves");

                        var rootChildren = root.Elements("Save");
                        // A Save element's layout is chosen one element at a time, so an archive
                        // can hold a mix of old and new entries.
                        if (rootChildren.Count() > 0)
                        {
                            int p = 0;
                            foreach (XElement child in rootChildren)
                            {
                                SavesEntry se = new SavesEntry
                                {
                                    Files = new List<string>(),
                                    Times = new List<string>(),
                                    Sizes = new List<string>(),
                                    IDs = new List<string>()
                                };

                                // An old-layout snapshot has no Item children. Its two files are
                                // described by the name, file1, file2, changeTime1 and changeTime2
                                // attributes.
                                if (child.Element("Item") == null)
                                {
                                    #region old saves archive structure

                                    string name = child.Attribute("name").Value;
                                    string file1 = child.Attribute("file1").Value;
                                    string file2 = child.Attribute("file2").Value;

                                    long size1 = savesArchive.Entries.Where(e => e.Name == file1).SingleOrDefault().Length;
                                    long size2 = savesArchive.Entries.Where(e => e.Name == file2).SingleOrDefault().Length;

                                    se.Name = name;
                                    // Old entries have no stored Index, so their position in the
                                    // XML becomes their Index.
                                    se.Index = p;
                                    // Old snapshots always held the first two names of savesFiles,
                                    // in that order.
                                    se.Files.Add(sharedFunctions.savesFiles[0]);
                                    se.Files.Add(sharedFunctions.savesFiles[1]);
                                    se.Times.Add(child.Attribute("changeTime1").Value);
                                    se.Times.Add(child.Attribute("changeTime2").Value);
                                    se.Sizes.Add(Helpers.ShowSizekB(size1));
                                    se.Sizes.Add(Helpers.ShowSizekB(size2));
                                    se.IDs.Add(file1);
                                    se.IDs.Add(file2);

                                    // Any one old entry is enough to trigger the migration below.
                                    usesOld = true;
                                    #endregion old saves archive structure
                                }
                                else
                                {
                                    #region new saves archive structure

                                    se.Name = child.Attribute("Name").Value;
                                    // New entries keep their own Index. Delete and use match on
                                    // this value, not on list position.
                                    se.Index = int.Parse(child.Attribute("Index").Value);
                                    foreach (XElement grandchild in child.Elements("Item"))
                                    {
                                        string itemId = grandchild.Attribute("ID").Value;
                                        // Entry lookup is by Name, which equals the ID because
                                        // entries are created at the archive root under their ID.
                                        long itemSize = savesArchive.Entries.Where(e => e.Name == itemId).SingleOrDefault().Length;

                                        se.Files.Add(grandchild.Attribute("Name").Value);
                                        se.Times.Add(grandchild.Attribute("Time").Value);
                                        se.Sizes.Add(Helpers.ShowSizekB(itemSize));
                                        se.IDs.Add(itemId);
                                    }

                                    #endregion new saves archive structure
                                }

                                saves.Add(se);
                                p++;
                            }
                        }

                        if (usesOld)
                        {
                            #region save to new saves archive structure

                            // Removes every child of the root and writes all snapshots back in the
                            // new layout, including ones that were already new.
                            root.Elements().Remove();
                            foreach (SavesEntry save in saves)
                            {
                                XElement save1 = new XElement("Save");

                                save1.Add(new XAttribute("Name", save.Name));
                                save1.Add(new XAttribute("Index", save.Index));
                                for (int i = 0; i < save.Files.Count; i++)
                                {
                                    XElement save1Child = new XElement("Item");

                                    save1Child.Add(new XAttribute("Name", save.Files[i]));
                                    save1Child.Add(new XAttribute("Time", save.Times[i]));
                                    save1Child.Add(new XAttribute("ID", save.IDs[i]));

                                    save1.Add(save1Child);
                                }

                                root.Add(save1);
                            }

                            // The index is replaced by deleting the entry and creating a fresh
                            // one, not by editing it in place.
                            savesXml.Delete();
                            xml.Save(savesArchive.CreateEntry("saves.xml").Open());

                            #endregion save to new saves archive structure
                        }
                    }

                    // The last Save in the XML is the newest, so after reversing it is shown first
                    // and becomes position 0.
                    saves.Reverse();
                    int x = 0;
                    foreach (SavesEntry save in saves)
                    {
                        buttons.Add(new ListButton
                        {
                            ButtonContent = save.Name,
                            ButtonID = x.ToString(),
                            ButtonState = 0,
                            ButtonStyle = Application.Current.FindResource("ListButton") as System.Windows.Style
                        });
                        x++;
                    }

                    savesArchive.Dispose();

                    #endregion reading
                });
                readingArchive.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate (object o, RunWorkerCompletedEventArgs ea)
                {
                    // A failure while reading leaves no list rather than a partial one.
                    if (!LoadingDone(loadingDialog, ea))
                    {
                        savesList.ItemsSource = null;
                        return;
                    }
                    savesList.ItemsSource = buttons;
                    Logging.Write("Saves loaded.");
                });
                readingArchive.RunWorkerAsync();
            }
            else
            {
                // First run: creates the archive with an empty ModInstallerSaves root, so later
                // edits always find saves.xml.
                ZipArchive savesArchive = ZipFile.Open(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile, ZipArchiveMode.Create);
                XDocument xml = new XDocument();
                XElement root = new XElement("ModInstallerSaves");
                xml.Add(root);
                xml.Save(savesArchive.CreateEntry("saves.xml").Open());
                savesArchive.Dispose();
                Logging.Write("No savegame file. Created empty archive.");
            }
        }

        /// <summary>
        /// Asks for the profile folder and the launcher type, and keeps them only if the game's
        /// folder exists under that path. Otherwise it asks again.
        /// </summary>
        public void SelectProfilePath(Button profilePathB)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog
            {
                AutoUpgradeEnabled = false,
                Description = Languages.GetString(49620),
                SelectedPath = profilePath != "" ? Directory.GetParent(profilePath)?.FullName : "",
                ShowNewFolderButton = false
            };
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A trailing backslash is added because paths elsewhere are built by joining
                // profilePath and the launcher game ID with no separator.
                string newPath = folderBrowser.SelectedPath + @"\";
                string oldPath = profilePath, oldPlatform = platformType;

                // A true answer from the dialog selects uplay; any other answer selects steam.
                if (showDialog(Languages.GetString(98501), Languages.GetString(77410), Languages.GetString(99745), true, Languages.GetString(20013), false))
                {
                    platformType = "uplay";
                }
                else
                {
                    platformType = "steam";
                }

                Logging.Write("Saves path " + newPath);
                // Assigned before checking because SavesVerifyPath tests the profilePath field,
                // not its argument.
                profilePath = newPath;
                if (SavesVerifyPath(newPath))
                {
                    profilePathB.Content = newPath;
                    profilePath = newPath;
                    SavesSaveSettings();
                }
                else
                {
                    // A refused folder is forgotten, so a cancelled retry keeps the old path.
                    profilePath = oldPath;
                    platformType = oldPlatform;
                    // Reopens the picker. This repeats until a valid folder is chosen or the
                    // picker is cancelled.
                    SelectProfilePath(profilePathB);
                }
            }
        }

        /// <summary>
        /// Checks that profilePath plus the game ID for platformType exists as a folder, and shows
        /// an error dialog when it does not. pth is only written to the log.
        /// </summary>
        private bool SavesVerifyPath(string pth)
        {
            if (!Directory.Exists(profilePath + sharedFunctions.GetLauncherGameID(platformType)))
            {
                Logging.Write("Incorrect saves path " + pth);
                showDialog(Languages.GetString(42004), Languages.GetString(77896), Languages.GetString(52086));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the current save files as a new snapshot. Each file is stored under a fresh
        /// random ID, and the snapshot's Index is one more than the highest in use (0 for the first).
        /// </summary>
        public void SavesAddCurrent(ItemsControl savesList)
        {
            if (!SavesVerifyPath(profilePath))
            {
                return;
            }

            string saveName;
            if (showInputDialog(Languages.GetString(45630), Languages.GetString(44522), Languages.GetString(77586), Languages.GetString(65869), out saveName))
            {
                using ZipArchive savesArchive = ZipFile.Open(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile, ZipArchiveMode.Update);
                ZipArchiveEntry savesXml = savesArchive.Entries.Where(a => a.FullName.ToLowerInvariant() == "saves.xml").SingleOrDefault();
                if (savesXml != null)
                {
                    Stream fileStream = savesXml.Open();
                    XDocument xml = XDocument.Load(fileStream);
                    fileStream.Close();

                    // Collects the IDs of loaded snapshots and passes them to Helpers.RandomString
                    // when a new entry name is drawn.
                    List<string> definedIDs = new List<string>();
                    foreach (var save in saves)
                    {
                        definedIDs.AddRange(save.IDs);
                    }

                    XElement save1 = new XElement("Save");

                    save1.Add(new XAttribute("Name", saveName));
                    // For example, with snapshots at Index 0, 2 and 5 the new one gets 6. Gaps
                    // left by deletions are never reused.
                    save1.Add(new XAttribute("Index", saves.Select(s => s.Index).DefaultIfEmpty(-1).Max() + 1));
                    foreach (var file in sharedFunctions.savesFiles)
                    {
                        string filePath = profilePath + sharedFunctions.GetLauncherGameID(platformType) + @"\" + file;
                        // The write time is read before checking that the file exists. Its ticks
                        // become the Item's Time, which SavesUse later restores.
                        long fileChangeTime = File.GetLastWriteTime(filePath).Ticks;
                        string fileID = Helpers.RandomString(definedIDs);
                        // Missing save files are skipped, so a snapshot can have fewer Items than
                        // savesFiles has names. An ID is still drawn for each skipped file.
                        if (File.Exists(filePath))
                        {
                            // The file's bytes are stored at the archive root under the random ID,
                            // keeping entry names separate from save file names.
                            savesArchive.CreateEntryFromFile(filePath, fileID);

                            XElement save1Child = new XElement("Item");

                            save1Child.Add(new XAttribute("Name", file));
                            save1Child.Add(new XAttribute("Time", fileChangeTime.ToString()));
                            save1Child.Add(new XAttribute("ID", fileID));

                            save1.Add(save1Child);
                        }
                    }

                    xml.Element("ModInstallerSaves").Add(save1);

                    // The updated index replaces the old entry in the same archive session as the
                    // new file entries.
                    savesXml.Delete();
                    xml.Save(savesArchive.CreateEntry("saves.xml").Open());
                    savesArchive.Dispose();

                    // Reloads so the new snapshot appears first in both saves and the button list.
                    SavesLoadArchive(savesList);
                    Logging.Write("Added new savegame file " + saveName);
                }
            }
        }

        /// <summary>
        /// selected is a position in the reversed saves list. The snapshot's XML element is found
        /// by its Index and its file entries by their IDs.
        /// </summary>
        public void SavesDelete(int selected, ItemsControl savesList)
        {
            if (!SavesVerifyPath(profilePath)) { return; }

            if (!saves.Any()) { return; }
            // Out-of-range positions return without changing anything.
            if (saves.ElementAtOrDefault(selected) is null) { return; }

            string saveName = saves[selected].Name;
            if (showDialog
            (
                Languages.GetString(88024),
                Languages.GetString(70558, new LangRepl { { "savegame", saveName } }),
                Languages.GetString(39552),
                true,
                Languages.GetString(49607)
            ))
            {
                using ZipArchive savesArchive = ZipFile.Open(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile, ZipArchiveMode.Update);
                ZipArchiveEntry savesXml = savesArchive.Entries.Where(a => a.FullName.ToLowerInvariant() == "saves.xml").SingleOrDefault();
                if (savesXml != null)
                {
                    Stream fileStream = savesXml.Open();
                    XDocument xml = XDocument.Load(fileStream);
                    fileStream.Close();

                    // Single throws if no Save has this Index or if more than one does.
                    var xmlQuery = xml.Element("ModInstallerSaves").Elements("Save").Where(s => s.Attribute("Index").Value == saves[selected].Index.ToString()).Single();
                    xmlQuery.Remove();

                    // Removes each stored file entry of the snapshot before the index is
                    // rewritten.
                    foreach (string saveF in saves[selected].IDs)
                    {
                        savesArchive.GetEntry(saveF).Delete();
                    }

                    savesXml.Delete();
                    xml.Save(savesArchive.CreateEntry("saves.xml").Open());
                    savesArchive.Dispose();

                    // Reloading renumbers the buttons, so earlier positions no longer point to the
                    // same snapshots.
                    SavesLoadArchive(savesList);
                    Logging.Write("Deleted savegame file " + saveName);
                }
            }
        }

        public void SavesUse(int selected, TextBlock lastSave)
        {
            if (!SavesVerifyPath(profilePath))
            {
                return;
            }

            // Derives the game folder by removing the data path and .fat file name from FatPath,
            // then requires bin plus the game executable to exist there.
            if (!File.Exists(sharedFunctions.FatPath.Replace(sharedFunctions.FCDataPath + sharedFunctions.FCMainModifyFile + ".fat", "") + "bin\\" + sharedFunctions.FCExe))
            {
                showDialog(Languages.GetString(55604),
                    Languages.GetString(14104, new LangRepl { { "patch", sharedFunctions.FCMainModifyFile }, { "patchbak", ".rtroBak" } }),
                    Languages.GetString(52086));
                return;
            }

            if (showDialog(Languages.GetString(55604), Languages.GetString(11000), Languages.GetString(39552), true, Languages.GetString(49607)))
            {
                try
                {
                    using ZipArchive savesArchive = ZipFile.OpenRead(SharedFunctions.BaseDir + sharedFunctions.FCSavesFile);
                    ZipArchiveEntry savesXml = savesArchive.Entries.Where(a => a.FullName.ToLowerInvariant() == "saves.xml").SingleOrDefault();
                    if (savesXml != null)
                    {
                        Stream fileStream = savesXml.Open();
                        XDocument xml = XDocument.Load(fileStream);
                        fileStream.Close();

                        // Requires that the snapshot is still listed in saves.xml. Single throws
                        // otherwise, and the catch below reports that.
                        var query = xml.Element("ModInstallerSaves").Elements("Save").Where(s => s.Attribute("Index").Value == saves[selected].Index.ToString()).Single();

                        for (int i = 0; i < saves[selected].Files.Count; i++)
                        {
                            string changeFile = profilePath + sharedFunctions.GetLauncherGameID(platformType) + @"\" + saves[selected].Files[i];
                            // Extracts each stored file over the one of the same name in the
                            // profile's game folder. Existing files are replaced.
                            savesArchive.Entries.Where(e => e.Name == saves[selected].IDs[i]).SingleOrDefault().ExtractToFile(changeFile, true);

                            // Creation, write and access times are all set to the stored ticks, so
                            // the restored file carries the time it had when captured.
                            long modifyTime = long.Parse(saves[selected].Times[i]);
                            File.SetCreationTime(changeFile, new DateTime(modifyTime));
                            File.SetLastWriteTime(changeFile, new DateTime(modifyTime));
                            File.SetLastAccessTime(changeFile, new DateTime(modifyTime));
                        }

                        savesArchive.Dispose();

                        // The slot name is kept in memory and written to settings when
                        // SavesSaveSettings runs.
                        lastSave.Text = savesLastSlot = saves[selected].Name;
                        Logging.Write("Applied savegame file " + saves[selected].Name);
                        if (showDialog(Languages.GetString(44560), Languages.GetString(12032), Languages.GetString(39552), true, Languages.GetString(49607)))
                        {
                            // If the user agrees, the game starts and this window closes.
                            RunTheGame();
                            window.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Write("Can't write saves!" + SharedFunctions.devNote + ex);
                    showDialog(Languages.GetString(55604), Languages.GetString(98014), Languages.GetString(52086));
                }
            }
        }

        /// <summary>
        /// Writes profilePath, savesLastSlot and platformType into the existing settings XML. It
        /// does nothing when the settings file is missing.
        /// </summary>
        public void SavesSaveSettings()
        {
            if (!File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt))
            {
                return;
            }
            XDocument settingsDoc = XDocument.Load(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt);
            XElement settings = settingsDoc.Element("Settings");

            // ProfileLocation and LastSelectedSaveSlot are expected to be present. PlatformType is
            // written only if its element already exists.
            settings.Element("ProfileLocation").Value = profilePath;
            settings.Element("LastSelectedSaveSlot").Value = savesLastSlot;
            XElement platform = settings.Element("PlatformType");
            if (platform != null)
            {
                platform.Value = platformType;
            }

            settingsDoc.Save(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt);
        }

        #endregion saves module
    }
}
