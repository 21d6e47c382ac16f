/*
 * Runs the PC side of a network boot: it starts an external DHCP server process and a TFTP server
 * bound to the configured local address, then serves boot images from one of two folders, chosen
 * by FileManager.burnTpye. StartUpload brings the two servers up in that order. Each read request
 * is checked to stay inside the chosen folder before its file is streamed. Completion of the two
 * images named by srcPath_TFTP_DFU and srcPath_TFTP_SBL is tracked in static flags. Once both have
 * finished, Release stops DHCP and disposes the server from inside the finish handler. StartUpload
 * and CheckLocalIP report failure through GlobalVar.errMsg and a false return.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;
using Tftp.Net;
using System.Diagnostics;
using System.Threading;
using System.Configuration;

namespace RalbeLio
{
    public static class BootLoader
    {
        #region Global Parameters

        /// <summary>
        /// Read once when the type is first used. If the key is absent this is null,
        /// IPAddress.Parse then throws, and Enable_TFTP_Server returns false.
        /// </summary>
        public static readonly string LocalIP = ConfigurationManager.AppSettings["BootLoaderLocalIP"];

        //TFTP Server
        private static string TFTP_ServerDirectory_ep3 = Directory.GetCurrentDirectory() + "\\TFTP\\TFTP_root\\forEp3\\";
        /// <summary>
        /// Both roots are built from the working directory at type initialisation, so a later
        /// change of the current directory does not move them.
        /// </summary>
        private static string TFTP_ServerDirectory_bin = Directory.GetCurrentDirectory() + "\\TFTP\\TFTP_root\\forBin\\";
        /// <summary>
        /// These names are compared exactly, and case-sensitively, against the finished transfer's
        /// Filename. They must match what the client requests.
        /// </summary>
        private static string srcPath_TFTP_DFU = "1_DFU_FTP.bin";
        private static string srcPath_TFTP_SBL = "SBL_V1.0.bin"; 

        //DHCP Server
        private static string DHCP_Directory = Directory.GetCurrentDirectory() + "\\TFTP\\OpenDHCPServer\\";
        /// <summary>
        /// Launched from DHCP_Directory by ControlDHCP(true).
        /// </summary>
        private static string DHCP_EXE = "OpenDHCP.exe";

        //Varible
        private static TftpServer tftp_server;
        /// <summary>
        /// The running DHCP process. It is null before the first start and after
        /// ControlDHCP(false).
        /// </summary>
        private static Process DHCP_process;

        public const int TimeOut = 30000;//30 secs
        /// <summary>
        /// Reset to false each time the TFTP server is enabled. Set only by transfer_OnFinished.
        /// </summary>
        private static bool DFU_finished = false;
        private static bool SBL_finished = false;
        #endregion
        #region TFTP Method

        /// <summary>
        /// DHCP must be up before TFTP. If DHCP is already running it is reused rather than
        /// restarted.
        /// </summary>
        public static bool StartUpload()
        {
            try
            {
                //enable DHCP server
                if (!ControlDHCP(true)) throw new Exception("Enable DHCP faield." + GlobalVar.errMsg);
                // Gives the DHCP process a second to start before the TFTP server binds.
                Thread.Sleep(1000);
                GlobalVar.ShowMessage("Create TFTP Server.");
                if (!Enable_TFTP_Server()) throw new Exception("Enable TFTP Server failed :" + GlobalVar.errMsg);
                return true;
            }
            catch (Exception ex)
            {
                // The thrown message already carries the inner errMsg, so the stored text names
                // both the step and its cause.
                GlobalVar.errMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Resolves this host's own addresses and logs each IPv4 one until an exact string match
        /// with targetIP, which returns true. IPv6 addresses are skipped. No match or a resolver
        /// error gives false.
        /// </summary>
        public static bool CheckLocalIP(string targetIP)
        {
            try
            {
                string hostName = Dns.GetHostName();
                IPHostEntry myIPEntry = Dns.GetHostEntry(hostName);
                foreach (IPAddress addr in myIPEntry.AddressList)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        GlobalVar.ShowMessage("Local IP : " + addr.ToString());
                        if (addr.ToString() == targetIP) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalVar.errMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// 控制DHCP
        /// </summary>
        private static bool ControlDHCP(bool EnableDHCP)
        {
            try
            {
                if (EnableDHCP)
                {
                    // A second enable while the process is alive is a no-op that reports success.
                    if (DHCP_process != null && !DHCP_process.HasExited) return true;//已经有运行
                    GlobalVar.ShowMessage("Start DHCP");
                    DHCP_process = new Process();
                    DHCP_process.StartInfo.FileName = DHCP_Directory + DHCP_EXE;
                    DHCP_process.StartInfo.Arguments = " -v -multiwindow";
                    // 是否使用外壳程序。   
                    DHCP_process.StartInfo.UseShellExecute = false;
                    //不显示Dos窗口。   
                    DHCP_process.StartInfo.CreateNoWindow = true;
                    // 启动进程   
                    DHCP_process.Start();
                    return true;
                }
                else
                {
                    //Kill Process
                    if (DHCP_process != null && !DHCP_process.HasExited)
                    {
                        GlobalVar.ShowMessage("Close DHCP");
                        DHCP_process.Kill();
                    }
                    // Disposes even when the process has exited on its own, so the next enable
                    // always creates a fresh Process.
                    if (DHCP_process != null) { DHCP_process.Dispose(); DHCP_process = null; }
                    // Returns true whether or not a process was running. Only an exception from
                    // Kill or Dispose gives false.
                    return true;
                }
              
            }
            catch (Exception ex)
            {
                GlobalVar.errMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// 启动TFTP Server
        /// </summary>
        private static bool Enable_TFTP_Server()
        {
            try
            {
                // IPAddress.Parse throws if LocalIP is malformed, and binding fails if the address
                // is not on this machine. Either way it returns false. A server left from an
                // earlier start is disposed first, so its port is free again.
                if (tftp_server != null) tftp_server.Dispose();
                tftp_server = new TftpServer(IPAddress.Parse(LocalIP));
                // The handler is attached to each new instance. The old instance was disposed
                // above, so only one server raises requests.
                tftp_server.OnReadRequest += new TftpServerEventHandler(server_OnReadRequest);
                tftp_server.Start();

                // The flags are cleared after Start, so a new upload waits for both images again.
                SBL_finished = false;
                DFU_finished = false;
                return true;
            }
            catch (Exception ex)
            {
                GlobalVar.errMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// TFTP Server 处理事件
        /// </summary>
        private static void server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            try
            {
                string path = string.Empty;//final path
                string serverDirectory = string.Empty;//key string

                //选择哪种读取root路径
                if (FileManager.burnTpye == UploadType.INDIVIDUAL_BIN_FILES)
                {
                    path = Path.Combine(TFTP_ServerDirectory_ep3, transfer.Filename);
                    serverDirectory = TFTP_ServerDirectory_ep3;
                }
                else if (FileManager.burnTpye == UploadType.ONE_ALL_IN_BIN)
                {
                    path = Path.Combine(TFTP_ServerDirectory_bin, transfer.Filename);
                    serverDirectory = TFTP_ServerDirectory_bin;
                }
                else throw new Exception("Unknow file type.");

                // Path.Combine returns transfer.Filename alone when it is rooted. The prefix check
                // below then rejects it, because it falls outside serverDirectory.
                var file = new FileInfo(path);
                // Ensure that the requested file is within the serving directory (cannot fetch ..\..\..\windows\win.ini for instance)
                if (!file.FullName.StartsWith(Path.GetFullPath(serverDirectory), StringComparison.InvariantCultureIgnoreCase))
                {
                    CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                }
                else if (!file.Exists)
                {
                    CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
                }
                else
                {
                    OutputTransferStatus(transfer, "Accepting request from " + client);                  
                    // Opened read-only, and handed to the transfer, which reads the response data
                    // from it.
                    StartTransfer(transfer, new FileStream(file.FullName, FileMode.Open, FileAccess.Read));
                }
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage("server_OnReadRequest failed: " + ex.Message);
                // Any failure while choosing or opening the file is reported to the client as an
                // access violation.
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            }
        }

        /// <summary>
        /// 开始发送数据
        /// </summary>
        private static void StartTransfer(ITftpTransfer transfer, Stream stream)
        {
            try
            {
                // The handlers are attached per transfer, so only accepted transfers report errors
                // or completion.
                transfer.OnError += transfer_OnError;
                transfer.OnFinished += transfer_OnFinished;
                transfer.Start(stream);
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage("StartTransfer Error:" + ex.Message);
            }
        }

        /// <summary>
        /// 取消TFTP传输
        /// </summary>
        private static void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            OutputTransferStatus(transfer, "Cancelling transfer: " + reason.ErrorMessage);

            transfer.Cancel(reason);
        }
        
        /// <summary>
        /// TFTP传输错误
        /// </summary>
        private static void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OutputTransferStatus(transfer, "Error: " + error);
        }

        /// <summary>
        /// TFTP传输完成
        /// </summary>
        private static void transfer_OnFinished(ITftpTransfer transfer)
        {
            OutputTransferStatus(transfer, "Finished");
            // Other file names only log. Example: the DFU image finishes first, leaving DFU true
            // and SBL false, so nothing more happens. When the SBL image finishes, both are true
            // and Release runs.
            if (transfer.Filename == srcPath_TFTP_DFU)
            {
                DFU_finished = true;
            }

            if (transfer.Filename == srcPath_TFTP_SBL)
            {
                SBL_finished = true;
            }

            if (IsBootLoaderTransferFinished()) { 
                GlobalVar.ShowMessage("Upload Boot Loader finished.");
                // Runs inside the server's own event, so the server that raised this callback is
                // disposed here.
                Release();
            }
        }

        /// <summary>
        /// 显示TFTP传输状态
        /// </summary>
        private static void OutputTransferStatus(ITftpTransfer transfer, string message)
        {
            GlobalVar.ShowMessage("[" + transfer.Filename + "] " + message);
        }
         
        /// <summary>
        /// True only after both named images have finished since the last Enable_TFTP_Server.
        /// </summary>
        public static bool IsBootLoaderTransferFinished()
        {
            if (SBL_finished && DFU_finished)
                return true;
            return false;
        }

        /// <summary>
        /// 销毁释放
        /// </summary>
        public static void Release()
        {
            // Stops DHCP first, then the TFTP server. A second call finds both already null and
            // does nothing further.
            ControlDHCP(false);

            if (tftp_server != null)
            {
                tftp_server.Dispose();
                tftp_server = null;                
            }
        }
        #endregion
    }
}
