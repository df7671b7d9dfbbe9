/*
 * Carries one file entry of a package as plain settable properties with no logic; OptionID and
 * OptionVal have the same shape as the two arguments of Package.OptionConditions.
 */
namespace ModInstallerData
{
    public class PackageFile
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public ulong TargetHash { get; set; }

        public string FromDatFile { get; set; }
        public bool UseHD { get; set; }
        public bool UseHDAndPatch { get; set; }
        public bool Overwrite { get; set; }
        public bool Prepacked { get; set; }
        public bool PrepackedHD { get; set; }

        public string OptionID { get; set; }
        public string OptionVal { get; set; }

        public bool Internal_AlternativePackageFile { get; set; }
        public string Internal_PackageFileName { get; set; }
        public string Internal_ModifiedFilesDir { get; set; }
    }
}
