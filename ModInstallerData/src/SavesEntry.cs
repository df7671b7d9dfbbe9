/*
 * Holds a Name and Index plus four string lists; nothing in this class keeps Files, Times, Sizes
 * and IDs the same length.
 */
using System.Collections.Generic;

namespace ModInstallerData
{
    public class SavesEntry
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public List<string> Files { get; set; }
        public List<string> Times { get; set; }
        public List<string> Sizes { get; set; }
        public List<string> IDs { get; set; }
    }
}
