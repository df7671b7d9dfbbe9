/*
 * Keeps the WPF controls of each option row in four parallel lists. Add appends one control to
 * each list, so one index names the same row everywhere. The lists are exposed and can still be
 * changed one by one, which would break that pairing.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace ModInstallerData
{
    public class PackageOptionUI
    {
        public List<ContentControl> PackageOptions { get; }
        public List<StackPanel> PackageOptionPanels { get; }
        public List<TextBlock> PackageOptionNames { get; }
        public List<TextBlock> PackageOptionSelecteds { get; }

        public PackageOptionUI()
        {
            PackageOptions = new List<ContentControl>();
            PackageOptionPanels = new List<StackPanel>();
            PackageOptionNames = new List<TextBlock>();
            PackageOptionSelecteds = new List<TextBlock>();
        }

        public void Add(ContentControl packageOption, StackPanel packageOptionPanel, TextBlock packageOptionName, TextBlock packageOptionSelected)
        {
            PackageOptions.Add(packageOption);
            PackageOptionPanels.Add(packageOptionPanel);
            PackageOptionNames.Add(packageOptionName);
            PackageOptionSelecteds.Add(packageOptionSelected);
        }
    }
}
