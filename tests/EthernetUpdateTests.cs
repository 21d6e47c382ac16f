using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FtpUpdate;
using Ionic.Zip;
using RalbeLio;
using Tftp.Net;
using Xunit;

namespace Tests
{
    public class EthernetUpdateTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "eth_" + Guid.NewGuid().ToString("N"));

        public EthernetUpdateTests()
        {
            // BootLoader finds TFTP\ and the DHCP server under the working folder, as beside the tool.
            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            Directory.SetCurrentDirectory(Path.Combine(StandIn.RepoRoot(), "002_Delta", "src", "SOLRADEX_Firmware_Update_Tool", "bin", configuration, "net48"));
            Directory.CreateDirectory(work);
            FileManager.BurnDataList.Clear();
            FileManager.burnTpye = UploadType.NONE;
        }

        public void Dispose()
        {
            BootLoader.Release();
        }

        private string MakeFile(string name, int size)
        {
            string path = Path.Combine(work, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        private string MakeEp3()
        {
            string ep3 = Path.Combine(work, "fw.ep3");
            Assert.True(FileCompress.CombineBinaryFile(MakeFile("EtherCAT_amic.bin", 300), MakeFile("fpga.bin", 700), MakeFile("dsp.bin", 1500), ep3));
            return ep3;
        }

        private static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// Fills the control as a user does and presses Flash; returns the controller's log when
        /// the run has ended.
        /// </summary>
        private static string Execute(string file, string host)
        {
            using (var form = new Form())
            {
                var controller = new FTPController(form);
                controller.ShowMessageBox(false);
                var frame = new EthernetFrame(controller);
                form.Controls.Add(frame);
                form.Show();
                ((TextBox)typeof(EthernetFrame).GetField("tbFtpPath", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(frame)).Text = file;
                ((TextBox)typeof(EthernetFrame).GetField("tbxHostName", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(frame)).Text = host;
                Call(frame, "btnFtpExecute_Click", frame, EventArgs.Empty);
                var deadline = DateTime.Now.AddSeconds(120);
                while (!controller.DetailText.Contains(">> Success") && !controller.DetailText.Contains(">> Failed") && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Thread.Sleep(300);
                Application.DoEvents();
                return controller.DetailText;
            }
        }

        [Fact]
        public void Open_File_Shows_Checksum_And_Remembers_Folder()
        {
            string bin = MakeFile("all.bin", 1000);
            Assert.Equal((uint)File.ReadAllBytes(bin).Sum(b => b), FileManager.GetFileCheckSum(bin));
            var frame = new EthernetFrame(new FTPController(null)) { FileName = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile.Replace(".config", "") };
            frame.SetConfigurationValue("folder", bin);
            // Mono keeps the settings it read at start, so the saved file is read again here.
            Assert.Equal(bin, System.Configuration.ConfigurationManager.OpenExeConfiguration(frame.FileName).AppSettings.Settings["folder"].Value);
        }

        [Fact]
        public void Execute_Bin_Uploads_To_ALL()
        {
            string bin = MakeFile("all_in_one.bin", 5000);
            using (var drive = StandIn.EthernetDrive("127.0.0.3"))
            {
                string log = Execute(bin, drive.Ip);
                Assert.Contains("Upload successfully. Please reboot.", log);
                Assert.Contains(">> Success", log);
                Assert.Equal(File.ReadAllBytes(bin), File.ReadAllBytes(Path.Combine(drive.Root, "fs", "ALL", "all_in_one.bin")));
            }
        }

        [Fact]
        public void Execute_Ep3_Uploads_AMIC_FPGA_DSP_In_Order()
        {
            string ep3 = MakeEp3();
            using (var drive = StandIn.EthernetDrive("127.0.0.3"))
            {
                string log = Execute(ep3, drive.Ip);
                Assert.Contains(">> Success", log);
                Assert.True(log.IndexOf("AMIC upload OK.") < log.IndexOf("FPGA upload OK.") && log.IndexOf("FPGA upload OK.") < log.IndexOf("DSP upload OK."));
                Assert.Equal(1500, new FileInfo(Path.Combine(drive.Root, "fs", "DSP", "dsp.bin")).Length);
                Assert.Equal(300, new FileInfo(Path.Combine(drive.Root, "fs", "AMIC110", "EtherCAT_amic.bin")).Length);
            }
        }

        [Fact]
        public void Drive_Without_Folders_Gets_Boot_Loader_Over_TFTP_Then_Upload()
        {
            string bin = MakeFile("all_in_one.bin", 2000);
            using (var drive = StandIn.EthernetDrive("127.0.0.3", "--boot " + BootLoader.LocalIP + " " + GlobalVar.strDefaultHostName))
            {
                string log = Execute(bin, drive.Ip);
                Assert.True(log.Contains("Upload Boot Loader finished."), log);
                Assert.Contains(">> Success", log);
                Assert.True(File.Exists(Path.Combine(drive.Root, "boot", "SBL_V1.0.bin")));
                Assert.Equal(2000, new FileInfo(Path.Combine(drive.Root, "fs", "ALL", "all_in_one.bin")).Length);
            }
        }

        [Fact]
        public void Import_Bin_Appends_Ep3_Replaces_Other_Refused()
        {
            string bin = MakeFile("a.bin", 10);
            Assert.Null(FileManager.GetBurnFileItem(FileType.Type_All));
            Assert.True(FileManager.ImportToBurnFileList(bin));
            Assert.True(FileManager.ImportToBurnFileList(bin));
            Assert.Equal(2, FileManager.BurnDataList.Count);
            Assert.Equal(UploadType.ONE_ALL_IN_BIN, FileManager.burnTpye);
            Assert.True(FileManager.ImportToBurnFileList(MakeEp3()));
            Assert.Equal(3, FileManager.BurnDataList.Count);
            Assert.Equal(UploadType.INDIVIDUAL_BIN_FILES, FileManager.burnTpye);
            Assert.Equal("fpga.bin", FileManager.GetBurnFileItem(FileType.Type_FPGA).FileName);
            Assert.False(FileManager.ImportToBurnFileList(MakeFile("a.txt", 1)));
            Assert.Equal(UploadType.NONE, FileManager.burnTpye);
        }

        [Fact]
        public void Ep3_Round_Trip_And_Partial_Archive()
        {
            List<BurnFileItem> items = FileCompress.DecomposeFile_EP3(MakeEp3());
            Assert.Equal(new[] { FileType.Type_AMIC, FileType.Type_FPGA, FileType.Type_DSP }, items.Select(i => i.fileType).ToArray());
            Assert.Equal(File.ReadAllBytes(Path.Combine(work, "dsp.bin")), items[2].DataArr);

            Assert.False(FileCompress.CombineBinaryFile(Path.Combine(work, "EtherCAT_amic.bin"), Path.Combine(work, "fpga.bin"), Path.Combine(work, "missing.bin"), Path.Combine(work, "bad.ep3")));
            string partial = Path.Combine(work, "partial.ep3");
            using (var zip = new ZipFile(partial))
            {
                zip.Password = (string)typeof(FileCompress).GetField("password", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                zip.AddFile(Path.Combine(work, "fpga.bin"), "FPGA");
                zip.Save();
            }
            Assert.Empty(FileCompress.DecomposeFile_EP3(partial));
            Assert.Equal("DSP file not exist.", GlobalVar.errMsg);
        }

        [Fact]
        public void States_Set_Progress_And_A_Missing_Image_Fails_After_SBL_Upload()
        {
            var controller = new FTPController(null);
            var progress = new List<int>();
            controller.PropertyChanged += (s, e) => { if (e.PropertyName == "ProgressValue") { progress.Add(controller.ProgressValue); } };
            foreach (StateControl state in new[] { StateControl.CHECK_BOOT_LOADER, StateControl.UPDATE_BOOT_LOADER, StateControl.FTP_UPLOAD, StateControl.SUCCESS })
            {
                controller.SetState(state);
            }
            Assert.Equal(new[] { 5, 10, 25, 0 }, progress);

            FileManager.BurnDataList = FileCompress.DecomposeFile_EP3(MakeEp3()).Where(i => i.fileType != FileType.Type_DSP).ToList();
            FileManager.burnTpye = UploadType.INDIVIDUAL_BIN_FILES;
            FileManager.AMIC_SBL_OK = false;
            FileManager.DSP_finish = false;
            using (var drive = StandIn.EthernetDrive(GlobalVar.strDefaultHostName))
            {
                controller.RunFtpProcessStart(drive.Ip, true);
                Assert.Contains("SBL upload OK.", controller.DetailText);
                Assert.Contains("DSP upload failed.", controller.DetailText);
                Assert.EndsWith(">> Failed" + Environment.NewLine, controller.DetailText);
                Assert.True(File.Exists(Path.Combine(drive.Root, "fs", "AMIC110", "0_SBL_A3_EU_aes.bin")));
            }
        }

        [Fact]
        public void Address_Check_Takes_Four_Numbers_Below_256()
        {
            var frame = new EthernetFrame();
            Assert.True((bool)Call(frame, "IsValidIP", "127.0.0.3"));
            foreach (string bad in new[] { "256.0.0.1", "1.2.3", "a.b.c.d", "1.2.3.4.5" })
            {
                Assert.False((bool)Call(frame, "IsValidIP", bad));
            }
        }

        private class Transfer : ITftpTransfer
        {
            public string Filename { get; set; }
            public TftpErrorPacket Cancelled;
            public event TftpEventHandler OnFinished { add { } remove { } }
            public event TftpErrorHandler OnError { add { } remove { } }
            public void Start(Stream data) { data.Dispose(); }
            public void Cancel(TftpErrorPacket reason) { Cancelled = reason; }
        }

        [Fact]
        public void TFTP_Refuses_Paths_Outside_Its_Folder_And_Missing_Files()
        {
            FileManager.burnTpye = UploadType.ONE_ALL_IN_BIN;
            var outside = new Transfer { Filename = "../../TFTP/AMIC110/0_SBL_A3_EU_aes.bin" };
            Call(typeof(BootLoader), "server_OnReadRequest", outside, new IPEndPoint(IPAddress.Loopback, 1));
            Assert.Same(TftpErrorPacket.AccessViolation, outside.Cancelled);
            var missing = new Transfer { Filename = "missing.bin" };
            Call(typeof(BootLoader), "server_OnReadRequest", missing, new IPEndPoint(IPAddress.Loopback, 1));
            Assert.Same(TftpErrorPacket.FileNotFound, missing.Cancelled);
            var served = new Transfer { Filename = "SBL_V1.0.bin" };
            Call(typeof(BootLoader), "server_OnReadRequest", served, new IPEndPoint(IPAddress.Loopback, 1));
            Assert.Null(served.Cancelled);
        }

        [Fact]
        public void Upload_Is_True_Only_On_226()
        {
            using (var drive = StandIn.EthernetDrive("127.0.0.3"))
            {
                Assert.True(FTPConnect_Worker.UploadFile(drive.Ip, "DSP", "x.bin", new byte[100]));
                Assert.False(FTPConnect_Worker.UploadFile(drive.Ip, "NO_SUCH_FOLDER", "x.bin", new byte[100]));
            }
        }
    }
}
