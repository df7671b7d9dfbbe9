/*
 * Runs the sight editor and renders package descriptions. SightEditorInit loads every listed sight
 * archetype on a background worker, either from the game's fat archives or from the custom sight
 * package, and binds the values to the list. SightEditorSave writes the edited values back into
 * that package as info_replace.xml plus info.xml, and SightEditorDelete removes it.
 * ParseDescription turns BBCode descriptions into HTML, extracting package pictures to cached temp
 * files and showing the result in the shared packageDescription control. The editor and the
 * description area share that control: the editor hides it and pauses watchModifiedFiles on open,
 * and SightEditorClose restores both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Xml;

namespace ModInstallerData
{
    public partial class MainClass
    {
        /// <summary>
        /// Maps an editor column key to its localized help text. The ifs are independent rather
        /// than else-if chained, so at most one matches. An empty key clears the text, and an
        /// unknown key leaves the previous text in place.
        /// </summary>
        public void EditorSetColumnDesc(string col, TextBlock desc)
        {
            if (col == "") { desc.Text = ""; }
            if (col == "firerate") { desc.Text = Languages.GetString(77331); } // fire rate (rounds per minute)
            if (col == "magsize") { desc.Text = Languages.GetString(21537); } // magazine size (rounds)
            if (col == "damage") { desc.Text = Languages.GetString(32444); } // body damage
            if (col == "money") { desc.Text = Languages.GetString(34955); } // sell price
            if (col == "rp") { desc.Text = Languages.GetString(15964); } // xp
            if (col == "perks") { desc.Text = Languages.GetString(70980); } // perks
            if (col == "bulletDropDistance") { desc.Text = Languages.GetString(87002); } // bullet drop distance
            if (col == "nearFOV") { desc.Text = Languages.GetString(98002); } // field of view in ironsight
            if (col == "itemspring") { desc.Text = Languages.GetString(48200); } // crafting material: spring
            if (col == "itemtitanium") { desc.Text = Languages.GetString(48201); } // crafting material: titanium alloy
            if (col == "itemcarbonfiber") { desc.Text = Languages.GetString(48202); } // crafting material: carbon fiber
            if (col == "itemgear") { desc.Text = Languages.GetString(48203); } // crafting material: gear
            if (col == "itemcopper") { desc.Text = Languages.GetString(48204); } // crafting material: copper
            if (col == "itemcomponents") { desc.Text = Languages.GetString(48205); } // crafting material: components
            if (col == "itemcircuitboard") { desc.Text = Languages.GetString(48206); } // crafting material: circuit board
            if (col == "itemducttape") { desc.Text = Languages.GetString(48207); } // crafting material: duct tape
            if (col == "itemethanol") { desc.Text = Languages.GetString(48208); } // crafting material: ethanol
            if (col == "damageSpecial") { desc.Text = Languages.GetString(84201); } // body damage (special ammo)
            if (col == "zoomfov") { desc.Text = Languages.GetString(32014); } // ironsight zoom level
            if (col == "zoomfov2x") { desc.Text = Languages.GetString(55402); } // ironsight zoom level (2x on hold right click)
            if (col == "holdbreath") { desc.Text = Languages.GetString(41023); } // being eligible for holding breath
            if (col == "canswitch") { desc.Text = Languages.GetString(14785); } // being eligible for toggling ironsight on hold right click
            if (col == "zoomnearfov") { desc.Text = Languages.GetString(98603); } // near field of view
            if (col == "zoomnearfov2x") { desc.Text = Languages.GetString(47885); } // near field of view (2x)
            if (col == "lookspeedmultiplierironsight") { desc.Text = Languages.GetString(10023); } // look speed multiplier in ironsight (stick)
            if (col == "lookspeedmultiplierironsightmouse") { desc.Text = Languages.GetString(99736); } // look speed multiplier in ironsight (mouse)            
            if (col == "useBulletPhysic") { desc.Text = Languages.GetString(40920); } // use bullet physic for bullet travelling
            if (col == "bulletSpeed") { desc.Text = Languages.GetString(36802); } // bullet travelling speed
            if (col == "bulletGravity") { desc.Text = Languages.GetString(80047); } // bullet travelling gravity factoring
            if (col == "magsizeextended") { desc.Text = Languages.GetString(19320); } // ammo capacity (modifies directly from loaded ammo bag capacity, ignores magazine size)
        }

        /// <summary>
        /// Switches the UI to the editor, reads any existing custom sight package, then loads each
        /// archetype off the UI thread. The list is bound only in the completion handler, so the
        /// editor shows nothing until all entries are read.
        /// </summary>
        public void SightEditorInit(ListView sightsList, System.Windows.Controls.Grid mainControls, System.Windows.Controls.Grid sightsEditorControls)
        {
            // Stays null when no custom package exists, which makes every entry below load from
            // the dat archives.
            XDocument customSightsXml = null;

            mainControls.Visibility = Visibility.Hidden;
            sightsEditorControls.Visibility = Visibility.Visible;
            packageDescription.Visibility = Visibility.Hidden;
            // Pausing the modified-files watcher stops it from reacting while the editor runs.
            // SightEditorClose sets it back to true.
            watchModifiedFiles = false;

            // Only info_replace.xml is read from the package. Its Replace elements are matched to
            // archetypes by their RequiredFile attribute inside the worker.
            if(File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile)) {
                ZipArchive archivePackage = ZipFile.OpenRead(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile);

                var zipInfo = archivePackage.Entries.Where(e => e.Name.ToLowerInvariant() == "info_replace.xml").FirstOrDefault();
                Stream zipInfoStream = zipInfo.Open();
                customSightsXml = XDocument.Load(zipInfoStream);
                // Run on the loaded document before the archive is disposed, with the package file
                // name passed along.
                sharedFunctions.CheckXMLDeclaration(customSightsXml, customSightFile);
                archivePackage.Dispose();
                Logging.Write("SightEditor - Custom sight package found!", false);
            }

            // Check patch.fat
            if(!enablePackHash) {
                // Without enablePackHash the editor gives up here, after the controls were already
                // swapped. The user sees an error dialog, and the list stays unbound because the
                // worker is never started.
                showDialog(Languages.GetString(47012), Languages.GetString(17749, new LangRepl { ["type"] = sharedFunctions.FCVer, ["exefile"] = sharedFunctions.FCExe }), Languages.GetString(52086), false, "", false, true, false); // Error! === Backup has not been found. ===Your %type%-%exefile% is missing important files!\n%type% cannot be properly modded without all of its original files. === OK ===== Backup file was not found.
                Logging.Write("patch.fat was not found.", false);
                return;
            }

            // Get the archetypelibrary data from fat
            Logging.Write("SightEditor - Searching and getting archetype files...", false);
            // Filled from the worker thread and handed to the list only after the worker
            // completes, so the UI never binds a half-filled list.
            List<SightEntry> sightEntries = new List<SightEntry>();
            // Each row holds the archetype file id, the archive it lives in and a display name.
            // The id becomes entityarchetypeslibrary\<id>.ark.fcb. "patch" means the main modify
            // fat, and any other value names a fat under worlds\.
            string[][] sightArchetypes =
            {
                new string[] { "9015276555641610", "patch", "RIFLES / SNIPER - Tactical Scope" },
                new string[] { "9015276494801984", "patch", "RIFLES / SNIPER - Marksman Sight" },
                new string[] { "9015276494949966", "patch", "RIFLES - Red Dot Sight" },
                new string[] { "9015276495029003", "patch", "RIFLES - Reflex Sight" },
                new string[] { "9015276554293106", "patch", "RIFLES - Optical Sight" },
                new string[] { "9015314413103568", "patch", "RIFLES - Enhanced Ranger" },
                new string[] { "9015276494930309", "patch", "PISTOLS - Red Dot Sight" },
                new string[] { "9015276554273908", "patch", "PISTOLS - Optical Sight" },
                new string[] { "9015276494994491", "patch", "PISTOLS - Reflex Sight" },
                new string[] { "9015280297187418", "patch", "PISTOLS - Marksman Scope" },
                new string[] { "9015276557467535", "patch", "SHOTGUNS - Enhanced Ranger" },
                new string[] { "9015276495045642", "patch", "SHOTGUNS - Reflex Sight" },
                new string[] { "9015281805128347", "patch", "SHOTGUNS - Optical Sight" },
                new string[] { "9015276494959398", "patch", "SHOTGUNS - Red Dot Sight" },
                new string[] { "9015276494939721", "patch", "SUBMACHINE GUNS - Red Dot Sight" },
                new string[] { "9015276494813467", "patch", "SUBMACHINE GUNS - Marksman Sight" },
                new string[] { "9015276495019234", "patch", "SUBMACHINE GUNS - Reflex Sight" },
                new string[] { "9015276554304484", "patch", "SUBMACHINE GUNS - Optical Sight" },
                new string[] { "9015276556213599", "patch", "SNIPER RIFLES - Enhanced Ranger" },
                new string[] { "9015276557546631", "patch", "SNIPER RIFLES - Marksman Scope" },
                new string[] { "9015276557487434", "patch", "SNIPER RIFLES - Long Range Scope" },
                new string[] { "9015276557530571", "patch", "SNIPER RIFLES - MARKSMAN ADV-X SCOPE" },
                new string[] { "9015276497196329", "patch", "MACHINE GUNS - Red Dot Sight" },
                new string[] { "9015276496930003", "patch", "MACHINE GUNS - Reflex Sight" },
                new string[] { "9015276494788476", "patch", "MACHINE GUNS - Marksman Sight" },
                new string[] { "9015276554243969", "patch", "MACHINE GUNS - Optical Sight" },
                new string[] { "9015276556224038", "patch", "MACHINE GUNS - Enhanced Ranger" },
                new string[] { "9015276555630030", "patch", "MACHINE GUNS - Tactical Scope" },
                new string[] { "9015251317319315", "patch", "BOWS - Red Dot Sight" },
                new string[] { "9015251317350999", "patch", "BOWS - Marksman Sight" },
                new string[] { "9015256120937874", "installpkg", "RPG-7 - Tactical Scope" },
                new string[] { "9015266225341901", "patch", "RAT4 - Lock-On Upgrade" },
            };

            // The window is disabled while the loading dialog is up. The dialog is passed to
            // LoadingDone in the completion handler.
            window.IsEnabled = false;
            headerPictureViewerBg.Visibility = Visibility.Visible;
            System.Windows.Window idd = showDialogLoading(Languages.GetString(47012), Languages.GetString(55411), "", "", ""); // Working... === Extracting and caching data.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (o, ea) =>
            {
                // Processes the archetypes in table order, so the list shows them in the same
                // order as sightArchetypes.
                foreach (string[] sightArchetype in sightArchetypes) {
                    string arkFile = @"entityarchetypeslibrary\" + sightArchetype[0] + ".ark.fcb";
                    string fromDat = "";
                    string datF = "";

                    try {
                        // For "patch" the backup fat (FatPath plus fatBakExt) is preferred when it
                        // exists, so values come from the unmodified file rather than from an
                        // already-patched one.
                        if (sightArchetype[1] == "patch") {
                            datF = File.Exists(sharedFunctions.FatPath + SharedFunctions.fatBakExt) ? sharedFunctions.FatPath + SharedFunctions.fatBakExt : sharedFunctions.FatPath;
                            fromDat = sharedFunctions.FCMainModifyFile + ".fat";
                        } else {
                            // For other archives the main fat name inside FatPath is replaced. For
                            // example, "installpkg" turns the path into worlds\installpkg.fat and
                            // FromDatFile into \worlds\installpkg.fat.
                            datF = sharedFunctions.FatPath.Replace(sharedFunctions.FCMainModifyFile + ".fat", @"worlds\" + sightArchetype[1] + ".fat");
                            fromDat = @"\worlds\" + sightArchetype[1] + ".fat";
                        }
                    } catch (Exception ex) {
                        Logging.Write(SharedFunctions.devNote + ex.ToString(), false);
                        // The break ends the whole loop, so the entries after the failing one are
                        // not loaded. The worker still completes normally with the entries
                        // collected so far.
                        showDialog(Languages.GetString(54002), Languages.GetString(44930), Languages.GetString(52086), false, "", false, true, false); // Error === File browsing or access is in conflict. === OK
                        break;
                    }

                    // Extracts the binary .ark.fcb from the chosen archive, deserializes it, then
                    // exports it to XML so the values can be queried with LINQ to XML.
                    var arkFileFcb = new MemoryStream(sharedFunctions.GetFileFromDat(datF, arkFile));
                    var arkFileBin = new Gibbed.Dunia2.FileFormats.BinaryObjectFile();
                    arkFileBin.Deserialize(arkFileFcb);

                    MemoryStream outArkFileXml = new MemoryStream();
                    Gibbed.Dunia2.ConvertBinaryObject.Exporting.Export(outArkFileXml, arkFileBin);
                    // Rewinds the export stream so XDocument.Load reads it from the start.
                    outArkFileXml.Seek(0, SeekOrigin.Begin);

                    bool isCustom = false;
                    XElement rootXml = XDocument.Load(outArkFileXml).Root;

                    // When the custom package has a Replace for this archetype, that element
                    // becomes the root. Its values then replace the ones exported from the archive
                    // for every field below.
                    if (customSightsXml != null) {
                        XElement replace = customSightsXml.Descendants("Replace")
                            .Where(e => e.Attribute("RequiredFile").Value == arkFile)
                            .FirstOrDefault();
                        if (replace != null) {
                            rootXml = replace;
                            isCustom = true;
                        }
                    }

                    // extract interested data
                    string zoomFov = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "2C114A0D").FirstOrDefault()?.Value ?? "0"; // ZoomFOV
                    // Each value is the first descendant whose hash attribute matches. A missing
                    // field falls back to "0", so absent values load as zero.
                    string zoomFov2X = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "E9658F1C").FirstOrDefault()?.Value ?? "0"; // ZoomFOV2x
                    string zoomNearFov = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "974D0403").FirstOrDefault()?.Value ?? "0"; // ZoomNearFOV
                    string zoomNearFov2X = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "7C7CA9AF").FirstOrDefault()?.Value ?? "0"; // ZoomNearFOV2x
                    string holdBreath = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "9A7E385F").FirstOrDefault()?.Value ?? "0"; // HoldBreath
                    string canSwitch = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "511D8CA1").FirstOrDefault()?.Value ?? "0"; // CanSwitch
                    string lookSpeedIronsight = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "0D485530").FirstOrDefault()?.Value ?? "0"; // LookSpeedMultiplierIronsight
                    string lookSpeedIronsightMouse = rootXml.Descendants().Where(e => e.Attribute("hash").Value == "F8217CCA").FirstOrDefault()?.Value ?? "0"; // LookSpeedMultiplierIronsightMouse

                    SightEntry curSightEntry;
                    // Custom values were written by SightEditorSave as decimal text with "." as
                    // separator, so they are parsed with the invariant culture. Dat values instead
                    // go through the hex helpers below.
                    if (isCustom) {
                        // From custom sight package
                        curSightEntry = new SightEntry() {
                            ID = 0,
                            ArchetypeFile = arkFile,
                            FromDatFile = fromDat,
                            Name = sightArchetype[2] + Helpers.PadString(80),
                            Edited = Application.Current.FindResource("ui_mainGradient") as LinearGradientBrush,
                            ZoomFOV = float.Parse(zoomFov, CultureInfo.InvariantCulture),
                            ZoomFOV2X = float.Parse(zoomFov2X, CultureInfo.InvariantCulture),
                            ZoomNearFOV = float.Parse(zoomNearFov, CultureInfo.InvariantCulture),
                            ZoomNearFOV2X = float.Parse(zoomNearFov2X, CultureInfo.InvariantCulture),
                            HoldBreath = int.Parse(holdBreath),
                            CanSwitch = int.Parse(canSwitch),
                            LookSpeedMultiplierIronsight = float.Parse(lookSpeedIronsight, CultureInfo.InvariantCulture),
                            LookSpeedMultiplierIronsightMouse = float.Parse(lookSpeedIronsightMouse, CultureInfo.InvariantCulture),
                            DefaultZoomFOV = -9999f,
                            DefaultZoomFOV2X = -9999f,
                            DefaultZoomNearFOV = -9999f,
                            DefaultZoomNearFOV2X = -9999f,
                            DefaultHoldBreath = -9999f,
                            DefaultCanSwitch = -9999f,
                            DefaultLookSpeedMultiplierIronsight = -9999f,
                            DefaultLookSpeedMultiplierIronsightMouse = -9999f,
                        };
                    } else {
                        // From dat file
                        curSightEntry = new SightEntry() {
                            ID = 0,
                            ArchetypeFile = arkFile,
                            FromDatFile = fromDat,
                            Name = sightArchetype[2] + Helpers.PadString(80),
                            ZoomFOV = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomFov)),
                            ZoomFOV2X = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomFov2X)),
                            ZoomNearFOV = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomNearFov)),
                            ZoomNearFOV2X = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomNearFov2X)),
                            HoldBreath = int.Parse(holdBreath),
                            CanSwitch = int.Parse(canSwitch),
                            LookSpeedMultiplierIronsight = Helpers.FloatFromHexString(Helpers.ReverseHexString(lookSpeedIronsight)),
                            LookSpeedMultiplierIronsightMouse = Helpers.FloatFromHexString(Helpers.ReverseHexString(lookSpeedIronsightMouse)),
                            DefaultZoomFOV = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomFov)),
                            DefaultZoomFOV2X = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomFov2X)),
                            DefaultZoomNearFOV = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomNearFov)),
                            DefaultZoomNearFOV2X = Helpers.FloatFromHexString(Helpers.ReverseHexString(zoomNearFov2X)),
                            DefaultHoldBreath = int.Parse(holdBreath),
                            DefaultCanSwitch = int.Parse(canSwitch),
                            DefaultLookSpeedMultiplierIronsight = Helpers.FloatFromHexString(Helpers.ReverseHexString(lookSpeedIronsight)),
                            DefaultLookSpeedMultiplierIronsightMouse = Helpers.FloatFromHexString(Helpers.ReverseHexString(lookSpeedIronsightMouse)),
                        };
                    }
                    sightEntries.Add(curSightEntry);
                }
                return;
            };
            // Runs on the UI thread once the worker has finished, whether it succeeded or failed.
            bw.RunWorkerCompleted += (o, ea) =>
            {
                // A failure leaves the list unbound, so a save can't drop the sights not loaded.
                if (!LoadingDone(idd, ea)) { return; }
                // Binding the list is what later lets SightEditorSave run, because Save returns
                // early while ItemsSource is null.
                sightsList.ItemsSource = sightEntries;
                Logging.Write("SightEditor - Opened.", false);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Reverses the visibility swap from SightEditorInit and restarts the modified-files
        /// watcher. Clearing ItemsSource means a Save after closing does nothing.
        /// </summary>
        public void SightEditorClose(System.Windows.Controls.Grid mainControls, System.Windows.Controls.Grid sightsEditorControls, ListView sightsList)
        {
            mainControls.Visibility = Visibility.Visible;
            sightsEditorControls.Visibility = Visibility.Hidden;
            packageDescription.Visibility = Visibility.Visible;
            watchModifiedFiles = true;
            sightsList.ItemsSource = null;
        }

        /// <summary>
        /// Rebuilds the whole custom sight package from the bound list and overwrites any previous
        /// package. Changed entries go into info_replace.xml, and every entry is listed as a pair
        /// in info.xml.
        /// </summary>
        public void SightEditorSave(ListView sightsList)
        {
            if (sightsList.ItemsSource == null) { return; }
            // Forces "." as the decimal separator, matching the invariant-culture parsing in
            // SightEditorInit. For example, 55.5 is written as "55.5" even on a comma-decimal
            // system.
            NumberFormatInfo numInfo = new NumberFormatInfo();
            numInfo.NumberDecimalSeparator = ".";

            XmlDocument infoReplaceXml = new XmlDocument();
            XmlDeclaration docLead = infoReplaceXml.CreateXmlDeclaration("1.0", "utf-8", "yes");

            XmlNode rootNode = infoReplaceXml.CreateElement("InfoReplace");
            infoReplaceXml.AppendChild(rootNode);
            infoReplaceXml.InsertBefore(docLead, rootNode);

            XmlNode replaces = infoReplaceXml.CreateElement("Replaces");
            rootNode.AppendChild(replaces);

            // An entry is written only if at least one of its eight values differs from its
            // Default. Entries loaded from a custom package always qualify because of their -9999
            // defaults.
            foreach (SightEntry se in sightsList.Items)
            {
                if (se.ZoomFOV != se.DefaultZoomFOV || se.ZoomFOV2X != se.DefaultZoomFOV2X || (se.HoldBreath != se.DefaultHoldBreath) || (se.CanSwitch != se.DefaultCanSwitch) 
                    || se.ZoomNearFOV != se.DefaultZoomNearFOV || se.ZoomNearFOV2X != se.DefaultZoomNearFOV2X 
                    || se.LookSpeedMultiplierIronsight != se.DefaultLookSpeedMultiplierIronsight || se.LookSpeedMultiplierIronsightMouse != se.DefaultLookSpeedMultiplierIronsightMouse)
                {
                    // CanSwitch and HoldBreath are flags. Any value outside 0..1 is reset to 0
                    // before writing, so an input of 5 is stored as 0.
                    if (se.CanSwitch > 1 || se.CanSwitch < 0) { se.CanSwitch = 0; }
                    if (se.HoldBreath > 1 || se.HoldBreath < 0) { se.HoldBreath = 0; }

                    XmlNode replace = infoReplaceXml.CreateElement("Replace");
                    XmlAttribute attribute = infoReplaceXml.CreateAttribute("RequiredFile");
                    attribute.Value = se.ArchetypeFile;
                    replace.Attributes.Append(attribute);
                    replaces.AppendChild(replace);

                    // Creates a parent node with hash 3890F0D8 under the Replace element.
                    // EditorSaveWriteNode returns the created node, so the child values can be
                    // attached to it.
                    XmlNode advanced = EditorSaveWriteNode(infoReplaceXml, replace, 0, "3890F0D8");
                    EditorSaveWriteNode(infoReplaceXml, advanced, 1, "2C114A0D", se.ZoomFOV.ToString(numInfo), "Float32");
                    EditorSaveWriteNode(infoReplaceXml, advanced, 1, "E9658F1C", se.ZoomFOV2X.ToString(numInfo), "Float32");
                    // Flags are written as BinHex by prefixing a zero: 1 becomes "01" and 0
                    // becomes "00".
                    EditorSaveWriteNode(infoReplaceXml, advanced, 1, "511D8CA1", "0" + se.CanSwitch.ToString(), "BinHex");
                    EditorSaveWriteNode(infoReplaceXml, advanced, 1, "974D0403", se.ZoomNearFOV.ToString(numInfo), "Float32");
                    EditorSaveWriteNode(infoReplaceXml, advanced, 1, "7C7CA9AF", se.ZoomNearFOV2X.ToString(numInfo), "Float32");

                    // The second parent node, hash D8A9FE73, holds HoldBreath and the two look
                    // speed multipliers. The first one holds the zoom and FOV values and
                    // CanSwitch.
                    XmlNode weaponMod = EditorSaveWriteNode(infoReplaceXml, replace, 0, "D8A9FE73");
                    EditorSaveWriteNode(infoReplaceXml, weaponMod, 1, "9A7E385F", "0" + se.HoldBreath.ToString(), "BinHex");
                    EditorSaveWriteNode(infoReplaceXml, weaponMod, 1, "0D485530", se.LookSpeedMultiplierIronsight.ToString(numInfo), "Float32");
                    EditorSaveWriteNode(infoReplaceXml, weaponMod, 1, "F8217CCA", se.LookSpeedMultiplierIronsightMouse.ToString(numInfo), "Float32");

                }
            }
            // Both documents are saved to memory streams and rewound, so they can be copied
            // straight into the zip entries afterwards.
            MemoryStream modInfoReplace = new MemoryStream();
            infoReplaceXml.Save(modInfoReplace);
            modInfoReplace.Seek(0, SeekOrigin.Begin);


            // The main info

            XmlDocument infoXml = new XmlDocument();
            XmlDeclaration infoDocLead = infoXml.CreateXmlDeclaration("1.0", "utf-8", "yes");

            XmlNode infoRootNode = infoXml.CreateElement("Info");
            infoXml.AppendChild(infoRootNode);
            infoXml.InsertBefore(infoDocLead, infoRootNode);

            // The package metadata sets DefaultInclude to false, the description to "My Sights"
            // and the category to "19".
            XmlNode defInc = infoXml.CreateElement("DefaultInclude");
            defInc.InnerText = "false";
            infoRootNode.AppendChild(defInc);

            XmlNode pTitle = infoXml.CreateElement("Description");
            pTitle.InnerText = "My Sights";
            infoRootNode.AppendChild(pTitle);

            XmlNode category = infoXml.CreateElement("Category");
            category.InnerText = "19";
            infoRootNode.AppendChild(category);

            XmlNode filesMain = infoXml.CreateElement("Pairs");
            infoRootNode.AppendChild(filesMain);

            // Every bound entry gets a Pair, changed or not, with Source and Target both set to
            // the archetype path. The Pair list is therefore independent of which entries appear
            // in info_replace.xml.
            foreach (SightEntry se in sightsList.Items)
            {
                XmlNode file = infoXml.CreateElement("Pair");
                filesMain.AppendChild(file);

                XmlNode fileFromDatFile = infoXml.CreateElement("FromDatFile");
                fileFromDatFile.InnerText = se.FromDatFile;
                file.AppendChild(fileFromDatFile);

                XmlNode fileSource = infoXml.CreateElement("Source");
                fileSource.InnerText = se.ArchetypeFile;
                file.AppendChild(fileSource);

                XmlNode fileTarget = infoXml.CreateElement("Target");
                fileTarget.InnerText = se.ArchetypeFile;
                file.AppendChild(fileTarget);
            }
            MemoryStream modInfo = new MemoryStream();
            infoXml.Save(modInfo);
            modInfo.Seek(0, SeekOrigin.Begin);

            // ZipFile.Open in Create mode throws if the file already exists, so the old package is
            // deleted first. Any earlier edits survive only through the entries that were loaded
            // into the list.
            if(File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile)) { File.Delete(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile); }
            ZipArchive archive = ZipFile.Open(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile, ZipArchiveMode.Create);
            Stream fileInfoReplacePackage = archive.CreateEntry("info_replace.xml").Open();
            modInfoReplace.CopyTo(fileInfoReplacePackage);
            // Each entry stream is closed before the next entry is created, because a zip opened
            // in Create mode allows only one open entry at a time.
            fileInfoReplacePackage.Close();

            Stream fileInfoPackage = archive.CreateEntry("info.xml").Open();
            modInfo.CopyTo(fileInfoPackage);
            fileInfoPackage.Close();
            // Disposing the archive is what finishes writing the zip file to disk.
            archive.Dispose();

            Logging.Write("SightEditor - Saved.", false);
            showDialog(Languages.GetString(47012), Languages.GetString(99842), Languages.GetString(52086), false, "", false, true, false); // Success === Your custom sights have been packaged successfully. === OK
        }

        /// <summary>
        /// Does nothing if no package exists. Otherwise, after confirmation, it deletes the package
        /// and closes the editor, so reopening loads all values from the dat archives again.
        /// </summary>
        public void SightEditorDelete(System.Windows.Controls.Grid mainControls, System.Windows.Controls.Grid sightsEditorControls, ListView sightsList)
        {
            if (File.Exists(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile))
            {
                // showDialog returns true when the confirmation is accepted, and only then is the
                // package deleted.
                if (showDialog(Languages.GetString(76632), Languages.GetString(88541), Languages.GetString(39552), true, Languages.GetString(49607), false, true, false)) // Confirm deletion === Do you want to reset/delete your custom sights package? === No === Yes
                {
                    File.Delete(SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + customSightFile);
                    SightEditorClose(mainControls, sightsEditorControls, sightsList);
                }
            }
        }

        /// <summary>
        /// Produces the HTML for the description area in several steps. Color placeholders are
        /// replaced first, then BBCode is converted to HTML, then the header pictures are prepended
        /// and picture tags are resolved. Newlines are stripped last.
        /// </summary>
        private void ParseDescription(string descriptionText, string archiveFileName, string headerPics = "")
        {
            string htmlText = descriptionText;
            // The placeholders are replaced before BBCode formatting, so they also work inside
            // BBCode attributes such as color values.
            htmlText = htmlText.Replace("::main:color::", mainColor);
            htmlText = htmlText.Replace("::header:color::", headerColor);
            htmlText = htmlText.Replace("::text:color::", textColor);

            // The stylesheet gets the same three color substitutions as the text and is passed on
            // with it, so DescriptionAreaStyle does not fall back to the raw css.
            string packageDescriptionCssp = packageDescriptionCss.Replace("::main:color::", mainColor).Replace("::header:color::", headerColor).Replace("::text:color::", textColor);

            htmlText = Cyotek.Web.BbCodeFormatter.BbCodeProcessor.Format(htmlText);
            // headerPics is prepended after formatting, so it is not run through the BBCode
            // processor. Any imgpath or hdrimgpath tags it contains are still resolved below.
            htmlText = headerPics + htmlText;

            if (htmlText.Contains("[/imgpath]"))
            {
                // The lazy .+? makes each match end at the nearest [/imgpath]. Each match is cut
                // down to the bare file name between the tags.
                Regex regex = new Regex(@"\[imgpath\].+?\[/imgpath\]*");
                MatchCollection matches = regex.Matches(htmlText);

                foreach (Match match in matches)
                {
                    string packagePic = match.Value.Replace("[imgpath]", "").Replace("[/imgpath]", "");

                    // Returns a temp-file path when the picture is found in the archive. Otherwise
                    // it returns the bare name, so the tag is replaced by that name either way.
                    string picToReplace = LoadImageFromPackageToFile(packagePic, archiveFileName);
                    // The Replace call covers every copy of the matched text, so a picture used
                    // twice is resolved with one extraction.
                    htmlText = htmlText.Replace(match.Value, picToReplace);
                }
            }

            // Every [hdrimgpath] marker is replaced with the single path returned by
            // LoadImageFromResourcesToFile.
            if(htmlText.Contains("[hdrimgpath]"))
            {
                string picToReplace = LoadImageFromResourcesToFile();
                htmlText = htmlText.Replace("[hdrimgpath]", picToReplace);
            }

            // Newlines are removed only after all tags are resolved.
            htmlText = htmlText.Replace("\n", "");
            DescriptionAreaStyle(htmlText, packageDescriptionCssp);
        }

        /// <summary>
        /// Wraps the body in a full HTML page with an inline stylesheet. An empty css argument
        /// falls back to the unsubstituted packageDescriptionCss.
        /// </summary>
        private void DescriptionAreaStyle(string text, string css = "")
        {
            // The update goes through the window's dispatcher, which puts it on the UI thread, so
            // this can be called from background work.
            window.Dispatcher.Invoke((Action)(() =>
            {
                packageDescription.Text = "<html><head><style type=\"text/css\">" + (css == "" ? packageDescriptionCss : css) + "</style></head><body>" + text + "</body></html>";
            }));
        }

        /// <summary>
        /// Handles two kinds of link in the description. Header links open the picture viewer, and
        /// select_deps links select dependency packages. Setting Handled stops the renderer from
        /// navigating.
        /// </summary>
        private void OnLinkClicked(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEventArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs> args)
        {
            // Did user clicked on a link "IsHeader"?
            if (args.Data.Attributes.ContainsKey("isHeader") && args.Data.Attributes["isHeader"] == "1")
            {
                // An empty header link returns before Handled is set, so the renderer handles the
                // click itself.
                if (args.Data.Link == "") { return; }
                // The link is treated as a local file path, such as the temp files made by
                // LoadImageFromPackageToFile. A missing file is only logged, but the click is
                // still marked handled.
                if (File.Exists(args.Data.Link))
                {
                    byte[] img = File.ReadAllBytes(args.Data.Link);
                    ShowHeaderPictureViewer(true, LoadPicture(img));
                }
                else { Logging.Write("Picture " + args.Data.Link + " was not found!", false); }
                args.Data.Handled = true; // set Handled=true to prevent the panel from handling the event (navigating to the url)
            }

            // Did user clicked on select_deps link
            if (args.Data.Link.StartsWith("select_deps"))
            {
                // The full link text is passed on, so any data after the select_deps prefix
                // reaches SelectDependencyPackages.
                SelectDependencyPackages(args.Data.Link);
                args.Data.Handled = true;
            }
        }

        /// <summary>
        /// Decodes image bytes into a frozen BitmapImage. Null or empty input returns null.
        /// </summary>
        private BitmapImage LoadPicture(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) { return null; }
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                // IgnoreColorProfile skips embedded color profiles when decoding.
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad decodes the whole image during EndInit. That lets the using block dispose
                // the memory stream right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Extracts a picture from a package zip into tempDir and returns its path. The temp name
        /// is "tmp" followed by the CRC32 of the picture name and the CRC32 of the package path, so
        /// the same picture in different packages gets different files.
        /// </summary>
        public string LoadImageFromPackageToFile(string picture, string packageFilename)
        {
            string tempFilename = tempDir + "tmp" + Gibbed.Dunia2.FileFormats.CRC32.Hash(picture).ToString() + Gibbed.Dunia2.FileFormats.CRC32.Hash(packageFilename).ToString();
            // cachedPics records names already extracted, so repeated descriptions reuse the file
            // without reopening the zip.
            if (cachedPics.Contains(tempFilename)) { return tempFilename; }

            ZipArchive archivePackage = ZipFile.OpenRead(packageFilename);
            // Entries are matched on their file name only, ignoring folders and case, with the
            // picture name trimmed. SingleOrDefault throws if two entries in different folders
            // share the name.
            ZipArchiveEntry foundPic = archivePackage.Entries.Where(e => e.Name.ToLowerInvariant() == picture.ToLowerInvariant().Trim()).SingleOrDefault();

            if (foundPic == null)
            {
                Logging.Write("Picture " + picture + " was not found in " + packageFilename, false);
                archivePackage.Dispose();
                // Returning the unchanged picture name lets ParseDescription substitute it in
                // place, and nothing is added to the cache.
                return picture;
            }
            // Overwrite is enabled, so a leftover temp file with the same name is replaced.
            foundPic.ExtractToFile(tempFilename, true);
            archivePackage.Dispose();

            cachedPics.Add(tempFilename);
            return tempFilename;
        }
    }
}
