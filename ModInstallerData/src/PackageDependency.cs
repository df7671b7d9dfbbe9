/*
 * Describes one package dependency; IsAllowedByOption checks it against the parent package's
 * selected option.
 */
using System.Collections.Generic;

namespace ModInstallerData
{
    public class PackageDependency
    {
        public enum DepAction
        {
            Nothing,
            OR,
            AND,
            Optional
        }

        public string Name { get; set; }
        public DepAction Action { get; set; }
        public string OptionID { get; set; }
        public string OptionVal { get; set; }

        public List<string> Packages { get; set; }

        public bool IsAllowedByOption(Package parentPackage)
        {
            if(parentPackage.OptionExist && OptionID != null)
            {
                // Plain string equality, without the "!", ">" or "<" tokens of
                // Package.OptionConditions; an unknown ID yields null and so fails any set
                // OptionVal.
                if(parentPackage.GetSelectedOptionValue(OptionID) != OptionVal)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
