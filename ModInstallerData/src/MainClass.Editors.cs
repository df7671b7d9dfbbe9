using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ModInstallerData
{
    public partial class MainClass
    {
        private XmlNode EditorSaveWriteNode(XmlDocument doc, XmlNode parent, int type, string hash, string value = "", string fieldType = "")
        {
            return SharedFunctions.EditorSaveWriteNode(doc, parent, type, hash, value, fieldType);
        }

        /// <summary>
        /// A blank picture (one transparent pixel) in tempDir, which stands in for a missing
        /// header picture.
        /// </summary>
        private string LoadImageFromResourcesToFile()
        {
            string file = tempDir + "hdrimg.png";
            if (!File.Exists(file))
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4)));
                using (FileStream fs = File.Create(file)) { encoder.Save(fs); }
            }
            return file;
        }

        public void RewardEditorInit(ListView rewardsList, Grid mainControls, Grid rewardEditorControls)
        {
            EditorInit(rewardsList, mainControls, rewardEditorControls, rewardObjectPath,
                file => sharedFunctions.RewardEditorRead(rewardObjectPath, file, customRewardsFile, rewardEditorItemsIDs),
                entries => { foreach (RewardEntry re in entries.Where(SharedFunctions.RewardChanged)) { re.Edited = Application.Current.FindResource("ui_mainGradient") as LinearGradientBrush; } });
        }

        /// <summary>
        /// Saves every entry, also those that the search hides.
        /// </summary>
        public void RewardEditorSave(ListView rewardsList)
        {
            if (!(rewardsList.ItemsSource is List<RewardEntry> entries)) { return; }
            sharedFunctions.RewardEditorWrite(rewardObjectPath, customRewardsFile, entries, rewardEditorItemsIDs);
            Logging.Write("RewardEditor - Saved.", false);
            showDialog(Languages.GetString(47012), Languages.GetString(63701), Languages.GetString(52086), false, "", false, true, false); // Success === Your custom rewards have been packaged successfully. === OK
        }

        public void RewardEditorSearch(ListView rewardsList, string search)
        {
            rewardsList.Items.Filter = e => SharedFunctions.EditorNameMatches(((RewardEntry)e).Name, search);
        }

        public void RewardEditorClose(Grid mainControls, Grid rewardEditorControls, ListView rewardsList)
        {
            SightEditorClose(mainControls, rewardEditorControls, rewardsList);
        }

        public void RewardEditorDelete(Grid mainControls, Grid rewardEditorControls, ListView rewardsList)
        {
            EditorDelete(customRewardsFile, 63702, mainControls, rewardEditorControls, rewardsList); // Do you want to reset/delete your custom rewards package?
        }

        public void WeaponEditorInit(ListView weaponsList, Grid mainControls, Grid weaponsEditorControls)
        {
            EditorInit(weaponsList, mainControls, weaponsEditorControls, nomadPath,
                file => sharedFunctions.WeaponEditorRead(nomadPath, file, customWeaponsFile),
                entries => { foreach (WeaponEntry we in entries.Where(SharedFunctions.WeaponChanged)) { we.Edited = Application.Current.FindResource("ui_mainGradient") as LinearGradientBrush; } });
        }

        public void WeaponEditorSave(ListView weaponsList)
        {
            if (!(weaponsList.ItemsSource is List<WeaponEntry> entries)) { return; }
            sharedFunctions.WeaponEditorWrite(nomadPath, customWeaponsFile, entries);
            Logging.Write("WeaponEditor - Saved.", false);
            showDialog(Languages.GetString(47012), Languages.GetString(63703), Languages.GetString(52086), false, "", false, true, false); // Success === Your custom weapon stats have been packaged successfully. === OK
        }

        public void WeaponEditorSearch(ListView weaponsList, string search)
        {
            weaponsList.Items.Filter = e => SharedFunctions.EditorNameMatches(((WeaponEntry)e).Name, search);
        }

        public void WeaponEditorClose(Grid mainControls, Grid weaponsEditorControls, ListView weaponsList)
        {
            SightEditorClose(mainControls, weaponsEditorControls, weaponsList);
        }

        public void WeaponEditorDelete(Grid mainControls, Grid weaponsEditorControls, ListView weaponsList)
        {
            EditorDelete(customWeaponsFile, 63704, mainControls, weaponsEditorControls, weaponsList); // Do you want to reset/delete your custom weapon stats package?
        }

        /// <summary>
        /// As SightEditorInit: the game's file is read from the backup table when it exists, the
        /// user's package is applied to it, and the list is bound when the worker is done.
        /// </summary>
        private void EditorInit<T>(ListView list, Grid mainControls, Grid editorControls, string fileName, Func<byte[], List<T>> read, Action<List<T>> markEdited)
        {
            mainControls.Visibility = Visibility.Hidden;
            editorControls.Visibility = Visibility.Visible;
            packageDescription.Visibility = Visibility.Hidden;
            watchModifiedFiles = false;

            if (!enablePackHash)
            {
                showDialog(Languages.GetString(47012), Languages.GetString(17749, new LangRepl { ["type"] = sharedFunctions.FCVer, ["exefile"] = sharedFunctions.FCExe }), Languages.GetString(52086), false, "", false, true, false);
                Logging.Write("patch.fat was not found.", false);
                return;
            }

            window.IsEnabled = false;
            headerPictureViewerBg.Visibility = Visibility.Visible;
            Window loadingDialog = showDialogLoading(Languages.GetString(47012), Languages.GetString(55411), "", "", ""); // Working... === Extracting and caching data.
            List<T> entries = null;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (o, ea) =>
            {
                string datF = File.Exists(sharedFunctions.FatPath + SharedFunctions.fatBakExt) ? sharedFunctions.FatPath + SharedFunctions.fatBakExt : sharedFunctions.FatPath;
                entries = read(sharedFunctions.GetFileFromDat(datF, fileName));
            };
            bw.RunWorkerCompleted += (o, ea) =>
            {
                if (!LoadingDone(loadingDialog, ea)) { return; }
                // The brush is set here, on the thread that shows it.
                markEdited(entries);
                list.ItemsSource = entries;
                Logging.Write("Editor for " + fileName + " - Opened.", false);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Closes a background load's dialog and enables the window again. A failure of the
        /// worker is logged and shown, and false tells the caller to bind nothing.
        /// </summary>
        private bool LoadingDone(Window loadingDialog, RunWorkerCompletedEventArgs ea)
        {
            loadingDialog.Close();
            headerPictureViewerBg.Visibility = Visibility.Hidden;
            window.IsEnabled = true;
            if (ea.Error != null)
            {
                Logging.Write(SharedFunctions.devNote + ea.Error.ToString(), false);
                showDialog(Languages.GetString(54002), Languages.GetString(44930), Languages.GetString(52086), false, "", false, true, false); // Error === File browsing or access is in conflict. === OK
                return false;
            }
            return true;
        }

        private void EditorDelete(string packageFile, int question, Grid mainControls, Grid editorControls, ListView list)
        {
            string file = SharedFunctions.BaseDir + sharedFunctions.FCModifiedFiles + "\\" + packageFile;
            if (File.Exists(file) && showDialog(Languages.GetString(76632), Languages.GetString(question), Languages.GetString(39552), true, Languages.GetString(49607), false, true, false)) // Confirm deletion === ... === Yes === No
            {
                File.Delete(file);
                SightEditorClose(mainControls, editorControls, list);
            }
        }
    }
}
