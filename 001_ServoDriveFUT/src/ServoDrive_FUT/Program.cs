/*
 * Entry point that chooses between the interactive window and an unattended console run. The
 * console run builds a FutForm whose progress callback prints each stage and feeds the form's log.
 * It then sets up FWUpg from the arguments, runs the checks and the package upgrade, and prints
 * the reports. Finally it removes the device and host files, closes the SSH and Modbus sessions,
 * and maps the result to the exit code.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Constant;

namespace ServoDrive_FUT
{
    static class Program
    {
        /// <summary>
        /// Without arguments the window. With the CM address and a package path, the console
        /// mode of an outside test rig: a package upgrade of all modules, exit code 1 on failure.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FutForm());
                return 0;
            }
            // Declared before the lambda so the lambda can refer to the form.
            FutForm form = null;
            form = new FutForm(true, sts =>
            {
                if (sts == upg_sts.begin_of_upgrade) { form.current_stamp_val = 0; }
                bool append_to_label;
                string msg = form.GetFWUpgStageMsg(sts, out append_to_label);
                Console.Write(msg);
                form.FW_UpgUpdateLog(msg, sts == upg_sts.get_status);
            });
            FWUpg.SysConstantInit(true);
            FWUpg.cm_ip_addr = args[0];
            // Without a second argument the path stays empty, and ConsoleUpgrade returns
            // no_input_file.
            FWUpg.browse_file = args.Length > 1 ? args[1] : "";
            FWUpg.is_pkg_mode = true;
            FWUpg.DevErrCodeInit();
            FWUpg.ClearUpgHistory();
            upg_sts result = ConsoleUpgrade(form);
            form.PrintSysErrReport(result);
            Console.WriteLine(form.SaveDetailLog(true));
            Utility.RemoveDevFiles();
            Utility.RemoveHostFiles();
            Shell_cmd.Logout();
            Modbus_tcp.Modbus_Disconnect();
            // Results at 0x18 or above are successes, so donwload_ok (0x18) exits with 0 and
            // connect_timeout exits with 1.
            return (int)result >= 0x18 ? 0 : 1;
        }

        /// <summary>
        /// The checks of FutForm.bw_DoWork, then the package upgrade.
        /// </summary>
        private static upg_sts ConsoleUpgrade(FutForm form)
        {
            // Local checks on the file, the package and the address come first, and the network is
            // touched only once they pass.
            if (FWUpg.browse_file == "") { return upg_sts.no_input_file; }
            if (!File.Exists(FWUpg.browse_file)) { return upg_sts.invalid_file; }
            if (!Regex.IsMatch(FWUpg.cm_ip_addr, Sys_const.kIpAddrRegExPattern)) { return upg_sts.invalid_ip_address; }
            UInt32 crc = 0;
            if (Pkg.LoadPkg(ref crc) != pkg_sts.valid || !Pkg.CheckIsSupportPkg(FWUpg.browse_file)) { return upg_sts.invalid_file; }
            // Set before CreatePkgItemDataBase, which records this CRC as its own.
            Pkg.pkg_crc = crc.ToString("X8");
            if (!Test.NetConnectionTest()) { return upg_sts.connect_timeout; }
            upg_sts ret = FWUpg.IsDMServoOn();
            // Any answer other than no_dm_servo_on stops the run, including a failed connection.
            if (ret != upg_sts.no_dm_servo_on) { return ret; }
            Pkg.SelectAllModules();
            Pkg.CreatePkgItemDataBase();
            return form.PKG_FWUpgrade();
        }
    }
}
