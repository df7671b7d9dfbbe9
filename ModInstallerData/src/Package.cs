/*
 * Holds one mod package's settings as settable properties and answers option questions from its
 * Options list. GetSelectedOptionValue maps an option ID to the text of that option's selected
 * value. OptionConditions builds on it to test a condition string against the current selection,
 * so Options must be filled and each OptionSelected set before either is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ModInstallerData
{
    public class Package
    {
        public int ID { get; set; }
        public bool DefaultInclude { get; set; }
        public bool Include { get; set; }
        public string Filename { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string HeaderPicture1 { get; set; }
        public string HeaderPicture2 { get; set; }
        public string Header1 { get; set; }
        public string Header2 { get; set; }

        public List<PackageDependency> Dependencies { get; set; }
        public bool DependencyHasOption { get; set; }

        public string Category { get; set; }
        public string OwnCategory { get; set; }
        /// <summary>File name of the package whose selection this one follows.</summary>
        public string DependsOnPackage { get; set; }
        /// <summary>File name of the game-version package that this one's RequiredFile paths must come from.</summary>
        public string OnlyInGameVersion { get; set; }

        public List<PackageFile> Files { get; set; }
        public List<string> OnlyOne { get; set; }
        public int ListItemIndex { get; set; }
        public int State { get; set; }
        public bool ReplaceMissingFile { get; set; }
        public bool Plus18 { get; set; }
        public string Internal_ModifiedFilesDir { get; set; }
        public bool IsBasePackage { get; set; }
        public List<string> Internal_PrepackedFiles { get; set; }
        public List<string> Games { get; set; }
        public bool IsReplacePackage { get; set; }
        public List<string> RequiredFile { get; set; }
        public List<XElement> Replace { get; set; }
        public IEnumerable<XElement> Templates { get; set; }
        /// <summary>True when info_replace.xml stands in the archive's root, not in a subfolder.</summary>
        public bool ToplevelReplaceXml { get; set; }

        public bool OptionExist { get; set; }
        public bool OptionForFileExist { get; set; }
        /// <summary>
        /// Searched by OptionID; OptionConditions reads the entry with ID "0" when it is given an
        /// empty ID.
        /// </summary>
        public List<PackageOption> Options { get; set; }

        // Binary
        public bool IsBinaryPackage { get; set; }
        public string BinaryReplaceFile { get; set; }
        public List<BinaryReplace> BinaryReplaces { get; set; }
        /// <summary>True when info_binary.xml stands in the archive's root, not in a subfolder.</summary>
        public bool ToplevelBinaryXml { get; set; }

        public List<RHReplace> RHReplaces { get; set; }

        /// <summary>
        /// Takes the first option whose OptionID matches and returns null when none does. Otherwise
        /// it indexes OptionValues with OptionSelected, so that index must lie inside the list.
        /// </summary>
        public string GetSelectedOptionValue(string optionID)
        {
            PackageOption packageOption = Options.Where(o => o.OptionID == optionID).FirstOrDefault();
            if (packageOption == null)
                return null;
            
            return packageOption.OptionValues[packageOption.OptionSelected];
        }

        /// <summary>
        /// An empty optID means an exact match of optVal against option "0". Otherwise optVal is a
        /// comma list whose tokens must all pass, acting as a logical AND.
        /// </summary>
        public bool OptionConditions(string optID, string optVal)
        {
            if (optID == "")
            {
                string optSel = GetSelectedOptionValue("0");
                if (optVal != optSel)
                {
                    return false;
                }
            }
            else
            {
                string optSel = GetSelectedOptionValue(optID);
                string[] allOptVal = optVal.Split(',');
                bool anyTokenFailed = false;

                foreach (string val in allOptVal)
                {
                    // Drops the first character for the prefixed forms; plain tokens ignore this
                    // value and compare the whole token.
                    string pureOptVal = val.Substring(1, val.Length - 1);
                    // A "!" token fails only when the selection equals the rest of the token. If
                    // the option ID is absent the selection is null, so "!" tokens pass while
                    // plain ones fail.
                    if (val.StartsWith("!"))
                    {
                        if (optSel == pureOptVal)
                        {
                            anyTokenFailed = true;
                        }
                    }
                    else if (val.StartsWith(">") || val.StartsWith("<"))
                    {
                        // Numeric bounds are strict, and both strings go through int.Parse, which
                        // throws on null or non-integer text. Example: optVal "!2,>0" with
                        // selection "3" passes both tokens and returns true; with selection "0"
                        // the ">0" token fails, giving false.
                        int optCurrent = int.Parse(optSel);
                        int optNeeds = int.Parse(pureOptVal);
                        if (val.StartsWith(">"))
                        {
                            if (optCurrent <= optNeeds)
                            {
                                anyTokenFailed = true;
                            }
                        }
                        if (val.StartsWith("<"))
                        {
                            if (optCurrent >= optNeeds)
                            {
                                anyTokenFailed = true;
                            }
                        }
                    }
                    else
                    {
                        if (optSel != val)
                        {
                            anyTokenFailed = true;
                        }
                    }
                }

                // Every token is checked even after one fails; the flag only decides the result
                // here at the end.
                if (anyTokenFailed)
                    return false;
            }

            return true;
        }
    }
}
