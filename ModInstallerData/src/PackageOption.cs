/*
 * Holds one selectable option as public fields. Defaults give ID "0", which OptionConditions reads
 * for an empty ID, and empty lists, so OptionSelected 0 indexes nothing yet.
 */
using System.Collections.Generic;

namespace ModInstallerData
{
    public class PackageOption
    {
        public string OptionID;
        public int OptionInternalID;
        public string OptionName;
        public List<string> OptionNames;
        public List<string> OptionValues;
        public int OptionSelected;

        public PackageOption()
        {
            OptionID = "0";
            OptionInternalID = 0;
            OptionName = "";
            OptionNames = new List<string>();
            OptionValues = new List<string>();
            OptionSelected = 0;
        }
    }
}
