/*
 * Checks a firmware package archive and caches its items for an upgrade run. LoadPkg checks the
 * size and the meta version and count, and also returns the CRC. CheckIsSupportPkg matches the
 * entries against the names taken from FWUpg.upg_ordering_table. CreatePkgItemDataBase then reads
 * every entry into memory and records the CRC it was built for, so IsPkgCrcChanged tells whether a
 * rebuild is needed. GetPkgItem serves uploads from that cache, and module_need_upgrade holds
 * which modules a run covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Constant;

namespace ServoDrive_FUT
{
    /// <summary>
    /// Firmware package: a zip archive (*.zip, *.img) holding package.bin, the pkg_meta as two
    /// little-endian ints {ver, item_num}, and item_num images named as the device and the CM
    /// scripts name them.
    /// </summary>
    static class Pkg
    {
        private const string kMetaName = "package.bin";

        /// <summary>
        /// CRC32 of the browsed package as shown, X8; FutForm sets "012345678" to force a reload.
        /// </summary>
        public static string pkg_crc = "";
        private static string db_crc = "";
        private static Dictionary<string, byte[]> item_db = new Dictionary<string, byte[]>();
        private static Dictionary<module_type, bool> module_need_upgrade = new Dictionary<module_type, bool>
        {
            { module_type.control, true }, { module_type.drive, true }, { module_type.power, true },
        };

        /// <summary>
        /// File exchange items take the device binary names and the others take the CM image names;
        /// together they are every entry name a package may hold.
        /// </summary>
        private static IEnumerable<string> ItemNames()
        {
            foreach (FWUpg.upg_item item in FWUpg.upg_ordering_table)
            {
                yield return item.is_file_exchange_need ? File_Intf.GetFwBinName(item.type) : FWUpg.GetFwNameFromType(item.type);
            }
        }

        public static pkg_sts LoadPkg(ref UInt32 crc)
        {
            try
            {
                byte[] data = File.ReadAllBytes(FWUpg.browse_file);
                // The CRC is computed before the size check, so the caller gets it even for a
                // rejected package.
                crc = Crc32(data);
                if (data.Length > Sys_const.kMaxPkgByteSize) { return pkg_sts.invalid; }
                Sys_const.pkg_meta meta = ReadMeta(FWUpg.browse_file);
                if (!Sys_const.kSupportPkgVer.Contains(meta.ver))
                {
                    // With supported versions {1, 2}, version 3 asks for a newer tool while 0 is
                    // invalid.
                    return meta.ver > Sys_const.kSupportPkgVer.Max() ? pkg_sts.please_upgrade_tool : pkg_sts.invalid;
                }
                // item_num must lie from 1 to kMaxPkgItemNum.
                if (meta.item_num <= 0 || meta.item_num > Sys_const.kMaxPkgItemNum) { return pkg_sts.invalid; }
                return pkg_sts.valid;
            }
            catch (Exception e)
            {
                // Read and zip errors, a missing package.bin among them, make the package invalid.
                FWUpg.PushErrorToList(e);
                return pkg_sts.invalid;
            }
        }

        /// <summary>
        /// Every entry is a known item, their number is the meta's item_num, and the drive FPGA
        /// image fits its flash.
        /// </summary>
        public static bool CheckIsSupportPkg(string path)
        {
            try
            {
                Sys_const.pkg_meta meta = ReadMeta(path);
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    // package.bin is left out, so only the images are counted against item_num.
                    List<ZipArchiveEntry> entries = zip.Entries.Where(en => en.FullName != kMetaName).ToList();
                    if (entries.Count != meta.item_num) { return false; }
                    foreach (ZipArchiveEntry entry in entries)
                    {
                        // Names are compared exactly, case and any folder prefix included, so an
                        // image inside a folder fails.
                        if (!ItemNames().Contains(entry.FullName)) { return false; }
                        if (entry.FullName == File_Intf.GetFwBinName(fw_upg_type_sw.Drive_FPGA) && entry.Length > Sys_const.kDMFPGABinMaxSize) { return false; }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return false;
            }
        }

        private static Sys_const.pkg_meta ReadMeta(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(zip.GetEntry(kMetaName).Open()))
            {
                Sys_const.pkg_meta meta = new Sys_const.pkg_meta();
                meta.ver = reader.ReadInt32();
                meta.item_num = reader.ReadInt32();
                return meta;
            }
        }

        public static bool IsPkgCrcChanged()
        {
            return pkg_crc != db_crc;
        }

        /// <summary>
        /// Reads every item of the browsed package into memory, for the uploads of the run.
        /// </summary>
        public static void CreatePkgItemDataBase()
        {
            // Cleared first so that items of a package loaded earlier do not remain.
            item_db.Clear();
            using (ZipArchive zip = ZipFile.OpenRead(FWUpg.browse_file))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (MemoryStream ms = new MemoryStream())
                    using (Stream s = entry.Open())
                    {
                        s.CopyTo(ms);
                        // Keyed by the full entry name, so package.bin is cached too, and a
                        // repeated name keeps the last entry.
                        item_db[entry.FullName] = ms.ToArray();
                    }
                }
            }
            // db_crc is copied from pkg_crc, so pkg_crc must already hold the new package's CRC.
            db_crc = pkg_crc;
        }

        public static byte[] GetPkgItem(string name)
        {
            byte[] data;
            if (!item_db.TryGetValue(name, out data))
            {
                throw new FileNotFoundException("Package has no " + name);
            }
            return data;
        }

        public static void ClrCrc()
        {
            // Afterwards IsPkgCrcChanged is true unless pkg_crc is empty as well.
            db_crc = "";
        }

        public static bool GetIsModuleNeedUpgrade(module_type module)
        {
            // All three modules are in the map from the start, so the lookup cannot miss.
            return module_need_upgrade[module];
        }

        public static void SetIsModuleNeedUpgrade(module_type module, bool need)
        {
            module_need_upgrade[module] = need;
        }

        public static void SelectAllModules()
        {
            // The keys are copied first, so the loop does not enumerate the dictionary it writes
            // to.
            foreach (module_type module in module_need_upgrade.Keys.ToList())
            {
                module_need_upgrade[module] = true;
            }
        }

        private static UInt32 Crc32(byte[] data)
        {
            // Bitwise reflected CRC-32 with the start value and the result both inverted; empty
            // data gives 0.
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
