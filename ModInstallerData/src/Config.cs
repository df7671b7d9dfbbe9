/*
 * Opens the ModInstaller.bin zip archive in the base directory and returns the named child of the
 * ModInstaller root in its config.xml entry, or null when that entry or child is missing.
 */
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace ModInstallerData
{
    public class Config
    {
        public static XElement GetConfig(string requestedElement)
        {
            XElement element = null;
            using var archive = ZipFile.OpenRead(SharedFunctions.BaseDir + "ModInstaller.bin");
            var cfg = archive.Entries.Where(a => a.FullName == "config.xml").SingleOrDefault();

            if (cfg != null)
            {
                element = XDocument.Load(cfg.Open()).Element("ModInstaller").Element(requestedElement);
            }

            archive.Dispose();
            return element;
        }
    }
}
