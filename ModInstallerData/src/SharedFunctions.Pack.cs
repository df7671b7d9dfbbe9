using Gibbed.Dunia2.FileFormats;
using Gibbed.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        private string HDFatPath => FatPath.Replace("\\" + FCMainModifyFile + ".fat", "") + HDFileName;
        private string GameRoot => FatPath.Replace(FCDataPath + FCMainModifyFile + ".fat", "");

        /// <summary>
        /// Installs the included packages into the patch archive (and the HD archive for UseHD
        /// files). Returns false when nothing was packed: a selection that VerifySelectedPackages
        /// refuses touches no file, while a cancel or an error puts the original files back.
        /// </summary>
        public bool PackPatch(bool packCredits, string tempDir)
        {
            VerifySelectedPackages();
            if (!EnablePack)
                return false;
            Logging.Write("Packing selected packages...");
            FileStream dat = null, hd = null;
            ConcurrentDictionary<ulong, FatEntry> entries, hdEntries = null;
            try
            {
                dat = OpenForMods(FatPath, out entries);
                // Pairs read the game's own files, never the ones packed before them.
                var orig = new ConcurrentDictionary<ulong, FatEntry>(entries);
                var files = Packages.Where(p => p.Include && p.Files != null)
                    .SelectMany(p => p.Files.Where(f => f.OptionVal == null || f.OptionVal == p.GetSelectedOptionValue(f.OptionID))).ToList();
                for (int i = 0; i < files.Count && !MainClass.cancelPacking; i++)
                {
                    PackageFile file = files[i];
                    MainClass.progressValue = 1 + 98d * i / files.Count;
                    if (hd == null && (file.UseHD || file.UseHDAndPatch || file.PrepackedHD))
                        hd = OpenForMods(HDFatPath, out hdEntries);
                    if (file.Prepacked || file.PrepackedHD)
                    {
                        PackPrepackedFile(file, file.Prepacked ? dat : hd, file.Prepacked ? entries : hdEntries);
                        continue;
                    }
                    byte[] bytes = GetFile(file, orig, dat);
                    if (ReplacePackage_HasReplaces(file.Target))
                        bytes = ReplacePackage_ProccessOnFile(file.Target, bytes);
                    if (!file.UseHD)
                        AppendFile(dat, entries, file.TargetHash, bytes);
                    if (file.UseHD || file.UseHDAndPatch)
                        AppendFile(hd, hdEntries, file.TargetHash, bytes);
                }

                // Binary packages patch the game's bin files, each from its state before the
                // first pack.
                RestoreBackups(false);
                foreach (Package package in Packages.Where(p => p.Include && p.IsBinaryPackage && !MainClass.cancelPacking))
                {
                    string binFile = GameRoot + "bin\\" + package.BinaryReplaceFile;
                    if (!File.Exists(binFile + fatBakExt))
                        File.Copy(binFile, binFile + fatBakExt);
                    byte[] bytes = File.ReadAllBytes(binFile);
                    foreach (BinaryReplace binaryReplace in package.BinaryReplaces)
                        bytes = Helpers.ReplaceBytes(bytes, binaryReplace.Find, binaryReplace.Replace);
                    File.WriteAllBytes(binFile, bytes);
                    foreach (RHReplace rhReplace in package.RHReplaces)
                        CallResourceHackerForBinaryReplace(binFile, tempDir, package, rhReplace.ResourceFileName, rhReplace.Param);
                }

                if (!MainClass.cancelPacking)
                {
                    // FC5 and New Dawn rewrite the credits of their own table, so a table without
                    // them gets none.
                    if (packCredits && (entries.TryGetValue(CRC64.Hash(creditsFile), out FatEntry credits) || (CurrentGame != GameType.FarCry5 && CurrentGame != GameType.FarCryNewDawn)))
                    {
                        credits = CreateCredits(dat, credits);
                        entries[credits.NameHash] = credits;
                    }
                    CreateNewFat(FatPath, new SortedDictionary<ulong, FatEntry>(entries));
                    if (hd != null)
                        CreateNewFat(HDFatPath, new SortedDictionary<ulong, FatEntry>(hdEntries));
                    else
                        RestoreOnlyRtroBakBackup(false, HDFatPath + fatBakExt, HDFatPath.Replace(".fat", ".dat"), HDFatPath);
                }
            }
            catch
            {
                dat?.Close();
                hd?.Close();
                RestoreBackups();
                throw;
            }
            dat.Close();
            hd?.Close();
            if (MainClass.cancelPacking)
            {
                Logging.Write("Packing was cancelled, restoring original files.");
                RestoreBackups();
                return false;
            }
            Logging.Write("Packing completed.");
            return true;
        }

        /// <summary>
        /// The backup is made on the first pack only, so the entries and the data length always
        /// come from the game's table; the data is cut back to that length, dropping the mods of
        /// the previous pack, and the spacer goes before the new ones.
        /// </summary>
        private FileStream OpenForMods(string fatFile, out ConcurrentDictionary<ulong, FatEntry> entries)
        {
            string datFile = fatFile.Replace(".fat", ".dat");
            if (!File.Exists(fatFile + fatBakExt))
                CreateRtroBak(datFile, fatFile, fatFile + fatBakExt);
            entries = GetFatEntriesC(fatFile + fatBakExt, true, out long datLength);
            FileStream dat = File.Open(datFile, FileMode.Open, FileAccess.ReadWrite);
            dat.SetLength(datLength);
            dat.Seek(datLength, SeekOrigin.Begin);
            dat.Write(datFileSpacer, 0, datFileSpacer.Length);
            dat.Seek(NumberHelpers.Align(dat.Position, 16), SeekOrigin.Begin);
            return dat;
        }

        private static void AppendFile(FileStream dat, ConcurrentDictionary<ulong, FatEntry> entries, ulong hash, byte[] bytes)
        {
            entries[hash] = new FatEntry { NameHash = hash, UncompressedSize = (uint)bytes.Length, CompressedSize = (uint)bytes.Length, Offset = dat.Position, CompressionScheme = CompressionScheme.None };
            dat.Write(bytes, 0, bytes.Length);
            // Version 11 tables store offsets in 16-byte units.
            dat.Seek(NumberHelpers.Align(dat.Position, 16), SeekOrigin.Begin);
        }

        /// <summary>
        /// Puts back the patch and HD tables and data (unless tables is false) and the bin files
        /// from their .rtroBak backups. Returns the bin files that could not be restored.
        /// </summary>
        public List<string> RestoreBackups(bool tables = true)
        {
            if (tables)
            {
                RestoreOnlyRtroBakBackup(false, FatPath + fatBakExt, FatPath.Replace(".fat", ".dat"), FatPath);
                RestoreOnlyRtroBakBackup(false, HDFatPath + fatBakExt, HDFatPath.Replace(".fat", ".dat"), HDFatPath);
            }
            List<string> failed = new List<string>();
            foreach (string backupFile in Directory.GetFiles(GameRoot + "bin", "*.rtroBak"))
            {
                string binFile = backupFile.Replace(fatBakExt, "");
                try //rare case ?
                {
                    // File.Move fails if the target exists, so the current
                    // file is deleted first.
                    File.Delete(binFile);
                    File.Move(backupFile, binFile);
                    Logging.Write("File " + backupFile + " was restored.");
                }
                catch (Exception e)
                {
                    Logging.Write("AV probably blocking file " + binFile + devNote + e.ToString());
                    failed.Add(binFile);
                }
            }
            return failed;
        }

        /// <summary>
        /// MD5 of every file in filesToCheckHashes as the game had it: a packed patch is hashed
        /// through its backup, a patched bin file through its .rtroBak copy. A file that cannot be
        /// read gets "error".
        /// </summary>
        public Dictionary<string, string> GetOriginalHashes()
        {
            string bak = FatPath + fatBakExt;
            long datLength = 0;
            if (File.Exists(bak))
                GetFatEntries(bak, true, out datLength);
            string[] patch = File.Exists(bak) ? GetPatchHashes(bak, 20, datLength) : GetPatchHashes();
            var hashes = new Dictionary<string, string>();
            foreach (string file in filesToCheckHashes.Keys)
            {
                string path = GameRoot + file;
                path = File.Exists(path + fatBakExt) ? path + fatBakExt : path;
                hashes[file] = file == FCMainModifyFile + ".fat" ? patch[0] : file == FCMainModifyFile + ".dat" ? patch[^1]
                    : File.Exists(path) ? MD5.HashData(File.ReadAllBytes(path)).ByteArrayToHexViaLookup32() : "error";
            }
            return hashes;
        }

        /// <summary>
        /// True when every checked file has one of the hashes of the supported game version.
        /// </summary>
        public bool VerifyPatchHashes()
        {
            foreach (var hash in GetOriginalHashes().Where(h => !filesToCheckHashes[h.Key].Contains(h.Value)))
            {
                Logging.Write("File " + hash.Key + " has unknown hash " + hash.Value + ".");
                return false;
            }
            return true;
        }
    }
}
