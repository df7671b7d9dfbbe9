/*
 * Methods that place prepacked data into an output archive, run an embedded executable that edits
 * resources in a file, and apply packages' replace blocks to game files. PackPrepackedFile reads
 * an XML index that sits beside the data in the package zip, writes FAT entries into whichever
 * dictionaries it is given, then streams the raw bytes at a 16-byte-aligned position.
 * ReplacePackage_ProccessOnFile picks a format from the file-name suffix and converts the bytes
 * into XML, a BinaryObjectFile or a format-specific model. It then hands each matching replace
 * block of every included package to a per-format helper, runs ConfigIDChecker on the result and
 * converts it back to bytes. ConfigIDChecker and its helpers only log duplicated IDs and record,
 * in ConfigIDCheckerDuplicated, the packages whose replace or template XML contains them.
 */
using Gibbed.Dunia2.FileFormats;
using Gibbed.IO;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Http;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Text;
using System.IO.Compression;
using Gibbed.Dunia2.FileFormats.ArchiveFileFormat;

using K4os.Compression.LZ4;

using System.Reflection;
using Microsoft.Win32;
using ModInstaller_Data;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// The caller positions outputDat where the data should go. Offsets in the index are
        /// relative to the aligned start of the data, so with the stream at 1000 the start becomes
        /// 1008, and an entry with Offset 32 gets FAT offset 1040. Either dictionary or both may be
        /// passed, and each non-null one is updated.
        /// </summary>
        public void PackPrepackedFile(PackageFile prepackedFile, FileStream outputDat, ConcurrentDictionary<ulong, FatEntry> EntriesC = null, SortedDictionary<ulong, FatEntry> EntriesS = null)
        {
            Logging.Write($"Preparing to write prepacked file {prepackedFile.Source}", false);

            // Copies the zip location fields so that GetFile reads the .xml index from the same
            // package as the .dat, with the same lookup mode.
            PackageFile xmlFile = new PackageFile();
            xmlFile.Internal_ModifiedFilesDir = prepackedFile.Internal_ModifiedFilesDir;
            xmlFile.Internal_PackageFileName = prepackedFile.Internal_PackageFileName;
            xmlFile.Internal_AlternativePackageFile = prepackedFile.Internal_AlternativePackageFile;
            xmlFile.Source = prepackedFile.Source.Replace(".dat", ".xml");
            byte[] fileBytes = GetFile(xmlFile);
            string fileText = Encoding.UTF8.GetString(fileBytes);

            // remove UTF-8 BOM (courtesy of https://stackoverflow.com/a/19358402)
            var utf8Identifier = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            if (fileText.StartsWith(utf8Identifier))
                fileText = fileText.Remove(0, utf8Identifier.Length);

            // The index must have a Prepacked root whose File children carry Hash, Offset and
            // Length; Element returns null for any other root.
            XDocument document = XDocument.Parse(fileText);
            IEnumerable<XElement> prepackedEntries = document.Element("Prepacked").Elements("File");

            // Aligns before any entry is computed, because each FAT offset below is built from
            // this position.
            outputDat.Seek(Gibbed.IO.NumberHelpers.Align(outputDat.Position, 16), SeekOrigin.Begin);

            foreach (XElement entry in prepackedEntries)
            {
                // Hash is parsed as a decimal 64-bit name hash. Length is used for both size
                // fields because the data is stored uncompressed.
                ulong nameHash = ulong.Parse(entry.Attribute("Hash").Value);
                long offset = long.Parse(entry.Attribute("Offset").Value);
                int length = int.Parse(entry.Attribute("Length").Value);

                FatEntry fatEntry = new FatEntry();
                // An existing entry for the hash is reused; otherwise a fresh entry with that hash
                // is made. When both dictionaries are passed, the sorted dictionary's lookup runs
                // last and decides which entry is used.
                if (EntriesC != null && !EntriesC.TryGetValue(nameHash, out fatEntry)) { fatEntry = new FatEntry { NameHash = nameHash }; }
                if (EntriesS != null && !EntriesS.TryGetValue(nameHash, out fatEntry)) { fatEntry = new FatEntry { NameHash = nameHash }; }

                fatEntry.CompressionScheme = CompressionScheme.None;
                // Far Cry 4 entries keep UncompressedSize at 0 and carry the size only in
                // CompressedSize. For example, Length 4096 gives 0/4096 on Far Cry 4 and 4096/4096
                // on other games.
                fatEntry.UncompressedSize = (uint)(CurrentGame == GameType.FarCry4 ? 0 : length);
                fatEntry.CompressedSize = (uint)length;
                // outputDat.Position still marks the aligned start here, because the data is
                // copied only after this loop.
                fatEntry.Offset = outputDat.Position + offset;

                // Assigning by key adds new hashes and overwrites existing ones with the updated
                // entry.
                if (EntriesC != null) { EntriesC[fatEntry.NameHash] = fatEntry; }
                if (EntriesS != null) { EntriesS[fatEntry.NameHash] = fatEntry; }
            }

            using ZipArchive zip = ZipFile.OpenRead(BaseDir + prepackedFile.Internal_ModifiedFilesDir + "\\" + prepackedFile.Internal_PackageFileName);

            // A normal package matches the entry's bare file name; an alternative package matches
            // the full path inside the zip. Both comparisons ignore case. If no entry matches,
            // FirstOrDefault yields null and Open throws.
            Stream source = zip.Entries
                .Where(e => (!prepackedFile.Internal_AlternativePackageFile && e.Name.ToLowerInvariant() == prepackedFile.Source.ToLowerInvariant()) || (prepackedFile.Internal_AlternativePackageFile && e.FullName.ToLowerInvariant() == prepackedFile.Source.ToLowerInvariant())).FirstOrDefault().Open();
            byte[] data = new byte[1024 * 1024];
            int read;
            // Copies in 1 MiB chunks. When cancelPacking is set the copy stops early, and only
            // part of the data is written.
            while ((read = source.Read(data, 0, data.Length)) != 0 && !MainClass.cancelPacking)
            {
                outputDat.Write(data, 0, read);
            }
            zip.Dispose();

            // Re-aligns after the data so that the next file written to the archive also starts on
            // a 16-byte boundary.
            outputDat.Seek(Gibbed.IO.NumberHelpers.Align(outputDat.Position, 16), SeekOrigin.Begin);
            Logging.Write($"Wrote prepacked file {prepackedFile.Source}", false);
        }

        /// <summary>
        /// Extracts resourceFileName from the package zip and writes the embedded executable to
        /// tempDir. It then runs that executable on fileName, with ":resource:" in rhParam replaced
        /// by the extracted path, and deletes both temporary files afterwards.
        /// </summary>
        public void CallResourceHackerForBinaryReplace(string fileName, string tempDir, Package package, string resourceFileName, string rhParam)
        {
            // Whole seconds since the Unix epoch make the temporary names. With timestamp 123 they
            // are "rh123.exe" and "rsc123", and two calls within the same second share them.
            // tempDir is joined by plain concatenation, so it must end with a path separator.
            var unixTimestamp = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            string tempPath = tempDir + "rh" + unixTimestamp + ".exe";
            string tempPathRsc = tempDir + "rsc" + unixTimestamp;

            // The save path is the same as the open path, so the executable writes its result over
            // fileName.
            string packageFilePath = fileName;

            using ZipArchive zip = ZipFile.OpenRead(BaseDir + package.Internal_ModifiedFilesDir + "\\" + package.Filename);
            // Matches the bare entry name with case. SingleOrDefault throws when two entries share
            // that name, and yields null when none does.
            zip.Entries
                .Where(e => e.Name == resourceFileName).SingleOrDefault().ExtractToFile(tempPathRsc, true);
            zip.Dispose();

            var assembly = GetType().Assembly;
            using Stream tempRhFile = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources.ResourceHacker.exe");
            // The whole embedded resource is buffered, then written out as a runnable file at
            // tempPath.
            var tempRh = new byte[tempRhFile.Length];
            tempRhFile.Read(tempRh, 0, tempRh.Length);
            File.WriteAllBytes(tempPath, tempRh);

            rhParam = rhParam.Replace(":resource:", tempPathRsc);

            using Process rh = new Process();
            rh.StartInfo.FileName = tempPath;
            // Arguments are -open and -save with the quoted path, followed by the caller's
            // parameters with the resource path filled in.
            rh.StartInfo.Arguments = "-open \"" + fileName + "\" -save \"" + packageFilePath + "\" " + rhParam;
            rh.Start();
            // Waiting keeps the temporary files in place until the process has finished with them.
            // The exit code is not read.
            rh.WaitForExit();

            // A failed delete is only logged, with devNote in front, so the replace step still
            // counts as done.
            try
            {
                File.Delete(tempPath);
                File.Delete(tempPathRsc);
            }
            catch (Exception ex)
            {
                Logging.Write(devNote + ex.ToString(), false);
            }
        }

        /// <summary>
        /// Reads the same .xml index as PackPrepackedFile and returns each File Name in lowercase
        /// with backslashes, so "Data/A.xml" becomes "data\a.xml". That matches the normalized form
        /// used for RequiredFile in the replace step.
        /// </summary>
        private List<string> LoadPrepackedFiles(PackageFile packageFile)
        {
            PackageFile xmlFile = new PackageFile();
            xmlFile.Internal_ModifiedFilesDir = packageFile.Internal_ModifiedFilesDir;
            xmlFile.Internal_PackageFileName = packageFile.Internal_PackageFileName;
            xmlFile.Internal_AlternativePackageFile = packageFile.Internal_AlternativePackageFile;
            xmlFile.Source = packageFile.Source.Replace(".dat", ".xml");
            byte[] fileBytes = GetFile(xmlFile);
            string fileText = Encoding.UTF8.GetString(fileBytes);

            // remove UTF-8 BOM (courtesy of https://stackoverflow.com/a/19358402)
            var utf8Identifier = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            if (fileText.StartsWith(utf8Identifier))
                fileText = fileText.Remove(0, utf8Identifier.Length);

            XDocument document = XDocument.Parse(fileText);
            List<string> ret = new List<string>();
            foreach (XElement entry in document.Element("Prepacked").Elements("File"))
            {
                ret.Add(entry.Attribute("Name").Value.Replace("/", "\\").ToLowerInvariant());
            }
            return ret;
        }

        /******************** STEP 1 - CHECK FOR DUPLICATES IN ORIGINAL FILES ********************/
        public void ConfigIDChecker(string fileName, XDocument convertedXML, BinaryObjectFile bof, bool isOasis, bool isRML)
        {
            // There are three branches: RML files keyed by element and attribute names, Oasis
            // string tables, and binary object files keyed by CRC32 hashes. Each branch only logs
            // what it finds and leaves the data unchanged.
            if (isRML)
            {
                // Only .ndb names add a Generic/disLibItemId pair. Any other RML file leaves the
                // dictionary empty, so nothing is checked or logged.
                var dict = new Dictionary<string, string>();

                if (fileName.EndsWith(".ndb"))
                {
                    dict.Add("Generic", "disLibItemId");
                }

                // Starts as a bare newline. ConfigIDCheckerHelper returns "" for an empty list, so
                // an unchanged value means no duplicates were found.
                string dupl = Environment.NewLine;

                foreach (KeyValuePair<string, string> keyPair in dict)
                {
                    // Collects disLibItemId from every Generic element anywhere under the root,
                    // then passes the values to DuplicatesToList.
                    var duplIDs = convertedXML.Root.Descendants(keyPair.Key).Attributes(keyPair.Value).Select(a => a.Value).ToList().DuplicatesToList();
                    dupl += ConfigIDCheckerHelper(fileName, duplIDs);
                }

                if (dupl != Environment.NewLine)
                {
                    Logging.Write($"File {fileName} contains more occurences of same ID. Here is list of all duplicated IDs: {dupl}", false);
                    return;
                }
            }
            else if (isOasis)
            {
                // Enum values in the per-game ignore array are left out of the enum check. For a
                // game other than these five, ignore stays null.
                string[]? ignore = null;

                if (CurrentGame == GameType.FarCry3)
                {
                    ignore = OasisIDDuplicatesFC3;
                }

                if (CurrentGame == GameType.FarCry4)
                {
                    ignore = OasisIDDuplicatesFC4;
                }

                if (CurrentGame == GameType.FarCry5)
                {
                    ignore = OasisIDDuplicates;
                }

                if (CurrentGame == GameType.FarCryNewDawn)
                {
                    ignore = OasisIDDuplicatesND;
                }

                if (CurrentGame == GameType.FarCry6)
                {
                    ignore = OasisIDDuplicatesFC6;
                }

                // Section names are read only from the root's direct section children, while enum
                // and id values come from every string element in the document.
                var dupSection = convertedXML.Root.Elements("section").Attributes("name").Select(a => a.Value).ToList().DuplicatesToList();
                var dupEnum = convertedXML.Descendants("string").Where(a => !ignore.Contains(a.Attribute("enum").Value)).Attributes("enum").Select(a => a.Value).ToList().DuplicatesToList();
                var dupID = convertedXML.Descendants("string").Attributes("id").Select(a => a.Value).ToList().DuplicatesToList();

                // Each kind of duplicate gets its own heading line, followed by one line per ID
                // that names the packages containing it.
                if (dupSection.Any() || dupEnum.Any() || dupID.Any())
                {
                    string dupl = "";

                    if(dupSection.Any())
                    {
                        dupl += $"{Environment.NewLine}-same ID in section tag: {Environment.NewLine}";
                        dupl += ConfigIDCheckerHelper(fileName, dupSection);
                    }

                    if (dupEnum.Any())
                    {
                        dupl += $"{Environment.NewLine}-same enum in string tag: {Environment.NewLine}";
                        dupl += ConfigIDCheckerHelper(fileName, dupEnum);
                    }

                    if (dupID.Any())
                    {
                        dupl += $"{Environment.NewLine}-same ID in string tag: {Environment.NewLine}";
                        dupl += ConfigIDCheckerHelper(fileName, dupID);
                    }

                    Logging.Write($"File {fileName} contains more occurences of same ID. Here is list of all duplicated IDs: {dupl}", false);
                    return;
                }

            }
            else
            {
                // Binary object files are checked only for these three name endings; every other
                // binary file passes without a check.
                if (fileName.EndsWith("patch.dbt.fcb") || fileName.EndsWith(".ndb") || fileName.EndsWith("nomadobjecttemplates_rt.fcb"))
                {
                    // Keys are CRC32 hashes of object names and values are CRC32 hashes of the ID
                    // field, because binary object files store names only as hashes.
                    Dictionary<uint, uint> idFields = new Dictionary<uint, uint>();
                    if (fileName.EndsWith("patch.dbt.fcb") || fileName.EndsWith(".ndb"))
                    {
                        idFields.Add(CRC32.Hash("ManagedObject"), CRC32.Hash("disLibItemId"));
                    }

                    if (fileName.EndsWith("nomadobjecttemplates_rt.fcb"))
                    {
                        idFields.Add(CRC32.Hash("Template"), CRC32.Hash("FullName"));
                    }
                    
                    var dupl = bof.Root.GetDescendantFields(idFields).DuplicatesToList();
                    if (dupl.Any())
                    {
                        string duplicated = Environment.NewLine;
                        foreach (string id in dupl)
                        {
                            string hex = id;
                            // Both the hex text and its 64-bit integer form are searched, so a
                            // package matches whichever form its XML uses. BitConverter reads the
                            // first eight bytes in the machine's byte order.
                            string integer = BitConverter.ToUInt64(hex.StringToByteArray(), 0).ToString();
                            List<string> packages = ConfigIDCheckerPkg(fileName, new[] {hex, integer});
                            duplicated += $"HEX: {hex}, INT: {integer} in packages: {string.Join(", ", packages.ToArray())}{Environment.NewLine}";
                            // Records the offending packages in the shared
                            // ConfigIDCheckerDuplicated collection as well as in the log.
                            ConcurrentHelper.AddRange(ConfigIDCheckerDuplicated, packages);
                        }
                        Logging.Write($"File {fileName} contains more occurences of same ID. Here is list of all duplicated IDs: {duplicated}", false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one line per ID in the form "id in packages: a, b" and records those packages in
        /// ConfigIDCheckerDuplicated.
        /// </summary>
        private string ConfigIDCheckerHelper(string fileName, List<string> dupl)
        {
            string duplicated = "";
            foreach (string id in dupl)
            {
                List<string> packages = ConfigIDCheckerPkg(fileName, new[] { id });
                duplicated += $"{id} in packages: {string.Join(", ", packages.ToArray())}{Environment.NewLine}";
                ConcurrentHelper.AddRange(ConfigIDCheckerDuplicated, packages);
            }

            return duplicated;
        }

        /// <summary>
        /// Searches only included packages that list fileName as required. For each package it
        /// checks Replace element values, then Replace attributes, then Templates element values,
        /// then Templates attributes, and stops at the first hit. An element's Value is all its
        /// text, so a value matches only when the whole text equals an ID.
        /// </summary>
        private List<string> ConfigIDCheckerPkg(string fileName, string[] ids)
        {
            List<string> duplPackages = new List<string>();
            foreach (Package currPkg in Packages.Where(a => a.RequiredFile != null && a.RequiredFile.Contains(fileName) && a.Include))
            {
                // found is null when Replace is null, and null == false is false, so the later
                // checks are skipped for that package, Templates included.
                bool? found = currPkg.Replace?.Descendants().Where(d => ids.Contains(d.Value)).Any();
                if (found == false)
                    found = currPkg.Replace?.Descendants().Attributes().Where(d => ids.Contains(d.Value)).Any();
                if (found == false)
                    found = currPkg.Templates?.Descendants().Where(d => ids.Contains(d.Value)).Any();
                if (found == false)
                    found = currPkg.Templates?.Descendants().Attributes().Where(d => ids.Contains(d.Value)).Any();

                if (found == true)
                {
                    // Keeps each package file name once, even if two packages share a name.
                    if (duplPackages.Contains(currPkg.Filename) == false)
                        duplPackages.Add(currPkg.Filename);
                }
            }

            return duplPackages;
        }

        /// <summary>
        /// Uses the same filter as the replace loop, so a true result means
        /// ReplacePackage_ProccessOnFile has at least one package to apply.
        /// </summary>
        public bool ReplacePackage_HasReplaces(string fileName)
        {
            return Packages.Where(a => a.RequiredFile != null && a.RequiredFile.Contains(fileName) && a.Include).Any();
        }

        /******************** STEP 2 - REPLACE FILES ********************/
        public byte[] ReplacePackage_ProccessOnFile(string fileName, byte[] requiredFile)
        {
            // The flags are set from name suffixes and can overlap. "spbarkmanager.xml" sets both
            // isSPBarkManager and isXML, so the order of the branches below decides which handler
            // runs.
            bool isOasis = false;
            bool isDepLoad = false;
            bool isRcache = false;
            bool isSoundInfo = false;
            bool isCombinedMoveFile = false;
            bool isMaterialFile = false;
            bool isSPBarkManager = false;
            bool isXML = false;

            if (fileName.EndsWith(".oasis.bin")) { isOasis = true; }
            if (fileName.EndsWith("oasisstrings_compressed.bin")) { isOasis = true; }
            if (fileName.EndsWith("_depload.dat")) { isDepLoad = true; }
            if (fileName.EndsWith(".rcache")) { isRcache = true; }
            if (fileName.EndsWith("soundinfo.bin")) { isSoundInfo = true; }
            if (fileName.EndsWith("combinedmovefile.bin")) { isCombinedMoveFile = true; }
            if (fileName.EndsWith(".material.bin")) { isMaterialFile = true; }
            if (fileName.EndsWith("spbarkmanager.xml")) { isSPBarkManager = true; }
            if (fileName.EndsWith(".xml")) { isXML = true; }

            // Occurs only in .material.bin, as is no longer BOF
            byte[]? nameHash = null;

            if (isMaterialFile)
            {
                // Bytes before the first occurrence of the four-byte marker are kept as a header,
                // and the rest is parsed as a binary object file. With the marker at index 12,
                // bytes 0–11 are set aside and parsing starts at 12.
                int nameHashStartIndex = Helpers.BytesIndexOf(requiredFile, new byte[]{0x6e, 0x62, 0x43, 0x46});
                nameHash = requiredFile.Take(nameHashStartIndex).ToArray();
                requiredFile = requiredFile.Skip(nameHashStartIndex).Take(requiredFile.Length).ToArray();
            }

            Stream vanilla = new MemoryStream(requiredFile);
            Stream vanillaConverted = new MemoryStream();
            BinaryObjectFile vanillaBof = new BinaryObjectFile();
            MoveBinDataChunkItem? vanillaCombined = null;
            List<DependencyLoaderItem>? vanillaDepload = null;

            // ReadValueU8 consumes a byte, so the stream is rewound before any parser reads it. A
            // zero first byte in an .ndb sends the file down the RML path.
            bool isRMLNDB = vanilla.ReadValueU8() == 0 && fileName.EndsWith(".ndb"); // when is no longer RML file
            vanilla.Seek(0, SeekOrigin.Begin);
            // Oasis, sound info, XML and RML formats fill vanillaConverted with XML. Depload
            // yields a list, a combined move file yields a chunk item plus a binary object file,
            // and everything else is deserialized into vanillaBof.
            if (isOasis)
            {
                OasisNew.OasisDeserialize(vanilla, vanillaConverted, CurrentGame);
            }
            else if (isDepLoad)
            {
                Depload vanillaDeload = new Depload();
                vanillaDepload = vanillaDeload.ConvertDat(vanilla);
            }
            else if (isSoundInfo)
            {
                SoundInfo.ConvertBin(vanilla, vanillaConverted);
            }
            else if (isCombinedMoveFile)
            {
                CCombinedMoveFile vanillaCombinedMove = new CCombinedMoveFile();
                vanillaCombinedMove.ConvertBin(vanilla, CurrentGame, out vanillaCombined, out vanillaBof);
            }
            else if (isSPBarkManager || isXML)
            {
                vanilla.CopyTo(vanillaConverted);
            }
            else if (isRMLNDB)
            {
                XmlResourceFile vanillaXrf = new XmlResourceFile();
                vanillaXrf.FromRML(vanilla, vanillaConverted);
            }
            else
            {
                vanillaBof.Deserialize(vanilla);
                // A .rcache is an object file whose replace blocks work on its exported XML; it
                // is imported back below.
                if (isRcache) { Gibbed.Dunia2.ConvertBinaryObject.Exporting.Export(vanillaConverted, vanillaBof); }
            }
            // The input stream can be closed here because every branch has already copied or
            // parsed it. The variable is reused below for the XML to serialize.
            vanilla.Close();

            if (vanillaConverted.Length > 0)
            {
                vanillaConverted.Seek(0, SeekOrigin.Begin);
            }

            XDocument? vanillaXML = null;
            // vanillaXML stays null for plain binary object, depload and combined move files;
            // their handlers do not touch it.
            if (vanillaConverted.Length > 0)
            {
                vanillaXML = XDocument.Load(vanillaConverted);
            }

            List<BinaryObject> ToClearObjects;
            List<XElement> ToClearXElement;

            // Within each package, a replace block applies only if its own RequiredFile, turned
            // lowercase and with backslashes, contains fileName. fileName must therefore already
            // be in that form.
            foreach (Package package in Packages.Where(a => a.RequiredFile != null && a.RequiredFile.Contains(fileName) && a.Include))
            {
                Logging.Write($"ReplacePackage - Starting replace {package.Filename} in {fileName}...", false);

                // The clear lists are rebuilt for each package and drained after each replace
                // block.
                ToClearObjects = new List<BinaryObject>();
                ToClearXElement = new List<XElement>();

                foreach (XElement replace in package.Replace)
                {
                    if (replace.Attribute("RequiredFile")!.Value.Replace("/", "\\").ToLowerInvariant().Contains(fileName) == false)
                    {
                        continue;
                    }

                    // The option map is rebuilt for each replace block. An out-of-range selection
                    // is reset to 0 in the package itself, so OptionSelected 5 with three values
                    // becomes 0. A repeated OptionID would make Add throw.
                    Dictionary<string, string> option = new Dictionary<string, string>();
                    if (!(package.Options is null))
                    {
                        foreach (PackageOption item in package.Options)
                        {
                            if (item.OptionSelected >= item.OptionValues.Count || item.OptionSelected < 0)
                            {
                                item.OptionSelected = 0;
                            }

                            option.Add(item.OptionID, item.OptionValues[item.OptionSelected]);
                        }

                        // The first attribute whose name starts with "Option" is a condition:
                        // OptionSpeed="2" calls OptionConditions("Speed", "2"), and false skips
                        // the block. Conditions are checked only when the package has options.
                        XAttribute? optionApply = replace.Attributes().Where(item => item.Name.LocalName.StartsWith("Option")).FirstOrDefault();
                        if (optionApply != null)
                        {
                            string optionApplyName = optionApply.Name.ToString().Replace("Option", "");
                            if (package.OptionConditions(optionApplyName, optionApply.Value) == false)
                            {
                                continue;
                            }
                        }
                    }

                    // Depload blocks that have CBinaryResourceContainer children use the newer
                    // handler; all other depload blocks use the old one.
                    if (isOasis)
                    {
                        ReplacePackage_ReplaceOasisStrings(replace, vanillaXML!.Root);
                    }
                    else if (isDepLoad && replace.Elements("CBinaryResourceContainer").Count() > 0)
                    {
                        ReplacePackage_ReplaceDepload(replace, vanillaDepload!);
                    }
                    else if (isDepLoad)
                    {
                        ReplacePackage_ReplaceDeploadOld(replace, vanillaDepload!);
                    }
                    else if (isRcache)
                    {
                        ReplacePackage_ReplaceRcache(replace, vanillaXML!.Root);
                    }
                    else if (isSoundInfo)
                    {
                        ReplacePackage_ReplaceSoundInfo(replace, ToClearXElement, vanillaXML!.Root);
                    }
                    else if (isSPBarkManager)
                    {
                        ReplacePackage_ReplaceSpBarkManager(replace, vanillaXML!.Root);
                    }
                    else if (isRMLNDB)
                    {
                        // RML .ndb data and plain XML files go through the same handler with the
                        // same arguments.
                        ReplacePackage_ReplaceRML(replace, package.Templates, ToClearXElement, vanillaXML!.Root, option, true);
                    }
                    else if (isXML)
                    {
                        ReplacePackage_ReplaceRML(replace, package.Templates, ToClearXElement, vanillaXML!.Root, option, true);
                    }
                    else if (isCombinedMoveFile)
                    {
                        // A combined move block may carry PerMoveResourceInfos for the chunk item,
                        // FCBData for the binary object part, or both.
                        XElement? PerMoveResourceInfos = replace.Element("PerMoveResourceInfos");
                        if (PerMoveResourceInfos != null)
                        {
                            ReplacePackage_ReplaceCombined(PerMoveResourceInfos, vanillaCombined!);
                        }

                        XElement? fcbData = replace.Element("FCBData");
                        if (fcbData != null)
                        {
                            ReplacePackage_ReplaceObjectFields(fcbData, ToClearObjects, package.Templates, vanillaBof.Root, option, true);
                        }
                    }
                    else
                    {
                        ReplacePackage_ReplaceObjectFields(replace, ToClearObjects, package.Templates, vanillaBof.Root, option, true);
                    }

                    // if variable is empty, let's check if we should wipe something
                    ReplacePackage_ProcessNodesToClear(ToClearObjects, ToClearXElement);
                }

                // Cancellation is checked after each package, and an empty array is returned
                // instead of a partial file.
                if (MainClass.cancelPacking)
                {
                    return Array.Empty<byte>();
                }
            }

            ToClearObjects = null!;
            ToClearXElement = null!;

            // The duplicate check runs on the edited data, before it is written back. The Oasis
            // and RML branches read vanillaXML, while the binary branch reads vanillaBof.
            ConfigIDChecker(fileName, vanillaXML!, vanillaBof, isOasis, isRMLNDB);

            if (vanillaConverted.Length > 0)
            {
                // An .rcache's edited XML is imported back into vanillaBof.Root, so the binary
                // object branch below serializes the edited version.
                if (isRcache) { vanillaBof.Root = new Gibbed.Dunia2.ConvertBinaryObject.Importing().Import(System.Xml.XPath.Extensions.CreateNavigator(vanillaXML)); }
                // When there is no converted XML, vanilla is still the stream closed earlier.
                // Closing it again at the end has no effect on a MemoryStream.
                vanilla = new MemoryStream();
                vanillaXML.Save(vanilla);
                vanillaXML = null!;
                vanilla.Seek(0, SeekOrigin.Begin);
            }

            byte[] ret;
            // Each format is turned back into bytes by the counterpart of the converter used on
            // input, reading either the saved XML or the edited model.
            if (isOasis)
            {
                MemoryStream finalFile = new MemoryStream();
                OasisNew.OasisSerialize(vanilla, finalFile, CurrentGame);
                ret = finalFile.ToArray();
            }
            else if (isDepLoad)
            {
                MemoryStream finalFile = new MemoryStream();
                Depload vanillaDeload = new Depload();
                vanillaDeload.ConvertXml(finalFile, vanillaDepload!);
                ret = finalFile.ToArray();
            }
            else if (isSoundInfo)
            {
                MemoryStream finalFile = new MemoryStream();
                SoundInfo.ConvertXml(vanilla, finalFile);
                ret = finalFile.ToArray();
            }
            else if (isCombinedMoveFile)
            {
                MemoryStream finalFile = new MemoryStream();
                CCombinedMoveFile vanillaCombinedMove = new CCombinedMoveFile();
                vanillaCombinedMove.ConvertXml(finalFile, vanillaCombined!, vanillaBof, CurrentGame);
                ret = finalFile.ToArray();
            }

            else if (isSPBarkManager || isXML)
            {
                MemoryStream finalFile = new MemoryStream();
                vanilla.CopyTo(finalFile);
                ret = finalFile.ToArray();
            }
            else if (isRMLNDB)
            {
                MemoryStream finalFile = new MemoryStream();
                XmlResourceFile vanillaXrf = new XmlResourceFile();
                vanillaXrf.FromXML(vanilla, finalFile);
                ret = finalFile.ToArray();
            }
            else
            {
                MemoryStream finalFile = new MemoryStream();
                vanillaBof.Serialize(finalFile);
                ret = finalFile.ToArray();

                // Puts the header bytes set aside earlier back in front, so a 12-byte header and a
                // 500-byte object file give 512 bytes.
                if (isMaterialFile)
                {
                    List<byte> retNew = new List<byte>();
                    retNew.AddRange(nameHash);
                    retNew.AddRange(ret);
                    ret = retNew.ToArray();
                }
            }

            vanilla.Close();
            Logging.Write($"ReplacePackage - {fileName} finished.", false);

            return ret;
        }
    }
}
