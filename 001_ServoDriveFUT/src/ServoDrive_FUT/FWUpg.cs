using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Constant;
using Modbus.HWCMessages;

namespace ServoDrive_FUT
{
    /// <summary>
    /// Progress and result report of the upgrade workers.
    /// </summary>
    public delegate void ReportProgress(upg_sts sts);

    /// <summary>
    /// Upgrade status. Every failure result lies below 0x18 and every success result at 0x18 or
    /// above; the progress values come after them and are never a result.
    /// </summary>
    public enum upg_sts
    {
        no_input_file = 0,
        invalid_file,
        invalid_item,
        no_selected_target,
        invalid_module,
        invalid_patch,
        invalid_ip_address,
        unencrypt_fw,
        connect_timeout,
        ftp_timeout,
        ssh_timeout,
        wait_ready_timeout,
        wait_finish_timeout,
        exchange_fail,
        download_fail,
        os_need_upgrade,
        dm_servo_on,
        donwload_ok = 0x18,
        os_upgrade_ok,
        upload_ok,
        connecting = 0x20,
        preparing,
        downloading,
        uploading,
        get_status,
        wait_for_enter_upgrade_mode,
        begin_of_upgrade,
        no_dm_servo_on,
    }

    /// <summary>
    /// Firmware type; (byte)type is the file type the device sees. Power_MCU to Drive_FPGA are
    /// the file exchange types, in the order of File_Intf's name tables.
    /// </summary>
    public enum fw_upg_type_sw
    {
        invalid = 0,
        Power_MCU = 4,
        Ctrl_FPGA = 5,
        Drive_MCU = 6,
        Drive_FPGA = 7,
        r5f0_0_app = 8,
        r5f0_1_app,
        r5f1_0_app,
        r5f1_1_app,
        a53_app,
        OS_patch,
    }

    public enum module_type
    {
        control,
        drive,
        power,
    }

    public enum pkg_sts
    {
        invalid,
        please_upgrade_tool,
        valid,
    }

    /// <summary>
    /// Shared state of one upgrade run and the file exchange process of the CM FPGA, drive and
    /// power modules.
    /// </summary>
    static class FWUpg
    {
        public struct upg_item
        {
            public fw_upg_type_sw type;
            public bool is_file_exchange_need;
        }

        /// <summary>
        /// Package upgrade order: drive FPGA and MCU, the control module items, then the power
        /// module. File_Intf reads [0], [1] and [8].
        /// </summary>
        public static readonly upg_item[] upg_ordering_table = new upg_item[]
        {
            new upg_item { type = fw_upg_type_sw.Drive_FPGA, is_file_exchange_need = true },
            new upg_item { type = fw_upg_type_sw.Drive_MCU, is_file_exchange_need = true },
            new upg_item { type = fw_upg_type_sw.Ctrl_FPGA, is_file_exchange_need = true },
            new upg_item { type = fw_upg_type_sw.r5f0_0_app, is_file_exchange_need = false },
            new upg_item { type = fw_upg_type_sw.r5f0_1_app, is_file_exchange_need = false },
            new upg_item { type = fw_upg_type_sw.r5f1_0_app, is_file_exchange_need = false },
            new upg_item { type = fw_upg_type_sw.r5f1_1_app, is_file_exchange_need = false },
            new upg_item { type = fw_upg_type_sw.a53_app, is_file_exchange_need = false },
            new upg_item { type = fw_upg_type_sw.Power_MCU, is_file_exchange_need = true },
        };

        public static string browse_file = "";
        public static bool is_pkg_mode;
        public static bool is_dev_upload;
        public static bool is_dm_seq_mode;
        public static bool is_console_mode;
        /// <summary>
        /// The address box starts with a valid address.
        /// </summary>
        public static bool isIpOk = true;
        public static fw_upg_type_sw upgrading_item = fw_upg_type_sw.invalid;
        public static int sub_node = -1;
        public static string cm_ip_addr = "";
        public static string root_fs_ftp_path = "/media/ram/";
        public static string os_patch_path = "";
        public static string tmp_os_patch_path = "";
        /// <summary>
        /// Ends with a separator, as the file name is joined to it directly.
        /// </summary>
        public static string fw_rd_bin_path = "";
        public static string fw_upg_log_path = "";
        public static string cur_upload_bin_file = "";
        public static string log_str_for_console = "";
        public static string upg_history_str = "";
        /// <summary>
        /// First is the newest error.
        /// </summary>
        public static LinkedList<Exception> error_history = new LinkedList<Exception>();

        private const string kDevLogFile = "/home/root/fw_upg_log.txt";
        private const string kDevResultFile = "/home/root/fw_upg_result.txt";
        private const ushort kCP2003Addr = 0x206;
        private const int kWaitReadyMs = 30000;
        private const int kWaitFinishMs = 600000;
        private const int kPollMs = 500;

        private static string stress_test_result_file = "";
        private static string dev_err_code = "";
        private static List<string> upg_history = new List<string>();

        public static void SysConstantInit(bool console_use)
        {
            is_console_mode = console_use;
            string base_dir = AppDomain.CurrentDomain.BaseDirectory;
            fw_rd_bin_path = Path.Combine(base_dir, "fw_rd_bin") + Path.DirectorySeparatorChar;
            fw_upg_log_path = Path.Combine(base_dir, "fw_upg_log") + Path.DirectorySeparatorChar;
            tmp_os_patch_path = Path.Combine(base_dir, "tmp_os_patch");
            stress_test_result_file = Path.Combine(base_dir, "stress_test_result.txt");
            log_str_for_console = "";
        }

        public static void DevErrCodeInit()
        {
            dev_err_code = "";
        }

        public static string GetDevErrCode()
        {
            return dev_err_code;
        }

        public static void ClearUpgHistory()
        {
            upg_history.Clear();
            upg_history_str = "";
        }

        public static void PushUpgHistory(fw_upg_type_sw type, upg_sts ret)
        {
            string label = File_Intf.GetModuleFWLabel(type);
            if (GetModuleFromFwType(type) == module_type.drive && sub_node != -1)
            {
                label += " #" + sub_node.ToString();
            }
            upg_history.Add(label + " " + type.ToString() + " : " + ret.ToString());
        }

        public static void GenUpgHistoryMsg()
        {
            upg_history_str = string.Join("\r\n", upg_history) + "\r\n";
        }

        public static void PushErrorToList(Exception e)
        {
            error_history.AddFirst(e);
        }

        /// <summary>
        /// Leaves BUSY, OK or NG with the error text for an outside test rig.
        /// </summary>
        public static void SetStressTestResult(string result, string err_msg = "")
        {
            File.WriteAllText(stress_test_result_file, result + "\r\n" + err_msg);
        }

        public static bool IsFwTypeNeedDoFileExchange(fw_upg_type_sw type)
        {
            return type == fw_upg_type_sw.Power_MCU || type == fw_upg_type_sw.Ctrl_FPGA
                || type == fw_upg_type_sw.Drive_MCU || type == fw_upg_type_sw.Drive_FPGA;
        }

        public static module_type GetModuleFromFwType(fw_upg_type_sw type)
        {
            if (type == fw_upg_type_sw.Drive_FPGA || type == fw_upg_type_sw.Drive_MCU) { return module_type.drive; }
            if (type == fw_upg_type_sw.Power_MCU) { return module_type.power; }
            return module_type.control;
        }

        /// <summary>
        /// Image names of the CM applications, as Scripts.kCmdSet copies them.
        /// </summary>
        public static string GetFwNameFromType(fw_upg_type_sw type)
        {
            switch (type)
            {
                case fw_upg_type_sw.r5f0_0_app: return "ASDA_W3_R5F_0_0.img";
                case fw_upg_type_sw.r5f0_1_app: return "ASDA_W3_R5F_0_1.img";
                case fw_upg_type_sw.r5f1_0_app: return "ASDA_W3_R5F_1_0.img";
                case fw_upg_type_sw.r5f1_1_app: return "ASDA_W3_R5F_1_1.img";
                case fw_upg_type_sw.a53_app: return "MultiDrive_Linux";
            }
            return "";
        }

        /// <summary>
        /// Installed drive-module count from the CM hardware configuration; 0 when it cannot be
        /// read.
        /// </summary>
        public static UInt16 GetInstalledDMNum()
        {
            try
            {
                ReadHWCResponse response = Modbus_tcp.master.ExecuteCustomMessage<ReadHWCResponse>(
                    new ReadHWCRequest((byte)Sys_const.kCMStationID, 1, 0, 1));
                return response.Data[0];
            }
            catch (Exception e)
            {
                PushErrorToList(e);
                return 0;
            }
        }

        public static upg_sts IsDMServoOn()
        {
            if (!Modbus_tcp.Modbus_Connect())
            {
                return upg_sts.connect_timeout;
            }
            int servo_on = 0;
            try { Modbus_tcp.Modbus_ReadParaMeter(Sys_const.kCMStationID, kCP2003Addr, ref servo_on); }
            catch (Exception e) { PushErrorToList(e); return upg_sts.connect_timeout; }
            return servo_on == 0 ? upg_sts.no_dm_servo_on : upg_sts.dm_servo_on;
        }

        /// <summary>
        /// The device starts each log line with its stamp, "[12] text". Only the lines newer than
        /// stamp are appended, and newStamp is the newest stamp seen.
        /// </summary>
        public static void LogAppend(in uint stamp, out uint newStamp, string deviceLog, out string append)
        {
            StringBuilder sb = new StringBuilder();
            newStamp = stamp;
            foreach (string line in deviceLog.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int end = line.IndexOf(']');
                uint line_stamp;
                if (!line.StartsWith("[") || end < 0 || !uint.TryParse(line.Substring(1, end - 1), out line_stamp)) { continue; }
                if (line_stamp > stamp)
                {
                    sb.Append(line.Substring(end + 1).Trim()).Append("\r\n");
                    newStamp = Math.Max(newStamp, line_stamp);
                }
            }
            append = sb.ToString();
        }

        public static void RemoveDevLog()
        {
            Shell_cmd.Cmd_Send_Line("rm " + kDevLogFile);
        }

        /// <summary>
        /// File exchange path of the CM FPGA, drive and power modules: send the image, then wait
        /// for the device to enter upgrade mode and to write its result. With is_dev_upload the
        /// device's image is read back to fw_rd_bin_path instead.
        /// </summary>
        public static upg_sts Process(ReportProgress report, fw_upg_type_sw type, int sub_node)
        {
            if (is_dev_upload)
            {
                return ProcessDevUpload(report, type, sub_node);
            }
            Ftp.ftp_info src = new Ftp.ftp_info(0);
            src.file_path = browse_file;
            src.file_name = File_Intf.GetFwBinName(type);
            src.src_from_pkg = is_pkg_mode;
            if (type == fw_upg_type_sw.Power_MCU || type == fw_upg_type_sw.Drive_MCU)
            {
                try
                {
                    if (!Ftp.IsEncoded(Ftp.ReadSource(src))) { return upg_sts.unencrypt_fw; }
                }
                catch (Exception e)
                {
                    PushErrorToList(e);
                    return upg_sts.invalid_file;
                }
            }
            report(upg_sts.downloading);
            File_Intf.result ret = File_Intf.DoFileExchange(browse_file, type, false, sub_node);
            if (ret == File_Intf.result.comm_error) { return upg_sts.connect_timeout; }
            if (ret != File_Intf.result.file_exchange_ok) { return upg_sts.exchange_fail; }

            report(upg_sts.wait_for_enter_upgrade_mode);
            Stopwatch sw = Stopwatch.StartNew();
            while (Shell_cmd.Cmd_SendwAckCheck_Line("stat " + kDevLogFile) != Shell_cmd.result.exchange_ok)
            {
                if (sw.ElapsedMilliseconds > kWaitReadyMs) { return upg_sts.wait_ready_timeout; }
                Thread.Sleep(kPollMs);
            }
            sw.Restart();
            while (true)
            {
                report(upg_sts.get_status);
                // The device writes "OK", or "NG" and its error code, when it is done.
                string result = Shell_cmd.Cmd_SendwStrCheck_Line("cat " + kDevResultFile).Trim();
                if (result == "OK") { return upg_sts.donwload_ok; }
                if (result.StartsWith("NG"))
                {
                    dev_err_code = result.Substring(2).Trim();
                    return upg_sts.download_fail;
                }
                if (sw.ElapsedMilliseconds > kWaitFinishMs) { return upg_sts.wait_finish_timeout; }
                Thread.Sleep(kPollMs);
            }
        }

        private static upg_sts ProcessDevUpload(ReportProgress report, fw_upg_type_sw type, int sub_node)
        {
            report(upg_sts.uploading);
            if (File_Intf.DoFileExchange("", type, true, sub_node) != File_Intf.result.file_exchange_ok)
            {
                return upg_sts.connect_timeout;
            }
            report(upg_sts.wait_for_enter_upgrade_mode);
            File_Intf.file_sts_code sts;
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                if (sw.ElapsedMilliseconds > kWaitReadyMs) { return upg_sts.wait_ready_timeout; }
                File_Intf.GetFileDownloadSts(type, out sts);
            } while (sts != File_Intf.file_sts_code.can_be_download);
            Directory.CreateDirectory(fw_rd_bin_path);
            try
            {
                if (File_Intf.DownloadFile(type) != File_Intf.result.file_exchange_ok) { return upg_sts.exchange_fail; }
            }
            catch (Exception e)
            {
                PushErrorToList(e);
                return upg_sts.connect_timeout;
            }
            return upg_sts.upload_ok;
        }
    }
}
