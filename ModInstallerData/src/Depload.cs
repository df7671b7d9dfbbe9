/*
 * Converts between the binary dependency loader format and a list of items, each a file hash with
 * its typed child dependencies. The file holds four tables, each a 32-bit count followed by its
 * entries: file rows, child name hashes, one type index byte per child, and type-name hashes. The
 * constructor's hash-to-name map is shared by both directions, turning type hashes into readable
 * names on read and back into hashes on write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gibbed.Dunia2.FileFormats;
using Gibbed.IO;

namespace ModInstallerData
{
    /// <summary>
    /// Implementation of the dependencyloader.fat format
    /// </summary>
    class Depload
    {
        /// <summary>
        /// Maps the CRC32 hash of each known type name to that name. Only the constructor fills it,
        /// and both conversion methods read it, so a name added to the list below is recognised in
        /// both directions.
        /// </summary>
        public Dictionary<uint, string> typeNamesByHash;

        public Depload()
        {
            // Known resource type names
            var typeNames = new String[] {
                "CNomadResource",
                "CMarkupResource",
                "CSoundResource",
                "CParticlesSystemParamResource",
                "CEntityArchetypeRes",
                "CMotionMatchingClipsResource",
                "CAnimationResource",
                "CPoseAnimationResource",
                "CMoveResource",
                "CDominoGlobalsResource",
                "CDominoBoxResource",
                "CBinkResource",
                "CMaterialResource",
                "CTextureResource",
                "CGlobalIlluminationNomadResource",
                "CGeometryResource",
                "CSkeletonResource",
                "CPoseDefinitionResource",
                "CTextureArraySliceResource",
                "CMotionMatchingResource",
                "CAnimationTrackCollectionResource",
                "CFireUIResource",
                "CFireTextureResource",
                "CFireUiFontResource",
                "CFireUiBlobResource",
                "CVectorDisplacementResource",
            };
            typeNamesByHash = new Dictionary<uint, string>();

            // Dictionary.Add throws on a repeated key, so the constructor fails if a name appears
            // twice or if two names share a CRC32 hash.
            foreach (string typeName in typeNames)
            {
                uint hash = CRC32.Hash(typeName);
                typeNamesByHash.Add(hash, typeName);
            }
        }

        /// <summary>
        /// Converts a dependencyloader.fat file to a list of dependency items.
        /// </summary>
        public List<DependencyLoaderItem> ConvertDat(Stream inFile)
        {
            // BinaryReader reads little-endian values. Disposing it below also closes inFile, so
            // the caller cannot use that stream afterwards.
            BinaryReader reader = new BinaryReader(inFile);

            List<DependentFile> dependentFileTable = new List<DependentFile>();
            List<ulong> dependencyFileNames = new List<ulong>();
            List<byte> dependencyTypeIndices = new List<byte>();
            List<string> dependencyTypeTable = new List<string>();

            // File table: a count, then per row a 32-bit start index, a 32-bit child count and a
            // 64-bit file hash, 16 bytes in all.
            int dependencyFileCount = reader.ReadInt32();
            for (int i = 0; i < dependencyFileCount; i++)
            {
                int dependentFilesStartIndex = reader.ReadInt32();
                int countOfDependentFiles = reader.ReadInt32();
                ulong fileHash = reader.ReadUInt64();

                dependentFileTable.Add(new DependentFile
                {
                    DependencyFilesStartIndex = dependentFilesStartIndex,
                    CountOfDependencyFiles = countOfDependentFiles,
                    FileHash = fileHash
                });
            }
            // Child name table: one 64-bit name hash per dependency, shared by all rows through
            // their start indices.
            int dependencyFileNamesTableCount = reader.ReadInt32();
            for (int i = 0; i < dependencyFileNamesTableCount; i++)
            {
                var fileName = reader.ReadUInt64();
                dependencyFileNames.Add(fileName);
            }
            // Type index table: one byte per dependency, parallel to the name table, each an index
            // into the type table that follows.
            int dependencyTypeIndicesCount = reader.ReadInt32();
            for (int i = 0; i < dependencyTypeIndicesCount; i++)
            {
                var typeIndex = reader.ReadByte();
                dependencyTypeIndices.Add(typeIndex);
            }
            int dependencyTypeStringsCount = reader.ReadInt32();
            for (int i = 0; i < dependencyTypeStringsCount; i++)
            {
                var typeHash = reader.ReadUInt32();
                // Known type hashes become their names. Unknown ones are kept as eight upper-case
                // hex digits, for example 0x00ABCDEF becomes 00ABCDEF, which ConvertXml parses
                // back to the same hash.
                dependencyTypeTable.Add((typeNamesByHash.ContainsKey(typeHash)) ? typeNamesByHash[typeHash] : typeHash.ToString("X8"));
            }

            reader.Dispose();

            //Put the exposed data into a less convoluted data structure before returning it.
            List<DependencyLoaderItem> dependencyLoaderItems = new List<DependencyLoaderItem>();

            // Each row's children are the slice of both parallel tables that starts at its start
            // index and runs for its child count. For start 5 and count 2 they are names 5 and 6,
            // with types looked up through type indices 5 and 6. An index past the end of a table
            // throws ArgumentOutOfRangeException.
            for (int i = 0; i < dependentFileTable.Count; ++i)
            {
                DependencyLoaderItem dependencyLoaderItem = new DependencyLoaderItem();
                dependencyLoaderItem.FileName = dependentFileTable[i].FileHash;
                dependencyLoaderItem.Children = new List<DependencyLoaderItemChild>();

                for (int j = 0; j < dependentFileTable[i].CountOfDependencyFiles; ++j)
                {
                    DependencyLoaderItemChild child = new DependencyLoaderItemChild();
                    child.FileName = dependencyFileNames[dependentFileTable[i].DependencyFilesStartIndex + j];
                    child.Type = dependencyTypeTable[dependencyTypeIndices[dependentFileTable[i].DependencyFilesStartIndex + j]];
                    dependencyLoaderItem.Children.Add(child);
                }

                dependencyLoaderItems.Add(dependencyLoaderItem);
            }

            return dependencyLoaderItems;
        }

        /// <summary>
        /// Writes dependency items to a stream in the dependencyloader.fat format.
        /// </summary>
        public void ConvertXml(MemoryStream outFile, List<DependencyLoaderItem> dependencyLoaderItems)
        {
            // Keyed by file hash, so rows are written in ascending hash order whatever the input
            // order, and a later item with the same hash replaces the earlier item's row.
            var dependentFileTable = new SortedDictionary<ulong, DependentFile>();
            List<ulong> dependencyFileNames = new List<ulong>();
            List<byte> dependencyTypeIndices = new List<byte>();
            List<string> dependencyTypeTable = new List<string>();
            
            // Must guarantee unicity in the resulting dependency loader file
            foreach (DependencyLoaderItem dependencyLoaderItem in dependencyLoaderItems)
            {
                DependentFile dependentFile = new DependentFile();
                // The start index is the name table's length before this item's children are
                // appended, so each item's children form one contiguous run. Rows refer to their
                // runs by index, so the sorted write order does not disturb them.
                dependentFile.DependencyFilesStartIndex = dependencyFileNames.Count;
                dependentFile.FileHash = dependencyLoaderItem.FileName;

                int countOfDependentFiles = 0;
                foreach (DependencyLoaderItemChild child in dependencyLoaderItem.Children)
                {
                    string dependType = child.Type;
                    // Each distinct type string enters the type table once, in first-seen order,
                    // and each child stores that position. The byte cast keeps only the low eight
                    // bits, so indices stay distinct only up to 256 types.
                    if (!dependencyTypeTable.Contains(dependType))
                        dependencyTypeTable.Add(dependType);
                    
                    dependencyFileNames.Add(child.FileName);
                    dependencyTypeIndices.Add((byte)dependencyTypeTable.FindIndex(a => a == dependType));

                    countOfDependentFiles++;
                }
                dependentFile.CountOfDependencyFiles = countOfDependentFiles;
                dependentFileTable[dependencyLoaderItem.FileName] = dependentFile;
            }

            // Tables are written in the order ConvertDat reads them: rows, child names, type
            // indices, then type hashes, each preceded by its 32-bit count.
            StreamHelpers.WriteValueS32(outFile, dependentFileTable.Count, Endian.Little);
            foreach (var key in dependentFileTable.Keys)
            {
                var dependentFile = dependentFileTable[key];
                StreamHelpers.WriteValueS32(outFile, dependentFile.DependencyFilesStartIndex, Endian.Little);
                StreamHelpers.WriteValueS32(outFile, dependentFile.CountOfDependencyFiles, Endian.Little);
                StreamHelpers.WriteValueU64(outFile, dependentFile.FileHash);
            }

            StreamHelpers.WriteValueS32(outFile, dependencyFileNames.Count, Endian.Little);
            for (int i = 0; i < dependencyFileNames.Count; i++)
            {
                StreamHelpers.WriteValueU64(outFile, dependencyFileNames[i]);
            }

            StreamHelpers.WriteValueS32(outFile, dependencyTypeIndices.Count, Endian.Little);
            for (int i = 0; i < dependencyTypeIndices.Count; i++)
            {
                outFile.WriteByte(dependencyTypeIndices[i]);
            }

            StreamHelpers.WriteValueS32(outFile, dependencyTypeTable.Count, Endian.Little);
            for (int i = 0; i < dependencyTypeTable.Count; i++)
            {
                uint hash = 0;
                // Names among the known types are hashed back with CRC32. Any other string must be
                // hex text like the text ConvertDat produces for unknown hashes, or uint.Parse
                // throws FormatException.
                if (typeNamesByHash.ContainsValue(dependencyTypeTable[i]))
                    hash = CRC32.Hash(dependencyTypeTable[i]);
                else
                    hash = uint.Parse(dependencyTypeTable[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                
                StreamHelpers.WriteValueU32(outFile, hash, Endian.Little);
            }
        }
    }
}
