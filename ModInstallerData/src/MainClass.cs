/*
 * Drives the mod installer's package list: it reads user settings from an XML file, loads package
 * files on a background worker and builds the bound list of buttons that the user clicks to select
 * packages or collapse categories. Package files come from the main modified-files directory and
 * from sibling archive directories, where each archive file is accepted only if its MD5 matches
 * the directory's .md5 list. The UI constructor does not create categoriesCollapsed, IncludeFile
 * or IncludeFileOption, so LoadSettings must run before LoadPackages. UpdateList then renders
 * either a category view, a search view or a conflict-only view, and it records each package's row
 * position so that ListItemSelect can refresh states in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO.Compression;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using TheArtOfDev.HtmlRenderer.WPF;
using System.Xml.Linq;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ModInstallerData
{
    public partial class MainClass
    {
        /// <summary>
        /// Win32 calls for reading and writing a window's style word; GWL_STYLE is the index of
        /// that word and WS_MAXIMIZEBOX is the bit for the maximize button.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = @"GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = @"SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// The struct is passed by reference, so WindowCompositionAttributeData must keep the field
        /// layout that user32 expects.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
        internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// FLASHW_ALL (caption and taskbar button) and FLASHW_TIMERNOFG (keep flashing until the
        /// window comes to the foreground) are the flag values used in FLASHWINFO for this call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
        private static extern int FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// SetLastError is on, so the Win32 error of a failed GetStdHandle or AllocConsole can be
        /// read through Marshal.GetLastWin32Error; STD_OUTPUT_HANDLE (-11) selects the console
        /// output handle.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetStdHandle", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", EntryPoint = "AllocConsole", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int AllocConsole();

        private const int STD_OUTPUT_HANDLE = -11;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000; //maximize button
        private const int SW_SHOW = 5;
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        /// <summary>
        /// Dialog callbacks injected by the UI constructor; showDialog returns a bool that
        /// LoadPackages and ListItemSelect treat as the user's confirmation.
        /// </summary>
        private readonly ShowDialog showDialog;
        private readonly ShowInputDialog showInputDialog;
        private readonly ShowDialogLoading showDialogLoading;

        private Timer discordTimer;
        private Discord.Discord discordClient;
        private long startTimestamp;
        private int discordUpdateCnt;
        /// <summary>
        /// Stays true unless the settings file has an EnableDiscordPresence element whose value is
        /// not "true".
        /// </summary>
        private bool enableDiscord = true;

        public bool OnlySaves = false;
        /// <summary>
        /// ListItemCategory indexes this list directly, and the "category-" button IDs are built
        /// from each entry's ListID.
        /// </summary>
        public readonly List<Category> categories;
        private Dictionary<int, string> wikiPages;
        private List<SavesEntry> saves;
        public ObservableCollection<ListButton> listViewButton;
        /// <summary>
        /// Lives under the system temp path and is created by the UI constructor if it doesn't
        /// exist.
        /// </summary>
        private readonly string tempDir;
        private readonly List<string> cachedPics;

        /// <summary>
        /// Package files are found with the "*.a3" pattern, and this extension is stripped from
        /// their names before sorting.
        /// </summary>
        public const string dirModifiedFilesExt = "a3";
        private const string presetExt = "a3p";

        /// <summary>
        /// Holds just the running exe's file name, without a directory, so a leftover
        /// "&lt;name&gt;.bak" is looked up relative to the working directory.
        /// </summary>
        private readonly string updaterExeName = "";
        private string updaterChangelog = "";
        private readonly string settingsFileExt = ".xml";
        /// <summary>
        /// Maps a category name to its collapsed flag as read from settings; if a name appears
        /// twice, the first entry is kept.
        /// </summary>
        private Dictionary<string, bool> categoriesCollapsed;

        private string searchTerm = "";
        /// <summary>
        /// A search term shorter than this shows the normal category view instead of search
        /// results.
        /// </summary>
        private const int minCharsToSearch = 2;

        public const string dataFile = "ModInstaller.bin";
        public const string configFile = "config.xml";
        private string currentLanguage = "";
        private bool enablePackHash;
        /// <summary>
        /// Defaults to true and is switched off only by a PackCredits setting other than "true".
        /// </summary>
        private bool packCredits = true;

        /// <summary>
        /// Set from the Debug setting; when true, UpdateList adds " - DEFAULT" and " - ONLYONE"
        /// tags to package names.
        /// </summary>
        private bool debug;

        /// <summary>
        /// Both values are lowercased when they are read from settings.
        /// </summary>
        public string profilePath = "";
        public string savesLastSlot = "";
        const string installedPkgsFile = "ModInstallerInstalled.xml";

        private readonly ItemsControl ic;
        public static Window window;
        private readonly HtmlPanel packageDescription;
        private readonly Rectangle headerPictureViewerBg;
        private readonly Image headerPictureViewer;
        private int optionSelectedPackage;
        private PackageOptionUI packageOptionUIs;
        private readonly ScrollViewer packageOptionScrollView;

        private readonly Label packageOptionHeader;
        private readonly Button savesButton;
        private readonly Button button_conflicting;
        private readonly Button button_pack;
        private readonly Button update_button;

        /// <summary>
        /// The ::text:color::, ::header:color:: and ::main:color:: tokens are placeholders, not CSS
        /// values, so they have to be replaced before the stylesheet is rendered.
        /// </summary>
        private const string packageDescriptionCss = @"
            body {color: ::text:color::; margin: 0; font-family: 'DIN 1451 W1G Mittelschrift'; font-size: 17px; padding: 2px;}
            table {border-collapse:collapse;}
            table, table th, table td {padding:3px;}
            table.bdr, table.bdr th, table.bdr td {border:1px solid #dcdcdc;}
            ol, ul, p {margin-top:0;padding-top:0;}
            img {max-width:100%;}
            .header-text {color: ::header:color::;}
            a,a:link,a:visited,a:hover,a:active {color: ::main:color::;}";

        private readonly TextBlock langEntryHeader;

        /// <summary>
        /// Read from the Scale setting and 0 when that setting is absent.
        /// </summary>
        private int scale;
        const double aspectRatio = 1.5411;

        public readonly SharedFunctions sharedFunctions;

        /// <summary>
        /// When true, UpdateList shows only packages with State 2 instead of categories or search
        /// results.
        /// </summary>
        bool showPackagesInCollision = false;
        private bool installedPackagesOpened = false;
        private FileSystemWatcher modifiedFilesWatcher = null;
        private System.Threading.Timer dispatcherTimer;
        private Thread refreshThread = null;
        /// <summary>
        /// LoadPackages hashes at most this many trailing bytes of each archive file; a
        /// 25,000,000-byte file is hashed from offset 15,000,000.
        /// </summary>
        const int hashSize = 10000000;

        readonly ITaskbarList4 _taskbarList;

        const string optionReplaceVar      = @"**ModInstallerOption**";

        readonly string[] rewardEditorItemsIDs = new string[] { "9D78A1F366072000", "3545A4F366072000", "29E198F366072000", "D258A1F366072000", "B38AB6F364072000", "772CB7F364072000", "8216B7F364072000", "0603B7F364072000", "2318564A67072000" };
        /// <summary>
        /// These names end in dirModifiedFilesExt, so they carry the same extension that
        /// LoadPackages scans for.
        /// </summary>
        const string customRewardsFile = @"Z Rewards My Custom" + "." + dirModifiedFilesExt; 
        const string rewardObjectPath = @"databases\generic\rewardobject.ndb";
        const string customWeaponsFile = @"Z My Weapons Stats" + "." + dirModifiedFilesExt;
        const string nomadPath        = @"generated\nomadobjecttemplates_rt.fcb";
        const string customSightFile  = @"Z My Sights" + "." + dirModifiedFilesExt;


        /// <summary>
        /// Sets up the windowed instance in this order: taskbar COM object, base directory and
        /// shared state, temp directory, control references, temp cleanup, and a check for the main
        /// data file. It then removes post-update leftovers, registers embedded fonts, builds the
        /// theme colour strings, enables blur, and finishes with the initial UI, the maximize
        /// setting and the version text.
        /// </summary>
        public MainClass(GameType currentGame, ItemsControl Ic, Window Window, HtmlPanel PackageDescription, Rectangle HeaderPictureViewerBg, Image HeaderPictureViewer, ScrollViewer PackageOptionScrollView, Label PackageOptionHeader, Button SavesButton, Button Button_conflicting, Button Button_pack, Button Update_button, TextBlock LangEntryHeader, TextBlock versionText, ShowDialog ShowDialogInstance, ShowInputDialog ShowInputDialogInstance, ShowDialogLoading ShowDialogLoadingInstance)
        {
            // HrInit has to succeed before any other ITaskbarList method is called on this object.
            _taskbarList = (ITaskbarList4)new CTaskbarList();
            _taskbarList.HrInit();

            using (ProcessModule? procModule = Process.GetCurrentProcess().MainModule)
            {
                // BaseDir is static and always ends with a backslash, because every path in this
                // class is built by plain string concatenation onto it.
                SharedFunctions.BaseDir = Path.GetDirectoryName(procModule?.FileName) + "\\";
                updaterExeName = Path.GetFileName(procModule?.FileName);

                sharedFunctions = new SharedFunctions(version, currentGame);
                sharedFunctions.Packages = new List<Package>();
                categories = new List<Category>();
                listViewButton = new ObservableCollection<ListButton>();
                tempDir = Path.GetTempPath() + "ModInstallerTemp\\";
                cachedPics = new List<string>();
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);


                ic = Ic;
                window = Window;
                packageDescription = PackageDescription;
                headerPictureViewerBg = HeaderPictureViewerBg;
                headerPictureViewer = HeaderPictureViewer;
                packageOptionScrollView = PackageOptionScrollView;
                packageOptionHeader = PackageOptionHeader;
                savesButton = SavesButton;
                button_conflicting = Button_conflicting;
                button_pack = Button_pack;
                langEntryHeader = LangEntryHeader;
                update_button = Update_button;
                showDialog = ShowDialogInstance;
                showInputDialog = ShowInputDialogInstance;
                showDialogLoading = ShowDialogLoadingInstance;

                // Runs after tempDir is assigned, since clearing depends on that path.
                ClearTempDir();

                // Without the data file the process ends here with exit code 0, before any other
                // setup.
                if (!File.Exists(SharedFunctions.BaseDir + dataFile)) { Logging.Write("Main data file doesn't exist!"); Environment.Exit(0); }

                // A backup that can't be deleted is only logged; startup continues.
                if (File.Exists(updaterExeName + @".bak")) { try { File.Delete(updaterExeName + @".bak"); } catch (Exception) { Logging.Write("Can't delete backup of main exe after update!"); } }
                if (File.Exists(SharedFunctions.BaseDir + "hashes_.md5")) File.Delete(SharedFunctions.BaseDir + "hashes_.md5");

                // Registers the fonts embedded under Resources with HtmlRenderer, so the
                // font-family named in packageDescriptionCss can resolve when descriptions are
                // rendered.
                foreach (FontFamily font in Fonts.GetFontFamilies(new Uri(@"pack://application:,,,/ModInstallerData;Component/"), "./Resources/"))
                {
                    HtmlRender.AddFontFamily(font);
                }
                packageDescription.LinkClicked += OnLinkClicked;

                // Each theme colour becomes "#RRGGBB" with its alpha dropped; R=255, G=128, B=0
                // gives "#FF8000". These readonly strings can be set only in a constructor.
                Color mainColorCustom = (Color)Application.Current.FindResource(@"ui_mainColor");
                mainColor = $"#{mainColorCustom.R:X2}{mainColorCustom.G:X2}{mainColorCustom.B:X2}";
                Color headerColorCustom = (Color)Application.Current.FindResource(@"ui_headerColor");
                headerColor = $"#{headerColorCustom.R:X2}{headerColorCustom.G:X2}{headerColorCustom.B:X2}";
                Color textColorCustom = (Color)Application.Current.FindResource(@"ui_textColor");
                textColor = $"#{textColorCustom.R:X2}{textColorCustom.G:X2}{textColorCustom.B:X2}";

                // Far Cry 3 and Far Cry 4 skip the blur effect.
                if (currentGame != GameType.FarCry4 && currentGame != GameType.FarCry3) EnableBlur();

                ChangeUI(0);
                DisableMaximize();
                LoadVersionNumber(versionText);
            }
        }



        /// <summary>
        /// Headless instance with no control references. It creates the selection dictionaries and
        /// loads the language directly, but leaves listViewButton and the UI fields null, so
        /// UpdateList and the dialog-based methods can't run on it.
        /// </summary>
        public MainClass(GameType currentGame)
        {
            using ProcessModule? procModule = Process.GetCurrentProcess().MainModule;
            SharedFunctions.BaseDir = Path.GetDirectoryName(procModule?.FileName) + "\\";
            updaterExeName = Path.GetFileName(procModule?.FileName);

            sharedFunctions = new SharedFunctions(version, currentGame);
            sharedFunctions.Packages = new List<Package>();
            categories = new List<Category>();
            tempDir = Path.GetTempPath() + "ModInstallerTemp\\";
            cachedPics = new List<string>();
            sharedFunctions.IncludeFile = new();
            sharedFunctions.IncludeFileOption = new();
            categoriesCollapsed = new();

            Languages.LoadLanguage(ref currentLanguage);
        }





        public void LoadPackages(bool disableUserSelectedPackages = false)
        {
            // If the user declines the reset prompt, the method returns before anything has
            // changed.
            if (disableUserSelectedPackages && !showDialog(Languages.GetString(90202), Languages.GetString(98221), Languages.GetString(39552), true, Languages.GetString(49607), false, true)) return;

            // The cleared selection is saved in the completion handler, after the packages have
            // been reloaded.
            if (disableUserSelectedPackages)
            {
                sharedFunctions.IncludeFile.Clear();
                sharedFunctions.IncludeFileOption.Clear();
                Logging.Write("Removed user selection of packages.");
            }

            Logging.Write("Loading packages...");

            // The window stays disabled and the loading dialog stays open until RunWorkerCompleted
            // runs.
            sharedFunctions.Packages.Clear();
            TaskbarStatus(1);
            window.IsEnabled = false;
            headerPictureViewerBg.Visibility = Visibility.Visible;
            Window loadingDialog = showDialogLoading(Languages.GetString(75890), Languages.GetString(50970));



            // DoWork fills both strings through ref parameters, and the completion handler shows a
            // dialog for each one that is not empty.
            string errorPackages = "";
            string differentGame = "";





            // DoWork runs off the UI thread and touches no controls. The completion handler runs
            // where the worker was started, which is where the window, dialog and list are
            // updated.
            BackgroundWorker worker = new();
            worker.DoWork += (o, ea) =>
            {
                // Maps each accepted package file to the name of the directory it came from, which
                // is passed on to LoadAndParsePackage.
                Dictionary<FileInfo, string> files = new();
                if (System.IO.Directory.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles))
                {
                    DirectoryInfo modifiedFilesDir = new(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles);
                    foreach (FileInfo file in modifiedFilesDir.GetFiles("*." + dirModifiedFilesExt)) files.Add(file, sharedFunctions.FCModifiedFiles);
                }

                DirectoryInfo baseDir = new(SharedFunctions.BaseDir);
                // Archive directories are named FCModifiedFiles plus "_" and a suffix, and each
                // one holds its own "<dir>.md5" list.
                foreach (DirectoryInfo archiveDir in baseDir.GetDirectories(sharedFunctions.FCModifiedFiles + "_*"))
                {
                    Logging.Write("Detected next archive directory " + archiveDir.Name);
                    var md5s = LoadAndParseMD5(archiveDir.Name);
                    foreach (var md5Entry in md5s)
                    {
                        // A file name that is already accepted is skipped, so the main directory
                        // wins over the archives, and an earlier archive directory wins over a
                        // later one.
                        if (files.Count(e => e.Key.Name == md5Entry.Key) <= 0)
                        {
                            string archivePath = SharedFunctions.BaseDir + archiveDir.Name + "\\" + md5Entry.Key;
                            if (File.Exists(archivePath))
                            {
                                // The stream is positioned at most hashSize bytes before its end,
                                // so only that tail is hashed.
                                Stream? fs = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                                if (fs.Length > hashSize) fs.Seek(fs.Length - hashSize, SeekOrigin.Begin);
                                else fs.Seek(0, SeekOrigin.Begin);
                                string hash = StringExtensions.ByteArrayToHexViaLookup32(MD5.Create().ComputeHash(fs)).ToLowerInvariant();
                                fs.Close();

                                // Both sides are compared in lowercase. A mismatched file is
                                // logged and left out, so it never becomes a package.
                                if (hash == md5Entry.Value.ToLowerInvariant()) files.Add(new FileInfo(archivePath), archiveDir.Name);
                                else Logging.Write("Bad MD5 in " + md5Entry.Key);
                            }
                        }
                    }
                }

                // Files are ordered by name with the ".a3" extension removed, using
                // NameLengthComparer, before any package is parsed.
                files = files.OrderBy(file => file.Key.Name.Replace("." + dirModifiedFilesExt, ""), new NameLengthComparer()).ToDictionary(t => t.Key, t => t.Value);

                // One running index is shared by reference across every LoadAndParsePackage call.
                int index = 0;
                foreach (KeyValuePair<FileInfo, string> file in files)
                {
                    sharedFunctions.LoadAndParsePackage(file.Key, ref index, ref errorPackages, file.Value, ref differentGame);
                }


                // These steps run while IncludeFile, IncludeFileOption and categoriesCollapsed
                // still hold what LoadSettings read; all three are cleared only after that.
                BuildPackagesDependencies();
                sharedFunctions.VerifySelectedPackages();
                LoadCategories();
                sharedFunctions.IncludeFile.Clear();
                sharedFunctions.IncludeFileOption.Clear();
                categoriesCollapsed.Clear();

            };
            worker.RunWorkerCompleted += (o, ea) =>
            {
                // A failure in DoWork (e.g. a malformed .md5 list) is logged and reported with
                // the packages that could not be loaded.
                if (ea.Error != null)
                {
                    Logging.Write("Packages were not loaded!" + SharedFunctions.devNote + ea.Error.ToString());
                    errorPackages = errorPackages + (errorPackages == "" ? "" : ", ") + ea.Error.Message;
                }
                // The list is rebuilt before it is bound to the ItemsControl, so ListItemIndex
                // values match ic.Items from the first render.
                UpdateList();
                ic.ItemsSource = listViewButton;
                loadingDialog.Close();
                headerPictureViewerBg.Visibility = Visibility.Hidden;

                window.IsEnabled = true;
                TaskbarStatus(0);
                // Passing true only sets which of the conflict and pack buttons is visible; it
                // does not change the list view.
                ShowConflictingPackages(true);
                if (errorPackages != "") showDialog(Languages.GetString(88506), Languages.GetString(81029, new() { { "errorPackages", errorPackages } }), Languages.GetString(52086), false);
                if (differentGame != "") showDialog(Languages.GetString(88506), Languages.GetString(68032, new() { { "differentGame", differentGame } }), Languages.GetString(52086), false);

                Logging.Write("Packages loaded.");
                // The modified-files watcher starts only after loading has finished, so files read
                // during the load don't trigger it.
                WatchModifiedFilesDir();
                Updater(true, update_button);

                // Saves the cleared selection so that it is still cleared on the next start.
                if (disableUserSelectedPackages)
                {
                    SaveSettings();
                }

                // A preset given as an argument is imported once and then reset, so a later reload
                // doesn't import it again.
                if (argumentLoadPreset != "") {
                      PresetImportExport(false, argumentLoadPreset);
                      argumentLoadPreset = "";
                }

            };
            worker.RunWorkerAsync();
        }



        /// <summary>
        /// Reads "&lt;BaseDir&gt;&lt;dir&gt;\&lt;dir&gt;.md5", where each line is "hash*name"; the
        /// line "abc *pkg.a3" maps "pkg.a3" to "abc". A line without '*' or a repeated name throws,
        /// and LoadPackages reports that through ea.Error.
        /// </summary>
        private Dictionary<string, string> LoadAndParseMD5(string dirName)
        {
            Dictionary<string, string> md5s = new();
            foreach (string entry in File.ReadAllLines(SharedFunctions.BaseDir + dirName + "\\" + dirName + ".md5"))
            {
                string[] value = entry.Split('*');
                md5s.Add(value[1].Trim(), value[0].Trim());
            }

            return md5s;
        }




        /// <summary>
        /// Resets the selection dictionaries, then reads the settings XML if it exists. The
        /// language is loaded and the window scaled whether or not reading succeeded.
        /// </summary>
        public void LoadSettings()
        {
            Logging.Write("Loading settings...");

            sharedFunctions.IncludeFile = new();
            sharedFunctions.IncludeFileOption = new();
            categoriesCollapsed = new();

            if (File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt))
            {
                try
                {
                    string xmlContent = Encoding.UTF8.GetString(File.ReadAllBytes(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt));
                    // File.ReadAllBytes keeps the UTF-8 byte order mark, so its decoded form is
                    // removed so that the text passed to XDocument.Parse starts with the XML.
                    string preamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
                    if (xmlContent.StartsWith(preamble)) xmlContent = xmlContent.Remove(0, preamble.Length);

                    // A missing Settings or PatchLocation element throws into the catch below. Any
                    // value assigned before a throw is kept, and the rest keep their defaults.
                    XElement settingsXml = XDocument.Parse(xmlContent).Element("Settings") ?? throw new InvalidOperationException();

                    sharedFunctions.FatPath = settingsXml.Element("PatchLocation")?.Value.ToLowerInvariant() ?? throw new InvalidOperationException();
                    debug = settingsXml.Element("Debug")?.Value.ToLowerInvariant() == "true";

                    // A language that is already set is not overwritten by the file's value.
                    if (currentLanguage == "") { currentLanguage = settingsXml.Element("Language")?.Value.ToLowerInvariant() ?? ""; }

                    profilePath = settingsXml.Element("ProfileLocation")?.Value.ToLowerInvariant() ?? "";
                    savesLastSlot = settingsXml.Element("LastSelectedSaveSlot")?.Value.ToLowerInvariant() ?? "";
                    platformType = settingsXml.Element("PlatformType")?.Value.ToLowerInvariant() ?? "";
                    // A Scale value that isn't an integer throws a FormatException here, which
                    // skips all the settings after it.
                    scale = int.Parse(settingsXml.Element("Scale")?.Value.ToLowerInvariant() ?? "0");


                    string? enableDiscordStr = settingsXml.Element("EnableDiscordPresence")?.Value.ToLowerInvariant();
                    // An absent element counts as enabled; only a present value other than "true"
                    // disables it.
                    enableDiscord = enableDiscordStr == null || enableDiscordStr == "true";

                    string? packCreditsStr = settingsXml.Element("PackCredits")?.Value.ToLowerInvariant();
                    packCredits = packCreditsStr == null || packCreditsStr == "true";

                    sharedFunctions.LoadSettingsZipPairs(settingsXml);

                    var categoriesCollapsedXML = settingsXml.Element("Categories")?.Elements();
                    if (categoriesCollapsedXML != null)
                        foreach (XElement element in categoriesCollapsedXML)
                        {
                            string categoryName = element.Attribute("Name")?.Value ?? throw new InvalidOperationException();
                            // A category element without a Name or Collapsed attribute ends the
                            // settings load through the catch.
                            bool collapsed = (element.Attribute("Collapsed")?.Value.ToLowerInvariant() ?? throw new InvalidOperationException()) == "true";
                            if (!categoriesCollapsed.ContainsKey(categoryName)) categoriesCollapsed.Add(categoryName, collapsed);
                        }

                }
                catch (Exception throwable)
                {
                    Logging.Write("Error in loading settings. Settings cannot be loaded." + SharedFunctions.devNote + throwable);
                }
            }

            Logging.Write("Settings loaded.");


            Logging.Write("Loading languages...");
            Languages.LoadLanguage(ref currentLanguage);
            Logging.Write("Languages loaded.");

            ScaleWindow();
        }
        



        /// <summary>
        /// Rebuilds listViewButton in one of three modes: the conflict view, the category view when
        /// the search term is shorter than 2 characters, or the search view. Packages named
        /// SharedFunctions.noName are never listed.
        /// </summary>
        public void UpdateList()
        {
            Logging.Write("Updating list of packages...");
            Style itemContainerStyle = Application.Current.FindResource("ListButton") as Style;
            listViewButton.Clear();
            // -1 marks a package as not shown. ListItemSelect skips those packages and uses the
            // other values as positions in ic.Items.
            foreach (Package pkg in sharedFunctions.Packages) pkg.ListItemIndex = -1;

            if (showPackagesInCollision)
            {
                int cnt = 0;
                for (int i = 0; i < sharedFunctions.Packages.Count; i++)
                {
                    if (sharedFunctions.Packages[i].State == 2 && sharedFunctions.Packages[i].Name != SharedFunctions.noName)
                    {
                        // Only packages with State 2 are listed, with an extra label when
                        // ReplaceMissingFile is set.
                        listViewButton.Add(new ListButton { ButtonContent = sharedFunctions.Packages[i].Name + (sharedFunctions.Packages[i].ReplaceMissingFile ? " " + Languages.GetString(49901) : ""), ButtonID = sharedFunctions.Packages[i].ID.ToString(), ButtonState = sharedFunctions.Packages[i].State, ButtonStyle = itemContainerStyle });
                        sharedFunctions.Packages[i].ListItemIndex = cnt;
                        cnt++;
                    }
                }
            }
            else if (searchTerm.Length < minCharsToSearch)
            {
                int cnt = 0;
                for (int i = 0; i < categories.Count; i++)
                {
                    // A package belongs to a category when its Category equals the category's ID
                    // or its OwnCategory equals the category's name. Categories with no such
                    // packages get no header row.
                    IEnumerable<Package>? categoryPackages = sharedFunctions.Packages.Where(pkg => ((pkg.Category == categories[i].ID || pkg.OwnCategory == categories[i].Name) && pkg.Name != SharedFunctions.noName));
                    if (categoryPackages != null && categoryPackages.Any())
                    {
                        listViewButton.Add(new ListButton { ButtonContent = categories[i].Name, ButtonID = "category-" + categories[i].ListID, ButtonState = 0, ButtonStyle = Application.Current.FindResource("ListButtonHeader") as Style, ButtonIsCollapsed = categories[i].IsCollapsed });
                        // The header row counts toward cnt, so the indexes of package rows line up
                        // with their positions in ic.Items.
                        cnt++;


                        // In a collapsed category only the header is shown, and its packages keep
                        // ListItemIndex -1.
                        if (!categories[i].IsCollapsed)
                        {
                            foreach (Package item in categoryPackages)
                            {
                                string name = item.Name;
                                if (debug)
                                {
                                    if (item.DefaultInclude) name += " - DEFAULT";
                                    if (item.OnlyOne.Count() > 0) name += " - ONLYONE";
                                }
                                listViewButton.Add(new ListButton { ButtonContent = name, ButtonID = item.ID.ToString(), ButtonState = item.State, ButtonStyle = itemContainerStyle });
                                item.ListItemIndex = cnt;
                                cnt++;
                            }
                        }
                    }
                }
            }
            else
            {
                bool all = false;
                bool onlySelected = false;

                string toSearch = searchTerm;
                toSearch = toSearch.Replace("*", ""); toSearch = toSearch.Replace("/", "");

                // The length is at least minCharsToSearch here, so reading the last character is
                // in range.
                if (searchTerm[^1] == '*') all = true;
                if (searchTerm[^1] == '/') onlySelected = true;

                listViewButton.Clear();

                int cnt = 0;
                for (int i = 0; i < sharedFunctions.Packages.Count; i++)
                {
                    // Without a suffix, a package is kept when its name contains the term. With a
                    // trailing '*', as in "ammo*", a package is kept when either its name or its
                    // description contains "ammo".
                    if ((!sharedFunctions.Packages[i].Name.ToLowerInvariant().Contains(toSearch.ToLowerInvariant()) || all || onlySelected) && (!((sharedFunctions.Packages[i].Name.ToLowerInvariant().Contains(toSearch.ToLowerInvariant()) ||
                        sharedFunctions.Packages[i].Description.ToLowerInvariant().Contains(toSearch.ToLowerInvariant())) && all) || onlySelected)) continue;
                    if (sharedFunctions.Packages[i].Name != SharedFunctions.noName)
                    {
                        listViewButton.Add(new ListButton { ButtonContent = sharedFunctions.Packages[i].Name, ButtonID = sharedFunctions.Packages[i].ID.ToString(), ButtonState = sharedFunctions.Packages[i].State, ButtonStyle = itemContainerStyle });
                        sharedFunctions.Packages[i].ListItemIndex = cnt;
                        cnt++;
                    }
                }
            }
            Logging.Write("Updating list of packages completed.");
        }





        /// <summary>
        /// With btn true, this only sets button visibility, and only while the conflict view is
        /// off. With btn false, it switches between the conflict view and the normal list and
        /// rebuilds the list.
        /// </summary>
        public void ShowConflictingPackages(bool btn)
        {
            if (btn)
            {
                if (!showPackagesInCollision)
                {
                    if (sharedFunctions.EnablePack)
                    {
                        button_conflicting.Visibility = Visibility.Hidden;
                        button_pack.Visibility = Visibility.Visible;
                        Logging.Write("Button for packages conflict is hidden.");
                    }
                    else
                    {
                        button_conflicting.Visibility = Visibility.Visible;
                        button_pack.Visibility = Visibility.Hidden;
                        Logging.Write("Button for packages conflict is visible.");
                    }
                    
                }
            }
            else
            {
                if (!showPackagesInCollision)
                {
                    showPackagesInCollision = true;
                    UpdateList();
                    Logging.Write("Packages in conflict are shown.");
                }
                else
                {
                    showPackagesInCollision = false;
                    UpdateList();
                    // When pack mode is off, the buttons are not changed on leaving the conflict
                    // view.
                    if (sharedFunctions.EnablePack)
                    {
                        button_conflicting.Visibility = Visibility.Hidden;
                        button_pack.Visibility = Visibility.Visible;
                    }
                    Logging.Write("Packages in conflict are hidden.");
                }
            }
            
        }






        /// <summary>
        /// packageIndex is a position in sharedFunctions.Packages, not a row in the list. The 18+
        /// confirmation appears only when turning a package on, and declining it leaves the package
        /// unchanged.
        /// </summary>
        public void ListItemSelect(int packageIndex)
        {
            Package package = sharedFunctions.Packages[packageIndex];
            if (package.Plus18 && !package.Include && !showDialog(Languages.GetString(48021), Languages.GetString(77901), Languages.GetString(66489), true, Languages.GetString(49607), false, true)) return;
            package.Include = !package.Include;

            sharedFunctions.VerifySelectedPackages();
            SaveSettings();

            // Verification can change other packages' states too, so every visible row is updated
            // in place through ListItemIndex instead of rebuilding the list.
            foreach (Package pkg in sharedFunctions.Packages)
            {
                if (pkg.ListItemIndex != -1) (ic.Items[pkg.ListItemIndex] as ListButton).ButtonState = pkg.State;
            }

            ShowConflictingPackages(true);
        }



        /// <summary>
        /// Flips the category's collapsed flag, saves it and rebuilds the list, so rows and
        /// ListItemIndex values are recomputed.
        /// </summary>
        public void ListItemCategory(int index)
        {
            categories[index].IsCollapsed = !categories[index].IsCollapsed;
            SaveSettings();
            UpdateList();
        }




        

        int easterEgg = -10;

        private bool watchModifiedFiles = true;
        /// <summary>
        /// Consumed and reset to empty at the end of LoadPackages once its import has run.
        /// </summary>
        private string argumentLoadPreset = "";
        private string platformType = "";

        /// <summary>
        /// Set only by the UI constructor; on the headless instance they stay empty strings.
        /// </summary>
        readonly string mainColor = "";
        readonly string headerColor = "";
        readonly string textColor = "";
    }
}
