/*
 * Reads and rebuilds the game's FAT index and DAT data archive pair for mod installation.
 * GetFatEntries parses a FAT, or its rtroBak copy, into entries keyed by name hash. The GetFile*
 * methods use those entries to pull a file's bytes out of a DAT, either raw or LZO/LZ4-decoded,
 * and GetFile falls back to the mod's zip when no archive is named. CreateNewFat packs the entries
 * back into the per-version bit layout that GetFatEntriesDeserialize unpacks. CreateRtroBak and
 * RestoreOnlyRtroBakBackup save and restore the original FAT together with the original DAT
 * length. CreateCredits appends a rewritten credits XML to the output DAT, and
 * AlternativePackageFiles turns the entries of a mod zip into PackageFile records.
 */
#region

using Gibbed.Dunia2.FileFormats;
using Gibbed.IO;
using K4os.Compression.LZ4;
using LZ4Sharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CompressionMode = System.IO.Compression.CompressionMode;
using static Gibbed.Dunia2.FileFormats.CRC64;
using System.IO.Compression;

#endregion

namespace ModInstallerData {
    public partial class SharedFunctions {
        /// <summary>
        /// Returns two hex MD5 strings: one of the whole FAT (optionally skipping a prefix) and one
        /// of only the last datHashLastBytes bytes of the DAT, ending at datSeek or at the DAT's
        /// end. Any exception is logged and turns the result into the single element "error", so
        /// callers must check the array length as well as the values.
        /// </summary>
        public string[] GetPatchHashes(string fatPath = "", int fatSkip = 0, long datSeek = 0) {
            Logging.Write("Creating hashes of patch files...");
            try {
                MD5 md5 = MD5.Create();
                var tablePath = FatPath;
                // The DAT path always comes from FatPath, even when fatPath points the FAT hash at
                // another file such as a backup.
                var datPath = tablePath.Replace(".fat", ".dat");
                if (fatPath != "")
                    tablePath = fatPath;
                var byteFat = File.ReadAllBytes(tablePath);
                // fatSkip lets a caller hash the FAT bytes stored inside an rtroBak file by
                // skipping its 20-byte header (4 + 8 + 8, as written by CreateRtroBak).
                if (fatSkip > 0) {
                    byteFat = byteFat.Skip(fatSkip).ToArray();
                }

                var hashFat = (md5.ComputeHash(byteFat).ByteArrayToHexViaLookup32());
                // The hashed window is [filePos - datHashLastBytes, filePos). With datSeek set to
                // the original DAT length, this hashes the tail as it was before mod data was
                // appended.
                long filePos = new FileInfo(datPath).Length;
                if (datSeek > 0)
                    filePos = datSeek;
                var datTail = new byte[datHashLastBytes];
                using (var datReader = new BinaryReader(new FileStream(datPath, FileMode.Open))) {
                    datReader.BaseStream.Seek(filePos - datHashLastBytes, SeekOrigin.Begin);
                    datReader.Read(datTail, 0, (int)datHashLastBytes);
                    datReader.Close();
                }

                var hashDat = (md5.ComputeHash(datTail).ByteArrayToHexViaLookup32());
                Logging.Write("Creating hashes of patch files completed.");
                return new[] { hashFat, hashDat };
            } catch (Exception ex) {
                Logging.Write("Error when creating hashes." + devNote + ex.ToString());
                return new[] { "error" };
            }
        }

        /// <summary>
        /// Parses a FAT file into a map from name hash to entry, sorted by hash so that
        /// CreateNewFat writes entries in ascending order. Returns null when the rtroBak header,
        /// the signature or the version for the current game does not match. datLength is filled
        /// only from an rtroBak header and stays 0 otherwise.
        /// </summary>
        public SortedDictionary<ulong, FatEntry> GetFatEntries(string fatFile, bool isRtroBak, out long datLength) {
            datLength = 0;
            SortedDictionary<ulong, FatEntry> Entries = new SortedDictionary<ulong, FatEntry>();
            using FileStream fatstream = new FileStream(fatFile, FileMode.Open, FileAccess.Read);
            BinaryReader fatreader = new BinaryReader(fatstream);
            // An rtroBak file starts with the 20-byte header written by CreateRtroBak (marker,
            // original DAT length, FAT length), followed by the plain FAT bytes that the rest of
            // this method reads.
            if (isRtroBak) {
                int rtrobakHeader = fatreader.ReadInt32();
                datLength = fatreader.ReadInt64();
                long length = fatreader.ReadInt64();
                if (rtrobakHeader != fatBakHeader) {
                    Logging.Write("Wrong version of patch.fat.rtroBak.");
                    fatreader.Dispose();
                    fatstream.Dispose();
                    fatreader.Close();
                    fatstream.Close();
                    return null;
                }
            }

            // Header layout: signature, version, a 4-byte field (CreateNewFat writes the bytes 1,
            // 0 or 3, then a zero u16), and, for version 9 and up, two more ints, the second of
            // which counts extra record groups read at the end.
            int signature = fatreader.ReadInt32();
            int version = fatreader.ReadInt32();
            int field_0x8 = fatreader.ReadInt32();
            int recordsOffset = 0;
            if (version >= 9) {
                int field_0xC = fatreader.ReadInt32();
                recordsOffset = fatreader.ReadInt32();
            }

            int fileCount = fatreader.ReadInt32();
            // The same constant is written as the first value by CreateNewFat, so files produced
            // there pass this check.
            if (signature != 1178686514) {
                Logging.Write("Invalid FAT Index file!");
                fatreader.Dispose();
                fatstream.Dispose();
                fatreader.Close();
                fatstream.Close();
                return null;
            }

            // Each game accepts exactly one version: Far Cry 6 uses 11, Far Cry 5 and New Dawn use
            // 10, Far Cry 3 and 4 use 9. A game not listed here skips the check.
            if ((CurrentGame == GameType.FarCry6 && version != 11) ||
                ((CurrentGame == GameType.FarCry5 || CurrentGame == GameType.FarCryNewDawn) && version != 10) ||
                ((CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4) && version != 9)) {
                Logging.Write("Invalid version of FAT Index file!");
                fatreader.Dispose();
                fatstream.Dispose();
                fatreader.Close();
                fatstream.Close();
                return null;
            }

            // When two records share a name hash, the later one overwrites the earlier, here and
            // in the extra groups below.
            for (int i = 0; i < fileCount; i++) {
                FatEntry entry = GetFatEntriesDeserialize(fatreader, version);
                Entries[entry.NameHash] = entry;
            }

            // The trailer is a zero uint followed by a chunk count, which matches the two zeros
            // CreateNewFat writes. Any nonzero first value throws instead of returning null, and
            // the 16-byte chunk hashes are read only to move past them.
            if (fatreader.ReadUInt32() > 0) throw new NotSupportedException();
            uint chunkCount = fatreader.ReadUInt32();
            for (uint i = 0; i < chunkCount; i++) {
                var chunkHash = fatreader.ReadBytes(16);
            }

            // Each extra group is a uint count followed by that many records in the same
            // per-version format. Files written by CreateNewFat set the group count to 0.
            for (int i = 0; i < recordsOffset; i++) {
                uint fc = fatreader.ReadUInt32();
                for (uint j = 0; j < fc; j++) {
                    FatEntry entry = GetFatEntriesDeserialize(fatreader, version);
                    Entries[entry.NameHash] = entry;
                }
            }

            fatreader.Dispose();
            fatstream.Dispose();
            fatreader.Close();
            fatstream.Close();
            return Entries;
        }

        /// <summary>
        /// Copies the result into a ConcurrentDictionary for lookups from parallel code. A null
        /// result from GetFatEntries makes the ConcurrentDictionary constructor throw
        /// ArgumentNullException rather than return null.
        /// </summary>
        public ConcurrentDictionary<ulong, FatEntry> GetFatEntriesC(string fatFile, bool isRtroBak, out long datLength) {
            return new ConcurrentDictionary<ulong, FatEntry>(GetFatEntries(fatFile, isRtroBak, out datLength));
        }

        /// <summary>
        /// Decodes one 20-byte record: a 64-bit name hash followed by three uints whose bits pack
        /// the uncompressed size, the compression scheme, the DAT offset and the compressed size.
        /// The bit layout differs by version. Any version other than 9, 10 or 11 gets scheme 0 and
        /// offset 0, with the raw fields used as sizes.
        /// </summary>
        private static FatEntry GetFatEntriesDeserialize(BinaryReader TFATReader, int dwVersion) {
            ulong nameHash = TFATReader.ReadUInt64();
            // The hash is stored high dword first, so the little-endian 64-bit read yields swapped
            // halves. For example, stored 0x11111111 then 0x22222222 reads as 0x2222222211111111,
            // and the swap restores 0x1111111122222222.
            nameHash = (nameHash << 32) + (nameHash >> 32);

            uint field_0x0 = TFATReader.ReadUInt32();
            uint field_0x4 = TFATReader.ReadUInt32();
            uint field_0x8 = TFATReader.ReadUInt32();

            uint compressionScheme = 0;
            ulong offset = 0;
            // In version 11 the offset is counted in 16-byte units: 32 bits from field_0x4 above
            // the top 3 bits of field_0x8, then shifted left by 4. The low 29 bits of field_0x8
            // are the compressed size, and field_0x0 holds the scheme in its low 2 bits with the
            // size above them.
            if (dwVersion == 11) {
                compressionScheme = (field_0x0 & 0x3);
                offset = ((((ulong)field_0x8 >> 29) | ((ulong)field_0x4) << 3) << 4); // 1h, 3l, 28l
                field_0x8 = (field_0x8 & 0x1FFFFFFF); // 29l
                field_0x0 >>= 2; // 30l
            }

            // Version 10 uses the same split as 11 but stores a byte offset. For example,
            // field_0x4 = 5 and field_0x8 = 0x60000010 give offset (5 << 3) | 3 = 43 and
            // compressed size 16.
            if (dwVersion == 10) {
                compressionScheme = (field_0x0 & 0x3);
                offset = (((ulong)field_0x8 >> 29) | ((ulong)field_0x4) << 3);
                field_0x8 = (field_0x8 & 0x1FFFFFFF); // 29l
                field_0x0 >>= 2; // 30l
            }

            // Version 9 builds the offset from field_0x4 shifted left by 2, plus the top 2 bits of
            // field_0x8, and keeps a 30-bit compressed size.
            if (dwVersion == 9) {
                compressionScheme = (field_0x0 & 0x3);
                offset = ((ulong)field_0x4) << 2;
                offset |= (field_0x8 & 0xC0000000) >> 30;
                field_0x8 = (field_0x8 & 0x3FFFFFFF);
                field_0x0 = ((field_0x0 & 0xFFFFFFFC) >> 2);
            }

            return new FatEntry {
                NameHash = nameHash,
                UncompressedSize = field_0x0,
                Offset = (long)offset,
                CompressedSize = field_0x8,
                CompressionScheme = (CompressionScheme)(byte)compressionScheme,
            };
        }

        /// <summary>
        /// Returns a package file's bytes, or an empty array when nothing matches. A FromDatFile
        /// naming the main archive is looked up in Entries, which must be non-null then. It is read
        /// from the open output stream when one is given, otherwise from the DAT next to FatPath.
        /// Any other archive name is loaded through its own FAT, and an empty FromDatFile reads
        /// from the mod's zip.
        /// </summary>
        public byte[] GetFile(PackageFile fileToPack, ConcurrentDictionary<ulong, FatEntry> Entries = null,
            FileStream stream = null) {
            var file = Array.Empty<byte>();
            if (fileToPack.FromDatFile != null && fileToPack.FromDatFile != "") {
                if (fileToPack.FromDatFile.ToLowerInvariant() == FCMainModifyFile + ".fat") {
                    if (Entries.TryGetValue(Helpers.FileNameToHash(fileToPack.Source), out FatEntry origEntry)) {
                        if (stream == null)
                            file = GetFileFromDatByEntry(FatPath, fileToPack.Source, origEntry);
                        else
                            file = GetFileFromStream(stream, fileToPack.Target, origEntry);
                    }
                } else {
                    // Strips the main archive's file name (with a leading backslash when
                    // FromDatFile has one) from FatPath and appends FromDatFile, so the named
                    // archive is resolved in the same directory as the main FAT.
                    file = GetFileFromDat(FatPath.Replace((fileToPack.FromDatFile.StartsWith("\\") ? "\\" : "") + FCMainModifyFile + ".fat", "") + fileToPack.FromDatFile,
                    fileToPack.Source);
                }
            } else {
                var inputzip = ZipFile.OpenRead(BaseDir + fileToPack.Internal_ModifiedFilesDir + "\\" + fileToPack.Internal_PackageFileName);
                var srcTmp = fileToPack.Source.ToLowerInvariant().Replace("\\", "/");
                // Normal package files match either the bare entry name or the full path with
                // backslashes turned into forward slashes. Alternative package files already store
                // the lowercased zip path as Source, so only the full name is compared.
                var zipArchiveEntry = inputzip.Entries.Where(e =>
                    !fileToPack.Internal_AlternativePackageFile &&
                    e.Name.ToLowerInvariant() == fileToPack.Source.ToLowerInvariant()
                    || !fileToPack.Internal_AlternativePackageFile &&
                    e.FullName.ToLowerInvariant() == srcTmp
                    || fileToPack.Internal_AlternativePackageFile
                    && e.FullName.ToLowerInvariant() ==
                    fileToPack.Source.ToLowerInvariant()).FirstOrDefault();
                if (zipArchiveEntry != null) {
                    var entryStream = zipArchiveEntry.Open();
                    MemoryStream ms = new MemoryStream();
                    entryStream.CopyTo(ms);
                    file = ms.ToArray();
                }
                inputzip.Dispose();
            }

            return file;
        }

        /// <summary>
        /// Reads a whole FAT, or rtroBak copy, to find one file by its name hash. It returns an
        /// empty array when the FAT is rejected or the name is absent. Passing false keeps
        /// GetFileFromDatByEntry from logging the request a second time.
        /// </summary>
        public byte[] GetFileFromDat(string fatFile, string fileName) {
            Logging.Write("Getting file " + fileName + " from " + fatFile + "...");
            var entries = GetFatEntries(fatFile, fatFile.EndsWith(fatBakExt), out long datLength);
            if (entries == null) return Array.Empty<byte>();
            var key = Helpers.FileNameToHash(fileName);
            var fileToReturn = Array.Empty<byte>();
            if (entries.TryGetValue(key, out FatEntry fileEntry)) {
                fileToReturn = GetFileFromDatByEntry(fatFile, fileName, fileEntry, false);
            }

            return fileToReturn;
        }

        /// <summary>
        /// Opens the DAT that belongs to fatFile (an rtroBak suffix is dropped first), seeks to the
        /// entry's offset and returns the decoded bytes. Unknown schemes throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private byte[] GetFileFromDatByEntry(string fatFile, string fileName, FatEntry fileEntry, bool _internal = true) {
            if (_internal)
                Logging.Write("Getting file " + fileName + " through DAT FAT stream.");
            using (var fs = File.Open(fatFile.Replace(fatBakExt, "").Replace(".fat", ".dat"), FileMode.Open,
                FileAccess.Read, FileShare.Read)) {
                fs.Seek(fileEntry.Offset, SeekOrigin.Begin);
                // Far Cry 3 and 4 entries that are stored uncompressed carry their length in
                // CompressedSize, because CreateNewFat and CreateCredits write UncompressedSize as
                // 0 for them. Every other case sizes the buffer from UncompressedSize.
                var file = new byte[(CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4) && (byte)fileEntry.CompressionScheme == 0 ? fileEntry.CompressedSize : fileEntry.UncompressedSize];
                switch (fileEntry.CompressionScheme) {
                    case CompressionScheme.None:
                        new BinaryReader(fs).Read(file, 0,
                            (int)(CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4
                                ? fileEntry.CompressedSize
                                : fileEntry.UncompressedSize));
                        Logging.Write("Getting file completed.");
                        fs.Dispose();
                        fs.Close();
                        return file;
                    case CompressionScheme.LZO1x:
                        var lzoReader = new BinaryReader(fs);
                        var lzoBytes = new byte[fileEntry.CompressedSize];
                        lzoReader.Read(lzoBytes, 0, (int)fileEntry.CompressedSize);
                        var count = (int)fileEntry.UncompressedSize;
                        // LZO fills the preallocated buffer. A nonzero result code or a produced
                        // length different from the recorded uncompressed size both throw
                        // FormatException.
                        if (LZO.Decompress(lzoBytes, 0, lzoBytes.Length, file, 0, ref count) != 0) {
                            throw new FormatException(string.Format(
                                "LZO decompression failure ({0})",
                                file));
                        }

                        if (count != (long)fileEntry.UncompressedSize) {
                            throw new FormatException(
                                "LZO decompression failure (uncompressed size mismatch)");
                        }

                        Logging.Write("Getting file completed.");
                        fs.Dispose();
                        fs.Close();
                        return file;
                    case CompressionScheme.LZ4:
                        var lz4Reader = new BinaryReader(fs);
                        var lz4Bytes = new byte[fileEntry.CompressedSize];
                        lz4Reader.Read(lz4Bytes, 0, (int)fileEntry.CompressedSize);
                        var decoderLZ4 = new LZ4Decompressor64();
                        decoderLZ4.Decompress(lz4Bytes, file);
                        Logging.Write("Getting file completed.");
                        fs.Dispose();
                        fs.Close();
                        return file;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Reads an entry from an already open DAT, normally the output DAT being appended to, and
        /// puts the stream position back afterwards. This lets the caller keep writing where it
        /// left off.
        /// </summary>
        public byte[] GetFileFromStream(FileStream outputDat, string fileName, FatEntry fileEntry) {
            Logging.Write("Getting file " + fileName + " through DAT FAT stream.");
            // The position is restored right after the raw bytes are read, so a later LZO failure
            // leaves the stream where the caller had it.
            var tmpOffset = outputDat.Position;
            outputDat.Seek(fileEntry.Offset, SeekOrigin.Begin);
            // As in GetFileFromDatByEntry, only an uncompressed FC3/FC4 entry is sized from
            // CompressedSize.
            var file = new byte[(CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4) && fileEntry.CompressionScheme == CompressionScheme.None ? fileEntry.CompressedSize : fileEntry.UncompressedSize];
            switch (fileEntry.CompressionScheme) {
                case CompressionScheme.None:
                    outputDat.Read(file, 0,
                            (int)(CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4
                                ? fileEntry.CompressedSize
                                : fileEntry.UncompressedSize));
                    outputDat.Seek(tmpOffset, SeekOrigin.Begin);
                    Logging.Write("Getting file completed.");
                    return file;
                case CompressionScheme.LZO1x:
                    var lzoBytes = new byte[fileEntry.CompressedSize];
                    outputDat.Read(lzoBytes, 0, (int)fileEntry.CompressedSize);
                    outputDat.Seek(tmpOffset, SeekOrigin.Begin);
                    var count = (int)fileEntry.UncompressedSize;
                    if (LZO.Decompress(lzoBytes, 0, lzoBytes.Length, file, 0, ref count) != 0) {
                        throw new FormatException(string.Format(
                            "LZO decompression failure ({0})",
                            file));
                    }

                    if (count != (long)fileEntry.UncompressedSize) {
                        throw new FormatException(
                            "LZO decompression failure (uncompressed size mismatch)");
                    }
                    Logging.Write("Getting file completed.");
                    return file;
                case CompressionScheme.LZ4:
                    var lz4Bytes = new byte[fileEntry.CompressedSize];
                    outputDat.Read(lz4Bytes, 0, (int)fileEntry.CompressedSize);
                    outputDat.Seek(tmpOffset, SeekOrigin.Begin);
                    var decoderLZ4 = new LZ4Decompressor64();
                    decoderLZ4.Decompress(lz4Bytes, file);
                    Logging.Write("Getting file completed.");
                    return file;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Writes a backup made of a 4-byte marker, the current DAT length, the FAT length and the
        /// full original FAT bytes. GetFatEntries (isRtroBak) and RestoreOnlyRtroBakBackup read it
        /// back in that order. FileMode.CreateNew makes this throw if the backup file already
        /// exists.
        /// </summary>
        public void CreateRtroBak(string datFilePath, string fatFilePath, string fatBakFilePath) {
            var fileLength = new FileInfo(datFilePath).Length;
            var fatBytes = File.ReadAllBytes(fatFilePath);
            FileStream fatBakStream = new FileStream(fatBakFilePath,
                FileMode.CreateNew);
            fatBakStream.Write(BitConverter.GetBytes(fatBakHeader), 0, 4);
            fatBakStream.Seek(0, SeekOrigin.Current);
            fatBakStream.Write(BitConverter.GetBytes(fileLength), 0, 8);
            fatBakStream.Seek(0, SeekOrigin.Current);
            fatBakStream.Write(BitConverter.GetBytes((long)fatBytes.Length), 0, 8);
            fatBakStream.Seek(0, SeekOrigin.Current);
            fatBakStream.Write(fatBytes, 0, fatBytes.Length);
            fatBakStream.Seek(0, SeekOrigin.Current);
            fatBakStream.Close();
        }

        /// <summary>
        /// Writes a FAT that GetFatEntries can read back for the current game's version. That means
        /// the header, then one 20-byte record per entry in ascending hash order, then a zero
        /// trailer with no chunk hashes and no extra record groups.
        /// </summary>
        public void CreateNewFat(string fatFilePath, SortedDictionary<ulong, FatEntry> Entries) {
            if (File.Exists(fatFilePath))
                File.Delete(fatFilePath);
            int version = 0;
            if (CurrentGame == GameType.FarCry6)
                version = 11;
            if (CurrentGame == GameType.FarCry5 || CurrentGame == GameType.FarCryNewDawn)
                version = 10;
            if (CurrentGame == GameType.FarCry4 || CurrentGame == GameType.FarCry3)
                version = 9;
            var outputFatFile = File.Create(fatFilePath);
            // Both zero ints after the flag bytes matter to the reader for version 9 and up: the
            // second is the extra-record-group count, so it must stay 0 here.
            outputFatFile.WriteValueU32(1178686514, Endian.Little);
            outputFatFile.WriteValueS32(version, Endian.Little);
            outputFatFile.WriteByte(1);
            if (CurrentGame == GameType.FarCry6 || CurrentGame == GameType.FarCry5 || CurrentGame == GameType.FarCryNewDawn)
                outputFatFile.WriteByte(0);
            if (CurrentGame == GameType.FarCry4 || CurrentGame == GameType.FarCry3)
                outputFatFile.WriteByte(3);
            outputFatFile.WriteValueU16(0);
            outputFatFile.WriteValueS32(0, Endian.Little);
            outputFatFile.WriteValueS32(0, Endian.Little);
            outputFatFile.WriteValueS32(Entries.Count, Endian.Little);
            // Each branch is the inverse of the matching branch in GetFatEntriesDeserialize: the
            // high dword of the hash goes first, and the sizes and offset are split across the
            // last three uints.
            foreach (ulong name in Entries.Keys) {
                var fatEntry = Entries[name];
                if (version == 11) {
                    var nameHi = (uint)((fatEntry.NameHash & 0xFFFFFFFF00000000L) >> 32);
                    var nameLo = (uint)(fatEntry.NameHash & 0x00000000FFFFFFFFL);

                    var uncompressedSize = 0u;
                    // The uncompressed size keeps only 30 bits after the shift, and the low 2 bits
                    // carry the compression scheme.
                    uncompressedSize |= fatEntry.UncompressedSize << 2 & 0xFFFFFFFC;
                    uncompressedSize |= (uint)((int)fatEntry.CompressionScheme & 0x3);

                    // Version 11 stores Offset >> 4, so offsets must be multiples of 16 to survive
                    // the round trip. Bits 3 and up of the shifted value go into this uint, and
                    // its low 3 bits go into the top of compressedSize.
                    var offsetHi = (uint)(((fatEntry.Offset >> 4) & 0x7FFFFFFF8) >> 3);

                    var compressedSize = 0u;
                    // The long is shifted by 29 and then truncated to 32 bits, which leaves only
                    // the low 3 bits of Offset >> 4 in bits 29 to 31.
                    compressedSize |= (uint)((fatEntry.Offset >> 4) << 29);
                    compressedSize |= fatEntry.CompressedSize & 0x1FFFFFFF;

                    outputFatFile.WriteValueU32(nameHi, Endian.Little);
                    outputFatFile.WriteValueU32(nameLo, Endian.Little);
                    outputFatFile.WriteValueU32(uncompressedSize, Endian.Little);
                    outputFatFile.WriteValueU32(offsetHi, Endian.Little);
                    outputFatFile.WriteValueU32(compressedSize, Endian.Little);
                }
                if (version == 10) {
                    var nameHi = (uint)((fatEntry.NameHash & 0xFFFFFFFF00000000L) >> 32);
                    var nameLo = (uint)(fatEntry.NameHash & 0x00000000FFFFFFFFL);

                    var uncompressedSize = 0u;
                    uncompressedSize |= fatEntry.UncompressedSize << 2 & 0xFFFFFFFC;
                    uncompressedSize |= (uint)((int)fatEntry.CompressionScheme & 0x3);

                    // Version 10 splits a byte offset of up to 35 bits: bits 3 to 34 here and bits
                    // 0 to 2 in the top of compressedSize. For example, offset 43 is written as 5
                    // and 3 << 29.
                    var offsetHi = (uint)(((fatEntry.Offset) & 0x7FFFFFFF8) >> 3);

                    var compressedSize = 0u;
                    compressedSize |= (uint)((fatEntry.Offset & 7) << 29);
                    compressedSize |= fatEntry.CompressedSize & 0x1FFFFFFF;


                    outputFatFile.WriteValueU32(nameHi, Endian.Little);
                    outputFatFile.WriteValueU32(nameLo, Endian.Little);
                    outputFatFile.WriteValueU32(uncompressedSize, Endian.Little);
                    outputFatFile.WriteValueU32(offsetHi, Endian.Little);
                    outputFatFile.WriteValueU32(compressedSize, Endian.Little);
                }

                if (version == 9) {
                    // Version 9 files record 0 as the uncompressed size of stored entries. This is
                    // why the readers size such entries from CompressedSize for Far Cry 3 and 4.
                    if ((byte)fatEntry.CompressionScheme == 0)
                        fatEntry.UncompressedSize = 0;
                    var nameHi = (uint)((fatEntry.NameHash & 0xFFFFFFFF00000000L) >> 32);
                    var nameLo = (uint)(fatEntry.NameHash & 0x00000000FFFFFFFFL);

                    var uncompressedSize = 0u;
                    uncompressedSize |= fatEntry.UncompressedSize << 2 & 0xFFFFFFFC;
                    uncompressedSize |= (uint)((int)fatEntry.CompressionScheme & 0x3);

                    // Version 9 keeps bits 2 to 33 of the offset here and bits 0 to 1 in the top 2
                    // bits of the 30-bit compressed size.
                    var offsetHi = (uint)(((fatEntry.Offset) & 0x3FFFFFFFC) >> 2);

                    var compressedSize = 0u;
                    compressedSize |= (uint)((fatEntry.Offset & 3) << 30);
                    compressedSize |= fatEntry.CompressedSize & 0x3FFFFFFF;

                    outputFatFile.WriteValueU32(nameHi, Endian.Little);
                    outputFatFile.WriteValueU32(nameLo, Endian.Little);
                    outputFatFile.WriteValueU32(uncompressedSize, Endian.Little);
                    outputFatFile.WriteValueU32(offsetHi, Endian.Little);
                    outputFatFile.WriteValueU32(compressedSize, Endian.Little);
                }
            }

            // Trailer read by GetFatEntries: a zero value it requires, then a chunk count of 0.
            outputFatFile.WriteValueU32(0, Endian.Little);
            outputFatFile.WriteValueU32(0, Endian.Little);
            outputFatFile.Flush();
            outputFatFile.Close();
        }

        /// <summary>
        /// Undoes an install when the backup is not in use and all three files exist. It truncates
        /// the DAT back to the length recorded in the backup, which drops everything appended after
        /// the original data, and then puts the original FAT back from the backup's bytes. A bad
        /// marker throws before any file is changed.
        /// </summary>
        public void RestoreOnlyRtroBakBackup(bool isUsing, string FatBak, string dat, string fat) {
            if (!isUsing && File.Exists(FatBak) && File.Exists(dat) && File.Exists(fat)) {
                Logging.Write("Restoring original " + dat + "...");
                using var filestream = new FileStream(FatBak,
                    FileMode.Open);
                var br = new BinaryReader(filestream);
                if (br.ReadInt32() != fatBakHeader) {
                    Logging.Write("Wrong version of " + FatBak);
                    throw new Exception();
                }

                var lengthOriginalDat = br.ReadInt64();
                var lengthorigFat = br.ReadInt64();

                // The stored FAT length is cast to int, so the backup is read as one array of at
                // most int.MaxValue bytes.
                var origFat = br.ReadBytes((int)lengthorigFat);
                var outputDatFileStream = File.Open(dat, FileMode.Open);
                outputDatFileStream.Seek(lengthOriginalDat, SeekOrigin.Begin);
                outputDatFileStream.SetLength(lengthOriginalDat);
                outputDatFileStream.Flush();
                outputDatFileStream.Close();
                br.Close();
                filestream.Close();
                // Both the modified FAT and the backup are deleted before the original FAT bytes,
                // already held in memory, are written back under the FAT's name.
                File.Delete(fat);
                File.Delete(FatBak);
                File.WriteAllBytes(fat, origFat);
                Logging.Write("Restoring was successful!");
            }
        }

        /// <summary>
        /// Only logs a warning and returns false when the declaration is missing. Callers decide
        /// whether to go on.
        /// </summary>
        public bool CheckXMLDeclaration(XDocument doc, string where) {
            if (doc.Declaration == null) {
                Logging.Write("WARNING: Missing XML declaration in " + where +
                                          "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the credits XML with the installer's credit lines added, appends it uncompressed
        /// to outputDat at the current position, and returns an entry pointing at it. The stream is
        /// left at the next 16-byte boundary.
        /// </summary>
        public FatEntry CreateCredits(FileStream outputDat, FatEntry origCredits) {
            var tmpBtytes = Array.Empty<byte>();
            var origEntry = origCredits;
            // Far Cry 3, 4 and 6 read the original credits from a separate archive found by
            // swapping the main archive name in FatPath, so the returned entry's hash is
            // recomputed from creditsFile. Far Cry 5 and New Dawn read it through origCredits from
            // the output DAT and keep that entry's hash.
            if (CurrentGame == GameType.FarCry3) {
                tmpBtytes = GetFileFromDat(FatPath.Replace(FCMainModifyFile, "common"), creditsFile);
                origEntry.NameHash = Hash(creditsFile);
            }
            if (CurrentGame == GameType.FarCry4) {
                tmpBtytes = GetFileFromDat(FatPath.Replace(FCMainModifyFile, "patch"), creditsFile);
                origEntry.NameHash = Hash(creditsFile);
            }
            if (CurrentGame == GameType.FarCry5) {
                tmpBtytes = GetFileFromStream(outputDat, creditsFile, origCredits);
            }
            if (CurrentGame == GameType.FarCryNewDawn) {
                tmpBtytes = GetFileFromStream(outputDat, creditsFile, origCredits);
            }
            if (CurrentGame == GameType.FarCry6) {
                tmpBtytes = GetFileFromDat(FatPath.Replace(FCMainModifyFile, "common"), creditsFile);
                origEntry.NameHash = Hash(creditsFile);
            }
            // A leading byte-order mark or zero-width space is trimmed so XDocument.Parse does not
            // fail on it.
            var doc = XDocument.Parse(Encoding.UTF8.GetString(tmpBtytes).Trim('\uFEFF', '\u200B'));
            var element = doc.Root.Element("section");
            // For Far Cry 6 the credits are inserted right after the first string whose category
            // is CREDIT_IMAGE_. Moving previous forward each time keeps them in the order
            // ReturnCredits gives; with no such string, First throws.
            if (CurrentGame == GameType.FarCry6) {
                var previous = element
                    .Elements("string")
                    .Where((a) =>  a.Attribute("category").Value == "CREDIT_IMAGE_")
                    .First();
                var creds = Credits.ReturnCredits(CurrentGame, version);
                foreach (var creditEntry in creds) {
                    var cat = creditEntry.Header ? "CREDIT_JOBTITLE_" : "CREDIT_NAME_";
                    var creditElement = new XElement("string",
                        new XAttribute("category", cat),
                        new XAttribute("platform", 63),
                        new XAttribute("value", creditEntry.Credit));
                    previous!.AddAfterSelf(creditElement);
                    previous = creditElement;
                }
            } else {
                // Other games number their strings through an enum suffix such as Name_N. All
                // children are removed and re-added so the credits can be placed ahead of the
                // entry numbered 1 while every later entry is renumbered. Elements whose suffix is
                // not an integer are not re-added.
                var storedElements = element?.Elements().ToList();
                element?.RemoveNodes();
                var credCount = 0;
                foreach (var xElement in storedElements) {
                    var s = xElement.Attribute("enum").Value;
                    var index = s.LastIndexOf('_');
                    if (int.TryParse(s.Substring(index + 1), out int currentValue)) {
                        // When suffix 1 is reached, the k credits take numbers 1 to k, and
                        // credCount ends at k after the decrement. Entries before it keep their
                        // numbers (credCount is 0), and this entry and all later ones shift by k.
                        // For example, X_0, X_1, X_2 with 3 credits become X_0, credits 1 to 3,
                        // X_4, X_5.
                        if (currentValue == 1) {
                            credCount = currentValue;
                            var creds = Credits.ReturnCredits(CurrentGame, version);
                            foreach (var creditEntry in creds) {
                                var cat = creditEntry.Header ? "Credit_Title_" : "Credit_Name_";
                                element!.Add(new XElement("string",
                                    new XAttribute("enum", cat + credCount),
                                    new XAttribute("value", creditEntry.Credit)));
                                credCount++;
                            }

                            credCount--;
                        }

                        var enumPrefix = xElement.Attribute("enum").Value.Substring(0, s.LastIndexOf('_'));
                        xElement.Attribute("enum").Value = String.Format("{0}_{1}", enumPrefix, currentValue + credCount);
                        element.Add(xElement);
                    }
                }
            }

            tmpBtytes = Encoding.UTF8.GetBytes(doc.ToString());
            // The entry describes the appended bytes as stored uncompressed. Far Cry 3 and 4 get
            // an UncompressedSize of 0, the same convention CreateNewFat uses for version 9 stored
            // entries.
            origEntry.Offset = outputDat.Position;
            origEntry.CompressionScheme = CompressionScheme.None;
            origEntry.UncompressedSize = (uint)(CurrentGame == GameType.FarCry3 || CurrentGame == GameType.FarCry4 ? 0 : tmpBtytes.Length);
            origEntry.CompressedSize = (uint)tmpBtytes.Length;
            outputDat.Write(tmpBtytes, 0, tmpBtytes.Length);
            // Aligning to 16 keeps the next appended file's offset representable in version 11,
            // whose FAT stores offsets divided by 16.
            outputDat.Seek(NumberHelpers.Align(outputDat.Position, 16), SeekOrigin.Begin);
            return origEntry;
        }

        /// <summary>
        /// Turns each data file in a mod zip into a PackageFile that GetFile will read back from
        /// the zip by full path. Metadata, images, text, backups and prepacked XML files are
        /// skipped, as are entries without an extension. Prepacked DAT files also add their
        /// contents to package.Internal_PrepackedFiles.
        /// </summary>
        private List<PackageFile> AlternativePackageFiles(IReadOnlyCollection<ZipArchiveEntry> zipArchiveEntries, string directory, Package package) {
            List<PackageFile> filesList = new List<PackageFile>();
            foreach (ZipArchiveEntry zipArchiveEntry in zipArchiveEntries) {
                if (Path.HasExtension(zipArchiveEntry.FullName) &&
                    zipArchiveEntry.Name.ToLowerInvariant() != "info.xml" &&
                    zipArchiveEntry.Name.ToLowerInvariant() != "info_replace.xml" &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".bak") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".jpg") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".png") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".gif") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".txt") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".prepacked.xml") &&
                    !zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".prepackedhd.xml")) {
                    // A first folder named usehd or usehdandpatch only sets a flag and is removed
                    // from the target path. For example, usehd/gfx/a.xbt becomes gfx\a.xbt with
                    // UseHD set.
                    var targetFile = zipArchiveEntry.FullName.Replace("/", "\\").ToLowerInvariant();
                    var hd = targetFile.Split('\\')[0] == "usehd";
                    var hdAP = targetFile.Split('\\')[0] == "usehdandpatch";
                    targetFile = targetFile.Replace("usehd\\", "").Replace("usehdandpatch\\", "");
                    PackageFile packageFile = new PackageFile {
                        Source = zipArchiveEntry.FullName.ToLowerInvariant(),
                        Internal_AlternativePackageFile = true,
                        Internal_ModifiedFilesDir = directory,
                        Internal_PackageFileName = package.Filename
                    };
                    // Prepacked archives get a target of their zip path plus a random string,
                    // hashed with Hash rather than FileNameToHash, so each one is added under its
                    // own name.
                    if (zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".prepacked.dat")) {
                        packageFile.Prepacked = true;
                        packageFile.Target = zipArchiveEntry.FullName.ToLowerInvariant() + Helpers.RandomString();
                        packageFile.TargetHash = Hash(packageFile.Target);
                        package.Internal_PrepackedFiles.AddRange(LoadPrepackedFiles(packageFile));
                    } else if (zipArchiveEntry.Name.ToLowerInvariant().EndsWith(".prepackedhd.dat")) {
                        packageFile.PrepackedHD = true;
                        packageFile.Target = zipArchiveEntry.FullName.ToLowerInvariant() + Helpers.RandomString();
                        packageFile.TargetHash = Hash(packageFile.Target);
                        package.Internal_PrepackedFiles.AddRange(LoadPrepackedFiles(packageFile));
                    } else {
                        // An empty FromDatFile routes GetFile to the zip branch, where the
                        // alternative-package flag makes it match this Source against the entry's
                        // full name.
                        packageFile.FromDatFile = "";
                        packageFile.Target = targetFile;
                        packageFile.UseHD = hd;
                        packageFile.UseHDAndPatch = hdAP;
                        packageFile.TargetHash = Helpers.FileNameToHash(packageFile.Target);
                    }

                    filesList.Add(packageFile);
                }
            }

            return filesList;
        }
    }
}
