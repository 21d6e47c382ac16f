/*
 * Moves firmware files between the PC and the drive's control module. Each transfer is agreed
 * through a Modbus TCP handshake on three registers of station 200; shell commands then remove,
 * copy and sync files on the device, and Ftp moves the bytes. An upload through DoFileExchange
 * writes a key to CP2000 and checks that it reads back. It then posts a request in CP2001, polls
 * CP2002 until the device accepts, sends the file (plus the other module files in package mode)
 * and posts upload_ok. For device-to-PC, DoFileDownload posts the request, GetFileDownloadSts
 * reads the device status, and DownloadFile fetches the file and posts download_ok or
 * download_fail.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;


namespace ServoDrive_FUT
{
    class File_Intf
    {
        /// <summary>
        /// Packs one 32-bit register value: the four byte fields overlay the bytes of dword, so
        /// setting the bytes and then sending dword writes all four at once, and reading into dword
        /// fills the bytes. Which byte sits where in the integer follows the machine's byte order;
        /// on little-endian hardware sw_cmd is the lowest byte.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct    file_exchange_intf
        {
            [FieldOffset(0)] public Byte    sw_cmd;
            [FieldOffset(1)] public Byte    file_type;
            [FieldOffset(2)] public Byte    file_status;
            [FieldOffset(3)] public Byte    sub_node;
            [FieldOffset(0)] public int     dword;
        }

        // CM cpu
        public enum cm_app_type
        {
            r5f0_0_app = 0,
            r5f0_1_app = 1,
            r5f1_0_app = 2,
            r5f1_1_app = 3,
            a53_app = 4
        }

        /// <summary>
        /// Command codes placed in the sw_cmd byte of CP2001; a request code opens a transfer and
        /// the matching ok or fail code closes it.
        /// </summary>
        private enum file_op_code
        {
            reset = 0,
            upload_req = 1,
            upload_ok = 2,
            upload_fail = 3,
            download_req = 4,
            download_ok = 5,
            download_fail = 6
        }

        private struct fw_type_bin_name
        {
            public fw_upg_type_sw   type;
            public string bin_name;
        }

        /// <summary>
        /// Names of firmware files sent to the device, used both as the name inside the source and
        /// as the file name under /media/ram; invalid maps to an empty name.
        /// </summary>
        private static readonly fw_type_bin_name[] type_name_tbl = new fw_type_bin_name[]
        {
            new fw_type_bin_name { type = fw_upg_type_sw.invalid, bin_name = "" },
            new fw_type_bin_name { type = fw_upg_type_sw.Power_MCU, bin_name = "mot_fw.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Ctrl_FPGA, bin_name = "cm_fpga_fw.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Drive_MCU, bin_name = "dm_mcu_fw.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Drive_FPGA, bin_name = "dm_fpga_fw.bin" }
        };

        /// <summary>
        /// Names of firmware files read back from the device, used by DownloadBinFile for the
        /// device path and the local destination alike.
        /// </summary>
        private static readonly fw_type_bin_name[] dev_upload_name_tbl = new fw_type_bin_name[]
        {
            new fw_type_bin_name { type = fw_upg_type_sw.invalid, bin_name = "" },
            new fw_type_bin_name { type = fw_upg_type_sw.Power_MCU, bin_name = "mot_fw_rd.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Ctrl_FPGA, bin_name = "cm_fpga_fw_rd.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Drive_MCU, bin_name = "dm_mcu_fw_rd.bin" },
            new fw_type_bin_name { type = fw_upg_type_sw.Drive_FPGA, bin_name = "dm_fpga_fw_rd.bin" }
        };

        /// <summary>
        /// Modbus station and register addresses of the handshake: CP2000 holds the key, CP2001 the
        /// command word and CP2002 the device's status word.
        /// </summary>
        const int kCtrlModuleStation = 200;
        const ushort kCP2000Addr = 0x200;
        const ushort kCP2001Addr = 0x202;
        const ushort kCP2002Addr = 0x204;

        /// <summary>
        /// Status codes read from the file_status byte of CP2002; values run from 0 in declaration
        /// order, so not_support is 1 and download_processing is 6.
        /// </summary>
        public enum file_sts_code
        {
            no_file_present = 0,
            not_support,
            can_be_upload,
            cannot_be_upload,
            in_ftp_already,
            can_be_download,
            download_processing
        }

        /// <summary>
        /// Linear search of type_name_tbl; a type with no entry gives an empty string, the same as
        /// invalid.
        /// </summary>
        internal static string GetFwBinName(fw_upg_type_sw type)
        {
            foreach (fw_type_bin_name w in type_name_tbl)
            {
                if (w.type == type) { return w.bin_name; }
            }
            return "";
        }

        /// <summary>
        /// Same lookup over the read-back table, but it also stores the found name in
        /// FWUpg.cur_upload_bin_file; when nothing matches, that field keeps its earlier value.
        /// </summary>
        static string GetUploadFwFileName(fw_upg_type_sw type)
        {
            foreach (fw_type_bin_name w in dev_upload_name_tbl)
            {
                if (w.type == type) { FWUpg.cur_upload_bin_file = w.bin_name; return w.bin_name; }
            }
            return "";
        }

        /// <summary>
        /// Places one file at /media/ram on the device: a successful stat is taken to mean an old
        /// copy exists, which is removed first. MCU images are flagged as encoded, and package mode
        /// reads from the package. An FTP exception is logged and returned as file_exchange_fail
        /// with nothing recorded; on success the device is synced and the path recorded.
        /// </summary>
        static result UploadBinFile(string file_path, fw_upg_type_sw type)
        {
            string upload_file_name = GetFwBinName(type);
            string file_full_name = "/media/ram/" + upload_file_name;
            
            if (Shell_cmd.Cmd_SendwAckCheck_Line("stat " + file_full_name) == Shell_cmd.result.exchange_ok)
            {
                Shell_cmd.Cmd_Send_Line("rm " + file_full_name);
            }

            Ftp.ftp_info ftp_info = new Ftp.ftp_info(0);
            ftp_info.file_path = file_path;
            ftp_info.file_name = upload_file_name;
            
            if (FWUpg.is_pkg_mode) { ftp_info.src_from_pkg = true; }
            if (type == fw_upg_type_sw.Power_MCU || type == fw_upg_type_sw.Drive_MCU) { ftp_info.src_encoded = true; }

            try
            {
                Ftp.upload(ftp_info);
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return result.file_exchange_fail;
            }

            Shell_cmd.Cmd_Send_Line("sync");
            Utility.PushDevFileToList(file_full_name);
            return result.file_exchange_ok;
        }

        static result UploadOtherBinFile()
        {

            // Upload other bin files
            for (fw_upg_type_sw type = fw_upg_type_sw.Power_MCU; (int)type < 8; ++type)
            {
                if (type == fw_upg_type_sw.Power_MCU)
                {
                    FWUpg.upgrading_item = FWUpg.upg_ordering_table[8].type;
                }
                else if (type == fw_upg_type_sw.Drive_MCU)
                {
                    FWUpg.upgrading_item = FWUpg.upg_ordering_table[1].type;
                }
                else if (type == fw_upg_type_sw.Drive_FPGA)
                {
                    FWUpg.upgrading_item = FWUpg.upg_ordering_table[0].type;
                }
                else if (type == fw_upg_type_sw.Ctrl_FPGA)
                {
                    // skip ctrl fw
                    continue;
                }

                // Each file is removed from /home/data/firmware if present, sent to /media/ram by
                // FTP and copied back into /home/data/firmware. The first FTP failure ends the
                // loop with file_exchange_fail, and files handled earlier stay in place.
                string upload_file_name = GetFwBinName(type);
                string device_file_name = "/home/data/firmware/" + upload_file_name;
                if (Shell_cmd.Cmd_SendwAckCheck_Line("stat " + device_file_name) == Shell_cmd.result.exchange_ok)
                {
                    Shell_cmd.Cmd_Send_Line("rm " + device_file_name);
                }

                Ftp.ftp_info ftp_info = new Ftp.ftp_info(0);
                ftp_info.file_path = FWUpg.browse_file;
                ftp_info.file_name = upload_file_name;
                ftp_info.src_from_pkg = true;
                if (type == fw_upg_type_sw.Power_MCU || type == fw_upg_type_sw.Drive_MCU) { ftp_info.src_encoded = true; }

                try
                {
                    Ftp.upload(ftp_info);
                }
                catch (Exception e)
                {
                    FWUpg.PushErrorToList(e);
                    return result.file_exchange_fail;
                }

                string file_full_name = "/media/ram/" + upload_file_name;
                Shell_cmd.Cmd_Send_Line("cp " + file_full_name + " /home/data/firmware");
                Shell_cmd.Cmd_Send_Line("sync");

                Utility.PushDevFileToList(file_full_name);
            }

            return result.file_exchange_ok;
        }

        /// <summary>
        /// Fetches a read-back file from /media/ram on the device; file_path is the local
        /// destination, built from FWUpg.fw_rd_bin_path and the same name.
        /// </summary>
        static result DownloadBinFile(fw_upg_type_sw file_type)
        {
            string download_file_name = GetUploadFwFileName(file_type);
            string file_full_name = "/media/ram/" + download_file_name;

            Shell_cmd.Cmd_SendwAckCheck_Line("stat " + file_full_name);

            Ftp.ftp_info ftp_info = new Ftp.ftp_info(0);
            ftp_info.file_name = download_file_name;
            ftp_info.file_path = FWUpg.fw_rd_bin_path + download_file_name;

            try
            {
                Ftp.download(ftp_info);
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return result.file_exchange_fail;
            }

            Utility.PushDevFileToList(file_full_name);
            return result.file_exchange_ok;
        }


        // Do file upload
        private static result DoFileUpload(string file_path, fw_upg_type_sw type, int sub_node)
        {
            // A Modbus exception at any step returns comm_error at once, and a refused status or
            // FTP error returns file_exchange_fail. On those early returns upload_ok is never
            // written, so CP2001 still holds upload_req.
            int read_back_data = 0;

            try { Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2000Addr, 0x46575550); }
            catch (Exception) { return result.comm_error; }

            Thread.Sleep(100);

            try { Modbus_tcp.Modbus_ReadParaMeter(kCtrlModuleStation, kCP2000Addr, ref read_back_data); }
            catch (Exception) { return result.comm_error; }

            // The key written to CP2000 must read back unchanged after the pause; any other value
            // ends the exchange as comm_error.
            if (read_back_data != 0x46575550) { return result.comm_error; }

            // Command word for CP2001, cleared and then filled byte by byte. The same buffer is
            // reused at the end with only sw_cmd changed, so file_type and sub_node carry over
            // into the upload_ok write.
            file_exchange_intf r29_work_buf = new file_exchange_intf();

            r29_work_buf.dword = 0;
            r29_work_buf.file_type = (byte)type;
            // The cast keeps only the low byte, so a sub_node of 300 is sent as 44.
            r29_work_buf.sub_node = (byte)sub_node;
            r29_work_buf.sw_cmd = (byte)file_op_code.upload_req;

            try { Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2001Addr, r29_work_buf.dword); }
            catch (Exception) { return result.comm_error; }

            Thread.Sleep(100);

            // Preset to no_file_present so the buffer holds a known value before the first read
            // replaces it.
            file_exchange_intf cp2002_work_buf = new file_exchange_intf();

            cp2002_work_buf.dword = 0;
            cp2002_work_buf.file_status = (byte)file_sts_code.no_file_present;

            // This loop has no timeout. It ends when the drive reports can_be_upload, when it
            // refuses the file (not_support or cannot_be_upload), or when a read throws, which
            // returns comm_error.
            do
            {
                try { Modbus_tcp.Modbus_ReadParaMeter(kCtrlModuleStation, kCP2002Addr, ref cp2002_work_buf.dword); }
                catch (Exception) { return result.comm_error; }

                if (cp2002_work_buf.file_status == (byte)file_sts_code.not_support ||
                    cp2002_work_buf.file_status == (byte)file_sts_code.cannot_be_upload) { return result.file_exchange_fail; }

                Thread.Sleep(100);
            } while (cp2002_work_buf.file_status != (byte)file_sts_code.can_be_upload);

            result upload_result = UploadBinFile(file_path, type);

            if (upload_result != result.file_exchange_ok) { return upload_result; }

            Thread.Sleep(100);

            // For upgrading firmware package, need to write other drive module FW
            if (FWUpg.is_pkg_mode)
            {
                // Package mode adds the other module files only when the control FPGA is the item
                // being uploaded.
                if (type == fw_upg_type_sw.Ctrl_FPGA)
                {
                    upload_result = UploadOtherBinFile();

                    if (upload_result != result.file_exchange_ok) { return upload_result; }
                }
            }

            Thread.Sleep(100);

            r29_work_buf.sw_cmd = (byte)file_op_code.upload_ok;

            try { Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2001Addr, r29_work_buf.dword); }
            catch (Exception) { return result.comm_error; }

            return result.file_exchange_ok;
        }


        // Do file download
        private static result DoFileDownload(fw_upg_type_sw type, int sub_node)
        {
            // Performs the same key check as the upload with longer pauses, but it only posts
            // download_req and returns. Reading the status and moving the file are handled
            // separately by GetFileDownloadSts and DownloadFile.
            int read_back_data = 0;

            try { Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2000Addr, 0x46575550); }
            catch (Exception) { return result.comm_error; }

            Thread.Sleep(500);

            try { Modbus_tcp.Modbus_ReadParaMeter(kCtrlModuleStation, kCP2000Addr, ref read_back_data); }
            catch (Exception) { return result.comm_error; }

            if (read_back_data != 0x46575550) { return result.comm_error; }

            file_exchange_intf r29_work_buf = new file_exchange_intf();

            r29_work_buf.dword = 0;
            r29_work_buf.file_type = (byte)type;
            r29_work_buf.sub_node = (byte)sub_node;
            r29_work_buf.sw_cmd = (byte)file_op_code.download_req;

            try { Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2001Addr, r29_work_buf.dword); }
            catch (Exception) { return result.comm_error; }

            return result.file_exchange_ok;
        }

        public static result GetFileDownloadSts(fw_upg_type_sw type, out file_sts_code sts)
        {
            // A single read of CP2002 supplies the status byte. If the read throws, sts is set to
            // download_processing and comm_error is returned.
            file_exchange_intf cp2002_work_buf = new file_exchange_intf();

            cp2002_work_buf.dword = 0;
            cp2002_work_buf.file_status = (byte)file_sts_code.no_file_present;

            try { Modbus_tcp.Modbus_ReadParaMeter(kCtrlModuleStation, kCP2002Addr, ref cp2002_work_buf.dword); }
            catch (Exception) { sts = file_sts_code.download_processing; return result.comm_error; }

            Thread.Sleep(500);

            // The byte is cast straight to file_sts_code; a value above 6 becomes an unnamed enum
            // value rather than an error.
            sts = (file_sts_code)cp2002_work_buf.file_status;
            return result.file_exchange_ok;
        }

        public static result DownloadFile(fw_upg_type_sw type)
        {
            // download_ok, or download_fail when the transfer failed, is written below. The
            // transfer result is passed back to the caller only afterwards.
            result result = DownloadBinFile(type);
           
            // The closing word carries only the type and command; sub_node stays 0 here.
            file_exchange_intf r29_work_buf = new file_exchange_intf();

            r29_work_buf.dword = 0;
            r29_work_buf.file_type = (byte)type;
            r29_work_buf.sw_cmd = (byte)(result == result.file_exchange_ok ? file_op_code.download_ok : file_op_code.download_fail);

            // This write is not wrapped in try, so a Modbus exception here reaches the caller
            // instead of becoming comm_error.
            Modbus_tcp.Modbus_WriteParaMeter(kCtrlModuleStation, kCP2001Addr, r29_work_buf.dword);

            Thread.Sleep(500);

            return result;
        }

        /// <summary>
        /// is_dev_upload false means PC to device, a full upload; true means device to PC, which
        /// here only starts the request.
        /// </summary>
        public static result DoFileExchange(string file_path, fw_upg_type_sw type, bool is_dev_upload, int sub_node)
        {
            if (is_dev_upload == false)
            {
                return DoFileUpload(file_path, type, sub_node);
            }
            else
            {
                return DoFileDownload(type, sub_node);
            }
        }

        /// <summary>
        /// Any module other than control or drive is labelled Power Module.
        /// </summary>
        public static string GetModuleFWLabel(fw_upg_type_sw type)
        {
            module_type module = FWUpg.GetModuleFromFwType(type);

            if (module == module_type.control) { return "Ctrl Module"; }
            else if (module == module_type.drive) { return "Drive Module"; }
            else { return "Power Module"; }
        }

        /// <summary>
        /// Needs a successful shell login, otherwise it returns false without sending anything. The
        /// rm results are not checked, so true means only that the commands were sent.
        /// </summary>
        public static bool RemoveMetaDataFiles()
        {
            if (Shell_cmd.Login() != Shell_cmd.ssh_error.connected)
            {
                return false;
            }

            Shell_cmd.Cmd_Send_Line("rm /home/root/fw_upg_log.txt");
            Shell_cmd.Cmd_Send_Line("rm /home/root/fw_upg_result.txt");
            Shell_cmd.Cmd_Send_Line("sync");
            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// Outcome codes of the exchange methods: comm_error for Modbus failures or a bad key
        /// read-back, file_exchange_fail for refused or failed transfers.
        /// </summary>
        public enum result
        {
            file_exchange_ok,
            file_exchange_fail,
            comm_error,
            extract_ok,
            extract_ng
        }
    }
}
