/*
 * Loads the interface strings for one language from XML files packed in the ModInstaller.bin zip
 * archive in the base directory, and serves them by numeric id. LoadLanguage picks one file from
 * the Languages list in the config and fills the shared static fields and the id-to-text
 * dictionary. It then adds, from the default language's file, any strings the chosen file lacks.
 * GetString reads that dictionary, so LoadLanguage must run first. GetAllLanguages separately
 * lists each configured language's iso code and display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace ModInstallerData {
    public class Languages {
        /// <summary>
        /// Maps five-digit string ids to their text; null until LoadLanguage gets past the file
        /// name check, and left as it was when that check fails.
        /// </summary>
        public static Dictionary<int, string> language;
        /// <summary>
        /// These four fields describe the chosen file's Info block; they are set before the name
        /// check, so they change even when loading stops there.
        /// </summary>
        public static string iso;
        public static string name;
        public static string name_en;
        public static string author;

        /// <summary>
        /// Looks up the id, uses a placeholder for absent or empty text, then swaps each :key:
        /// token for its value. Example: 'Copied :n: files' with replaces {n: 3} becomes 'Copied 3
        /// files'. Any exception, such as language still being null, gives Error!.
        /// </summary>
        public static string GetString(int stringID, LangRepl replaces = null) {
            try {
                language.TryGetValue(stringID, out var str);

                if (str == null || str == "") {
                    str = "Missing string!";
                }

                if (replaces != null) {
                    foreach (var replace in replaces) {
                        // Pairs are applied in dictionary enumeration order, so a value that
                        // itself contains a :key: token may be replaced by a later pair; a null
                        // value throws and gives Error!.
                        str = str.Replace(":" + replace.Key + ":", replace.Value.ToString());
                    }
                }
                return str;
            } catch (System.Exception) {
                return "Error!";
            }
        }

        /// <summary>
        /// currentLanguage is an iso code chosen earlier, or empty to follow the system culture;
        /// after a full load it holds the loaded file's iso.
        /// </summary>
        public static void LoadLanguage(ref string currentLanguage) {
            CultureInfo systemLanguage = Thread.CurrentThread.CurrentCulture;
            Logging.Write("System language ISO: " + systemLanguage.TwoLetterISOLanguageName);

            var langList = Config.GetConfig("Languages").Elements("language");

            // Single throws unless exactly one listed language has default="1".
            var langDefault = langList.Where(a => a.Attribute("default")?.Value == "1").Single();
            string filename = "";
            var defaultLang = langDefault.Attribute("file").Value;

            using (ZipArchive archive = ZipFile.OpenRead(SharedFunctions.BaseDir + "ModInstaller.bin")) {
                // Every listed file is parsed, even after a match, so each gets the name check; if
                // several match, the last one wins.
                foreach (XElement lang in langList) {
                    ZipArchiveEntry langFile = archive.Entries.Where(a => a.FullName == lang.Attribute("file").Value).Single();
                    using Stream stream = langFile.Open();

                    XElement info = XDocument.Load(stream).Element("ModInstallerLanguage").Element("Info");
                    string iso = info.Element("iso").Value;
                    string name_en = info.Element("name_en").Value;

                    // Only logged here; the file can still be chosen.
                    if (Path.GetFileNameWithoutExtension(langFile.Name).ToLowerInvariant() != name_en.ToLowerInvariant()) {
                        Logging.Write("Language file " + langFile.Name + " doesn't have right format!");
                    }

                    // && binds tighter than ||, so a stored choice is compared with iso, and only
                    // with no stored choice is the system code used. Example: empty
                    // currentLanguage and culture de-DE select the file whose iso is de.
                    if (currentLanguage != "" && currentLanguage == iso || currentLanguage == "" && systemLanguage.TwoLetterISOLanguageName == iso) {
                        filename = langFile.FullName;
                    }
                }

                if (filename == "") {
                    filename = defaultLang;
                }

                ZipArchiveEntry languageFile = archive.Entries.Where(a => a.FullName == filename).Single();
                using Stream languageStream = languageFile.Open();
                XDocument languageDocument = XDocument.Load(languageStream);

                XElement languageInfo = languageDocument.Element("ModInstallerLanguage").Element("Info");
                iso = languageInfo.Element("iso").Value;
                name = languageInfo.Element("name").Value;
                name_en = languageInfo.Element("name_en").Value;
                author = languageInfo.Element("author").Value;

                // For the chosen file, a mismatch stops loading: language and currentLanguage keep
                // their previous values.
                if (Path.GetFileNameWithoutExtension(languageFile.Name).ToLowerInvariant() != name_en.ToLowerInvariant()) {
                    Logging.Write("Language file " + languageFile.Name + " doesn't have right format!");
                    return;
                }

                IEnumerable<XElement> strings = languageDocument.Root.Element("Strings").Descendants("string");
                Languages.language = new Dictionary<int, string>();

                foreach (var str in strings) {
                    // Only ids exactly five characters long are kept; int.Parse throws on
                    // non-digits and Add throws on a duplicate id. Literal \n sequences become
                    // real line breaks.
                    if (str.Attribute("id").Value.Length == 5) {
                        Languages.language.Add(int.Parse(str.Attribute("id").Value), str.Value.Replace("\\n", Environment.NewLine));
                    }
                }

                currentLanguage = iso;

                // Ids missing from the chosen language are filled from the default file, so
                // lookups fall back to default text rather than the placeholder; when the default
                // itself is chosen, nothing new is added.
                var defaultFile = archive.Entries.Where(a => a.FullName == defaultLang).Single();
                using Stream defaultStream = defaultFile.Open();
                IEnumerable<XElement> defaultStrings = XDocument.Load(defaultStream).Root.Element("Strings").Descendants("string");

                foreach (var str in defaultStrings) {
                    string stringID = str.Attribute("id").Value;
                    if (stringID.Length == 5) {
                        if (!language.ContainsKey(int.Parse(stringID))) {
                            language.Add(int.Parse(str.Attribute("id").Value), str.Value.Replace("\\n", Environment.NewLine));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds iso-to-native-name pairs for every configured language; Add throws if two files
        /// share an iso code.
        /// </summary>
        public static Dictionary<string, string> GetAllLanguages() {
            Dictionary<string, string> retrunData = new();

            var langList = Config.GetConfig("Languages").Elements("language");

            using (ZipArchive archive = ZipFile.OpenRead(SharedFunctions.BaseDir + "ModInstaller.bin")) {
                foreach (XElement lang in langList) {
                    ZipArchiveEntry langFile = archive.Entries.Where(a => a.FullName == lang.Attribute("file").Value).Single();
                    using Stream stream = langFile.Open();

                    XElement info = XDocument.Load(stream).Element("ModInstallerLanguage").Element("Info");
                    string name = info.Element("name").Value;
                    string iso = info.Element("iso").Value;

                    retrunData.Add(iso, name);
                }
            }
            return retrunData;
        }
    }
}
