/*
 * Pairs a Param string with a ResourceFileName and holds no logic.
 */
namespace ModInstallerData
{
    public class RHReplace
    {
        public string Param { get; set; }
        public string ResourceFileName { get; set; }
    }
}
