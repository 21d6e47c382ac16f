/*
 * Upgrades a CM unit over SSH and FTP. FwUpgradeWorker routes FPGA images to FWUpg.Process, OS
 * patch archives to CM_OSPatchUpgrade and every other type to CM_AppUpgrade, and each route logs
 * in through Shell_cmd first. The OS patch and app routes then check whether /home/data already
 * holds a boot copy. If it does not, they copy the running scripts and firmware there before
 * uploading with Ftp.upload and installing with shell commands, taken from Scripts or built per
 * file. State is shared through static FWUpg fields: os_patch_path is set by CM_IsOSPatchValid and
 * then read by the upgrade loop. ReportProgress needs a subscriber before any call, because the
 * routes raise it without a null check.
 */
using Modbus;
using Modbus.Device;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;
using Modbus.HWCMessages;
using Constant;


namespace ServoDrive_FUT
{
    class CM_fw_upg
    {
        #region upgrade settings and entry for app
        /// <summary>
        /// Install plan for one OS patch file. When is_rootfs_update is true, ssh_cmd is a partial
        /// UpdatePart.sh call that gets completed with the uploaded path. When it is false, the
        /// file is copied to target_path and marked executable. An empty target means the file is
        /// skipped.
        /// </summary>
        private struct upg_setting
        {
            public String target;           //exact file for update
            public string target_path;      //path for target, otherwise invalide
            public string ssh_cmd;          //command for execute
            public bool is_rootfs_update;   //update method, rootfs update or exe one
        }

        #region member definition
        /***********************************************/
        /// <summary>
        /// report event handler
        /// </summary>
        public event ReportProgress ReportProgress;
        #endregion



        /// <summary>
        /// check directory OS_patch include os patch
        /// </summary>
        private bool CM_IsOSPatchValid()
        {
            // UnGZipFile reports the extraction folder through this ref argument, and the
            // top-level files of that folder are then scanned for the release note.
            string unzipath = "";
            //is one valide zip
            if (!Utility.UnGZipFile(FWUpg.browse_file, ref unzipath))
            {
                return false;
            }
            foreach (string fname in Directory.EnumerateFiles(unzipath))
            {
                // Strips the folder and its separator: for unzipath C:\p and the file
                // C:\p\notes.txt, this leaves notes.txt.
                string shortname = fname.Substring(unzipath.Length + 1);
                if (shortname.Contains("os_patch_release_note.txt"))
                {
                    // Set only on success; CM_OSPatchUpgrade reads this path straight after the
                    // check.
                    FWUpg.os_patch_path = unzipath;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// refine setting for each file
        /// </summary>
        private void CM_SetUpgSetting(string file, ref upg_setting setting)
        {
            setting.ssh_cmd = "";
            setting.is_rootfs_update = true;
            setting.target = "";
            //k3
            if ( (file.ToUpper().Contains("K3"))&&(file.ToUpper().Contains(".DTB")))
            {
                setting.target = "k3-am642-evm.dtb.img";
                // The trailing space separates the numeric argument from the path that
                // CM_OSPatchUpgrade appends.
                setting.ssh_cmd = "./UpdatePart.sh 4 ";
            }
            //rootfs
            else if (file.ToUpper().Contains("ROOTFS"))
            {
                setting.target = "rootfs.bin.lzo.img";
                setting.ssh_cmd = "./UpdatePart.sh 5 ";
            }
            //kernal
            else if (file.ToUpper().Contains("UIMAGE"))
            {
                setting.target = "uImage.gz";
                setting.ssh_cmd = "./UpdatePart.sh 6 ";
            }
            //loader
            else if (file.ToUpper().Contains("LOADER"))
            {
                setting.target = "loader.bin";
                setting.ssh_cmd = "./UpdatePart.sh 999 ";
            }
            //uEnv
            else if (file.ToUpper().Contains("UENV"))
            {
                setting.target = "uEnv.img";
                setting.ssh_cmd = "./UpdatePart.sh 3 ";
            }
            //run.sh
            else if (file.ToUpper().Contains("SH"))
            {
                setting.target = file;
                // The leading space lets this be appended straight after the source in cp and
                // after chmod +x.
                setting.target_path = " /home/data/";
                setting.is_rootfs_update = false;
            }
            //FDT
            else if (file == "W3_LinuxBoot")
            {
                setting.target = file;
                setting.target_path = " /home/data/firmware/";
                setting.is_rootfs_update = false;
            }            
        }

        /// <summary>
        /// quote a value for use as one shell word
        /// </summary>
        private static string CM_ShellQuote(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' (close,
            // escaped quote, reopen), so a'b becomes 'a'\''b' and null becomes ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// OS upgrade
        /// </summary>
        private upg_sts CM_OSPatchUpgrade()
        {
            //validity checking
            if (!CM_IsOSPatchValid())
            {
                return upg_sts.invalid_patch;
            }
            ReportProgress(upg_sts.connecting);
            //login with cm via ssh
            if (Shell_cmd.Login() != Shell_cmd.ssh_error.connected)
            {
                return upg_sts.connect_timeout;
            }
            //copy latest roofs to data folder, inorder to use latest entry
            if (!CM_IsUpgradeBefore())
            {
                upg_sts ret = CM_RootFsCopy();
                if (ret != upg_sts.donwload_ok)
                {
                    return ret;
                }
            }
            //extract wanted file list
            IEnumerable<string> fileList = Directory.EnumerateFiles(FWUpg.os_patch_path);
            // EnumerateFiles is lazy, so the folder is listed once for each loop. This first pass
            // records every host file, matched or not, before any upload starts.
            foreach (string fname in fileList)
            {
                Utility.PushHostFileToList(fname);
            }
            foreach (string fname in fileList)
            {
                string shortname = fname.Substring(FWUpg.os_patch_path.Length + 1);
                upg_setting setting = new upg_setting();
                CM_SetUpgSetting(shortname, ref setting);
                // Files that match no rule skip the upload but still wait the 500 ms below.
                if (setting.target != "")
                {
                    ReportProgress(upg_sts.downloading);
                    System.Threading.Thread.Sleep(200);
                    Ftp.ftp_info ftp_info = new Ftp.ftp_info(0);
                    // The remote name is the fixed target, so any file whose name contains ROOTFS
                    // is uploaded as rootfs.bin.lzo.img.
                    ftp_info.file_name = setting.target;
                    ftp_info.file_path = fname;
                    try
                    {
                        Ftp.upload(ftp_info);
                    }
                    //FTP upload fail
                    catch (Exception e)
                    {
                        FWUpg.PushErrorToList(e);
                        // Stops at the first failed upload; files installed in earlier iterations
                        // stay on the device.
                        return upg_sts.ftp_timeout;
                    }
                    if (setting.is_rootfs_update)
                    {
                        // Completes the command: for a rootfs file it becomes ./UpdatePart.sh 5
                        // followed by root_fs_ftp_path and rootfs.bin.lzo.img.
                        setting.ssh_cmd += FWUpg.root_fs_ftp_path;
                        setting.ssh_cmd += setting.target;
                        // The PATH export and the command go out in one send, separated by CRLF
                        // with the export first, so the command runs with that PATH.
                        Shell_cmd.Cmd_Send_Line("export PATH=/usr/bin:/bin:/sbin:/usr/sbin:/usr/local/bin" + "\r\n" + setting.ssh_cmd);
                    }
                    else
                    {
                        // Only the file name is quoted. For run.sh this gives cp, then
                        // root_fs_ftp_path followed by 'run.sh', then /home/data/.
                        setting.ssh_cmd = "cp " + FWUpg.root_fs_ftp_path + CM_ShellQuote(setting.target) + setting.target_path;
                        Shell_cmd.Cmd_Send_Line(setting.ssh_cmd);
                        //additional chmod
                        setting.ssh_cmd = "";
                        // No space follows +x because target_path starts with one, giving chmod +x
                        // /home/data/'run.sh'.
                        setting.ssh_cmd = "chmod +x" + setting.target_path + CM_ShellQuote(setting.target);
                        Shell_cmd.Cmd_Send_Line(setting.ssh_cmd);
                    }
                    Shell_cmd.Cmd_Send_Line("sync");
                    Utility.PushDevFileToList(FWUpg.root_fs_ftp_path + ftp_info.file_name);
                }
                System.Threading.Thread.Sleep(500);
            }
            // No Cmd_Send_Line result is examined, so this status reflects the check, the login,
            // the optional copy and the uploads.
            return upg_sts.os_upgrade_ok;
        }

        //copy run rootfs to data for upgrade from now on
        private upg_sts CM_RootFsCopy()
        {
            ReportProgress(upg_sts.preparing);
            Shell_cmd.ssh_error ret;
            // Steps run in order, each only after the previous one returns success: copy the
            // scripts, create /home/data/firmware, then copy firmware into that folder, which must
            // exist first.
            ret = Shell_cmd.Cmd_Send(Scripts.steps.copy_rootfs_sh);
            if (ret == Shell_cmd.ssh_error.success)
            {
                ret = Shell_cmd.Cmd_Send(Scripts.steps.create_fw_dir);
            }
            if (ret == Shell_cmd.ssh_error.success)
            {
                ret = Shell_cmd.Cmd_Send(Scripts.steps.copy_rootfs_app);
            }
            if (ret != Shell_cmd.ssh_error.success)
            {
                // A failure in any of the three steps is reported as ssh_timeout.
                return upg_sts.ssh_timeout;
            }
            return upg_sts.donwload_ok;
        }

        /// <summary>
        /// check if run.sh is needed to update
        /// </summary>
        private bool CM_CheckBootShNeedUpg(bool has_upgrade_once)
        {
            string info;
            // After a first upgrade, the script read is the copy in /home/data; otherwise it is
            // the one in /home/root.
            if (has_upgrade_once)
            {
                info = Shell_cmd.Cmd_SendwStrCheck_Line("cat /home/data/run.sh");
            }
            else
            {
                info = Shell_cmd.Cmd_SendwStrCheck_Line("cat /home/root/run.sh");
            }
            // Only output containing the version marker means no update is needed; any other
            // output, including empty output, asks for an update.
            if (info.Contains("W3 boot script version"))
            {
                return false;
            }
            return true;            
        }

        /// <summary>
        /// upgrade boot shell script
        /// </summary>
        private upg_sts CM_UpgradeBootSh()
        {
            Ftp.ftp_info ftp_info = new Ftp.ftp_info(0);
            // The script comes from the embedded run resource and is written to a local temporary
            // folder, so Ftp.upload can send it from a file path.
            byte[] buffer = ServoDrive_FUT.Properties.Resources.run;
            if (!Directory.Exists(FWUpg.tmp_os_patch_path))
            {
                Directory.CreateDirectory(FWUpg.tmp_os_patch_path);
            }
            string path = FWUpg.tmp_os_patch_path + "\\run.sh";
            File.WriteAllBytes(path, buffer);
            ftp_info.file_name = "run.sh";
            ftp_info.file_path = path;
            try
            {
                Ftp.upload(ftp_info);
            }
            //FTP upload fail
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return upg_sts.ftp_timeout;
            }
            // The update_boot_sh step marks /media/ram/run.sh executable, copies it into
            // /home/data and syncs.
            if (Shell_cmd.Cmd_Send(Scripts.steps.update_boot_sh) != Shell_cmd.ssh_error.success)
            {
                return upg_sts.ssh_timeout;
            }
            // Both copies are logged only after the upload and the script step succeed.
            Utility.PushHostFileToList(path);
            Utility.PushDevFileToList(FWUpg.root_fs_ftp_path + ftp_info.file_name);
            System.Threading.Thread.Sleep(200);
            return upg_sts.donwload_ok;
        }

        /// <summary>
        /// CM upgrade
        /// </summary>
        private upg_sts CM_AppUpgrade(fw_upg_type_sw app_type)
        {
            ReportProgress(upg_sts.connecting);
            //login with cm via ssh
            if( Shell_cmd.Login()!= Shell_cmd.ssh_error.connected)
            {
                return upg_sts.ssh_timeout;
            }
            //copy latest roofs to data folder, ...
            //... inorder to use latest entry
            if (!CM_IsUpgradeBefore())
            {
                upg_sts copy_ret = CM_RootFsCopy();
                if (copy_ret != upg_sts.donwload_ok)
                {
                    return copy_ret;
                }
            }
            // sync is the default, kept for a53_app and for any type without its own branch.
            Scripts.steps step = Scripts.steps.sync;
            ReportProgress(upg_sts.downloading);
            if (app_type == fw_upg_type_sw.r5f0_0_app)
            {
                step =  Scripts.steps.update_r5f_0_0;
            }
            else if (app_type == fw_upg_type_sw.r5f0_1_app)
            {
                step = Scripts.steps.update_r5f_0_1;
            }
            else if (app_type == fw_upg_type_sw.r5f1_0_app)
            {
                step = Scripts.steps.update_r5f_1_0;
            }
            else if (app_type == fw_upg_type_sw.r5f1_1_app)
            {
                step = Scripts.steps.update_r5f_1_1;
            }
            else if (app_type == fw_upg_type_sw.a53_app) 
            {
                // The A53 script runs right after the upload below, so only a sync follows it.
                step = Scripts.steps.sync;
            }

            //mid state - inital ftp_ctrl/underlying tcp client
            ReportProgress(upg_sts.get_status);
            //target 
            Ftp.ftp_info t_info = new Ftp.ftp_info(0);
            // The remote name comes from the type, while the source is FWUpg.browse_file, with
            // package mode passed through to the upload.
            t_info.file_name = FWUpg.GetFwNameFromType(app_type);
            t_info.file_path = FWUpg.browse_file;
            t_info.src_from_pkg = FWUpg.is_pkg_mode;
            //upload the crypt file
            ReportProgress(upg_sts.get_status);
            File_Intf.result ret = File_Intf.result.file_exchange_ok; ;
            try
            {
                Ftp.upload(t_info);
            }
            //FTP upload fail
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                ret = File_Intf.result.file_exchange_fail;
                return upg_sts.ftp_timeout;
            }

            // An A53 image gets its own install step right after the upload and before the generic
            // step, which for A53 is the sync row.
            if (app_type == fw_upg_type_sw.a53_app)
            {
                if (Shell_cmd.Cmd_Send(Scripts.steps.update_a53_app) != Shell_cmd.ssh_error.success)
                {
                    return upg_sts.ssh_timeout;
                }
            }
            ReportProgress(upg_sts.get_status);
            if (ret == File_Intf.result.file_exchange_ok)
            {
                //start shell_cmd
                if (Shell_cmd.Cmd_Send(step) != Shell_cmd.ssh_error.success)
                {
                    return upg_sts.ssh_timeout;
                }
                //for progress in  #
                for (int i = 0; i < 4; ++i)
                {
                    ReportProgress(upg_sts.get_status);
                    System.Threading.Thread.Sleep(200);
                }
                //clean up up 
                Utility.PushDevFileToList(FWUpg.root_fs_ftp_path + t_info.file_name);
                return upg_sts.donwload_ok;
            }
            return upg_sts.exchange_fail;
        }

        /// <summary>
        /// Ctrl_FPGA and OS_patch have their own routes; every other type is treated as an
        /// application image.
        /// </summary>
        public upg_sts FwUpgradeWorker(fw_upg_type_sw type)
        {
            if (type == fw_upg_type_sw.Ctrl_FPGA)
            {
                return CM_FPGAUpgrade();
            }
            else if (type == fw_upg_type_sw.OS_patch)
            {
                return CM_OSPatchUpgrade();
            }
            return CM_AppUpgrade(type);
        }
        #endregion

        #region FPGA entry
        /// <summary>
        /// CM FPGA entry
        /// </summary>
        private upg_sts CM_FPGAUpgrade()
        {
            ReportProgress(upg_sts.connecting);
            if (Shell_cmd.Login() != Shell_cmd.ssh_error.connected)
            {
                return upg_sts.connect_timeout;
            }

            // Passes 255 in the id argument, the slot that DM_fw_upg fills with dm_id.
            return FWUpg.Process(ReportProgress, fw_upg_type_sw.Ctrl_FPGA, 255);
        }
        #endregion
        #region utility
        /// <summary>
        /// check if at least one upg has finished once
        /// </summary>
        private bool CM_IsUpgradeBefore()
        {
            // check_boot_app runs stat on /home/data/firmware/W3_LinuxBoot. Only a no_msg_output
            // result counts as no earlier upgrade; any other result, errors included, counts as
            // one.
            if (Shell_cmd.Cmd_SendwAckCheck(Scripts.steps.check_boot_app) == Shell_cmd.ssh_error.no_msg_output)
            {
                return false;                
            }
            return true;
        }

            #endregion
        };
}
