/*
 * Runs packing and hash checking on BackgroundWorker threads and handles their results in the
 * completion handlers. VerifyPatchFiles sets enablePackHash, and Pack reads that flag as a gate,
 * so verification has to finish before Pack can do any work. Pack disables the window and shows
 * the loading dialog while PackPatch runs. On completion it restores the UI and passes the packed
 * result on to FC4PatchFix and InstalledPackagesOps. ShowPatchHashes prints the reference hashes.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ModInstallerData
{
    public partial class MainClass
    {
        /// <summary>
        /// Installs the selected packages on a background thread behind the loading dialog, which
        /// can cancel it; a cancel or an error leaves the game's original files in place.
        /// </summary>
        public void Pack()
        {
            sharedFunctions.VerifySelectedPackages();
            // EnablePack is read only after VerifySelectedPackages has run, and a folder without
            // write access stops here with no message.
            if (!sharedFunctions.EnablePack || !WritePermission())
                return;
            // When the last verification did not confirm original files, the user gets the
            // game-path prompt instead of packing.
            if (!enablePackHash)
            {
                showDialog(Languages.GetString(85751), Languages.GetString(17749, new LangRepl { { "type", sharedFunctions.FCVer }, { "exefile", sharedFunctions.FCExe } }), Languages.GetString(52086));
                return;
            }

            TaskbarStatus(1);
            progressValue = 1;
            window.IsEnabled = false;
            headerPictureViewerBg.Visibility = Visibility.Visible;
            Window diolog = showDialogLoading(Languages.GetString(53162), Languages.GetString(47012), Languages.GetString(28301), Languages.GetString(53162));
            cancelPacking = false;
            bool packed = false;
            BackgroundWorker packThread = new BackgroundWorker();
            // Both lambdas capture packed. If PackPatch throws, packed stays false.
            packThread.DoWork += (object o, DoWorkEventArgs ea) => packed = sharedFunctions.PackPatch(packCredits, tempDir);
            packThread.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                // The UI is restored before any result dialog, so the window is usable again
                // however the run ended.
                diolog.Close();
                headerPictureViewerBg.Visibility = Visibility.Hidden;
                window.IsEnabled = true;
                progressValue = 0;
                TaskbarStatus(0);
                // A failed or thrown run passes false here and 1 below. A successful run passes
                // true and 0.
                FC4PatchFix(packed);
                InstalledPackagesOps(packed ? 0 : 1);
                if (ea.Error != null)
                {
                    Logging.Write("Packing was not successful!" + SharedFunctions.devNote + ea.Error.ToString());
                    // The taskbar is set to state 2 around the error dialog and back to 0 after it
                    // returns.
                    TaskbarStatus(2);
                    showDialog(Languages.GetString(88506), Languages.GetString(62002), Languages.GetString(52086));
                    TaskbarStatus(0);
                }
                else
                {
                    showDialog(Languages.GetString(53162), Languages.GetString(packed ? 62000 : 62001), Languages.GetString(52086));
                }
            };
            packThread.RunWorkerAsync();
        }

        /// <summary>
        /// Compares the game's files with the hashes of the supported version on a background
        /// thread, sets enablePackHash and then runs afterDone.
        /// </summary>
        public void VerifyPatchFiles(Action afterDone)
        {
            Logging.Write("Verifying patch files...");
            TaskbarStatus(1);
            BackgroundWorker verifyThread = new BackgroundWorker();
            verifyThread.DoWork += (object o, DoWorkEventArgs ea) => ea.Result = sharedFunctions.VerifyPatchHashes();
            verifyThread.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                TaskbarStatus(0);
                // The short-circuit means Result is read only when Error is null, because reading
                // Result after an error throws. A thrown check therefore counts as not original.
                enablePackHash = ea.Error == null && (bool)ea.Result;
                Logging.Write("Patch files are " + (enablePackHash ? "" : "not ") + "original.");
                // afterDone runs in every case, after enablePackHash is set.
                afterDone();
            };
            verifyThread.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the hashes that VerifyPatchFiles compares to the console and the log.
        /// </summary>
        public void ShowPatchHashes()
        {
            GetConsole();
            foreach (var hash in sharedFunctions.GetOriginalHashes())
                Logging.Write(hash.Key + ": " + hash.Value);
        }
    }
}
