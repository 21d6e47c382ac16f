/*
 * Checks single rules of the ServoDrive_FUT upgrade code: shell script rows, Modbus request and
 * command byte layouts, file exchange over a local Modbus TCP slave, package loading and CRC
 * tracking, and the private OS patch rules reached by reflection. FWUpg, Pkg, Shell_cmd and
 * Modbus_tcp are used through static members, so state persists between tests. The constructor
 * therefore resets the constants and the upload flag before each test, and Dispose drops any SSH
 * session or Modbus link a test left open. Tests that need a device point FWUpg.cm_ip_addr at a
 * loopback address where either StandIn or ZeroSlave answers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Constant;
using Modbus.HWCMessages;
using ServoDrive_FUT;
using Xunit;

namespace Tests
{
    public class ServoDriveFutRuleTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder, so package files made by other tests do not
        /// share a path with these.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "futr_" + Guid.NewGuid().ToString("N"));

        public ServoDriveFutRuleTests()
        {
            Directory.CreateDirectory(work);
            // Runs before every test because the constants and flags live in static fields and
            // would otherwise keep whatever an earlier test left.
            FWUpg.SysConstantInit(true);
            FWUpg.is_dev_upload = false;
        }

        public void Dispose()
        {
            Shell_cmd.Logout();
            Modbus_tcp.Modbus_Disconnect();
        }

        /// <summary>
        /// Writes package.bin with ver and item_num as two little-endian Int32 values from
        /// BinaryWriter, then one entry per name holding "W3ENC " plus that name. item_num is
        /// written as given and not counted from names, so a test can make the header disagree with
        /// the entries, as MakePackage(1, 2, "mot_fw.bin") does.
        /// </summary>
        private string MakePackage(int ver, int item_num, params string[] names)
        {
            // A fresh random file name lets several packages made in one test exist side by side.
            string path = Path.Combine(work, "p" + Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new BinaryWriter(zip.CreateEntry("package.bin").Open())) { w.Write(ver); w.Write(item_num); }
                foreach (string name in names)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) { w.Write("W3ENC " + name); }
                }
            }
            return path;
        }

        [Fact]
        public void Script_Rows_Yield_Their_NonEmpty_Commands_In_Order()
        {
            // Only the non-empty command cells of a step's row come back, in row order: three
            // commands for update_a53_app and one for check_boot_app.
            Assert.Equal(new[] { "chmod +x /media/ram/MultiDrive_Linux", "cp /media/ram/MultiDrive_Linux /home/data/firmware/MultiDrive_Linux", "sync" },
                Scripts.GetScript(Scripts.steps.update_a53_app).ToArray());
            Assert.Equal(new[] { "stat /home/data/firmware/W3_LinuxBoot" }, Scripts.GetScript(Scripts.steps.check_boot_app).ToArray());
        }

        [Fact]
        public void Hardware_Configuration_Request_Frame_Is_Big_Endian_With_Byte_Count_7()
        {
            // Expected frame is slave byte 200, function byte 0x14, byte count 7 and the byte 6,
            // then each 16-bit argument high byte first: 0x1234 as 0x12 0x34, 0x8001 as 0x80 0x01,
            // and 1 as 0x00 0x01.
            var request = new ReadHWCRequest(200, 0x1234, 0x8001, 1);
            Assert.Equal(new byte[] { 200, 0x14, 7, 6, 0x12, 0x34, 0x80, 0x01, 0x00, 0x01 }, request.MessageFrame);
            // The PDU is the same frame without its leading slave address byte.
            Assert.Equal(request.MessageFrame.Skip(1).ToArray(), request.ProtocolDataUnit);
        }

        [Fact]
        public void File_Exchange_Command_Bytes_Share_The_Dword()
        {
            var cmd = new File_Intf.file_exchange_intf();
            // Clearing the whole dword first makes every byte known before the four byte fields
            // are written over it.
            cmd.dword = 0;
            cmd.sw_cmd = 1;
            cmd.file_type = 2;
            cmd.file_status = 0;
            cmd.sub_node = 1;
            // The value shows the layout: sw_cmd in the lowest byte (0x01), file_type next (0x02),
            // file_status third (0x00) and sub_node in the highest (0x01), all sharing the storage
            // of dword.
            Assert.Equal(0x01000201, cmd.dword);
        }

        /// <summary>
        /// A Modbus slave that takes every write and reads back zeros, so no echo matches.
        /// </summary>
        private static void ZeroSlave(TcpListener listener)
        {
            // Serves one client only; the loop ends once the client closes and a full 7-byte
            // header can no longer be read.
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream s = client.GetStream())
            {
                var header = new byte[7];
                // The 7 bytes are the Modbus TCP header; byte 5 is the low byte of its length
                // field, which counts the unit byte plus the PDU, so the PDU that follows is
                // header[5] - 1 bytes long.
                while (s.Read(header, 0, 7) == 7)
                {
                    var pdu = new byte[header[5] - 1];
                    s.Read(pdu, 0, pdu.Length);
                    // Function 0x03 is answered with its code, a byte count of twice the register
                    // count in pdu[4], and that many zero bytes; a read of 2 registers gets 3, 4,
                    // 0, 0, 0, 0. Any other function gets back its first five PDU bytes.
                    byte[] answer = pdu[0] == 0x03 ? new byte[] { 3, (byte)(pdu[4] * 2) }.Concat(new byte[pdu[4] * 2]).ToArray() : pdu.Take(5).ToArray();
                    // The length field is rewritten to fit the answer, while the transaction id
                    // and unit byte go back unchanged.
                    header[5] = (byte)(answer.Length + 1);
                    s.Write(header.Concat(answer).ToArray(), 0, 7 + answer.Length);
                }
            }
        }

        [Fact]
        public void Upload_Handshake_Without_Echo_Is_Comm_Error_And_Failed_Read_Keeps_Polling()
        {
            // An address of its own keeps this slave apart from the devices other tests start on
            // 127.0.0.2.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.6"), Sys_const.kMbsTcpPort);
            listener.Start();
            // A background thread, so a slave still blocked in Accept or Read does not keep the
            // test process alive.
            var slave = new Thread(() => ZeroSlave(listener)) { IsBackground = true };
            slave.Start();
            FWUpg.cm_ip_addr = "127.0.0.6";
            Assert.True(Modbus_tcp.Modbus_Connect());
            // Every read returns zeros, so the handshake never sees its write echoed and the
            // exchange ends as comm_error.
            Assert.Equal(File_Intf.result.comm_error, File_Intf.DoFileExchange("x", fw_upg_type_sw.Drive_MCU, false, 1));
            Modbus_tcp.Modbus_Disconnect();
            listener.Stop();

            File_Intf.file_sts_code sts;
            // With the link already dropped, the status read fails as comm_error yet still reports
            // download_processing, so a caller that polls on that status keeps polling.
            Assert.Equal(File_Intf.result.comm_error, File_Intf.GetFileDownloadSts(fw_upg_type_sw.Drive_MCU, out sts));
            Assert.Equal(File_Intf.file_sts_code.download_processing, sts);
        }

        [Fact]
        public void Package_CM_FPGA_Sends_The_Other_Images_Before_Upload_Ok_And_None_When_One_Is_Missing()
        {
            using (var device = StandIn.ServoDrive("127.0.0.2", ""))
            {
                FWUpg.cm_ip_addr = device.Ip;
                FWUpg.is_pkg_mode = true;
                FWUpg.browse_file = MakePackage(1, 3, "cm_fpga_fw.bin", "dm_mcu_fw.bin", "dm_fpga_fw.bin");
                // The item database is rebuilt from the package just made, before any exchange
                // uses it.
                Pkg.CreatePkgItemDataBase();
                Assert.Equal(Shell_cmd.ssh_error.connected, Shell_cmd.Login());
                // Creates the firmware folder over SSH before images are sent into
                // /home/data/firmware.
                Shell_cmd.Cmd_Send(Scripts.steps.create_fw_dir);
                Assert.True(Modbus_tcp.Modbus_Connect());
                // A file type the drive does not support ends the upload request.
                var refused = System.Threading.Tasks.Task.Run(() => File_Intf.DoFileExchange(FWUpg.browse_file, fw_upg_type_sw.a53_app, false, 255));
                // The refused request runs on a task with a 5 s wait, so a hang fails this assert
                // instead of blocking the test run.
                Assert.True(refused.Wait(5000));
                Assert.Equal(File_Intf.result.file_exchange_fail, refused.Result);
                // mot_fw.bin is missing: the transfer stops and the device gets no upload_ok.
                Assert.Equal(File_Intf.result.file_exchange_fail, File_Intf.DoFileExchange(FWUpg.browse_file, fw_upg_type_sw.Ctrl_FPGA, false, 255));
                // Gives the device time to act on anything it was sent before checking that no
                // upgrade log appeared.
                Thread.Sleep(1500);
                Assert.False(File.Exists(device.DevicePath("/home/root/fw_upg_log.txt")));

                // The same package with mot_fw.bin added and an item count of 4.
                FWUpg.browse_file = MakePackage(1, 4, "cm_fpga_fw.bin", "dm_mcu_fw.bin", "dm_fpga_fw.bin", "mot_fw.bin");
                Pkg.CreatePkgItemDataBase();
                Assert.Equal(File_Intf.result.file_exchange_ok, File_Intf.DoFileExchange(FWUpg.browse_file, fw_upg_type_sw.Ctrl_FPGA, false, 255));
                // dm_fpga_fw.bin reached the device's firmware folder with its content intact
                // before the exchange returned.
                Assert.Equal("W3ENC dm_fpga_fw.bin", File.ReadAllText(device.DevicePath("/home/data/firmware/dm_fpga_fw.bin")));
                Thread.Sleep(1500);
                // The device log, written once upload_ok arrives, names the Ctrl_FPGA image
                // cm_fpga_fw.bin.
                Assert.Contains("cm_fpga_fw.bin", File.ReadAllText(device.DevicePath("/home/root/fw_upg_log.txt")));
            }
        }

        [Fact]
        public void Servo_On_And_Missing_Drive_Modules_Are_Refused()
        {
            // These options make the device report servo on and zero installed DMs, as the two
            // asserts show.
            using (var device = StandIn.ServoDrive("127.0.0.2", "--dm 0 --servo-on"))
            {
                FWUpg.cm_ip_addr = device.Ip;
                Assert.Equal(upg_sts.dm_servo_on, FWUpg.IsDMServoOn());
                Assert.Equal(0, FWUpg.GetInstalledDMNum());
            }
            // No device is started at this address, so the servo check ends as connect_timeout.
            FWUpg.cm_ip_addr = "127.0.0.250";
            Assert.Equal(upg_sts.connect_timeout, FWUpg.IsDMServoOn());
        }

        private static object CmCall(CM_fw_upg cm, string method, params object[] args)
        {
            // Finds a non-public instance or static method of CM_fw_upg by name and invokes it;
            // reflection writes ref or out results back into args.
            return typeof(CM_fw_upg).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(cm, args);
        }

        [Fact]
        public void OS_Patch_Rules_Pick_Target_Command_Or_Copy_And_Quote()
        {
            var cm = new CM_fw_upg();
            // upg_setting is a private nested type, so an instance is made through Activator and
            // its fields are read by reflection.
            Type setting = typeof(CM_fw_upg).GetNestedType("upg_setting", BindingFlags.NonPublic);
            Func<string, string> plan = name =>
            {
                object[] args = { name, Activator.CreateInstance(setting) };
                CmCall(cm, "CM_SetUpgSetting", args);
                // Fields are read from args[1] after the call, so a setting the method fills
                // through a ref or out parameter is seen with its new values.
                Func<string, object> f = field => setting.GetField(field).GetValue(args[1]);
                // Joins target, ssh_cmd, is_rootfs_update and target_path with '|' so each rule
                // compares as one string.
                return f("target") + "|" + f("ssh_cmd") + "|" + f("is_rootfs_update") + "|" + f("target_path");
            };
            // Names map by pattern to a partition image and an UpdatePart.sh number: a .dtb to 4,
            // rootfs to 5, uImage to 6, loader.bin to 999 and uEnv.txt to 3, each marked as a
            // rootfs update with no target path.
            Assert.Equal("k3-am642-evm.dtb.img|./UpdatePart.sh 4 |True|", plan("k3-am642.dtb"));
            Assert.Equal("rootfs.bin.lzo.img|./UpdatePart.sh 5 |True|", plan("rootfs.lzo"));
            Assert.Equal("uImage.gz|./UpdatePart.sh 6 |True|", plan("uImage"));
            Assert.Equal("loader.bin|./UpdatePart.sh 999 |True|", plan("loader.bin"));
            Assert.Equal("uEnv.img|./UpdatePart.sh 3 |True|", plan("uEnv.txt"));
            // run.sh and W3_LinuxBoot are copied instead: no shell command, not a rootfs update,
            // and a target path that starts with a space.
            Assert.Equal("run.sh||False| /home/data/", plan("run.sh"));
            Assert.Equal("W3_LinuxBoot||False| /home/data/firmware/", plan("W3_LinuxBoot"));
            // An unknown name gets empty target, command and path but stays flagged as a rootfs
            // update.
            Assert.Equal("||True|", plan("notes.txt"));
            // Quoting wraps the value in single quotes and turns each inner quote into '\''
            // (close, escaped quote, reopen); null becomes an empty quoted pair.
            Assert.Equal("'a'\\''b'", CmCall(cm, "CM_ShellQuote", "a'b"));
            Assert.Equal("''", CmCall(cm, "CM_ShellQuote", new object[] { null }));
        }

        [Fact]
        public void Bad_OS_Patch_Returns_Before_Any_Login()
        {
            var cm = new CM_fw_upg();
            var reports = new System.Collections.Generic.List<upg_sts>();
            cm.ReportProgress += reports.Add;
            FWUpg.cm_ip_addr = "127.0.0.250";
            // A plain text file given a .tar.gz name, which is not a valid patch.
            FWUpg.browse_file = Path.Combine(work, "not_a_patch.tar.gz");
            File.WriteAllText(FWUpg.browse_file, "plain text");
            // invalid_patch comes back before any progress is reported and before any SSH client
            // exists.
            Assert.Equal(upg_sts.invalid_patch, cm.FwUpgradeWorker(fw_upg_type_sw.OS_patch));
            Assert.Empty(reports);
            Assert.False(Shell_cmd.IsSshClientExisted());
        }

        [Fact]
        public void Package_Checks_Version_Item_Count_Names_And_Crc_Change()
        {
            // LoadPkg fills crc; it is kept below as the stored package CRC.
            uint crc = 0;
            FWUpg.browse_file = MakePackage(2, 1, "mot_fw.bin");
            // Package version 2 asks for a newer tool, while version 1 is accepted further down.
            Assert.Equal(pkg_sts.please_upgrade_tool, Pkg.LoadPkg(ref crc));
            // An item count one above kMaxPkgItemNum makes the package invalid.
            FWUpg.browse_file = MakePackage(1, Sys_const.kMaxPkgItemNum + 1, "mot_fw.bin");
            Assert.Equal(pkg_sts.invalid, Pkg.LoadPkg(ref crc));
            Assert.False(Pkg.CheckIsSupportPkg(MakePackage(1, 1, "unknown.bin")));
            // The header claims two items but the zip holds one, so the package is not supported.
            Assert.False(Pkg.CheckIsSupportPkg(MakePackage(1, 2, "mot_fw.bin")));
            FWUpg.browse_file = MakePackage(1, 1, "mot_fw.bin");
            Assert.Equal(pkg_sts.valid, Pkg.LoadPkg(ref crc));
            Assert.True(Pkg.CheckIsSupportPkg(FWUpg.browse_file));

            // Stored as eight upper-case hex digits to match the loaded package's CRC, so no
            // change is seen; any other string counts as a change.
            Pkg.pkg_crc = crc.ToString("X8");
            Pkg.CreatePkgItemDataBase();
            Assert.False(Pkg.IsPkgCrcChanged());
            Pkg.pkg_crc = "012345678";
            Assert.True(Pkg.IsPkgCrcChanged());
        }
    }
}
