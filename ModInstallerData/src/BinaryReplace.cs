/*
 * Holds a pair of byte arrays: a Find pattern and its Replace bytes.
 */
namespace ModInstallerData
{
    public class BinaryReplace
    {
        public byte[] Find { get; set; }
        public byte[] Replace { get; set; }
    }
}
