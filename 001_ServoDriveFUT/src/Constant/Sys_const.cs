/*
 * Holds fixed values for the upgrade code: numeric limits, an IPv4 address pattern, the supported
 * package versions and a table of shell command lines for each upgrade step. Scripts.GetScript
 * turns a steps value into the non-empty commands of the matching kCmdSet row, so the enum order
 * and the row order of the table must stay aligned.
 */
using System.Collections;
using System.Collections.Generic;


/// <summary>
/// System wide constant
/// </summary>
namespace Constant {
    /// <summary>
    /// System constant
    /// </summary>
    public static class Sys_const {
        //integer constant
        public const int kCMStationID   =   200;
        /// <summary>
        /// 502 is the registered Modbus TCP port.
        /// </summary>
        public const int kMbsTcpPort    =   502;
        /// <summary>
        /// 200 * 256 * 1024 = 52,428,800 bytes, which fits easily within an int.
        /// </summary>
        public const int kMaxPkgByteSize=   (200 * 256 * 1024);
        /// <summary>
        /// 1012 * 1024 = 1,036,288 bytes.
        /// </summary>
        public const int kDMFPGABinMaxSize = (1012 * 1024);
        //as per package.bin constant
        public const int kMaxPkgItemNum =   20;
        //string constant
        public const string kIpAddrRegExPattern =   "^((?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))$";
        // integer array constant
        public static readonly int[] kSupportPkgVer = {
                1,
        };
        /// <summary>
        /// structure defines package meta data
        /// </summary>
        public struct pkg_meta {
            public int ver;
            public int item_num;
        }

    }
    /// <summary>
    /// special constants for script
    /// </summary>
    public static class Scripts {
        //const int
        private const int kMaxLineNum = 3;
        //enum - operation steps
        public enum steps {
            /// <summary>
            /// Each value is used directly as a row index into kCmdSet, so check_boot_app reads row
            /// 0 and update_a53_app reads row 1; inserting or reordering a member shifts every row
            /// read after it.
            /// </summary>
            check_boot_app = 0,
            update_a53_app = 1,
            update_boot_app = 2,
            update_r5f_0_0,
            update_r5f_0_1,
            update_r5f_1_0,
            update_r5f_1_1,
            sync,
            copy_rootfs_sh,
            copy_rootfs_app,
            update_boot_sh,
            create_fw_dir,
            end,
        }
        //IEnumerable - search unconsumed line
        public static IEnumerable<string> GetScript(steps step) {
            // Every row has kMaxLineNum (3) cells, and empty strings pad the shorter rows and are
            // skipped. So update_r5f_0_0 yields its cp line and then sync, while check_boot_app
            // yields only its stat line. As an iterator, it reads nothing until the caller
            // enumerates it.
            for (int i = 0 ; i < kMaxLineNum ; ++i) {
                if (kCmdSet[(int)step, i] != "") {
                    yield return kCmdSet[(int)step, i];
                }
            }
        }
        //string[] - command hint
        static readonly string[,] kCmdSet = {
                {"stat /home/data/firmware/W3_LinuxBoot", "", ""},
                { "chmod +x /media/ram/MultiDrive_Linux", "cp /media/ram/MultiDrive_Linux /home/data/firmware/MultiDrive_Linux", "sync" },
                { "chmod +x /media/ram/W3_LinuxBoot", "cp /media/ram/W3_LinuxBoot /home/data/firmware/W3_LinuxBoot", "sync" },
                { "cp /media/ram/ASDA_W3_R5F_0_0.img /home/data/firmware/ASDA_W3_R5F_0_0.img", "sync", "" },
                { "cp /media/ram/ASDA_W3_R5F_0_1.img /home/data/firmware/ASDA_W3_R5F_0_1.img", "sync", "" },
                { "cp /media/ram/ASDA_W3_R5F_1_0.img /home/data/firmware/ASDA_W3_R5F_1_0.img", "sync", "" },
                { "cp /media/ram/ASDA_W3_R5F_1_1.img /home/data/firmware/ASDA_W3_R5F_1_1.img", "sync", "" },
                {"sync", "", ""},
                { "cp /home/root/run.sh /home/root/mac_check.sh /home/root/log_file_mon.sh /home/data", "sync", "" },
                { "cp /lib/firmware/W3_LinuxBoot /lib/firmware/*.img /lib/firmware/MultiDrive_Linux /home/data/firmware", "sync", "" },
                { "chmod +x /media/ram/run.sh", "cp /media/ram/run.sh /home/data/", "sync" },
                { "mkdir /home/data/firmware" , "sync", ""},
        };
    }
};
