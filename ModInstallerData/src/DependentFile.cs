/*
 * Plain data holders for the dependency loader format. DependentFile is one raw table row pointing
 * at a run of child entries, while DependencyLoaderItem and its children give each file hash its
 * resolved dependencies.
 */
using System;
using System.Collections.Generic;
using Gibbed.Dunia2.FileFormats;

namespace ModInstallerData
{
    class DependentFile
    {
        public int DependencyFilesStartIndex { get; set; }
        public int CountOfDependencyFiles { get; set; }
        public ulong FileHash { get; set; }
    }

    /// <summary>
    /// Only contains what fields we care about from dependency.dat & dependencyloader.fat files.
    /// </summary>
    class DependencyLoaderItem
    {
        public ulong FileName { get; set; }
        public List<DependencyLoaderItemChild> Children { get; set; }
    }

    class DependencyLoaderItemChild
    {
        public ulong FileName { get; set; }
        public string Type { get; set; }
    }
}
