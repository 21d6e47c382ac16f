/*
 * Runs the ServoDrive_FUT tool end to end against a device started through StandIn: whole-package
 * upgrades through the form's console path, single-file upgrades through the window in developer
 * mode, failure reports and logs, and the exe under mono. The constructor resets the static FWUpg
 * and Pkg state (constants, upload flag, sub node, error codes, history and module selection)
 * because every test shares it, and Dispose closes SSH and Modbus. ConsoleForm loads and checks a
 * package before building the form. DevWindow sets the controls first and calls SysVariableInit
 * last so the form reads them. Private members are reached through Call and Get.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Constant;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Modbus.HWCMessages;
using ServoDrive_FUT;
using Xunit;

namespace Tests
{
    public class ServoDriveFutTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "fut_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every upg_sts the console form reports, so tests can count begin_of_upgrade or
        /// look for one status.
        /// </summary>
        private readonly List<upg_sts> reports = new List<upg_sts>();

        public ServoDriveFutTests()
        {
            Directory.CreateDirectory(work);
            FWUpg.SysConstantInit(true);
            FWUpg.is_dev_upload = false;
            FWUpg.sub_node = -1;
            FWUpg.DevErrCodeInit();
            FWUpg.error_history.Clear();
            // Every module starts selected; a test clears the ones it wants skipped.
            Pkg.SelectAllModules();
        }

        public void Dispose()
        {
            Shell_cmd.Logout();
            Modbus_tcp.Modbus_Disconnect();
        }

        /// <summary>
        /// Name and content of each image MakePackage puts in a package; device files are compared
        /// against these contents.
        /// </summary>
        private static readonly Dictionary<string, string> Images = new Dictionary<string, string>
        {
            { "mot_fw.bin", "W3ENC pm mcu" }, { "cm_fpga_fw.bin", "cm fpga" }, { "dm_mcu_fw.bin", "W3ENC dm mcu" },
            { "dm_fpga_fw.bin", "dm fpga" }, { "ASDA_W3_R5F_0_0.img", "r5f 0 0" }, { "ASDA_W3_R5F_0_1.img", "r5f 0 1" },
            { "ASDA_W3_R5F_1_0.img", "r5f 1 0" }, { "ASDA_W3_R5F_1_1.img", "r5f 1 1" }, { "MultiDrive_Linux", "linux app" },
        };

        /// <summary>
        /// package.bin gets the version and, unless given, Images.Count (9) as item count, followed
        /// by one entry per image. The path depends only on ver, so two packages of one version in
        /// a test share a file.
        /// </summary>
        private string MakePackage(int ver = 1, int? item_num = null)
        {
            string path = Path.Combine(work, "w3_pkg_v" + ver + ".zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new BinaryWriter(zip.CreateEntry("package.bin").Open())) { w.Write(ver); w.Write(item_num ?? Images.Count); }
                foreach (var item in Images)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(item.Key).Open())) { w.Write(item.Value); }
                }
            }
            return path;
        }

        private string MakeFile(string name, string content)
        {
            string path = Path.Combine(work, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static object Call(object target, string method, params object[] args)
        {
            // An exception thrown inside the invoked method is rethrown unwrapped from
            // TargetInvocationException, so asserts and failures show the real error.
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
            }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static T Get<T>(object target, string field)
        {
            // Reads a non-public instance field, here the form's controls.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Computes the checksum the form should show, so the test does not reuse the form's own
        /// code.
        /// </summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                // (uint)-(int)(crc & 1) is all ones when the low bit is 1 and zero otherwise, so
                // 0xEDB88320 is XORed in only after shifting out a 1; crc starts at 0xFFFFFFFF and
                // is inverted at the end.
                for (int i = 0; i < 8; i++) { crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            }
            return ~crc;
        }

        private FutForm ConsoleForm(StandIn device, string package)
        {
            // Points the tool at the device and the package, in package mode.
            FWUpg.cm_ip_addr = device.Ip;
            FWUpg.browse_file = package;
            FWUpg.is_pkg_mode = true;
            uint crc = 0;
            // The package must load as valid; its CRC is then stored in the eight-digit hex form
            // the database comparison uses.
            Assert.Equal(pkg_sts.valid, Pkg.LoadPkg(ref crc));
            Pkg.pkg_crc = crc.ToString("X8");
            Pkg.CreatePkgItemDataBase();
            // reports.Add receives each status the form reports during the upgrade.
            return new FutForm(true, reports.Add);
        }

        /// <summary>
        /// The window in developer mode, individual upgrade of the checked item.
        /// </summary>
        private FutForm DevWindow(StandIn device, string file, string radio)
        {
            var form = new FutForm();
            form.Show();
            // Alt+G switches to developer mode; ModuleTabEnable then sets up individual upgrade,
            // where any file is taken, as the browse test shows.
            Call(form, "Form1_KeyDown", form, new KeyEventArgs(Keys.Alt | Keys.G));
            Call(form, "ModuleTabEnable");
            Get<TextBox>(form, "textBoxIP").Text = device.Ip;
            Get<TextBox>(form, "textBoxFile").Text = file;
            FWUpg.browse_file = file;
            Get<RadioButton>(form, radio).Checked = true;
            // Called last so the IP, file and radio choice just set are read into the tool's
            // variables.
            Call(form, "SysVariableInit");
            return form;
        }

        [Fact]
        public void Window_AltG_Toggles_DeveloperPanel()
        {
            using (var form = new FutForm())
            {
                form.Show();
                // The user panel shows at start; Alt+G hides it and shows the developer group, and
                // a second Alt+G brings it back.
                Assert.True(Get<Panel>(form, "panel_user_mode").Visible);
                Call(form, "Form1_KeyDown", form, new KeyEventArgs(Keys.Alt | Keys.G));
                Assert.False(Get<Panel>(form, "panel_user_mode").Visible);
                Assert.True(Get<GroupBox>(form, "groupBoxUpper").Visible);
                Call(form, "Form1_KeyDown", form, new KeyEventArgs(Keys.Alt | Keys.G));
                Assert.True(Get<Panel>(form, "panel_user_mode").Visible);
            }
        }

        [Fact]
        public void Browse_Package_Shows_Crc32_And_Individual_Takes_Any_File()
        {
            string package = MakePackage();
            using (var form = new FutForm())
            {
                // The FileOk handler is called directly with the file name set, instead of showing
                // the dialog.
                Get<OpenFileDialog>(form, "openFileDialog").FileName = package;
                Call(form, "openFileDialog_FileOk", form, new CancelEventArgs());
                // For a package the checksum box shows Crc32 of the whole file as eight hex
                // digits.
                Assert.Equal(Crc32(File.ReadAllBytes(package)).ToString("X8"), Get<TextBox>(form, "textBoxChecksum").Text);
                Assert.True(Get<bool>(form, "browse_file_ok"));

                Call(form, "ModuleTabEnable");
                Get<OpenFileDialog>(form, "openFileDialog").FileName = MakeFile("any.bin", "x");
                Call(form, "openFileDialog_FileOk", form, new CancelEventArgs());
                // In individual mode any file is accepted and the checksum box stays empty.
                Assert.Equal("", Get<TextBox>(form, "textBoxChecksum").Text);
                Assert.True(Get<bool>(form, "browse_file_ok"));
            }
        }

        [Fact]
        public void Package_Upgrade_Walks_Ordering_Table_Over_All_Modules()
        {
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 2"))
            {
                FutForm form = ConsoleForm(device, MakePackage());
                Assert.Equal(upg_sts.donwload_ok, form.PKG_FWUpgrade());
                Assert.Equal(11, reports.Count(r => r == upg_sts.begin_of_upgrade));
                Assert.Contains(upg_sts.wait_for_enter_upgrade_mode, reports);
                foreach (string name in Images.Keys)
                {
                    // Every image reached the device's firmware folder with its exact contents.
                    Assert.Equal(Images[name], File.ReadAllText(device.DevicePath("/home/data/firmware/" + name)));
                }
                // GenUpgHistoryMsg builds upg_history_str from the run, listing per-module results
                // such as the one for Drive Module #1.
                FWUpg.GenUpgHistoryMsg();
                Assert.Contains("Drive Module #1 Drive_FPGA : donwload_ok", FWUpg.upg_history_str);
            }
        }

        [Fact]
        public void Package_Upgrade_Of_Ticked_Module_Only()
        {
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 1"))
            {
                FutForm form = ConsoleForm(device, MakePackage());
                // With control and drive cleared, one upgrade begins: mot_fw.bin arrives while
                // dm_fpga_fw.bin does not.
                Pkg.SetIsModuleNeedUpgrade(module_type.control, false);
                Pkg.SetIsModuleNeedUpgrade(module_type.drive, false);
                Assert.Equal(upg_sts.donwload_ok, form.PKG_FWUpgrade());
                Assert.Single(reports, r => r == upg_sts.begin_of_upgrade);
                Assert.True(File.Exists(device.DevicePath("/home/data/firmware/mot_fw.bin")));
                Assert.False(File.Exists(device.DevicePath("/home/data/firmware/dm_fpga_fw.bin")));
            }
        }

        [Fact]
        public void Individual_DM_Upgrade_Runs_Over_All_DMs_From_Highest_Then_Reads_Back()
        {
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 2"))
            using (var form = DevWindow(device, MakeFile("dm.bin", "W3ENC dm mcu v2"), "btnDM_DSP"))
            {
                // With two DMs each one is upgraded; the device log names sub node 0 and the
                // window log shows both DMs.
                Assert.Equal(upg_sts.donwload_ok, Call(form, "Indiv_FWUpgrade"));
                string log = File.ReadAllText(device.DevicePath("/home/root/fw_upg_log.txt"));
                Assert.Contains("dm_mcu_fw.bin, sub node 0", log);
                Assert.Contains("Drive Module #0 MCU", Get<TextBox>(form, "textboxLog").Text);
                Assert.Contains("Drive Module #1 MCU", Get<TextBox>(form, "textboxLog").Text);

                // With is_dev_upload set, the same call reads the image back into fw_rd_bin_path
                // and it matches what was sent.
                FWUpg.is_dev_upload = true;
                Assert.Equal(upg_sts.upload_ok, Call(form, "Indiv_FWUpgrade"));
                Assert.Equal("W3ENC dm mcu v2", File.ReadAllText(FWUpg.fw_rd_bin_path + "dm_mcu_fw_rd.bin"));

                // A DM id typed over the list is refused as a module that does not exist.
                FWUpg.is_dev_upload = false;
                // With sequence mode off and an empty DM id, SysVariableInit picks up a DM that
                // matches none in the list.
                Get<CheckBox>(form, "chk_seq_mode").Checked = false;
                Get<ComboBox>(form, "dm_id_comboBox").Text = "";
                Call(form, "SysVariableInit");
                Assert.Equal(upg_sts.invalid_module, Call(form, "Indiv_FWUpgrade"));
            }
        }

        [Fact]
        public void Individual_CM_App_And_OS_Patch_Upgrade()
        {
            string patch = Path.Combine(work, "os_patch.tar.gz");
            // Builds a gzip tar holding the release note, rootfs.bin and run.sh; each file
            // contains its own name, so device files show which entry went where.
            using (var tar = TarArchive.CreateOutputTarArchive(new GZipOutputStream(File.Create(patch)), Encoding.UTF8))
            {
                string dir = Path.Combine(work, "patch");
                Directory.CreateDirectory(dir);
                // RootPath with forward slashes strips the temp folder from entry names, leaving
                // the bare file names.
                tar.RootPath = dir.Replace('\\', '/');
                foreach (string name in new[] { "os_patch_release_note.txt", "rootfs.bin", "run.sh" })
                {
                    File.WriteAllText(Path.Combine(dir, name), name);
                    // false writes each entry alone, without recursing.
                    tar.WriteEntry(TarEntry.CreateEntryFromFile(Path.Combine(dir, name)), false);
                }
            }
            using (var device = StandIn.ServoDrive("127.0.0.2", ""))
            {
                using (var form = DevWindow(device, MakeFile("r5f.img", "r5f 1 1 v2"), "btnR5F3_App"))
                {
                    // The btnR5F3_App choice sends the file as ASDA_W3_R5F_1_1.img.
                    Assert.Equal(upg_sts.donwload_ok, Call(form, "Indiv_FWUpgrade"));
                    Assert.Equal("r5f 1 1 v2", File.ReadAllText(device.DevicePath("/home/data/firmware/ASDA_W3_R5F_1_1.img")));
                    // The first upgrade copied the running root file system to /home/data.
                    Assert.True(File.Exists(device.DevicePath("/home/data/firmware/W3_LinuxBoot")));
                }
                using (var form = DevWindow(device, MakeFile("a53", "linux app v2"), "btnA53_App"))
                {
                    Assert.Equal(upg_sts.donwload_ok, Call(form, "Indiv_FWUpgrade"));
                    Assert.Equal("linux app v2", File.ReadAllText(device.DevicePath("/home/data/firmware/MultiDrive_Linux")));
                    // Gives the device time to record its shell output before Output is read.
                    System.Threading.Thread.Sleep(500);
                    // Exactly one cp of the app ran over SSH.
                    Assert.Single(device.Output, line => line.StartsWith("ssh> cp /media/ram/MultiDrive_Linux "));

                    // A boot script update whose shell command cannot run is a failure.
                    Shell_cmd.Logout();
                    // Logout removes the session, so a fresh CM_fw_upg ends the boot script update
                    // as ssh_timeout.
                    Assert.Equal(upg_sts.ssh_timeout, Call(new CM_fw_upg(), "CM_UpgradeBootSh"));
                }
                using (var form = DevWindow(device, patch, "btnOS_Patch"))
                {
                    Assert.Equal(upg_sts.os_upgrade_ok, Call(form, "Indiv_FWUpgrade"));
                    // rootfs.bin went to partition image 5 and run.sh to /home/data/, the same
                    // targets the rule tests expect for rootfs and run.sh.
                    Assert.Equal("rootfs.bin", File.ReadAllText(device.DevicePath("/boot/part5.img")));
                    Assert.Equal("run.sh", File.ReadAllText(device.DevicePath("/home/data/run.sh")));
                }
            }
        }

        [Fact]
        public void Upgrade_Work_That_Throws_Is_Reported_As_Failure_And_Controls_Come_Back()
        {
            using (var form = new FutForm())
            {
                FWUpg.is_console_mode = true;
                // A null result, an IOException as Error and no cancel stand for work that threw;
                // the handler must show failure and re-enable Download.
                Call(form, "bw_RunWorkerCompleted", form, new RunWorkerCompletedEventArgs(null, new IOException("disk gone"), false));
                Assert.Equal("Upgrade Fail", Get<Label>(form, "labelStatus").Text);
                Assert.True(Get<Button>(form, "btnDownload").Enabled);
            }
        }

        [Fact]
        public void Failed_Upgrade_Report_Holds_Device_Error_And_Log_Is_Saved()
        {
            // --fail 0x2A makes the device report that error code, which the report shows as DEV
            // ERR : 0x2A.
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 1 --fail 0x2A"))
            {
                FutForm form = ConsoleForm(device, MakePackage());
                // Emptied first so the saved log holds only this run's text and what is appended
                // below.
                FWUpg.log_str_for_console = "";
                upg_sts result = form.PKG_FWUpgrade();
                Assert.Equal(upg_sts.download_fail, result);
                string report = form.PrintSysErrReport(result);
                Assert.Contains("DEV ERR : 0x2A", report);
                Assert.Contains("Drive #0 Download fail!", report);
                // Appends done to the detail log, which SaveDetailLog(true) writes to the path it
                // returns.
                form.FW_UpgUpdateLog("done\r\n", false);
                string saved = form.SaveDetailLog(true);
                Assert.Contains("done", File.ReadAllText(saved));
            }
        }

        [Fact]
        public void Console_Mode_Upgrades_Package_And_Exits_Nonzero_On_Failure()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServoDrive_FUT.exe");
            string package = MakePackage();
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 1"))
            {
                // Runs the built exe under mono with the device IP and package path, capturing
                // both outputs; the output becomes the assert message on a nonzero exit.
                var ok = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" {device.Ip} \"{package}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                string output = ok.StandardOutput.ReadToEnd() + ok.StandardError.ReadToEnd();
                ok.WaitForExit();
                Assert.True(ok.ExitCode == 0, output);
                Assert.Contains("Download OK!", output);
                Assert.True(File.Exists(device.DevicePath("/home/data/firmware/mot_fw.bin")));
            }
            // A package path that does not exist ends the run with the message and exit code 1,
            // with no device started.
            var fail = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" 127.0.0.2 \"{package}.missing\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Contains("File does not exist", fail.StandardOutput.ReadToEnd());
            fail.WaitForExit();
            Assert.Equal(1, fail.ExitCode);
        }
    }
}
