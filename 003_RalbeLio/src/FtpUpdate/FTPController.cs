/*
 * Drives a device firmware update over FTP, falling back to a TFTP boot-loader load, and publishes
 * progress and a timestamped log as bindable properties. StartUploadProcess enters
 * CHECK_BOOT_LOADER and calls CheckFtpProcess, which probes the FTP server. Depending on the
 * result and on currentState, it either uploads the loaded images through StartFTPUploadProcess
 * and RunFtpProcessStart, or starts a boot-loader transfer and waits in MonitorTftpProgress, which
 * calls CheckFtpProcess again once the transfer ends. Image data and per-image result flags are
 * kept in FileManager members, which these methods reset, set and read in turn. Each step blocks
 * with Thread.Sleep, and message boxes and UI-thread updates go through the dispatcher control's
 * BeginInvoke.
 */
using RalbeLio;
using Delta.Data;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace FtpUpdate
{
    /// <summary>
    /// Derives from NotifyPropertyChangedModel, whose OnPropertyChanged the ProgressValue and
    /// DetailText setters call so bound views can follow changes.
    /// </summary>
    public class FTPController : NotifyPropertyChangedModel
    {
        /// <summary>
        /// Used only to reach the UI thread through InvokeRequired and BeginInvoke; when null,
        /// message boxes are skipped and property updates happen on the calling thread alone.
        /// </summary>
        protected Control dispatcher;

        /// <summary>
        /// Picks the branch CheckFtpProcess takes after its server probe; it is changed only
        /// through SetState, which also logs the new state and sets a progress value.
        /// </summary>
        private StateControl currentState = StateControl.IDEL;
        /// <summary>
        /// When true, RunFtpProcessStart uploads and reports DSP before FPGA; when false, FPGA
        /// comes before DSP. AMIC is first in both orders.
        /// </summary>
        private bool isForceUpdate = false;

        private int _progressValue = 0;

        /// <summary>
        /// Carries the stage values set by SetState (0, 5, 10, 25) and the upload steps (50, 75,
        /// 100).
        /// </summary>
        public int ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged(ref _progressValue, value, () => ProgressValue);
            }
        }

        private string _detailText = string.Empty;

        /// <summary>
        /// The run's log; within this class only ShowMessage changes it, and only by appending one
        /// timestamped line per message.
        /// </summary>
        public string DetailText
        {
            get { return _detailText; }
            set
            {
                OnPropertyChanged(ref _detailText, value, () => DetailText);
            }
        }

        /// <summary>
        /// When false, every MessageBox pop-up in this class is suppressed; log lines written by
        /// ShowMessage are unaffected.
        /// </summary>
        private bool isShowMessageBox = true;

        public void ShowMessageBox(bool enable)
        {
            this.isShowMessageBox = enable;
        }

        /// <summary>
        /// Registers ShowMessage with GlobalVar as the display function, so text passed to it lands
        /// in this controller's DetailText with a timestamp.
        /// </summary>
        public FTPController(Control dispatcher)
        {
            this.dispatcher = dispatcher;
            GlobalVar.SetDisplayFunction(ShowMessage);
        }

        /// <summary>
        /// Result of the latest server probe in CheckFtpProcess; it is read only within that same
        /// call.
        /// </summary>
        private bool IsFTP_OK = false;
        /// <summary>
        /// Uploads the loaded images to hostName, records each result in FileManager, logs a
        /// summary and ends in SUCCESS or FAILED. Any exception, including the one thrown for an
        /// unknown burn type, is caught at the end and becomes a logged FAILED state.
        /// </summary>
        public void RunFtpProcessStart(string hostName, bool isBootMode)
        {
            try
            {
                // Outside boot mode the SBL step counts as done. In boot mode with AMIC_SBL_OK
                // still false, the device is checked for AMIC firmware; if none is found, the SBL
                // is uploaded first, and its result decides whether anything else runs.
                if (isBootMode == false)
                {
                    FileManager.AMIC_SBL_OK = true;
                }
                else
                {
                    if (FileManager.AMIC_SBL_OK == false & isBootMode == true)
                    {
                        Thread.Sleep(500);
                        if (FTPConnect_Worker.Check_AMIC_FW_Exist() == false)
                        {
                            FileManager.NeedToUpload_AMICSBL = true;
                            ShowMessage("AMIC firmware not exist. Start upload SBL.");
                            FileManager.AMIC_SBL_OK = FTPConnect_Worker.Upload_AMIC_SBL();
                        }
                        else
                            FileManager.AMIC_SBL_OK = true;
                    }
                }


                // If the SBL step failed, the method returns before any image upload and sets
                // neither SUCCESS nor FAILED.
                if (FileManager.AMIC_SBL_OK == false)
                    return;

                // Each loaded image goes to its own target name (AMIC110, DSP or FPGA) after a 500
                // ms pause. A type for which GetBurnFileItem yields null is skipped and its finish
                // flag keeps its earlier value; through StartFTPUploadProcess that value is false,
                // so the run then ends FAILED.
                if (FileManager.burnTpye == UploadType.INDIVIDUAL_BIN_FILES)
                {
                    if (isForceUpdate)
                    {
                        var amic = FileManager.GetBurnFileItem(FileType.Type_AMIC);
                        if (amic != null)
                        {
                            Thread.Sleep(500);
                            FileManager.AMIC_finish = FTPConnect_Worker.UploadFile(hostName,
                                "AMIC110",
                                FileManager.GetBurnFileItem(FileType.Type_AMIC).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_AMIC).DataArr);
                            // Progress follows call order, not which image finished. With only
                            // AMIC and FPGA loaded in the forced order, it reads 25, then 50, then
                            // 100.
                            SetProgressValue(50);
                        }

                        var dsp = FileManager.GetBurnFileItem(FileType.Type_DSP);
                        if (dsp != null)
                        {
                            Thread.Sleep(500);
                            FileManager.DSP_finish = FTPConnect_Worker.UploadFile(hostName,
                                "DSP",
                                FileManager.GetBurnFileItem(FileType.Type_DSP).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_DSP).DataArr);
                            SetProgressValue(75);
                        }

                        var fpga = FileManager.GetBurnFileItem(FileType.Type_FPGA);
                        if (fpga != null)
                        {
                            Thread.Sleep(500);
                            FileManager.FPGA_finish = FTPConnect_Worker.UploadFile(hostName,
                                "FPGA",
                                FileManager.GetBurnFileItem(FileType.Type_FPGA).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_FPGA).DataArr);
                            SetProgressValue(100);
                        }
                    }
                    else
                    {
                        var amic = FileManager.GetBurnFileItem(FileType.Type_AMIC);
                        if (amic != null)
                        {
                            Thread.Sleep(500);
                            FileManager.AMIC_finish = FTPConnect_Worker.UploadFile(hostName,
                                "AMIC110",
                                FileManager.GetBurnFileItem(FileType.Type_AMIC).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_AMIC).DataArr);
                            SetProgressValue(50);
                        }
                        var fpga = FileManager.GetBurnFileItem(FileType.Type_FPGA);
                        if (fpga != null)
                        {
                            Thread.Sleep(500);
                            FileManager.FPGA_finish = FTPConnect_Worker.UploadFile(hostName,
                                "FPGA",
                                FileManager.GetBurnFileItem(FileType.Type_FPGA).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_FPGA).DataArr);
                            SetProgressValue(75);
                        }

                        var dsp = FileManager.GetBurnFileItem(FileType.Type_DSP);
                        if (dsp != null)
                        {
                            Thread.Sleep(500);
                            FileManager.DSP_finish = FTPConnect_Worker.UploadFile(hostName,
                                "DSP",
                                FileManager.GetBurnFileItem(FileType.Type_DSP).FileName,
                                FileManager.GetBurnFileItem(FileType.Type_DSP).DataArr);
                            SetProgressValue(100);
                        }

                    }
                }
                else if (FileManager.burnTpye == UploadType.ONE_ALL_IN_BIN)
                {
                    Thread.Sleep(500);
                    // GetBurnFileItem(Type_All) is dereferenced without a null check. If no
                    // combined image was loaded, the exception is caught below, logged, and the
                    // run ends FAILED.
                    var finish = FTPConnect_Worker.UploadFile(hostName,
                            "ALL",
                            FileManager.GetBurnFileItem(FileType.Type_All).FileName,
                            FileManager.GetBurnFileItem(FileType.Type_All).DataArr);
                    // One combined upload stands for all three parts, so its single result is
                    // copied to every flag, and the summary and final check treat it as three
                    // results.
                    FileManager.AMIC_finish = finish;
                    FileManager.FPGA_finish = finish;
                    FileManager.DSP_finish = finish;

                    SetProgressValue(100);
                }
                else
                {
                    throw new Exception("Error Burn type.");
                }



                // The SBL line is logged only when NeedToUpload_AMICSBL is set, which the
                // boot-mode branch above does before uploading the SBL.
                if (FileManager.NeedToUpload_AMICSBL)
                {
                    if (FileManager.AMIC_SBL_OK)
                        ShowMessage(string.Format("SBL upload OK."));
                    else
                        ShowMessage(string.Format("SBL upload failed."));
                }

                // Per-image lines follow the upload order for the current isForceUpdate value.
                if (isForceUpdate)
                {
                    if (FileManager.AMIC_finish)
                        ShowMessage(string.Format("AMIC upload OK."));
                    else
                        ShowMessage(string.Format("AMIC upload failed."));

                    if (FileManager.DSP_finish)
                        ShowMessage(string.Format("DSP upload OK."));
                    else
                        ShowMessage(string.Format("DSP upload failed."));

                    if (FileManager.FPGA_finish)
                        ShowMessage(string.Format("FPGA upload OK."));
                    else
                        ShowMessage(string.Format("FPGA upload failed."));
                }
                else
                {
                    if (FileManager.AMIC_finish)
                        ShowMessage(string.Format("AMIC upload OK."));
                    else
                        ShowMessage(string.Format("AMIC upload failed."));

                    if (FileManager.FPGA_finish)
                        ShowMessage(string.Format("FPGA upload OK."));
                    else
                        ShowMessage(string.Format("FPGA upload failed."));

                    if (FileManager.DSP_finish)
                        ShowMessage(string.Format("DSP upload OK."));
                    else
                        ShowMessage(string.Format("DSP upload failed."));
                }

                // Success needs all three flags true. For example, AMIC true, FPGA true and DSP
                // false ends in FAILED with no pop-up.
                if ((FileManager.FPGA_finish &
                FileManager.DSP_finish &
                FileManager.AMIC_finish))
                {
                    if (dispatcher != null && isShowMessageBox)
                    {
                        // BeginInvoke queues the modal box on the UI thread and returns at once,
                        // so this thread goes on to log and set SUCCESS without waiting for the
                        // user.
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show("Upload successfully. Please reboot.", "Tip", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }));
                    }

                    ShowMessage("Upload successfully. Please reboot.");
                    // SetState(SUCCESS) drops the progress from 100 back to 0.
                    SetState(StateControl.SUCCESS);
                }
                else
                {
                    SetState(StateControl.FAILED);
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                SetState(StateControl.FAILED);
            }
        }

        /// <summary>
        ///  Ftp Process 運作流程
        ///
        /// 1.檢查oem folder下是否存在 bootloader 目錄，
        /// 2.如果發現存在boot loader 目錄則會直接進入FTP 上傳檔案機制
        ///
        /// 3.沒有發現boot loader 目錄 會檢查參數中有沒有  boot*.bin 的檔案名稱
        /// 4.有的話進入 update boot loader 機制
        /// </summary>
        public void CheckFtpProcess(string hostName)
        {
            // Waits 10 s before every probe, including the re-probe MonitorTftpProgress makes
            // after a boot-loader transfer, and blocks the calling thread throughout.
            Thread.Sleep(10000);
            ShowMessage("CheckIfFolderExistsOnServer start.");
            // The probe result together with currentState selects at most one branch below. In
            // FTP_UPLOAD, SUCCESS, FAILED or any other unlisted state, nothing matches and the
            // call only logs its start line.
            IsFTP_OK = FTPConnect_Worker.CheckIfFolderExistsOnServer(hostName);

            if (IsFTP_OK && currentState == StateControl.CHECK_BOOT_LOADER)
            {
                ShowMessage("Check Boot Loader OK.");
                SetState(StateControl.FTP_UPLOAD);
                StartFTPUploadProcess(false);
            }
            else if (IsFTP_OK && currentState == StateControl.UPDATE_BOOT_LOADER)
            {
                ShowMessage("Update Boot Loader OK.");
                ShowMessage("Check Boot Loader OK.");
                SetState(StateControl.FTP_UPLOAD);
                StartFTPUploadProcess(true);
            }
            else if (IsFTP_OK == false && currentState == StateControl.CHECK_BOOT_LOADER)
            {
                // A failed first probe switches to UPDATE_BOOT_LOADER, so the re-probe after the
                // transfer lands in the boot-mode branch above or the failure branch below.
                ShowMessage("Check Boot Loader not exist. " + GlobalVar.errMsg);
                ShowMessage("Start Upload Boot Loader");
                SetState(StateControl.UPDATE_BOOT_LOADER);

                // The state is already UPDATE_BOOT_LOADER here, so a local-IP or transfer-start
                // failure moves it to FAILED and returns before any monitoring starts.
                if (BootLoader.CheckLocalIP(BootLoader.LocalIP) == false)
                {
                    if (dispatcher != null && isShowMessageBox)
                    {
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show("Please set the Local IP Address to " + BootLoader.LocalIP);
                        }));
                    }
                    SetState(StateControl.FAILED);
                    return;
                }

                if (BootLoader.StartUpload() == false)
                {
                    SetState(StateControl.FAILED);
                    ShowMessage("Upload Boot Loader failed : " + GlobalVar.errMsg);
                    return;
                }

                // Set before the monitor, so the upload it starts after the boot loader load uses
                // the forced order. StartUploadProcess clears it for the next run.
                isForceUpdate = true;
                // Blocks for up to about 30 s and, once the transfer ends, calls CheckFtpProcess
                // again, so the whole upload can run nested inside this call.
                MonitorTftpProgress();
            }
            else if (IsFTP_OK == false && currentState == StateControl.UPDATE_BOOT_LOADER)
            {
                // A second failed probe after a boot-loader load ends the run, with no further
                // retry.
                if (dispatcher != null && isShowMessageBox)
                {
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("Update boot loader failed");
                    }));
                }
                ShowMessage("Update boot loader failed: " + GlobalVar.errMsg);
                SetState(StateControl.FAILED);
            }
            else if (currentState == StateControl.IDEL)
            {
                // In IDEL the probe result is only logged; no state change or upload follows.
                if (IsFTP_OK)
                    ShowMessage("Check Boot Loader OK.");
                else ShowMessage("Check Boot Loader not work.");
            }
        }
        /// <summary>
        /// Waits for the TFTP boot-loader transfer and then hands control back to CheckFtpProcess.
        /// For example, if the transfer finishes at 12.4 s, the check near 13 s sees it, stops the
        /// watch and re-probes, and after that call returns the loop exits following one more 1 s
        /// sleep.
        /// </summary>
        private void MonitorTftpProgress()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Polls once per second. On timeout the loop ends: an unfinished transfer fails the
            // run, and one that finished exactly at the timeout goes on as a finished one does.
            while (sw.IsRunning)
            {
                if (sw.ElapsedMilliseconds > 30000L)
                {
                    sw.Stop();

                    if (!BootLoader.IsBootLoaderTransferFinished())
                    {
                        if (dispatcher != null && isShowMessageBox)
                        {
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("Please check the connection and enter boot mode.", "Upload Boot Loader failed.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }));
                        }
                        ShowMessage(string.Format("TFTP Server Time out({0} sec). TFTP Server Disposed.", 30000.ToString()));

                        // Release is called only on the path where the transfer has not finished
                        // at the timeout.
                        BootLoader.Release();
                        SetState(StateControl.FAILED);
                    }
                    else
                    {
                        CheckFtpProcess(GlobalVar.strDefaultHostName);
                    }
                }
                else
                {
                    if (BootLoader.IsBootLoaderTransferFinished())
                    {
                        sw.Stop();

                        // After a TFTP boot loader load the device is reached at its boot-mode
                        // address, not at FTPConnect_Worker.hostName.
                        // StartFTPUploadProcess uses the same address in boot mode.
                        CheckFtpProcess(GlobalVar.strDefaultHostName);
                    }
                }

                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Entry point for a run. It clears the forced order left by an earlier boot-loader run,
        /// enters CHECK_BOOT_LOADER (progress 5) and probes the configured host. Everything runs on
        /// the calling thread; a normal run takes at least the 10 s probe delay plus 500 ms per
        /// uploaded image.
        /// </summary>
        public void StartUploadProcess()
        {
            isForceUpdate = false;
            SetState(StateControl.CHECK_BOOT_LOADER);
            CheckFtpProcess(FTPConnect_Worker.hostName);
        }

        /// <summary>
        /// Clears the three finish flags so results from an earlier run cannot count. It sets
        /// AMIC_SBL_OK to true in boot mode and false otherwise; outside boot mode,
        /// RunFtpProcessStart sets it back to true before uploading.
        /// </summary>
        private void StartFTPUploadProcess(bool isBootMode)
        {
            FileManager.FPGA_finish = false;
            FileManager.DSP_finish = false;
            FileManager.AMIC_finish = false;

            if (isBootMode == false)
                FileManager.AMIC_SBL_OK = false;
            else
                FileManager.AMIC_SBL_OK = true;

            if (isBootMode)
                RunFtpProcessStart(GlobalVar.strDefaultHostName, isBootMode);
            else
                RunFtpProcessStart(FTPConnect_Worker.hostName, isBootMode);

        }

        /// <summary>
        /// Fills the list that RunFtpProcessStart later reads through GetBurnFileItem, so images
        /// must be loaded before StartUploadProcess is called.
        /// </summary>
        public bool LoadImgFile(string path)
        {
            return FileManager.ImportToBurnFileList(path);
        }

        /// <summary>
        /// Each state change writes a banner line and sets the stage's progress value. SUCCESS and
        /// FAILED both set 0, so the bar alone does not show the outcome.
        /// </summary>
        public void SetState(StateControl state)
        {
            currentState = state;

            switch (currentState)
            {
                case StateControl.IDEL:
                    ShowMessage("==Enter Idel==");
                    SetProgressValue(0);
                    break;
                case StateControl.CHECK_BOOT_LOADER:
                    ShowMessage("==Check Boot Loader==");
                    SetProgressValue(5);
                    break;
                case StateControl.UPDATE_BOOT_LOADER:
                    ShowMessage("==Update Boot Loader==");
                    SetProgressValue(10);
                    break;
                case StateControl.FTP_UPLOAD:
                    ShowMessage("==FTP Upload==");
                    SetProgressValue(25);
                    break;
                case StateControl.SUCCESS:
                    ShowMessage(">> Success");
                    SetProgressValue(0);
                    break;
                case StateControl.FAILED:
                    ShowMessage(">> Failed");
                    SetProgressValue(0);
                    break;
                default:
                    SetProgressValue(0);
                    break;
            }
        }

        private int previousLineOffset = 0;

        /// <summary>
        /// The timestamp is taken at call time. When called off the UI thread, the line is appended
        /// later through BeginInvoke but still carries that earlier time.
        /// </summary>
        public void ShowMessage(string showStr)
        {
            string timeStr = DateTime.Now.ToString("yyyy/MM/dd - HH:mm:ss");
            previousLineOffset = DetailText.Length;

            if (dispatcher != null && dispatcher.InvokeRequired)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    DetailText += "[" + timeStr + "] " + showStr + Environment.NewLine;
                }));
            }
            else
                DetailText += "[" + timeStr + "] " + showStr + Environment.NewLine;
        }

        /// <summary>
        /// Assigns the value on the calling thread and then again in a call queued to the UI
        /// thread. With a dispatcher the property is set twice; without one, only the direct
        /// assignment happens.
        /// </summary>
        public void SetProgressValue(int value)
        {
            ProgressValue = value;

            if (dispatcher != null)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressValue = value;
                }));
            }
        }
    }
}
