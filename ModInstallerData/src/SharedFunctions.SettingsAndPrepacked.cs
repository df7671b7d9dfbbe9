using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gibbed.IO;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// The settings' ZipPairs: one pair per package file with its selection and chosen options.
        /// Named packages come first, so a hidden package of the same archive does not override the
        /// user's choice; choices still waiting in IncludeFile (loaded, but not yet applied by
        /// LoadPackages) are kept for files that no package holds.
        /// </summary>
        public XElement SettingsZipPairs()
        {
            XElement pairs = new XElement("ZipPairs");
            void Pair(string file, bool include, IEnumerable<KeyValuePair<string, int>> options)
            {
                if (!pairs.Elements().Any(e => e.Attribute("FileName").Value == file))
                    pairs.Add(new XElement("Pair", new XAttribute("FileName", file), new XAttribute("Include", include),
                        new XElement("Options", options?.Select(o => new XElement("Option", o.Value, new XAttribute("ID", o.Key))))));
            }
            foreach (Package p in Packages.OrderBy(p => p.Name == noName))
                Pair(p.Filename, p.Include, p.OptionExist ? p.Options.Select(o => new KeyValuePair<string, int>(o.OptionID, o.OptionSelected)) : null);
            foreach (var f in IncludeFile)
                Pair(f.Key, f.Value, IncludeFileOption.GetValueOrDefault(f.Key));
            return pairs;
        }

        /// <summary>
        /// Reads the settings' ZipPairs into IncludeFile and IncludeFileOption, which
        /// LoadAndParsePackage applies to the packages it parses.
        /// </summary>
        public void LoadSettingsZipPairs(XElement settingsXml)
        {
            foreach (XElement element in settingsXml.Element("ZipPairs")?.Elements() ?? throw new InvalidOperationException())
            {
                string zipName = element.Attribute("FileName")?.Value ?? throw new InvalidOperationException();
                bool zipInclude = (element.Attribute("Include")?.Value.ToLowerInvariant() ?? throw new InvalidOperationException()) == "true";
                if (!IncludeFile.ContainsKey(zipName)) IncludeFile.Add(zipName, zipInclude);

                Dictionary<string, int> chosenOptions = new();
                IEnumerable<XElement> options = element.Elements("Options");
                // A pair without Options has no chosen options; an Option without ID or with a
                // value that is not a number throws and settings loading stops.
                foreach (XElement option in options?.Elements("Option") ?? throw new InvalidOperationException())
                {
                    string optionID = option.Attribute("ID")?.Value ?? throw new InvalidOperationException();
                    chosenOptions.Add(optionID, int.Parse(option.Value));
                }
                // Options are stored only when at least one exists, and only the first
                // entry for a file name counts, as with IncludeFile above.
                if (options != null && options.Elements("Option").Any() && !IncludeFileOption.ContainsKey(zipName)) IncludeFileOption.Add(zipName, chosenOptions);

                Logging.Write("Package " + zipName + " is " + (zipInclude ? "enabled." : "disabled."));
            }
        }

        /// <summary>
        /// Packs every file under "&lt;name&gt;_prepacked" into the blob "&lt;name&gt;.prepacked.dat"
        /// beside it, each file on a 16-byte boundary as archive offsets need, and writes the
        /// manifest "&lt;name&gt;.prepacked.xml" that LoadPrepackedFiles and PackPrepackedFile read:
        /// Name is the path inside the folder, Hash its archive hash, Offset and Length its place
        /// in the blob.
        /// </summary>
        public static void PrepackedCreate(string folder)
        {
            string name = folder.Substring(0, folder.Length - "_prepacked".Length);
            XElement manifest = new XElement("Prepacked");
            using (FileStream blob = File.Create(name + ".prepacked.dat"))
            {
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string fileName = Path.GetRelativePath(folder, file);
                    byte[] data = File.ReadAllBytes(file);
                    blob.Seek(NumberHelpers.Align(blob.Position, 16), SeekOrigin.Begin);
                    manifest.Add(new XElement("File", new XAttribute("Name", fileName), new XAttribute("Hash", Helpers.FileNameToHash(fileName.Replace("/", "\\").ToLowerInvariant())),
                        new XAttribute("Offset", blob.Position), new XAttribute("Length", data.Length)));
                    blob.Write(data);
                }
            }
            new XDocument(manifest).Save(name + ".prepacked.xml");
            Logging.Write("Prepacked " + folder + " into " + name + ".prepacked.dat");
        }

        /// <summary>
        /// The reverse of PrepackedCreate: writes each file of "&lt;name&gt;.prepacked.xml" from the
        /// blob beside it into the folder "&lt;name&gt;_prepacked".
        /// </summary>
        public static void PrepackedUnpack(string manifestFile)
        {
            string name = manifestFile.Substring(0, manifestFile.Length - ".prepacked.xml".Length);
            using FileStream blob = File.OpenRead(name + ".prepacked.dat");
            foreach (XElement entry in XDocument.Load(manifestFile).Element("Prepacked").Elements("File"))
            {
                string path = Path.Combine(name + "_prepacked", entry.Attribute("Name").Value);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] data = new byte[int.Parse(entry.Attribute("Length").Value)];
                blob.Seek(long.Parse(entry.Attribute("Offset").Value), SeekOrigin.Begin);
                blob.ReadExactly(data);
                File.WriteAllBytes(path, data);
            }
            Logging.Write("Unpacked " + manifestFile + " into " + name + "_prepacked");
        }
    }
}
