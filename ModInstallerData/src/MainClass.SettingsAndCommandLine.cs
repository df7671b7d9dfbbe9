using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;

namespace ModInstallerData
{
    public partial class MainClass
    {
        /// <summary>
        /// Writes every element that LoadSettings reads. Categories are stored under their ID;
        /// states still waiting in categoriesCollapsed (loaded, but not yet applied by
        /// LoadCategories) are kept for categories not listed yet.
        /// </summary>
        public void SaveSettings()
        {
            // Before LoadSettings has run there is nothing to keep, and an early close must not
            // write a file that would skip the first-run screen.
            if (categoriesCollapsed == null) return;
            var collapsed = categories.Select(c => (c.ID, c.IsCollapsed)).Concat(categoriesCollapsed.Where(k => !categories.Any(c => c.ID == k.Key)).Select(k => (k.Key, k.Value)));
            new XDocument(new XElement("Settings",
                new XElement("PatchLocation", sharedFunctions.FatPath),
                new XElement("Debug", debug),
                new XElement("Language", currentLanguage),
                new XElement("ProfileLocation", profilePath),
                new XElement("LastSelectedSaveSlot", savesLastSlot),
                new XElement("PlatformType", platformType),
                new XElement("Scale", scale),
                new XElement("EnableDiscordPresence", enableDiscord),
                new XElement("PackCredits", packCredits),
                sharedFunctions.SettingsZipPairs(),
                new XElement("Categories", collapsed.Select(c => new XElement("Category", new XAttribute("Name", c.Item1), new XAttribute("Collapsed", c.Item2))))))
                .Save(SharedFunctions.BaseDir + sharedFunctions.FCSettingsFile + settingsFileExt);
            Logging.Write("Settings saved.");
        }

        /// <summary>
        /// Opens a console window and points Console, which Logging.Write echoes every line to, at
        /// it; a program with a window has no console of its own.
        /// </summary>
        public void GetConsole()
        {
            AllocConsole();
            Console.SetOut(new StreamWriter(new FileStream(new SafeFileHandle(GetStdHandle(STD_OUTPUT_HANDLE), false), FileAccess.Write)) { AutoFlush = true });
        }

        /// <summary>
        /// The hidden search tilts the package list by easterEgg degrees; the next time sets it
        /// straight again.
        /// </summary>
        public void EasterEgg()
        {
            ic.RenderTransform = ic.RenderTransform is RotateTransform ? Transform.Identity : new RotateTransform(easterEgg, ic.ActualWidth / 2, ic.ActualHeight / 2);
        }

        public void Prepacked_Create(string folder)
        {
            try { SharedFunctions.PrepackedCreate(folder); }
            catch (Exception e) { Logging.Write("Can't create prepacked file from " + folder + SharedFunctions.devNote + e); }
        }

        public void Prepacked_Unpack(string manifestFile)
        {
            try { SharedFunctions.PrepackedUnpack(manifestFile); }
            catch (Exception e) { Logging.Write("Can't unpack " + manifestFile + SharedFunctions.devNote + e); }
        }
    }
}
