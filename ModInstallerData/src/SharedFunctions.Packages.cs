/*
 * Loads mod package archives into the shared Packages list, then checks which of the selected
 * packages can be installed together. LoadAndParsePackage opens one zip and turns each info.xml,
 * info_replace.xml or info_binary.xml manifest in it into a Package with the caller's running id.
 * It reports failures through the errorPackages and differentGame strings that the caller passes
 * by ref. VerifySelectedPackages runs after loading and reads the fields the loader filled. It
 * sets each State to 0 (not included), 1 (included) or 2 (error), and it clears EnablePack on a
 * file conflict, missing required file, unmet dependency, OnlyOne clash or same-named root-level
 * replace or binary manifest.
 */
using Gibbed.Dunia2.FileFormats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Xml;
using System.Windows.Controls;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        /// <summary>
        /// Each matching manifest entry yields its own Package, so one archive can add several
        /// packages that share the same Filename. id grows by one only when a package is actually
        /// added, so skipped manifests (old format under Far Cry 3, or a game list without
        /// FCShortCode) use no id. Any exception ends the whole archive and appends its name to
        /// errorPackages. Packages already added from earlier entries of that archive stay in
        /// Packages.
        /// </summary>
        public void LoadAndParsePackage(FileInfo file, ref int id, ref string errorPackages, string directory, ref string differentGame)
        {

            Logging.Write("Loading package " + file.Name + "...");
            try
            {
                using ZipArchive zipArchive = ZipFile.OpenRead(file.FullName);
                // Entries are matched on Name, the last path segment, lowercased, so a manifest in
                // any subfolder counts: "Mods/Sub/Info.XML" is read as info.xml.
                foreach (ZipArchiveEntry zipArchiveEntry in zipArchive.Entries)
                {
                    string entryName = zipArchiveEntry.Name.ToLowerInvariant();
                    if (entryName == "info.xml" || entryName == "info_replace.xml" || entryName == "info_binary.xml")
                    {
                        XDocument xdocument = XDocument.Load(zipArchiveEntry.Open());
                        // The declaration check only gates new-format manifests; the test below
                        // accepts old-format ones whatever it returns.
                        bool isAppropriateXML = CheckXMLDeclaration(xdocument, file.Name);

                        XElement xmlElement = null;
                        string packageType = "";
                        bool isOldFormat = false;
                        // Each manifest type has a new root name and an old one. A document with
                        // neither root is treated as old format with a null xmlElement: under Far
                        // Cry 3 it is skipped, otherwise reading its first field throws and the
                        // archive ends up in errorPackages.
                        switch (entryName)
                        {
                            case "info.xml":
                                xmlElement = xdocument.Element("PackageInfo");
                                if (xmlElement == null)
                                {
                                    xmlElement = xdocument.Element("Info");
                                    isOldFormat = true;
                                }
                                packageType = "info";
                                break;
                            case "info_replace.xml":
                                xmlElement = xdocument.Element("PackageInfoReplace");
                                if (xmlElement == null)
                                {
                                    xmlElement = xdocument.Element("InfoReplace");
                                    isOldFormat = true;
                                }
                                packageType = "info_replace";
                                break;
                            case "info_binary.xml":
                                xmlElement = xdocument.Element("PackageInfoBinary");
                                if (xmlElement == null)
                                {
                                    xmlElement = xdocument.Element("InfoBinary");
                                    isOldFormat = true;
                                }
                                packageType = "info_binary";
                                break;
                            default:
                                break;
                        }

                        // continue skips only this manifest; the archive's other entries are still
                        // read.
                        if (isOldFormat && CurrentGame.Equals(GameType.FarCry3))
                        {
                            Logging.Write("Package " + file.Name + " uses old format which is not compatible with FC3 Mod Installer. Use new package format.");
                            continue;
                        }
                        if (isOldFormat)
                        {
                            Logging.Write("Package " + file.Name + " uses old definitions.");
                        }

                        if (isOldFormat || isAppropriateXML)
                        {
                            // Category defaults to "0" and is forced to "99999" whenever
                            // OwnCategory is present. IsBasePackage depends only on whether
                            // directory ends with "BasePackages". Optional text elements are read
                            // with ?., so a missing one leaves null, and Plus18 is then false.
                            Package package = new Package();
                            package.ID = id;
                            package.Filename = file.Name;
                            package.HeaderPicture1 = xmlElement.Element("HeaderPicture1")?.Value;
                            package.HeaderPicture2 = xmlElement.Element("HeaderPicture2")?.Value;
                            package.Header1 = xmlElement.Element("Header1")?.Value;
                            package.Header2 = xmlElement.Element("Header2")?.Value;
                            package.Category = xmlElement.Element("Category")?.Value ?? "0"; //CategoryID

                            package.OwnCategory = xmlElement.Element("OwnCategory")?.Value;
                            package.DependsOnPackage = xmlElement.Element("DependsOnPackage")?.Value;
                            package.OnlyInGameVersion = xmlElement.Element("OnlyInGameVersion")?.Value;
                            package.Category = package.OwnCategory != null ? "99999" : package.Category;

                            package.Plus18 = xmlElement.Element("Plus18")?.Value.ToLowerInvariant() == "true";
                            package.Internal_ModifiedFilesDir = directory;
                            package.IsBasePackage = directory.EndsWith("BasePackages");
                            package.OnlyOne = new List<string>();

                            // The OnlyOnes wrapper wins: when it exists, bare OnlyOne children of
                            // the root are ignored. Without the wrapper, bare OnlyOne children are
                            // the old form, and they are accepted only in old-format manifests.
                            var onlyOneElements = xmlElement.Element("OnlyOnes")?.Elements("OnlyOne");
                            if (onlyOneElements != null)
                            {
                                foreach (XElement onlyOneElement in onlyOneElements)
                                {
                                    package.OnlyOne.Add(onlyOneElement.Value);
                                }
                            }
                            else
                            {
                                // Elements returns an empty sequence rather than null, so Any() is
                                // what decides whether old definitions exist.
                                var oldOnlyOneElements = xmlElement.Elements("OnlyOne");
                                if (oldOnlyOneElements != null && oldOnlyOneElements.Any())
                                {
                                    if (!isOldFormat)
                                    {
                                        throw new Exception("New type of package contains old definition of OnlyOne.");
                                    }
                                    foreach (XElement onlyOneElement in oldOnlyOneElements)
                                    {
                                        package.OnlyOne.Add(onlyOneElement.Value);
                                    }
                                }
                            }

                            //name parsing
                            package.Name = noName;
                            package.Description = "";
                            // A Name element is used only by new-format manifests. Old-format ones
                            // with a Name element keep noName, since the Description fallback
                            // below runs only when Name is absent. Without Name, the first
                            // Description line becomes the name; without both, the package stays
                            // noName. noName later skips the game check and makes the package
                            // follow a named package of its archive in VerifySelectedPackages.
                            var nameElement = xmlElement.Element("Name");
                            if (nameElement != null)
                            {
                                if (isOldFormat == false)//isOldFormat : old format doesnt contain any Name element
                                {
                                    package.Name = nameElement.Value;
                                }
                            }
                            var descriptionElement = xmlElement.Element("Description");
                            if (descriptionElement != null)
                            {
                                // CRLF, CR and LF all split lines. A single-line Description with
                                // no Name element, such as "Title", gives Name "Title" and
                                // Description "", because the only line is blanked and no newline
                                // is left to remove.
                                var descriptionLines = descriptionElement.Value.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                                if (nameElement == null)
                                {
                                    package.Name = descriptionLines[0];
                                    descriptionLines[0] = "";
                                }
                                for (int i = 0; i < descriptionLines.Length; i++)
                                {
                                    descriptionLines[i] = descriptionLines[i].Trim();
                                }
                                // Each line is trimmed and rejoined with "\n". Without a Name
                                // element the first "\n", left by the blanked name line, is
                                // removed: "Title\r\n  Line A\nLine B" gives Name "Title" and
                                // Description "Line A\nLine B".
                                var description = string.Join("\n", descriptionLines);
                                // The Replace call with count 1 removes only the first "\n", the
                                // separator after the blanked name line.
                                var newlineRegex = new Regex(Regex.Escape("\n"));
                                package.Description = nameElement == null ? newlineRegex.Replace(description, "", 1) : description;
                            }
                            //name parsing end

                            if (package.Name != noName)
                            {
                                //game check
                                IEnumerable<XElement> gameElements;
                                // Nameless packages skip this block, so their Games stays null and
                                // they are never rejected for the game. Old-format manifests may
                                // omit Games. A new-format manifest without a Games element throws
                                // here, and the archive goes to errorPackages.
                                if (isOldFormat)
                                {
                                    gameElements = xmlElement.Element("Games")?.Elements("Game");
                                }
                                else
                                {
                                    gameElements = xmlElement.Element("Games").Elements("Game");
                                }
                                package.Games = new List<string>();
                                if (gameElements != null)
                                {
                                    foreach (XElement gameElement in gameElements)
                                    {
                                        package.Games.Add(gameElement.Value);
                                    }
                                    // An empty Games list means any game. Otherwise FCShortCode
                                    // must be listed. If it is not, the name is appended to the
                                    // comma-separated differentGame, and continue drops this
                                    // manifest before it is added or given an id.
                                    if (package.Games.Count > 0 && !package.Games.Contains(FCShortCode))
                                    {
                                        differentGame = differentGame + (differentGame == "" ? "" : ", ") + package.Name;
                                        continue;
                                    }
                                }
                                //game check end
                            }

                            package.DefaultInclude = xmlElement.Element("DefaultInclude")?.Value.ToLowerInvariant() == "true";

                            //vysledek DefaultInclude/Include
                            if (IncludeFile.Count > 0 && IncludeFile.ContainsKey(file.Name))
                            {
                                package.Include = IncludeFile[file.Name];
                            }
                            else
                            {
                                package.Include = xmlElement.Element("DefaultInclude")?.Value.ToLowerInvariant() == "true";
                            }

                            //dependencies
                            var dependencyElements = xmlElement.Element("Dependencies")?.Elements("Dependency");
                            // In the new form, each Dependency has Name and Action attributes and
                            // Package children. Only the first attribute whose name starts with
                            // "Option" is used, and its suffix becomes OptionID: Option2="x" gives
                            // OptionID "2" and OptionVal "x". Such a dependency sets
                            // DependencyHasOption, and VerifySelectedPackages filters it through
                            // IsAllowedByOption.
                            if (dependencyElements != null && dependencyElements.Any())
                            {
                                package.Dependencies = new List<PackageDependency>();

                                foreach (XElement dependencyElement in dependencyElements)
                                {
                                    PackageDependency dependency = new PackageDependency();

                                    dependency.Name = dependencyElement.Attribute("Name")?.Value;
                                    var optionAttribute = dependencyElement.Attributes().Where(a => a.Name.ToString().StartsWith("Option")).FirstOrDefault();
                                    if (optionAttribute != null)
                                    {
                                        dependency.OptionID = optionAttribute.Name.ToString().Replace("Option", "");
                                        dependency.OptionVal = optionAttribute.Value;

                                        package.DependencyHasOption = true;
                                    }
                                    // Action is required, and a missing attribute throws. The
                                    // comparisons are exact, so a value other than the four
                                    // listed, or in different letter case, leaves Action as
                                    // PackageDependency was constructed.
                                    string dependencyType = dependencyElement.Attribute("Action").Value;
                                    if (dependencyType == "nothing")
                                    {
                                        dependency.Action = PackageDependency.DepAction.Nothing;
                                    }
                                    if (dependencyType == "and")
                                    {
                                        dependency.Action = PackageDependency.DepAction.AND;
                                    }
                                    if (dependencyType == "or")
                                    {
                                        dependency.Action = PackageDependency.DepAction.OR;
                                    }
                                    if (dependencyType == "optional")
                                    {
                                        dependency.Action = PackageDependency.DepAction.Optional;
                                    }


                                    dependency.Packages = new List<string>();
                                    // Package values are not bare file names.
                                    // VerifySelectedPackages compares them with strings such as
                                    // "name.zip/Included//", so each value must carry a state part
                                    // to ever match.
                                    foreach (XElement packageElement in dependencyElement.Elements("Package"))
                                    {
                                        dependency.Packages.Add(packageElement.Value);
                                    }

                                    package.Dependencies.Add(dependency);
                                }
                            }
                            else
                            {
                                // In the old form, Dependencies holds a comma-separated list in
                                // its text, split without trimming. Each entry becomes a Nothing
                                // dependency with no Packages assigned here.
                                // VerifySelectedPackages treats a Nothing dependency as satisfied
                                // whatever its packages are.
                                var oldDependencyPackages = xmlElement.Element("Dependencies")?.Value;
                                if (oldDependencyPackages != null)
                                {
                                    if (isOldFormat == false)
                                    {
                                        throw new Exception("New type of package contains old definition of Dependencies.");
                                    }
                                    Logging.Write("Package " + file.Name + " uses old definition of Dependencies.");
                                    package.Dependencies = new List<PackageDependency>();

                                    foreach (string dependencyPackage in oldDependencyPackages.Split(','))
                                    {
                                        PackageDependency dependency = new PackageDependency();
                                        dependency.Name = dependencyPackage;
                                        dependency.Action = PackageDependency.DepAction.Nothing;

                                        package.Dependencies.Add(dependency);
                                    }
                                }
                            }
                            //dependencies end

                            var optionElements = xmlElement.Element("Options")?.Elements("Option");
                            // OptionInternalID is the option's position in package.Options. Each
                            // Option needs its ID and name attributes, and each option child needs
                            // name and value; a missing one throws. OptionNames and OptionValues
                            // are filled in the same child order, so index k in each describes the
                            // same choice.
                            if (optionElements != null && optionElements.Any())
                            {
                                package.OptionExist = true;
                                package.Options = new List<PackageOption>();

                                foreach (XElement optionElement in optionElements)
                                {
                                    PackageOption option = new PackageOption();
                                    option.OptionInternalID = package.Options.Count;
                                    option.OptionID = optionElement.Attribute("ID").Value;
                                    option.OptionName = optionElement.Attribute("name").Value;
                                    option.OptionNames.AddRange(optionElement.Elements("option").Select(e => e.Attribute("name").Value).ToArray());
                                    option.OptionValues.AddRange(optionElement.Elements("option").Select(e => e.Attribute("value").Value).ToArray());
                                    // A saved choice is looked up by archive name, then by
                                    // OptionID; without one, OptionSelected is 0. All manifests of
                                    // one archive share the same saved choices.
                                    if (IncludeFileOption.Count > 0 && IncludeFileOption.ContainsKey(file.Name) && IncludeFileOption[file.Name].ContainsKey(option.OptionID))
                                    {
                                        option.OptionSelected = IncludeFileOption[file.Name][option.OptionID];
                                    }
                                    else
                                    {
                                        option.OptionSelected = 0;
                                    }
                                    // Under Far Cry 4 only the display names are uppercased; the
                                    // values that file Options are compared with stay as written.
                                    if (CurrentGame == GameType.FarCry4)
                                    {
                                        for (int i = 0; i < option.OptionNames.Count; i++)
                                        {
                                            option.OptionNames[i] = option.OptionNames[i].ToUpper();
                                        }
                                    }
                                    package.Options.Add(option);
                                }
                            }
                            else
                            {
                                // In the old form, a single Option element holds option children.
                                // It becomes one option with OptionID "0", the same ID a file
                                // Option without an ID attribute gets, so old-style file options
                                // match it.
                                var oldOptionElements = xmlElement.Element("Option")?.Elements("option");
                                if (oldOptionElements != null && oldOptionElements.Any())
                                {
                                    if (isOldFormat == false)
                                    {
                                        throw new Exception("New type of package contains old definition of Option.");
                                    }
                                    Logging.Write("Package " + file.Name + " uses old definition of Option.");
                                    package.OptionExist = true;
                                    package.Options = new List<PackageOption>();
                                    PackageOption option = new PackageOption();
                                    option.OptionInternalID = package.Options.Count;
                                    option.OptionID = "0";
                                    option.OptionName = xmlElement.Element("Option").Attribute("name").Value;
                                    option.OptionNames.AddRange(xmlElement.Element("Option").Elements("option").Select(e => e.Attribute("name").Value).ToArray());
                                    option.OptionValues.AddRange(xmlElement.Element("Option").Elements("option").Select(e => e.Attribute("value").Value).ToArray());
                                    if (IncludeFileOption.Count > 0 && IncludeFileOption.ContainsKey(file.Name) && IncludeFileOption[file.Name].ContainsKey(option.OptionID))
                                    {
                                        option.OptionSelected = IncludeFileOption[file.Name][option.OptionID];
                                    }
                                    else
                                    {
                                        option.OptionSelected = 0;
                                    }
                                    if (CurrentGame == GameType.FarCry4)
                                    {
                                        for (int i = 0; i < option.OptionNames.Count; i++)
                                        {
                                            option.OptionNames[i] = option.OptionNames[i].ToUpper();
                                        }
                                    }
                                    package.Options.Add(option);
                                }
                            }

                            // Files is set by this code only for info.xml manifests.
                            if (packageType == "info")
                            {
                                IEnumerable<XElement> pairElements = xmlElement.Element("Pairs")?.Elements();
                                package.Internal_PrepackedFiles = new List<string>();

                                // With a missing or empty Pairs element, AlternativePackageFiles
                                // builds the file list from the archive's entries instead of from
                                // the manifest.
                                if (pairElements == null || !pairElements.Any())
                                {
                                    Logging.Write("Loading alternative package files structure...");
                                    package.Files = AlternativePackageFiles(zipArchive.Entries, directory, package);
                                    Logging.Write("Alternative package files structure loaded.");
                                }
                                else
                                {
                                    Logging.Write("Loading package files...");
                                    package.Files = new List<PackageFile>();
                                    foreach (XElement pairElement in pairElements)
                                    {
                                        PackageFile packageFile = new PackageFile();

                                        // Prepacked, PrepackedHD and Overwrite compare with "true"
                                        // case-insensitively, while UseHD and UseHDAndPatch below
                                        // need exactly "true".
                                        packageFile.Prepacked = pairElement.Element("Prepacked")?.Value.ToLowerInvariant() == "true";
                                        packageFile.PrepackedHD = pairElement.Element("PrepackedHD")?.Value.ToLowerInvariant() == "true";
                                        // Source is required; a missing element throws and fails
                                        // the whole archive.
                                        packageFile.Source = pairElement.Element("Source").Value.Replace("/", "\\").ToLowerInvariant();
                                        packageFile.Internal_AlternativePackageFile = false;
                                        packageFile.Internal_ModifiedFilesDir = directory;
                                        packageFile.Internal_PackageFileName = package.Filename;
                                        if (packageFile.Prepacked || packageFile.PrepackedHD)
                                        {
                                            // A prepacked pair takes no Target from the manifest.
                                            // It gets the manifest entry's path plus
                                            // Helpers.RandomString(), hashed with CRC64. The paths
                                            // that LoadPrepackedFiles returns go into
                                            // Internal_PrepackedFiles, and VerifySelectedPackages
                                            // adds those to includedTargets and checks them for
                                            // conflicts.
                                            packageFile.Target = zipArchiveEntry.FullName.ToLowerInvariant() + Helpers.RandomString();
                                            packageFile.TargetHash = CRC64.Hash(packageFile.Target);
                                            package.Internal_PrepackedFiles.AddRange(LoadPrepackedFiles(packageFile));
                                        }
                                        else
                                        {
                                            // A missing FromDatFile becomes "" rather than null.
                                            packageFile.FromDatFile = pairElement.Element("FromDatFile")?.Value.Replace("/", "\\").ToLowerInvariant();
                                            packageFile.FromDatFile = packageFile.FromDatFile ?? "";
                                            // Target is required. It is normalised to backslashes
                                            // and lowercase, the same form RequiredFile paths get,
                                            // because VerifySelectedPackages matches the two
                                            // exactly.
                                            packageFile.Target = pairElement.Element("Target").Value.Replace("/", "\\").ToLowerInvariant();
                                            packageFile.UseHD = pairElement.Element("UseHD")?.Value == "true";
                                            packageFile.UseHDAndPatch = pairElement.Element("UseHDAndPatch")?.Value == "true";
                                            packageFile.Overwrite = pairElement.Element("Overwrite")?.Value.ToLowerInvariant() == "true";

                                            // A pair with an Option element belongs to one option
                                            // choice, and VerifySelectedPackages counts it only
                                            // when OptionVal equals the selected value of
                                            // OptionID. Without an ID attribute, OptionID is "0",
                                            // which matches the option created from the old single
                                            // Option form.
                                            packageFile.OptionVal = pairElement.Element("Option")?.Value;
                                            if (packageFile.OptionVal != null)
                                            {
                                                package.OptionForFileExist = true;
                                                var optionIdAttribute = pairElement.Element("Option")?.Attribute("ID");
                                                if (optionIdAttribute != null)
                                                {
                                                    packageFile.OptionID = optionIdAttribute.Value;
                                                }
                                                else
                                                {
                                                    packageFile.OptionID = "0";
                                                }
                                            }
                                            // Ordinary pairs are hashed with
                                            // Helpers.FileNameToHash, prepacked ones with
                                            // CRC64.Hash above.
                                            packageFile.TargetHash = Helpers.FileNameToHash(packageFile.Target);
                                        }
                                        package.Files.Add(packageFile);
                                    }
                                    Logging.Write("Package files loaded.");
                                }

                            }
                            // ToplevelReplaceXml is true when the manifest sits at the archive
                            // root, where FullName equals Name. Replaces and each Replace's
                            // RequiredFile attribute are required. The Replace elements are kept
                            // as XElements together with the optional Templates.
                            if (packageType == "info_replace")
                            {
                                package.IsReplacePackage = true;
                                package.ToplevelReplaceXml = zipArchiveEntry.FullName == zipArchiveEntry.Name;
                                package.Templates = xmlElement.Element("Templates")?.Elements();
                                package.RequiredFile = new List<string>();
                                package.Replace = new List<XElement>();
                                foreach (XElement replaceElement in xmlElement.Element("Replaces").Elements("Replace"))
                                {
                                    // For example, " Data/A.xml,\tb/C.xml" gives "data\a.xml" and
                                    // "b\c.xml", the same form as file Targets in includedTargets. Spaces
                                    // inside a path are removed too.
                                    foreach (string requiredFile in replaceElement.Attribute("RequiredFile").Value.Split(','))
                                    {
                                        string requiredPath = requiredFile.Replace(" ", "");
                                        requiredPath = requiredPath.Replace("/", "\\");
                                        requiredPath = requiredPath.Replace("\t", "");
                                        package.RequiredFile.Add(requiredPath.ToLowerInvariant());
                                    }
                                    package.Replace.Add(replaceElement);
                                }
                            }
                            // The text of File becomes BinaryReplaceFile, and each
                            // FindBytes/ReplaceBytes pair is converted with
                            // StringExtensions.StringToByteArray. BinaryReplaces and RHReplaces
                            // are created even when their wrapper elements are missing, and they
                            // then stay empty.
                            if (packageType == "info_binary")
                            {
                                package.IsBinaryPackage = true;
                                package.ToplevelBinaryXml = zipArchiveEntry.FullName == zipArchiveEntry.Name;
                                package.BinaryReplaceFile = xmlElement.Element("File").Value;
                                package.BinaryReplaces = new List<BinaryReplace>();
                                package.RHReplaces = new List<RHReplace>();
                                var binaryReplaceElements = xmlElement.Element("BinaryReplaces")?.Elements("BinaryReplace");

                                if (binaryReplaceElements != null)
                                {
                                    foreach (var binaryReplaceElement in binaryReplaceElements)
                                    {
                                        BinaryReplace binaryReplace = new BinaryReplace
                                        {
                                            Find = StringExtensions.StringToByteArray(binaryReplaceElement.Element("FindBytes").Value),
                                            Replace = StringExtensions.StringToByteArray(binaryReplaceElement.Element("ReplaceBytes").Value)
                                        };
                                        package.BinaryReplaces.Add(binaryReplace);
                                    }
                                }

                                // Each RHReplace needs Param and Resource children; a missing one
                                // throws, and the archive goes to errorPackages.
                                var rhReplaceElements = xmlElement.Element("RHReplaces")?.Elements("RHReplace");

                                if (rhReplaceElements != null)
                                {
                                    foreach (var rhReplaceElement in rhReplaceElements)
                                    {
                                        RHReplace rhReplace = new RHReplace
                                        {
                                            Param = rhReplaceElement.Element("Param").Value,
                                            ResourceFileName = rhReplaceElement.Element("Resource").Value

                                        };
                                        package.RHReplaces.Add(rhReplace);
                                    }
                                }


                            }
                            // Every accepted manifest of any type reaches this point, and id
                            // advances here and nowhere else.
                            Packages.Add(package);
                            id += 1;
                        }
                    }
                }
                zipArchive.Dispose();
            }
            catch (Exception ex)
            {
                // errorPackages collects failed archive names as "a.zip, b.zip", while the
                // exception text goes only to the log.
                errorPackages = errorPackages + (errorPackages == "" ? "" : ", ") + file.Name;
                Logging.Write("Package named " + file.Name + " has not been loaded." + devNote + ex.ToString());
            }
            // This is logged after a failure too.
            Logging.Write("Package loaded.");
        }

        /// <summary>
        /// The order of steps matters. First every State is reset from Include, and includedTargets
        /// and onlyOneEntries are collected. Then DependsOnPackage followers and nameless manifests
        /// take their leader's Include, then each package is checked, and last the root-level
        /// replace and binary manifests are compared. EnablePack starts true and is only ever set
        /// to false, so one failing check disables packing. ReplaceMissingFile marks a missing
        /// required file or an unmet dependency.
        /// </summary>
        public void VerifySelectedPackages()
        {
            Logging.Write("Verifying selected packages...");
            EnablePack = true;
            // includedTargets collects targets of included packages, with "$overwrite" appended for
            // overwriting files, plus their prepacked files. onlyOneEntries holds "filename$value" pairs
            // for OnlyOne.
            List<string> includedTargets = new List<string>();
            List<string> onlyOneEntries = new List<string>();
            for (int i = 0; i < Packages.Count; i++)
            {
                // Resetting State and ReplaceMissingFile first lets a package marked 2 in an
                // earlier run recover once its problem is gone.
                Packages[i].State = Packages[i].Include ? 1 : 0;
                Packages[i].ReplaceMissingFile = false;
                if (Packages[i].Include)
                {
                    List<PackageFile> files = Packages[i].Files;
                    if (files != null)
                    {
                        includedTargets.AddRange(Packages[i].Internal_PrepackedFiles);
                        for (int j = 0; j < files.Count; j++)
                        {
                            // A file tied to an option counts only when its OptionVal matches the
                            // currently selected value. Overwriting files are entered as target +
                            // "$overwrite", so "data\x.xml" and "data\x.xml$overwrite" are
                            // different entries and do not collide.
                            if (Packages[i].OptionForFileExist && files[j].OptionVal != null)
                            {
                                if (files[j].OptionVal == Packages[i].GetSelectedOptionValue(files[j].OptionID))
                                {
                                    if (files[j].Overwrite)
                                    {
                                        includedTargets.Add(files[j].Target + "$overwrite");
                                    }
                                    else
                                    {
                                        includedTargets.Add(files[j].Target);
                                    }
                                }
                            }
                            else
                            {
                                if (files[j].Overwrite)
                                {
                                    includedTargets.Add(files[j].Target + "$overwrite");
                                }
                                else
                                {
                                    includedTargets.Add(files[j].Target);
                                }
                            }
                        }
                    }
                    // OnlyOne values are collected only from packages included at this point,
                    // which is before the Include propagation below.
                    if (Packages[i].OnlyOne != null)
                    {
                        foreach (string onlyOneValue in Packages[i].OnlyOne)
                        {
                            onlyOneEntries.Add(Packages[i].Filename + "$" + onlyOneValue);
                        }
                    }
                }
            }
            // duplicates is computed once from includedTargets. The conflict header is built now,
            // and the checking pass appends the names of affected packages before everything is
            // logged as one message.
            var duplicates = EnumerableHelper.DuplicatesToList(includedTargets);
            string conflictText = "";
            if (duplicates.Count > 0)
            {
                string duplicateLines = string.Join(Environment.NewLine, duplicates.ToArray());
                conflictText = "There are some conflicts between files in selected packages:" + Environment.NewLine + duplicateLines + Environment.NewLine + "In packages:" + Environment.NewLine;
            }
            for (int i = 0; i < Packages.Count; i++)
            {
                if (!Packages[i].IsReplacePackage && !Packages[i].IsBinaryPackage)
                {
                    // This runs after includedTargets is built, so files of packages switched on here are not
                    // in includedTargets or duplicates. Their Include and State follow the package named by
                    // DependsOnPackage; the nameless manifests of an archive follow its named one.
                    foreach (Package package in Packages.Where(x => x.DependsOnPackage == Packages[i].Filename || (x.Name == noName && Packages[i].Name != noName && x.Filename == Packages[i].Filename)))
                    {
                        package.Include = Packages[i].Include;
                        package.State = Packages[i].Include ? 1 : 0;
                    }
                }
            }

            for (int i = 0; i < Packages.Count; i++)
            {

                if (Packages[i].Include && !Packages[i].IsReplacePackage && !Packages[i].IsBinaryPackage)
                {

                    if (Packages[i].OptionForFileExist)
                    {
                        // Only files whose option choice is selected are checked here, the same
                        // files that were entered in includedTargets.
                        if (Packages[i].Files.Any(x => x.OptionVal != null && x.OptionVal == Packages[i].GetSelectedOptionValue(x.OptionID) && (duplicates.Contains(x.Target) || (duplicates.Contains(x.Target + "$overwrite") && !x.Overwrite))))
                        {
                            Packages[i].State = 2;
                            EnablePack = false;
                            conflictText += Packages[i].Filename + Environment.NewLine;
                        }
                    }
                    else
                    {
                        // A file conflicts when its own target is in duplicates, or when it is a
                        // plain file and target + "$overwrite" is in duplicates. For example, if
                        // "t$overwrite" is in duplicates, a plain file with target "t" is marked,
                        // but overwriting files with target "t" are marked only if "t" itself is
                        // there too.
                        if (Packages[i].Files.Any(x => duplicates.Contains(x.Target) || (duplicates.Contains(x.Target + "$overwrite") && !x.Overwrite)))
                        {
                            Packages[i].State = 2;
                            EnablePack = false;
                            conflictText += Packages[i].Filename + Environment.NewLine;
                        }
                    }
                    // Prepacked files are checked separately, so a package can be appended to
                    // conflictText twice.
                    if (Packages[i].Internal_PrepackedFiles.Count > 0)
                    {
                        if (Packages[i].Internal_PrepackedFiles.Any(x => duplicates.Contains(x)))
                        {
                            Packages[i].State = 2;
                            EnablePack = false;
                            conflictText += Packages[i].Filename + Environment.NewLine;
                        }
                    }
                }
                if (!Packages[i].IsReplacePackage && !Packages[i].IsBinaryPackage)
                {
                    // Packages whose OnlyInGameVersion names this one must find all their
                    // RequiredFile paths in includedTargets. If any is missing, this package gets the error,
                    // not them.
                    foreach (Package dependentPackage in Packages.Where(x => x.OnlyInGameVersion == Packages[i].Filename))
                    {
                        if (Packages[i].Include)
                        {
                            foreach (string file in dependentPackage.RequiredFile)
                            {
                                if (!includedTargets.Contains(file))
                                {
                                    Packages[i].State = 2;
                                    EnablePack = false;
                                    Packages[i].ReplaceMissingFile = true;
                                }
                            }
                        }
                    }
                }
                // A replace package needs each RequiredFile among includedTargets, matched
                // exactly. A target entered with the $overwrite suffix does not match, while
                // prepacked paths can.
                if (Packages[i].Include && Packages[i].IsReplacePackage)
                {
                    foreach (string file in Packages[i].RequiredFile)
                    {
                        if (!includedTargets.Contains(file))
                        {
                            Packages[i].State = 2;
                            EnablePack = false;
                            Packages[i].ReplaceMissingFile = true;
                        }
                    }
                }
                // Every dependency that IsAllowedByOption lets through must hold. OR starts false
                // and becomes true if any listed package matches, while AND starts true and stays
                // true only if all match. Nothing and Optional are always satisfied, because only
                // OR and AND read their package lists. So an OR with no packages fails and an AND
                // with none passes.
                if (Packages[i].Include && Packages[i].Dependencies != null)
                {
                    bool depends = true;
                    foreach (PackageDependency dependency in Packages[i].Dependencies)
                    {
                        if (dependency.IsAllowedByOption(Packages[i]))
                        {
                            bool currentDependency = false;
                            if (dependency.Action.Equals(PackageDependency.DepAction.OR))
                            {
                                currentDependency = false;
                            }
                            if (dependency.Action.Equals(PackageDependency.DepAction.AND))
                            {
                                currentDependency = true;
                            }
                            if (dependency.Action.Equals(PackageDependency.DepAction.Nothing) || dependency.Action.Equals(PackageDependency.DepAction.Optional))
                            {
                                currentDependency = true;
                            }
                            if (dependency.Packages != null)
                            {
                                foreach (string depPkgFile in dependency.Packages)
                                {
                                    // Each dependency entry names an archive and a state. For
                                    // Filename a.zip the strings are "a.zip/Included//" at State
                                    // 1, "a.zip//Not-included/" at State 0 and "a.zip///Error" at
                                    // State 2. States are read as this pass has left them:
                                    // packages earlier in the list may already be 2, and later
                                    // ones not yet.
                                    bool currentDependencyOnPackage = Packages.Where(x => (depPkgFile == x.Filename + "/" + ((x.State == 1) ? "Included" : "") + "/" + ((x.State == 0) ? "Not-included" : "") + "/" + ((x.State > 1) ? "Error" : ""))).Any();
                                    if (dependency.Action.Equals(PackageDependency.DepAction.OR))
                                    {
                                        currentDependency = currentDependency || currentDependencyOnPackage;
                                    }
                                    if (dependency.Action.Equals(PackageDependency.DepAction.AND))
                                    {
                                        currentDependency = currentDependency && currentDependencyOnPackage;
                                    }
                                }
                            }
                            depends = depends && currentDependency;
                        }
                    }
                    // An unmet dependency also sets ReplaceMissingFile, the same flag used for
                    // missing required files.
                    if (!depends)
                    {
                        Packages[i].State = 2;
                        EnablePack = false;
                        Packages[i].ReplaceMissingFile = true;
                    }
                }
                // An included package is marked when an OnlyOne value it lists also appears for a
                // different archive. If both archives were included before propagation, both are
                // marked. Manifests of one archive never clash with each other.
                if (Packages[i].Include && Packages[i].OnlyOne != null)
                {
                    foreach (var onlyVal in onlyOneEntries)
                    {
                        var onlyOneParts = onlyVal.Split('$');
                        if (Packages[i].OnlyOne.Contains(onlyOneParts[1]) && onlyOneParts[0] != Packages[i].Filename)
                        {
                            Packages[i].State = 2;
                            EnablePack = false;
                        }
                    }
                }
            }
            // conflictText is non-empty only when duplicates had entries.
            if (conflictText != "")
            {
                Logging.Write(conflictText);
            }
            // A root-level replace manifest is marked when a replace package from a different
            // archive has the same Name and a State above 0, which includes State 2. The
            // root-level package is marked whatever its own State is.
            foreach (Package package in Packages.Where(x => x.IsReplacePackage && x.ToplevelReplaceXml))
            {
                if (Packages.Where(x => x.IsReplacePackage && package.Filename != x.Filename && package.Name == x.Name && x.State > 0).Count() > 0)
                {
                    package.State = 2;
                    EnablePack = false;
                    Logging.Write("Package " + package.Filename + " has info_replace.xml in root and then another info_replace.xml in subfolder. Please remove or join them.");
                }
            }

            // Binary packages follow the same rule, using ToplevelBinaryXml.
            foreach (Package package in Packages.Where(x => x.IsBinaryPackage && x.ToplevelBinaryXml))
            {
                if (Packages.Where(x => x.IsBinaryPackage && package.Filename != x.Filename && package.Name == x.Name && x.State > 0).Count() > 0)
                {
                    package.State = 2;
                    EnablePack = false;
                    Logging.Write("Package " + package.Filename + " has info_binary.xml in root and then another info_binary.xml in subfolder. Please remove or join them.");
                }
            }
            Logging.Write("Verifying selected packages completed.");
        }
    }
}
