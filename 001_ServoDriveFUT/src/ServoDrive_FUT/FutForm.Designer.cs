using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ServoDrive_FUT
{
    partial class FutForm
    {
        /// <summary>
        /// 設計工具所需的變數。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox textBoxFile;
        private System.Windows.Forms.Label labelSelectFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.RadioButton btnR5F0_App;
        private System.Windows.Forms.RadioButton btnR5F1_App;
        private System.Windows.Forms.RadioButton btnR5F2_App;
        private System.Windows.Forms.RadioButton btnR5F3_App;
        private System.Windows.Forms.Button btnDownload;
        private System.Windows.Forms.RadioButton btnA53_App;
        private System.Windows.Forms.Label label_IPAddress;
        private System.Windows.Forms.Label labelStatus;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.RadioButton btnPM_DSP;
        private System.Windows.Forms.RadioButton btnDM_FPGA;
        private System.Windows.Forms.TextBox textboxLog;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabControl tabModuleGroup;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Button btn_upload_dm_fw;
        private System.Windows.Forms.Button btnSaveLog;
        private System.Windows.Forms.Label label_dm_id;
        private System.Windows.Forms.ComboBox dm_id_comboBox;
        private System.Windows.Forms.Label label_dm_id_note;
        private System.Windows.Forms.RadioButton btnCM_Fpga;
        private System.Windows.Forms.RadioButton btnDM_DSP;
        private System.Windows.Forms.PictureBox pictureBoxProgBar;
        private System.Windows.Forms.RadioButton btnOS_Patch;
        private System.Windows.Forms.CheckBox chk_seq_mode;
        private System.Windows.Forms.Label labelTarget;
        private System.Windows.Forms.TextBox textBoxChecksum;
        private System.Windows.Forms.Label labelChecksum;
        private System.Windows.Forms.HScrollBar hscrollPKG_Mode;
        private System.Windows.Forms.Label labelPKG_No;
        private System.Windows.Forms.Label labelPKG_Yes;
        private System.Windows.Forms.GroupBox groupBoxUpper;
        private System.Windows.Forms.CheckBox chkDM_Include;
        private System.Windows.Forms.TextBox textBoxIP;
        private System.Windows.Forms.Panel panel_user_mode;
        private System.Windows.Forms.Label labelUserMode;
        private System.Windows.Forms.CheckBox chkUpgAll;
        private System.Windows.Forms.CheckBox chkUpgCM;
        private System.Windows.Forms.CheckBox chkUpgDM;
        private System.Windows.Forms.CheckBox chkUpgPM;

        /// <summary>
        /// 清除任何使用中的資源。
        /// </summary>
        /// <param name="disposing">如果應該處置受控資源則為 true，否則為 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 觸發Progress bar的顏色切換
        /// </summary>
        private int prg_bar_color_level;

        #region Windows Form 設計工具產生的程式碼
        static private bool test_mode_en = false;
        static private ushort dm_id;
        private CM_fw_upg cm_fw_upg = new CM_fw_upg();
        private PM_fw_upg pm_fw_upg = new PM_fw_upg();
        private DM_fw_upg dm_fw_upg = new DM_fw_upg();
        private static BackgroundWorker bw = new BackgroundWorker();
        private static Color label_secure_default_color;
        private static Color label_target_default_color;

        private fw_upg_type_sw GetFwTypeFunc()
        {
            if (FWUpg.is_pkg_mode)
                return FWUpg.upgrading_item;

            if (btnDM_FPGA.Checked)
                return fw_upg_type_sw.Drive_FPGA;
            else if (btnDM_DSP.Checked)
                return fw_upg_type_sw.Drive_MCU;
            else if (btnR5F0_App.Checked)
                return fw_upg_type_sw.r5f0_0_app;
            else if (btnR5F1_App.Checked)
                return fw_upg_type_sw.r5f0_1_app;
            else if (btnR5F2_App.Checked)
                return fw_upg_type_sw.r5f1_0_app;
            else if (btnR5F3_App.Checked)
                return fw_upg_type_sw.r5f1_1_app;
            else if (btnA53_App.Checked)
                return fw_upg_type_sw.a53_app;
            else if (btnCM_Fpga.Checked)
                return fw_upg_type_sw.Ctrl_FPGA;
            else if (btnOS_Patch.Checked)
                return fw_upg_type_sw.OS_patch;
            else if (btnPM_DSP.Checked)
                return fw_upg_type_sw.Power_MCU;
            return fw_upg_type_sw.invalid;
        }

        /// <summary>
        /// 每次Download執行的Init 常數或是初始化Form顯示變數
        /// </summary>
        
        public uint current_stamp_val;

        private void SysVariableInit()
        {
            textboxLog.Clear();
            textboxLog.Text = "";
            current_stamp_val = 0; /* Initial Global value of CM time stamp*/
            labelStatus.ForeColor = label_secure_default_color;/*Show color of status label to default*/
            labelTarget.ForeColor = label_target_default_color;
            pictureBoxProgBar.BackColor = Color.FromKnownColor(KnownColor.Control);
            prg_bar_color_level = 0;
            if (FWUpg.isIpOk)
            {
                FWUpg.cm_ip_addr = textBoxIP.Text;
            }
            FWUpg.DevErrCodeInit();
            FWUpg.sub_node = -1;
            FWUpg.ClearUpgHistory();
            if (!UInt16.TryParse(dm_id_comboBox.Text, out dm_id))
            {
                dm_id = UInt16.MaxValue; /* Not a DM id: refused as an invalid module */
            }
        }
        private OpenFileDialog openFileDialog = new OpenFileDialog();

        /// <summary>
        /// Form變數初始化
        /// </summary>
        
        public FutForm()
        {
            InitializeComponent();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            /* Use build-in ReportProgress delegate type */
            PkgModeFwUpgProgress = FW_UpgCollectProgress;

            Point default_pos = tabPage1.Parent.Location;
            panel_user_mode.Location = default_pos;
            panel_user_mode.Enabled = true;
            btnR5F0_App.Checked = true;
            btn_upload_dm_fw.Visible = false;
            chk_seq_mode.Checked = true;
            chkDM_Include.Checked = true;
            btnDownload.Enabled = false;
            dm_id_comboBox.SelectedIndex = 0;
            hscrollPKG_Mode.Value = 0;/*Default will install Pkg and verify checksum*/
            textBoxChecksum.Text = "";
            textBoxIP.Text = "192.168.0.200";
            openFileDialog.FileOk += openFileDialog_FileOk;/* Do something after file selected*/
            ModuleTabDisable();
            GUI_UserMode();
            cm_fw_upg.ReportProgress += FW_UpgCollectProgress;/* Register Progress report callback */
            pm_fw_upg.ReportProgress += FW_UpgCollectProgress;
            dm_fw_upg.ReportProgress += FW_UpgCollectProgress;
            String version;
            version = Application.ProductVersion;/* Get form tool version */
            this.Text = string.Format("FENVEDEX-W3 Firmware Upgrade Tool {0}", version);
            labelStatus.Text = "";
            label_secure_default_color = labelStatus.ForeColor;
            labelTarget.Text = "";
            label_target_default_color = labelTarget.ForeColor;
            FWUpg.SysConstantInit(false);
            SysVariableInit();
        }

        public FutForm(bool console_use, ReportProgress report_progress)
        {
            cm_fw_upg.ReportProgress += report_progress;/* Register Progress report callback */
            dm_fw_upg.ReportProgress += report_progress;
            pm_fw_upg.ReportProgress += report_progress;
            PkgModeFwUpgProgress = report_progress.Invoke;
        }

        /// <summary>
        /// Button item list behavior
        /// </summary>
        private void btn_browse_Click(object sender, EventArgs e)
        {
            btnDownload.Enabled = false;
            if (tabModuleGroup.Enabled)
            {/*Indiv FW type,FileSelect format fixed*/
                openFileDialog.Filter = "";
            }
            else
            {/*Package mode uses file dialog to select FW pkg*/
                openFileDialog.Filter = "W3 FW Package (*.zip, *.img)|*.zip;*.img";
            }
            openFileDialog.ShowDialog();/*Using file dialog function*/
            if (browse_file_ok)
                btnDownload.Enabled = true;
        }

        private bool browse_file_ok;
        private void openFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            textBoxFile.Text = openFileDialog.FileName;
            FWUpg.browse_file = textBoxFile.Text;
            if (FWUpg.is_pkg_mode)
            {
                UInt32 pkg_file_crc = 0;
                pkg_sts load_sts = Pkg.LoadPkg(ref pkg_file_crc);
                textBoxChecksum.Text = pkg_file_crc.ToString("X8");
                Pkg.pkg_crc = textBoxChecksum.Text;
                bool cmp_ok = false;
                if( load_sts == pkg_sts.invalid || !Pkg.CheckIsSupportPkg(FWUpg.browse_file) )
                {
                    MessageBox.Show("This package file is not support!" + Environment.NewLine, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if( load_sts == pkg_sts.please_upgrade_tool )
                {
                    MessageBox.Show("This version of package file is not compatible with the version of tool, please upgrade tool. " + Environment.NewLine, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    cmp_ok = true;
                }
                if (cmp_ok)/*browse file ok by pkg mode*/
                    browse_file_ok = true;
                else
                    browse_file_ok = false;
            }
            else
            {
                textBoxChecksum.Text = "";
                Pkg.pkg_crc = "";
                browse_file_ok = true;
            }
        }

        private upg_sts Indiv_FWUpgrade()
        {
            upg_sts ret = upg_sts.donwload_ok;
            FWUpg.upgrading_item = GetFwTypeFunc();
            if (FWUpg.IsFwTypeNeedDoFileExchange(FWUpg.upgrading_item))
            {/* Do file exchange*/
                if (!Modbus_tcp.Modbus_Connect())
                {
                    return upg_sts.connect_timeout;
                }
            }
            if (btnPM_DSP.Checked)
            {
                FW_UpgCollectProgress(upg_sts.begin_of_upgrade);
                ret = PM_FwUpgrade();
            }
            else if(btnDM_FPGA.Checked || btnDM_DSP.Checked)
            {
                int dm_first = dm_id;
                UInt16 dm_num = FWUpg.GetInstalledDMNum();
                if (dm_num == 0)
                {
                    return upg_sts.invalid_module;
                }
                if (FWUpg.is_dm_seq_mode)
                {
                    dm_first = dm_num - 1;
                }
                else
                {
                    if (dm_first >= dm_num)
                    {
                        return upg_sts.invalid_module;
                    }
                    dm_num = 1;
                }
                for (int dm_id = 0; dm_id < dm_num; dm_id++)
                {
                    FWUpg.sub_node = dm_first - dm_id;
                    FW_UpgCollectProgress(upg_sts.begin_of_upgrade);
                    ret = DM_FWUpgrade(FWUpg.upgrading_item, FWUpg.sub_node);
                    if (ret != upg_sts.donwload_ok)
                        return ret;
                }
            }
            else
            {
                FW_UpgCollectProgress(upg_sts.begin_of_upgrade);
                ret = CM_FWUpgrade(FWUpg.upgrading_item);
            }
            return ret;
        }
        public upg_sts PKG_FWUpgrade()
        {
            int i,item_num;
            item_num = FWUpg.upg_ordering_table.Length;
            
            fw_upg_type_sw type;
            module_type module;
            upg_sts ret = upg_sts.donwload_ok;
            for ( i = 0; i < item_num ; i++)
            {
                type = FWUpg.upg_ordering_table[i].type;
                FWUpg.upgrading_item = type;
                module = FWUpg.GetModuleFromFwType(type);
                if(Pkg.GetIsModuleNeedUpgrade(module))
                {/* Need to do this module upgrade*/
                    if (FWUpg.upg_ordering_table[i].is_file_exchange_need)
                    {/* need file exchage*/
                        if (!Modbus_tcp.Modbus_Connect())
                        {
                            return upg_sts.connect_timeout;
                        }
                    }
                    if (module == module_type.control)
                    {
                        PkgModeFwUpgProgress.Invoke(upg_sts.begin_of_upgrade);
                        ret = CM_FWUpgrade(FWUpg.upgrading_item);
                    }
                    else if (module == module_type.drive)
                    {
                        /* Drive id should from big to small */
                        for( int id = FWUpg.GetInstalledDMNum()- 1 ; id >= 0 ; id--)
                        {
                            FWUpg.sub_node = id;
                            PkgModeFwUpgProgress.Invoke(upg_sts.begin_of_upgrade);
                            ret = DM_FWUpgrade(FWUpg.upgrading_item,id);
                            if (ret != upg_sts.donwload_ok)
                                return ret;
                        }
                        
                    }
                    else
                    {
                        PkgModeFwUpgProgress.Invoke(upg_sts.begin_of_upgrade);
                        ret = PM_FwUpgrade();
                    }
                    if (ret != upg_sts.donwload_ok)
                        return ret;
                }
            }
            return ret;
        }

        private upg_sts PM_FwUpgrade()
        {
            if (!File_Intf.RemoveMetaDataFiles())
            {
                return upg_sts.connect_timeout;
            }
            upg_sts ret = pm_fw_upg.PM_FwUpgradeWorker();
            FWUpg.PushUpgHistory(fw_upg_type_sw.Power_MCU, ret);
            return ret;
        }

        private upg_sts DM_FWUpgrade(fw_upg_type_sw type , int dm_id)
        {
            if (!File_Intf.RemoveMetaDataFiles())
            {
                return upg_sts.connect_timeout;
            }            
            upg_sts ret = dm_fw_upg.DM_FwUpgradeWorker(type,dm_id);
            FWUpg.PushUpgHistory(type, ret);
            return ret;
        }

        private upg_sts CM_FWUpgrade(fw_upg_type_sw type)
        {
            if (!File_Intf.RemoveMetaDataFiles())
            {
                return upg_sts.connect_timeout;
            }
            upg_sts ret = cm_fw_upg.FwUpgradeWorker(type);
            FWUpg.PushUpgHistory(type, ret);
            return ret;
        }
        
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!FWUpg.is_dev_upload)
            {
                if (textBoxFile.Text == "")
                {
                    e.Result = upg_sts.no_input_file;
                    return;
                }
                if (!File.Exists(textBoxFile.Text))
                {
                    e.Result = upg_sts.invalid_file;
                    return;
                }
            }

            if (!CheckItemSelect() && !FWUpg.is_pkg_mode)
            {
                e.Result = upg_sts.invalid_item;
                return;
            }

            if (!FWUpg.isIpOk)
            {
                e.Result = upg_sts.invalid_ip_address;
                return;
            }
            if (!Test.NetConnectionTest())
            {
                e.Result = upg_sts.connect_timeout;
                return;
            }
            upg_sts ret = FWUpg.IsDMServoOn();
            if (ret != upg_sts.no_dm_servo_on)
            {
                e.Result = ret;
                return;
            }

            upg_sts status = upg_sts.donwload_ok;
            if (FWUpg.is_pkg_mode)
            {
                status = PKG_FWUpgrade();
            }
            else
            {
                status = Indiv_FWUpgrade();
            }
            e.Result = status;
        }

        public void FW_UpgUpdateLog(string process_msg, bool status_check)
        {
            string log_str = "";
            string append_text = "";
            if (Shell_cmd.IsSshClientExisted())
            {
                log_str = Shell_cmd.Cmd_SendwStrCheck_Line("cat /home/root/fw_upg_log.txt");
            }
            if (process_msg != "")
            {
                append_text = process_msg;
                if (FWUpg.is_console_mode)
                {
                    FWUpg.log_str_for_console += append_text;
                }
                else
                {
                    textboxLog.AppendText(append_text);
                }
            }
            if (log_str != "" & status_check)
            {
                UInt32 ReadNewStampVal;
                FWUpg.LogAppend(in current_stamp_val, out ReadNewStampVal ,log_str, out append_text);
                current_stamp_val = ReadNewStampVal;/* Update global stamp value*/
                if (FWUpg.is_console_mode)
                {
                    FWUpg.log_str_for_console += append_text;
                }
                else
                {
                    textboxLog.AppendText(append_text);
                }
            }
            log_str = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        private void BeginUpgRefresh()
        {
            textboxLog.AppendText(DateTime.Now.ToString("\r\n[yyyy/MM/dd HH:mm ss]\r\n"));
            current_stamp_val = 0;
            string label;
            label = File_Intf.GetModuleFWLabel(FWUpg.upgrading_item);
            fw_upg_type_sw type = FWUpg.upgrading_item;
            module_type module = FWUpg.GetModuleFromFwType(type);
            if(module == module_type.drive && FWUpg.sub_node != -1)
            {
                label += " #";
                label += FWUpg.sub_node.ToString();
            }
            if (type == fw_upg_type_sw.Ctrl_FPGA || type == fw_upg_type_sw.Drive_FPGA)
            {
                label += " FPGA";
            }
            else if (type == fw_upg_type_sw.Power_MCU || type == fw_upg_type_sw.Drive_MCU)
            {
                label += " MCU";
            }
            else
            {
                label += " APP";
            }
            labelTarget.Text = label;
            textboxLog.AppendText(label + " :\r\n");
        }
        public string GetFWUpgStageMsg(upg_sts sts , out bool append_to_label)
        {
            string ret = "";
            append_to_label = true;
            if (sts == upg_sts.preparing)
                ret = "Preparing...\r\n";
            else if (sts == upg_sts.downloading)
                ret = "Downloading...\r\n";
            else if (sts == upg_sts.uploading)
                ret = "Uploading...\r\n";
            else if (sts == upg_sts.connecting)
                ret = "Connecting...\r\n";
            else if (sts == upg_sts.wait_for_enter_upgrade_mode)
            {
                ret = "Wait for device enter upgrade mode...\r\n";
                append_to_label = false;
            }
            return ret;
        }
        private void FW_UpgCollectProgress(upg_sts sts)
        {
            this.Invoke((Action)delegate ()
            {
                if( sts == upg_sts.begin_of_upgrade)
                    BeginUpgRefresh();
                /*progress bar slightly change color*/
                pictureBoxProgBar.BackColor = Color.FromArgb(255, 0, prg_bar_color_level * 15, 255);
                prg_bar_color_level++;
                prg_bar_color_level %= 12; /*Color change from low to high then reset to 0*/

                bool set_lable;
                string get_str = GetFWUpgStageMsg(sts,out set_lable);
                if (get_str != "")
                {
                    if(set_lable)
                        labelStatus.Text = get_str;
                }
                FW_UpgUpdateLog(get_str, sts == upg_sts.get_status);
            });
        }
        private void DisableFormCtrlItems()
        {
            btnDownload.Enabled = false;
            btnBrowse.Enabled = false;
            chkDM_Include.Enabled = false;
            hscrollPKG_Mode.Enabled = false;

        }

        private void EnableFormCtrlItems()
        {
            btnDownload.Enabled = true;
            btnBrowse.Enabled = true;
            chkDM_Include.Enabled = true;
            hscrollPKG_Mode.Enabled = true;
        }
        private void btn_download_Click(object sender, EventArgs e)
        {
            if(panel_user_mode.Visible)
            {
                RefreshSelectUpgradeModules();
            }
            DisableFormCtrlItems();
            FWUpg.SetStressTestResult("BUSY");/*Calling by MARS*/
            FWUpg.is_dev_upload = false;
            Utility.DevFileListInit();
            Utility.HostFileListInit();
            FWUpg.isIpOk = Regex.IsMatch(textBoxIP.Text, @"^((?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))$");
            SysVariableInit();/*初始化全域變數*/
            if( FWUpg.is_pkg_mode && Pkg.IsPkgCrcChanged())
            {
                Pkg.CreatePkgItemDataBase();
            }
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Upg result report with words 
        /// </summary>
        public string PrintSysErrReport(upg_sts status)
        {
            string txt = "";
            string err_t;
            err_t = "CODE : ";
            err_t += ((int)status).ToString();
            string dev_err_code;
            dev_err_code = FWUpg.GetDevErrCode();
            if (dev_err_code != "")
            {
                err_t += "\r\n";
                err_t += "DEV ERR : ";
                err_t += dev_err_code;
            }
            err_t += "\r\n";
            if (status == upg_sts.unencrypt_fw)
                txt = "Please input encrypt .img!";
            else if (status == upg_sts.no_input_file)
                txt = "Please input a file!";
            else if (status == upg_sts.no_selected_target)
                txt = "Please select target!";
            else if (status == upg_sts.invalid_module)
                txt = "Select module is not exist!";
            else if (status == upg_sts.invalid_file)
                txt = "File does not exist, please check!";
            else if (status == upg_sts.invalid_patch)
                txt = "Invalid OS patch, please check!";
            else if (status == upg_sts.ftp_timeout || status == upg_sts.ssh_timeout)
                txt = "Connection fail!";
            else if (status == upg_sts.wait_ready_timeout)
                txt = "Wait module enter upgrade mode fail!";
            else if (status == upg_sts.wait_finish_timeout)
                txt = "Upgrade timeout!";
            else if (status == upg_sts.donwload_ok)
                txt = "Download OK!";
            else if (status == upg_sts.os_upgrade_ok)
                txt = "OS upgrade done, please do power off then on!";
            else if (status == upg_sts.connect_timeout)
                txt = "Connection fail!";
            else if (status == upg_sts.invalid_ip_address)
                txt = "Invalid IP address!";
            else if (status == upg_sts.exchange_fail)
                txt = "FW file exchange fail!";
            else if (status == upg_sts.upload_ok)
            {
                txt = "Upload OK! Upload file@ ";
                txt += FWUpg.fw_rd_bin_path;
                txt += "\\";
                txt += FWUpg.cur_upload_bin_file;
            }
            else if (status == upg_sts.download_fail)
            {
                if(FWUpg.sub_node != -1)
                {
                    txt = "Drive #";
                    txt += FWUpg.sub_node.ToString();
                    txt += " Download fail!";
                }
                else
                {
                    txt = "Download fail!";
                }
            }
            else if (status == upg_sts.os_need_upgrade)
                txt = "Please upgrade OS patch first!";
            else if(status == upg_sts.dm_servo_on)
                txt = "Check DM isn't servo on!";
            err_t += txt;
            if (FWUpg.error_history.Count != 0)
            {
                err_t += "\r\n";
                Exception last_err = FWUpg.error_history.First.Value;
                err_t += "Info : ";
                err_t += last_err.Message;
                FWUpg.error_history.Clear();/* Error print out, clear*/
            }
            if(!FWUpg.is_console_mode)
            {
                System.Windows.Forms.MessageBox.Show(err_t);
            }
            else
            {
                Console.WriteLine("*");
                Console.Write(err_t);
                Console.WriteLine(" ");
                FWUpg.GenUpgHistoryMsg();
                Console.Write(FWUpg.upg_history_str);
            }
            return err_t;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                FWUpg.PushErrorToList(e.Error);/* Reported below as a failed exchange */
            else if (e.Result == null)
                return;

            Utility.RemoveDevFiles();
            Utility.RemoveHostFiles();
            upg_sts result;
            result = e.Error != null ? upg_sts.exchange_fail : (upg_sts)e.Result;
            string err_t;
            err_t = PrintSysErrReport(result);

            labelStatus.Text = "";
            labelTarget.Text = "";
            if ((int)result >= 0x18)
            {
                pictureBoxProgBar.BackColor = Color.ForestGreen;
                labelStatus.ForeColor = Color.Green;
                labelStatus.Text = "Upgrade OK";
                FWUpg.SetStressTestResult("OK");/*OK for MARS Control*/
            }
            else
            {
                pictureBoxProgBar.BackColor = Color.DarkRed;
                labelStatus.ForeColor = Color.Red;
                labelStatus.Text = "Upgrade Fail";
                if(test_mode_en)
                    SaveDetailLog(false);/*Auto save detail log for mass test*/
                FWUpg.SetStressTestResult("NG" , err_t);
            }

            if (Shell_cmd.IsSshClientExisted())
            {/*Ssh connected , Update fw upg log*/
                FW_UpgUpdateLog("",true);/* Update for last log*/
                FWUpg.RemoveDevLog();
            }
            Shell_cmd.Logout();
            Modbus_tcp.Modbus_Disconnect();/*Clean up and restore*/
            EnableFormCtrlItems();/* Restore form button */
            
        }
        private bool CheckItemSelect()
        {
            foreach (TabPage tp in tabModuleGroup.TabPages)
            {
                foreach (RadioButton rdobtn in tp.Controls.OfType<RadioButton>())
                {
                    if (rdobtn.Checked)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Form 內容變動時行為(tabcontrol about)
        /// </summary>
        private void UncheckLayouts(TabPage activePage)
        {
            foreach (TabPage tp in tabModuleGroup.TabPages)
            {
                if (tp == activePage)
                    continue;
                foreach (RadioButton rdobtn in tp.Controls.OfType<RadioButton>())
                    rdobtn.Checked = false;
            }
        }
        private void tabCtrlModule_SelectedIndexChanged(object sender, EventArgs e)
        {
            UncheckLayouts(tabModuleGroup.SelectedTab);
        }
        /// <summary>
        /// Button item list behavior(SaveLog about)
        /// </summary>
        private void btn_upload_dm_fw_Click(object sender, EventArgs e)
        {
            FWUpg.is_dev_upload = true;
            SysVariableInit();
            bw.RunWorkerAsync();
        }

        public String SaveDetailLog(bool is_console)
        {
            if (is_console == false)
            {
                if (0 == textboxLog.TextLength)
                    return "";
            }
            else
            {
                if (FWUpg.log_str_for_console.Length == 0)
                    return "";
            }

            if (!System.IO.Directory.Exists(FWUpg.fw_upg_log_path))
            {
                System.IO.Directory.CreateDirectory(FWUpg.fw_upg_log_path);
            }
            string FilePathName;
            FilePathName = FWUpg.fw_upg_log_path + "fw_upg_log_" + DateTime.Now.ToString("yyyy-M-dd-HH-mm-ss");
            FilePathName += ".txt";
            using (var sw = new System.IO.StreamWriter(FilePathName))
            {
                if (is_console == false)
                {
                    sw.Write(textboxLog.Text);
                }
                else 
                {
                    sw.Write(FWUpg.log_str_for_console);
                    sw.WriteLine(" ");
                    sw.Write(FWUpg.upg_history_str);
                }
            }
            return FilePathName;
        }
        private void btn_save_log_Click(object sender, EventArgs e)
        {
            string FilePathName = SaveDetailLog(false);
            if (FilePathName != "")
                System.Windows.Forms.MessageBox.Show(FilePathName + " is saved!");
            else
                System.Windows.Forms.MessageBox.Show("Log is empty!");
        }

        /// <summary>
        /// 顯示開發可選項目
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt & e.KeyCode == Keys.G)
            {/* Toggle group box 啟用開發項目顯示(粗體)*/
                if (bw.IsBusy)
                    return;

                if (panel_user_mode.Visible)
                    GUI_DevelopMode();
                else
                    GUI_UserMode();
            }
        }

        private void chk_seq_mode_CheckedChanged(object sender, EventArgs e)
        {
            if (chk_seq_mode.Checked)
            {
                FWUpg.is_dm_seq_mode = true;
                dm_id_comboBox.Enabled = false;
            }
            else
            {
                FWUpg.is_dm_seq_mode = false;
                dm_id_comboBox.Enabled = true;
            }
        }

        private void ModuleTabEnable()
        {
            FWUpg.is_pkg_mode = false;
            tabModuleGroup.Enabled = true;
            Pkg.ClrCrc();
            Pkg.pkg_crc = "012345678";
        }

        private void ModuleTabDisable()
        {
            FWUpg.is_pkg_mode = true;
            tabModuleGroup.Enabled = false;
        }

        private void ModuleTabHomePage()
        {
            tabModuleGroup.SelectedTab = tabPage1;
            btnR5F0_App.Checked = true;
        }
        private void UpgradeAllModules()
        {
            chkUpgAll.Checked = true;
            chkUpgPM.Checked = true;
            chkUpgDM.Checked = true;
            chkUpgCM.Checked = true;
            chkUpgPM.Enabled = false;
            chkUpgDM.Enabled = false;
            chkUpgCM.Enabled = false;
            Pkg.SelectAllModules();
        }
        private void UpgradeSelectModules()
        {
            chkUpgPM.Enabled = true;
            chkUpgDM.Enabled = true;
            chkUpgCM.Enabled = true;
        }
        private void hscroll_pkg_Scroll(object sender, ScrollEventArgs e)
        {
            if(e.Type == ScrollEventType.EndScroll)
            {
                if(hscrollPKG_Mode.Value == 0)
                {
                    ModuleTabDisable();
                }
                else
                {
                    ModuleTabEnable();
                }
            }
        }

        private void chk_upg_all_CheckedChanged(object sender, EventArgs e)
        {
            if(chkUpgAll.Checked)
            {
                UpgradeAllModules();
            }
            else
            {
                UpgradeSelectModules();
            }
        }

        private void GUI_UserMode()
        {
            panel_user_mode.Visible = true;
            groupBoxUpper.Visible = false;
            hscrollPKG_Mode.Visible = false;
            labelPKG_Yes.Visible = false;
            labelPKG_No.Visible = false;
            FWUpg.is_pkg_mode = true;
            UpgradeAllModules();
        }

        private void GUI_DevelopMode()
        {
            panel_user_mode.Visible = false;
            groupBoxUpper.Visible = true;
            hscrollPKG_Mode.Visible = true;
            hscrollPKG_Mode.Value = 0;
            labelPKG_Yes.Visible = true;
            labelPKG_No.Visible = true;
            chkDM_Include.Checked = true;
            chk_seq_mode.Checked = true;
            dm_id_comboBox.SelectedIndex = 0;
            ModuleTabDisable();
            ModuleTabHomePage();
            Pkg.SelectAllModules();
        }

        private void chk_dm_inc_CheckedChanged(object sender, EventArgs e)
        {
            if (chkDM_Include.Checked)
            {
                Pkg.SetIsModuleNeedUpgrade(module_type.drive, true);
            }
            else
            {
                Pkg.SetIsModuleNeedUpgrade(module_type.drive, false);
            }
        }
        private void RefreshSelectUpgradeModules()
        {
            Pkg.SetIsModuleNeedUpgrade(module_type.control, chkUpgCM.Checked);
            Pkg.SetIsModuleNeedUpgrade(module_type.drive, chkUpgDM.Checked);
            Pkg.SetIsModuleNeedUpgrade(module_type.power, chkUpgPM.Checked);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FutForm));
            this.textBoxFile = new System.Windows.Forms.TextBox();
            this.labelSelectFile = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.btnR5F0_App = new System.Windows.Forms.RadioButton();
            this.btnR5F1_App = new System.Windows.Forms.RadioButton();
            this.btnR5F2_App = new System.Windows.Forms.RadioButton();
            this.btnR5F3_App = new System.Windows.Forms.RadioButton();
            this.btnDownload = new System.Windows.Forms.Button();
            this.btnA53_App = new System.Windows.Forms.RadioButton();
            this.label_IPAddress = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.btnPM_DSP = new System.Windows.Forms.RadioButton();
            this.btnDM_FPGA = new System.Windows.Forms.RadioButton();
            this.textboxLog = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tabModuleGroup = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.btnOS_Patch = new System.Windows.Forms.RadioButton();
            this.btnCM_Fpga = new System.Windows.Forms.RadioButton();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.chk_seq_mode = new System.Windows.Forms.CheckBox();
            this.btnDM_DSP = new System.Windows.Forms.RadioButton();
            this.label_dm_id_note = new System.Windows.Forms.Label();
            this.label_dm_id = new System.Windows.Forms.Label();
            this.dm_id_comboBox = new System.Windows.Forms.ComboBox();
            this.btn_upload_dm_fw = new System.Windows.Forms.Button();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.btnSaveLog = new System.Windows.Forms.Button();
            this.pictureBoxProgBar = new System.Windows.Forms.PictureBox();
            this.labelTarget = new System.Windows.Forms.Label();
            this.textBoxChecksum = new System.Windows.Forms.TextBox();
            this.labelChecksum = new System.Windows.Forms.Label();
            this.hscrollPKG_Mode = new System.Windows.Forms.HScrollBar();
            this.labelPKG_No = new System.Windows.Forms.Label();
            this.labelPKG_Yes = new System.Windows.Forms.Label();
            this.groupBoxUpper = new System.Windows.Forms.GroupBox();
            this.chkDM_Include = new System.Windows.Forms.CheckBox();
            this.textBoxIP = new System.Windows.Forms.TextBox();
            this.panel_user_mode = new System.Windows.Forms.Panel();
            this.chkUpgCM = new System.Windows.Forms.CheckBox();
            this.chkUpgDM = new System.Windows.Forms.CheckBox();
            this.chkUpgPM = new System.Windows.Forms.CheckBox();
            this.labelUserMode = new System.Windows.Forms.Label();
            this.chkUpgAll = new System.Windows.Forms.CheckBox();
            this.tabModuleGroup.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxProgBar)).BeginInit();
            this.groupBoxUpper.SuspendLayout();
            this.panel_user_mode.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxFile
            // 
            this.textBoxFile.Font = new System.Drawing.Font("新細明體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.textBoxFile.Location = new System.Drawing.Point(14, 38);
            this.textBoxFile.Margin = new System.Windows.Forms.Padding(2);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.ReadOnly = true;
            this.textBoxFile.Size = new System.Drawing.Size(444, 27);
            this.textBoxFile.TabIndex = 0;
            // 
            // labelSelectFile
            // 
            this.labelSelectFile.AutoSize = true;
            this.labelSelectFile.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSelectFile.Location = new System.Drawing.Point(13, 16);
            this.labelSelectFile.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelSelectFile.Name = "labelSelectFile";
            this.labelSelectFile.Size = new System.Drawing.Size(72, 19);
            this.labelSelectFile.TabIndex = 1;
            this.labelSelectFile.Text = "Select file";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnBrowse.Location = new System.Drawing.Point(465, 38);
            this.btnBrowse.Margin = new System.Windows.Forms.Padding(2);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(87, 30);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btn_browse_Click);
            // 
            // btnR5F0_App
            // 
            this.btnR5F0_App.AutoSize = true;
            this.btnR5F0_App.Checked = true;
            this.btnR5F0_App.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnR5F0_App.Location = new System.Drawing.Point(5, 18);
            this.btnR5F0_App.Margin = new System.Windows.Forms.Padding(2);
            this.btnR5F0_App.Name = "btnR5F0_App";
            this.btnR5F0_App.Size = new System.Drawing.Size(96, 23);
            this.btnR5F0_App.TabIndex = 4;
            this.btnR5F0_App.TabStop = true;
            this.btnR5F0_App.Text = "R5F_0 APP";
            this.btnR5F0_App.UseVisualStyleBackColor = true;
            // 
            // btnR5F1_App
            // 
            this.btnR5F1_App.AutoSize = true;
            this.btnR5F1_App.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnR5F1_App.Location = new System.Drawing.Point(5, 43);
            this.btnR5F1_App.Margin = new System.Windows.Forms.Padding(2);
            this.btnR5F1_App.Name = "btnR5F1_App";
            this.btnR5F1_App.Size = new System.Drawing.Size(96, 23);
            this.btnR5F1_App.TabIndex = 5;
            this.btnR5F1_App.Text = "R5F_1 APP";
            this.btnR5F1_App.UseVisualStyleBackColor = true;
            // 
            // btnR5F2_App
            // 
            this.btnR5F2_App.AutoSize = true;
            this.btnR5F2_App.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnR5F2_App.Location = new System.Drawing.Point(5, 67);
            this.btnR5F2_App.Margin = new System.Windows.Forms.Padding(2);
            this.btnR5F2_App.Name = "btnR5F2_App";
            this.btnR5F2_App.Size = new System.Drawing.Size(96, 23);
            this.btnR5F2_App.TabIndex = 6;
            this.btnR5F2_App.Text = "R5F_2 APP";
            this.btnR5F2_App.UseVisualStyleBackColor = true;
            // 
            // btnR5F3_App
            // 
            this.btnR5F3_App.AutoSize = true;
            this.btnR5F3_App.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnR5F3_App.Location = new System.Drawing.Point(5, 93);
            this.btnR5F3_App.Margin = new System.Windows.Forms.Padding(2);
            this.btnR5F3_App.Name = "btnR5F3_App";
            this.btnR5F3_App.Size = new System.Drawing.Size(96, 23);
            this.btnR5F3_App.TabIndex = 7;
            this.btnR5F3_App.Text = "R5F_3 APP";
            this.btnR5F3_App.UseVisualStyleBackColor = true;
            // 
            // btnDownload
            // 
            this.btnDownload.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDownload.Location = new System.Drawing.Point(401, 209);
            this.btnDownload.Margin = new System.Windows.Forms.Padding(2);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(151, 106);
            this.btnDownload.TabIndex = 8;
            this.btnDownload.Text = "Press to Download";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new System.EventHandler(this.btn_download_Click);
            // 
            // btnA53_App
            // 
            this.btnA53_App.AutoSize = true;
            this.btnA53_App.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnA53_App.Location = new System.Drawing.Point(128, 18);
            this.btnA53_App.Margin = new System.Windows.Forms.Padding(2);
            this.btnA53_App.Name = "btnA53_App";
            this.btnA53_App.Size = new System.Drawing.Size(90, 23);
            this.btnA53_App.TabIndex = 9;
            this.btnA53_App.Text = "Linux APP";
            this.btnA53_App.UseVisualStyleBackColor = true;
            // 
            // label_IPAddress
            // 
            this.label_IPAddress.AutoSize = true;
            this.label_IPAddress.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_IPAddress.Location = new System.Drawing.Point(12, 81);
            this.label_IPAddress.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label_IPAddress.Name = "label_IPAddress";
            this.label_IPAddress.Size = new System.Drawing.Size(103, 19);
            this.label_IPAddress.TabIndex = 12;
            this.label_IPAddress.Text = "CM IP Address";
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Font = new System.Drawing.Font("Calibri", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatus.ForeColor = System.Drawing.Color.Blue;
            this.labelStatus.Location = new System.Drawing.Point(401, 152);
            this.labelStatus.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(130, 23);
            this.labelStatus.TabIndex = 13;
            this.labelStatus.Text = "Upgrade status";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // btnPM_DSP
            // 
            this.btnPM_DSP.AutoSize = true;
            this.btnPM_DSP.Location = new System.Drawing.Point(5, 18);
            this.btnPM_DSP.Margin = new System.Windows.Forms.Padding(2);
            this.btnPM_DSP.Name = "btnPM_DSP";
            this.btnPM_DSP.Size = new System.Drawing.Size(88, 23);
            this.btnPM_DSP.TabIndex = 14;
            this.btnPM_DSP.TabStop = true;
            this.btnPM_DSP.Text = "PM_MCU";
            this.btnPM_DSP.UseVisualStyleBackColor = true;
            // 
            // btnDM_FPGA
            // 
            this.btnDM_FPGA.AutoSize = true;
            this.btnDM_FPGA.Location = new System.Drawing.Point(13, 60);
            this.btnDM_FPGA.Margin = new System.Windows.Forms.Padding(2);
            this.btnDM_FPGA.Name = "btnDM_FPGA";
            this.btnDM_FPGA.Size = new System.Drawing.Size(92, 23);
            this.btnDM_FPGA.TabIndex = 15;
            this.btnDM_FPGA.Text = "DM_FPGA";
            this.btnDM_FPGA.UseVisualStyleBackColor = true;
            // 
            // textboxLog
            // 
            this.textboxLog.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textboxLog.Location = new System.Drawing.Point(12, 426);
            this.textboxLog.Multiline = true;
            this.textboxLog.Name = "textboxLog";
            this.textboxLog.ReadOnly = true;
            this.textboxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textboxLog.Size = new System.Drawing.Size(550, 198);
            this.textboxLog.TabIndex = 16;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(13, 389);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(32, 19);
            this.label2.TabIndex = 17;
            this.label2.Text = "Log";
            // 
            // tabModuleGroup
            // 
            this.tabModuleGroup.Controls.Add(this.tabPage1);
            this.tabModuleGroup.Controls.Add(this.tabPage2);
            this.tabModuleGroup.Controls.Add(this.tabPage3);
            this.tabModuleGroup.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabModuleGroup.Location = new System.Drawing.Point(12, 171);
            this.tabModuleGroup.Name = "tabModuleGroup";
            this.tabModuleGroup.SelectedIndex = 0;
            this.tabModuleGroup.Size = new System.Drawing.Size(384, 159);
            this.tabModuleGroup.TabIndex = 19;
            this.tabModuleGroup.SelectedIndexChanged += new System.EventHandler(this.tabCtrlModule_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = System.Drawing.Color.Transparent;
            this.tabPage1.Controls.Add(this.btnOS_Patch);
            this.tabPage1.Controls.Add(this.btnCM_Fpga);
            this.tabPage1.Controls.Add(this.btnR5F0_App);
            this.tabPage1.Controls.Add(this.btnR5F1_App);
            this.tabPage1.Controls.Add(this.btnR5F2_App);
            this.tabPage1.Controls.Add(this.btnR5F3_App);
            this.tabPage1.Controls.Add(this.btnA53_App);
            this.tabPage1.Font = new System.Drawing.Font("新細明體", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabPage1.Location = new System.Drawing.Point(4, 28);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(376, 127);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Control Module";
            // 
            // btnOS_Patch
            // 
            this.btnOS_Patch.AutoSize = true;
            this.btnOS_Patch.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnOS_Patch.Location = new System.Drawing.Point(128, 67);
            this.btnOS_Patch.Name = "btnOS_Patch";
            this.btnOS_Patch.Size = new System.Drawing.Size(91, 23);
            this.btnOS_Patch.TabIndex = 11;
            this.btnOS_Patch.TabStop = true;
            this.btnOS_Patch.Text = "OS PATCH";
            this.btnOS_Patch.UseVisualStyleBackColor = true;
            // 
            // btnCM_Fpga
            // 
            this.btnCM_Fpga.AutoSize = true;
            this.btnCM_Fpga.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCM_Fpga.Location = new System.Drawing.Point(128, 43);
            this.btnCM_Fpga.Name = "btnCM_Fpga";
            this.btnCM_Fpga.Size = new System.Drawing.Size(61, 23);
            this.btnCM_Fpga.TabIndex = 10;
            this.btnCM_Fpga.TabStop = true;
            this.btnCM_Fpga.Text = "FPGA";
            this.btnCM_Fpga.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.BackColor = System.Drawing.Color.Transparent;
            this.tabPage2.Controls.Add(this.chk_seq_mode);
            this.tabPage2.Controls.Add(this.btnDM_DSP);
            this.tabPage2.Controls.Add(this.label_dm_id_note);
            this.tabPage2.Controls.Add(this.label_dm_id);
            this.tabPage2.Controls.Add(this.dm_id_comboBox);
            this.tabPage2.Controls.Add(this.btn_upload_dm_fw);
            this.tabPage2.Controls.Add(this.btnDM_FPGA);
            this.tabPage2.Location = new System.Drawing.Point(4, 28);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(376, 127);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Drive Module";
            // 
            // chk_seq_mode
            // 
            this.chk_seq_mode.AutoSize = true;
            this.chk_seq_mode.Location = new System.Drawing.Point(11, 3);
            this.chk_seq_mode.Name = "chk_seq_mode";
            this.chk_seq_mode.Size = new System.Drawing.Size(137, 23);
            this.chk_seq_mode.TabIndex = 26;
            this.chk_seq_mode.Text = "Sequential Mode";
            this.chk_seq_mode.UseVisualStyleBackColor = true;
            this.chk_seq_mode.CheckedChanged += new System.EventHandler(this.chk_seq_mode_CheckedChanged);
            // 
            // btnDM_DSP
            // 
            this.btnDM_DSP.AutoSize = true;
            this.btnDM_DSP.Location = new System.Drawing.Point(13, 84);
            this.btnDM_DSP.Margin = new System.Windows.Forms.Padding(2);
            this.btnDM_DSP.Name = "btnDM_DSP";
            this.btnDM_DSP.Size = new System.Drawing.Size(90, 23);
            this.btnDM_DSP.TabIndex = 24;
            this.btnDM_DSP.Text = "DM_MCU";
            this.btnDM_DSP.UseVisualStyleBackColor = true;
            // 
            // label_dm_id_note
            // 
            this.label_dm_id_note.AutoSize = true;
            this.label_dm_id_note.ForeColor = System.Drawing.Color.Navy;
            this.label_dm_id_note.Location = new System.Drawing.Point(3, 4);
            this.label_dm_id_note.Name = "label_dm_id_note";
            this.label_dm_id_note.Size = new System.Drawing.Size(0, 19);
            this.label_dm_id_note.TabIndex = 23;
            // 
            // label_dm_id
            // 
            this.label_dm_id.AutoSize = true;
            this.label_dm_id.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_dm_id.Location = new System.Drawing.Point(9, 33);
            this.label_dm_id.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label_dm_id.Name = "label_dm_id";
            this.label_dm_id.Size = new System.Drawing.Size(50, 19);
            this.label_dm_id.TabIndex = 22;
            this.label_dm_id.Text = "DM ID";
            // 
            // dm_id_comboBox
            // 
            this.dm_id_comboBox.FormattingEnabled = true;
            this.dm_id_comboBox.Items.AddRange(new object[] {
            "0",
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11"});
            this.dm_id_comboBox.Location = new System.Drawing.Point(64, 30);
            this.dm_id_comboBox.Name = "dm_id_comboBox";
            this.dm_id_comboBox.Size = new System.Drawing.Size(55, 27);
            this.dm_id_comboBox.TabIndex = 17;
            // 
            // btn_upload_dm_fw
            // 
            this.btn_upload_dm_fw.Location = new System.Drawing.Point(212, 38);
            this.btn_upload_dm_fw.Name = "btn_upload_dm_fw";
            this.btn_upload_dm_fw.Size = new System.Drawing.Size(149, 72);
            this.btn_upload_dm_fw.TabIndex = 16;
            this.btn_upload_dm_fw.Text = "Press to Upload (Debug Only)";
            this.btn_upload_dm_fw.UseVisualStyleBackColor = true;
            this.btn_upload_dm_fw.Click += new System.EventHandler(this.btn_upload_dm_fw_Click);
            // 
            // tabPage3
            // 
            this.tabPage3.BackColor = System.Drawing.Color.Transparent;
            this.tabPage3.Controls.Add(this.btnPM_DSP);
            this.tabPage3.Location = new System.Drawing.Point(4, 28);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(376, 127);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Power Module";
            // 
            // btnSaveLog
            // 
            this.btnSaveLog.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSaveLog.Location = new System.Drawing.Point(436, 382);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new System.Drawing.Size(116, 32);
            this.btnSaveLog.TabIndex = 21;
            this.btnSaveLog.Text = "Save log";
            this.btnSaveLog.UseVisualStyleBackColor = true;
            this.btnSaveLog.Click += new System.EventHandler(this.btn_save_log_Click);
            // 
            // pictureBoxProgBar
            // 
            this.pictureBoxProgBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxProgBar.Location = new System.Drawing.Point(14, 344);
            this.pictureBoxProgBar.Name = "pictureBoxProgBar";
            this.pictureBoxProgBar.Size = new System.Drawing.Size(538, 26);
            this.pictureBoxProgBar.TabIndex = 22;
            this.pictureBoxProgBar.TabStop = false;
            // 
            // labelTarget
            // 
            this.labelTarget.AutoSize = true;
            this.labelTarget.BackColor = System.Drawing.SystemColors.Control;
            this.labelTarget.Font = new System.Drawing.Font("Calibri", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTarget.ForeColor = System.Drawing.Color.Black;
            this.labelTarget.Location = new System.Drawing.Point(401, 115);
            this.labelTarget.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelTarget.Name = "labelTarget";
            this.labelTarget.Size = new System.Drawing.Size(130, 23);
            this.labelTarget.TabIndex = 23;
            this.labelTarget.Text = "Upgrade target";
            // 
            // textBoxChecksum
            // 
            this.textBoxChecksum.BackColor = System.Drawing.Color.White;
            this.textBoxChecksum.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxChecksum.Location = new System.Drawing.Point(347, 76);
            this.textBoxChecksum.Name = "textBoxChecksum";
            this.textBoxChecksum.ReadOnly = true;
            this.textBoxChecksum.Size = new System.Drawing.Size(88, 27);
            this.textBoxChecksum.TabIndex = 24;
            // 
            // labelChecksum
            // 
            this.labelChecksum.AutoSize = true;
            this.labelChecksum.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelChecksum.Location = new System.Drawing.Point(267, 81);
            this.labelChecksum.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelChecksum.Name = "labelChecksum";
            this.labelChecksum.Size = new System.Drawing.Size(75, 19);
            this.labelChecksum.TabIndex = 25;
            this.labelChecksum.Text = "Checksum";
            // 
            // hscrollPKG_Mode
            // 
            this.hscrollPKG_Mode.Cursor = System.Windows.Forms.Cursors.Default;
            this.hscrollPKG_Mode.Location = new System.Drawing.Point(50, 133);
            this.hscrollPKG_Mode.Maximum = 10;
            this.hscrollPKG_Mode.Name = "hscrollPKG_Mode";
            this.hscrollPKG_Mode.Size = new System.Drawing.Size(45, 20);
            this.hscrollPKG_Mode.SmallChange = 10;
            this.hscrollPKG_Mode.TabIndex = 28;
            this.hscrollPKG_Mode.Scroll += new System.Windows.Forms.ScrollEventHandler(this.hscroll_pkg_Scroll);
            // 
            // labelPKG_No
            // 
            this.labelPKG_No.AutoSize = true;
            this.labelPKG_No.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPKG_No.Location = new System.Drawing.Point(101, 132);
            this.labelPKG_No.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelPKG_No.Name = "labelPKG_No";
            this.labelPKG_No.Size = new System.Drawing.Size(27, 19);
            this.labelPKG_No.TabIndex = 29;
            this.labelPKG_No.Text = "No";
            // 
            // labelPKG_Yes
            // 
            this.labelPKG_Yes.AutoSize = true;
            this.labelPKG_Yes.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPKG_Yes.Location = new System.Drawing.Point(20, 132);
            this.labelPKG_Yes.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelPKG_Yes.Name = "labelPKG_Yes";
            this.labelPKG_Yes.Size = new System.Drawing.Size(31, 19);
            this.labelPKG_Yes.TabIndex = 30;
            this.labelPKG_Yes.Text = "Yes";
            // groupBoxUpper
            // 
            this.groupBoxUpper.BackColor = System.Drawing.SystemColors.Control;
            this.groupBoxUpper.Controls.Add(this.chkDM_Include);
            this.groupBoxUpper.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxUpper.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.groupBoxUpper.Location = new System.Drawing.Point(17, 107);
            this.groupBoxUpper.Name = "groupBoxUpper";
            this.groupBoxUpper.Size = new System.Drawing.Size(375, 58);
            this.groupBoxUpper.TabIndex = 31;
            this.groupBoxUpper.TabStop = false;
            this.groupBoxUpper.Text = "FW Package";
            
            // 
            // chkDM_Include
            // 
            this.chkDM_Include.AutoSize = true;
            this.chkDM_Include.Location = new System.Drawing.Point(155, 24);
            this.chkDM_Include.Name = "chkDM_Include";
            this.chkDM_Include.Size = new System.Drawing.Size(110, 23);
            this.chkDM_Include.TabIndex = 0;
            this.chkDM_Include.Text = "DM Included";
            this.chkDM_Include.UseVisualStyleBackColor = true;
            this.chkDM_Include.CheckedChanged += new System.EventHandler(this.chk_dm_inc_CheckedChanged);
            // 
            // textBoxIP
            // 
            this.textBoxIP.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxIP.Location = new System.Drawing.Point(118, 76);
            this.textBoxIP.Name = "textBoxIP";
            this.textBoxIP.Size = new System.Drawing.Size(116, 27);
            this.textBoxIP.TabIndex = 32;
            // 
            // panel_user_mode
            // 
            this.panel_user_mode.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel_user_mode.Controls.Add(this.chkUpgCM);
            this.panel_user_mode.Controls.Add(this.chkUpgDM);
            this.panel_user_mode.Controls.Add(this.chkUpgPM);
            this.panel_user_mode.Controls.Add(this.labelUserMode);
            this.panel_user_mode.Controls.Add(this.chkUpgAll);
            this.panel_user_mode.Enabled = false;
            this.panel_user_mode.Location = new System.Drawing.Point(12, 397);
            this.panel_user_mode.Name = "panel_user_mode";
            this.panel_user_mode.Size = new System.Drawing.Size(384, 160);
            this.panel_user_mode.TabIndex = 33;
            // 
            // chkUpgCM
            // 
            this.chkUpgCM.AutoSize = true;
            this.chkUpgCM.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkUpgCM.Location = new System.Drawing.Point(6, 73);
            this.chkUpgCM.Name = "chkUpgCM";
            this.chkUpgCM.Size = new System.Drawing.Size(128, 23);
            this.chkUpgCM.TabIndex = 37;
            this.chkUpgCM.Text = "Control Module";
            this.chkUpgCM.UseVisualStyleBackColor = true;
            // 
            // chkUpgDM
            // 
            this.chkUpgDM.AutoSize = true;
            this.chkUpgDM.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkUpgDM.Location = new System.Drawing.Point(6, 99);
            this.chkUpgDM.Name = "chkUpgDM";
            this.chkUpgDM.Size = new System.Drawing.Size(119, 23);
            this.chkUpgDM.TabIndex = 36;
            this.chkUpgDM.Text = "Drive Module ";
            this.chkUpgDM.UseVisualStyleBackColor = true;
            // 
            // chkUpgPM
            // 
            this.chkUpgPM.AutoSize = true;
            this.chkUpgPM.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkUpgPM.Location = new System.Drawing.Point(6, 123);
            this.chkUpgPM.Name = "chkUpgPM";
            this.chkUpgPM.Size = new System.Drawing.Size(121, 23);
            this.chkUpgPM.TabIndex = 35;
            this.chkUpgPM.Text = "Power Module";
            this.chkUpgPM.UseVisualStyleBackColor = true;
            // 
            // labelUserMode
            // 
            this.labelUserMode.AutoSize = true;
            this.labelUserMode.BackColor = System.Drawing.SystemColors.Control;
            this.labelUserMode.Font = new System.Drawing.Font("Calibri", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUserMode.ForeColor = System.Drawing.Color.Black;
            this.labelUserMode.Location = new System.Drawing.Point(5, 10);
            this.labelUserMode.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelUserMode.Name = "labelUserMode";
            this.labelUserMode.Size = new System.Drawing.Size(186, 23);
            this.labelUserMode.TabIndex = 34;
            this.labelUserMode.Text = "Device Upgrade Mode";
            // 
            // chkUpgAll
            // 
            this.chkUpgAll.AutoSize = true;
            this.chkUpgAll.Checked = true;
            this.chkUpgAll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkUpgAll.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkUpgAll.Location = new System.Drawing.Point(6, 50);
            this.chkUpgAll.Name = "chkUpgAll";
            this.chkUpgAll.Size = new System.Drawing.Size(105, 23);
            this.chkUpgAll.TabIndex = 34;
            this.chkUpgAll.Text = "All Modules";
            this.chkUpgAll.UseVisualStyleBackColor = true;
            this.chkUpgAll.CheckedChanged += new System.EventHandler(this.chk_upg_all_CheckedChanged);
            // 
            // FutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(591, 639);
            this.Controls.Add(this.panel_user_mode);
            this.Controls.Add(this.textBoxIP);
            this.Controls.Add(this.labelPKG_Yes);
            this.Controls.Add(this.labelPKG_No);
            this.Controls.Add(this.hscrollPKG_Mode);
            this.Controls.Add(this.labelChecksum);
            this.Controls.Add(this.textBoxChecksum);
            this.Controls.Add(this.labelTarget);
            this.Controls.Add(this.pictureBoxProgBar);
            this.Controls.Add(this.btnSaveLog);
            this.Controls.Add(this.tabModuleGroup);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textboxLog);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.label_IPAddress);
            this.Controls.Add(this.btnDownload);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.labelSelectFile);
            this.Controls.Add(this.textBoxFile);
            this.Controls.Add(this.groupBoxUpper);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.Name = "FutForm";
            this.Text = "W3 file downloader";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.tabModuleGroup.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxProgBar)).EndInit();
            this.groupBoxUpper.ResumeLayout(false);
            this.groupBoxUpper.PerformLayout();
            this.panel_user_mode.ResumeLayout(false);
            this.panel_user_mode.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
