/*
 * Tests the SOLRADEX firmware update tool. Img files are built here as XML whose child nodes are
 * encrypted with EncryptedXml under the TripleDES key held in UpgraderA3's imgDecryptedKey. The
 * upgrader classes then load them so the tests can check parsing, sector selection and the
 * encrypted CPU1 data. Flash and verify run against a USB library compiled from lmusbdll.c with
 * gcc during the test, and SetFault switches that library into error modes. Further tests cover
 * link checksums, the controller's choice of upgrader and ports, and the exe in headless mode.
 * BootText and Block build the ASCII-hex boot tables the images carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Delta.Communication.Connector;
using Delta.Solradex.Dfu;
using SOLRADEX_Firmware_Update_Tool;
using Xunit;

namespace Tests
{
    public class SolradexTests
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "dfu_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Placed at 0x81FFC in Cpu1Text; loading reads it back as imgDeviceId.
        /// </summary>
        private const short DeviceId = 0x1234;

        public SolradexTests()
        {
            Directory.CreateDirectory(work);
        }

        private static T Get<T>(object target, string field)
        {
            // Walks base types too, since GetField does not return private fields declared on a
            // base class.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) { return (T)f.GetValue(target); }
            }
            throw new MissingFieldException(field);
        }

        /// <summary>
        /// A TI boot table as ASCII-hex text: key, reserved, entry point, the blocks, zero.
        /// </summary>
        private static string BootText(params KeyValuePair<uint, ushort[]>[] blocks)
        {
            // Header words: key 0x08AA, eight reserved zeros, then the entry point 0x0008, 0x0000
            // as high and low halves.
            var words = new List<ushort> { 0x08AA, 0, 0, 0, 0, 0, 0, 0, 0, 0x0008, 0x0000 };
            foreach (var b in blocks)
            {
                // Each block is its word count, its address as high then low 16 bits, then its
                // data; Block(0x82000, 1, 2, 3, 4) gives 4, 0x0008, 0x2000, 1, 2, 3, 4.
                words.Add((ushort)b.Value.Length);
                words.Add((ushort)(b.Key >> 16));
                words.Add((ushort)b.Key);
                words.AddRange(b.Value);
            }
            // A zero word count ends the table.
            words.Add(0);
            // Each word is written low byte first as two hex digits, space separated, after the
            // $A0000 line; 0x08AA becomes AA 08.
            return "$A0000,\n" + string.Join(" ", words.SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).Select(x => x.ToString("X2"))) + "\n";
        }

        private static KeyValuePair<uint, ushort[]> Block(uint address, params ushort[] data)
        {
            return new KeyValuePair<uint, ushort[]>(address, data);
        }

        /// <summary>
        /// Three blocks: the device id at 0x81FFC, four words at 0x82000 inside FW, and two words
        /// at 0x90000 outside it.
        /// </summary>
        private static readonly string Cpu1Text = BootText(Block(0x81FFC, (ushort)DeviceId), Block(0x82000, 1, 2, 3, 4), Block(0x90000, 5, 6));
        /// <summary>
        /// Named address ranges given as root attributes of a CPU node; FW covers 0x82000 to
        /// 0x8FFFF and each stamp entry is a single address.
        /// </summary>
        private const string Sectors = "DFU1=\"0x80000 - 0x81FFF\" FW=\"0x82000 - 0x8FFFF\" FW_STAMP=\"0xBFFFC - 0xBFFFC\" CPU2_STAMP=\"0xBFFF8 - 0xBFFF8\" FPGA_STAMP=\"0xBFFF4 - 0xBFFF4\"";

        /// <summary>
        /// An img file with its nodes encrypted under the upgrader's key name and the project's key.
        /// </summary>
        private string MakeImg(string fileName, string keyName, string rootAttributes, string nodes, out UInt32 md5)
        {
            // The MD5 is taken over the plain document as XmlDocument saves it, before any node is
            // encrypted.
            var doc = new XmlDocument();
            doc.LoadXml("<ImgFile " + rootAttributes + ">" + nodes + "</ImgFile>");
            using (var plain = new MemoryStream())
            {
                doc.Save(plain);
                byte[] hash = MD5.Create().ComputeHash(plain.ToArray());
                // The 16-byte hash is read as four UInt32 values, summed as long and cut to 32
                // bits; LoadImgFile returns the same value and the window shows it in tbCheckSum.
                md5 = (UInt32)Enumerable.Range(0, 4).Sum(i => (long)BitConverter.ToUInt32(hash, i * 4));
            }
            // The key is read from the upgrader's private field.
            var key = new TripleDESCryptoServiceProvider { Key = Get<byte[]>(new UpgraderA3(), "imgDecryptedKey") };
            var exml = new EncryptedXml(doc);
            // ToList takes a copy because each element is replaced in the live child list during
            // the loop.
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>().ToList())
            {
                var data = new EncryptedData { Type = EncryptedXml.XmlEncElementUrl, EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncTripleDESUrl) };
                // The key name a test passes, such as V3 or H3, goes in KeyInfo.
                data.KeyInfo.AddClause(new KeyInfoName(keyName));
                // false encrypts the whole element, tag included, not only its content.
                data.CipherData.CipherValue = exml.EncryptData(e, key, false);
                EncryptedXml.ReplaceElement(e, data, false);
            }
            string path = Path.Combine(work, fileName);
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// Same as above for tests that do not need the checksum.
        /// </summary>
        private string MakeImg(string fileName, string keyName, string rootAttributes, string nodes)
        {
            UInt32 md5;
            return MakeImg(fileName, keyName, rootAttributes, nodes, out md5);
        }

        [Fact]
        public void Window_Opens_Image_Shows_Checksum_And_Lists_Operations()
        {
            UInt32 md5;
            string img = MakeImg("drive.v33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>", out md5);
            using (var form = new MainForm())
            {
                form.Show();
                // OpenImage is private, so it is invoked by reflection with the img path.
                form.GetType().GetMethod("OpenImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { img });
                // Processes pending window messages so the controls show the loaded image.
                Application.DoEvents();
                Assert.Equal(md5.ToString("X8"), Get<TextBox>(form, "tbCheckSum").Text);
                Assert.True(Get<Button>(form, "btnStart").Enabled);
                // OperationText maps each Operations value, in enum order, to its shown name.
                Assert.Equal(new[] { "Flash", "Verify" }, Enum.GetValues(typeof(Operations)).Cast<Operations>().Select(MainForm.OperationText).ToArray());
                // The port box lists exactly the controller's ports.
                Assert.Equal(Get<MainController>(form, "controller").PortList.Count, Get<ComboBox>(form, "cbPort").Items.Count);
            }
        }

        [Fact]
        public void Each_Upgrader_Loads_Its_Image_And_Refuses_Wrong_Ones()
        {
            string fpga = "<FPGA0>$A0000,\n01 80 F0\n</FPGA0>";
            UInt32 md5;
            var h3 = new UpgraderH3();
            // LoadImgFile returns the same sum MakeImg computed, so the difference is 0.
            Assert.Equal(0u, h3.LoadImgFile(MakeImg("d.h36", "H3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1_28388 " + Sectors + ">" + Cpu1Text + "</CPU1_28388>" + fpga, out md5)) - md5);
            // Each FPGA byte comes back with its bits reversed: 0x01 to 0x80, 0x80 to 0x01, 0xF0
            // to 0x0F.
            Assert.Equal(new byte[] { 0x80, 0x01, 0x0F }, Get<List<byte[]>>(h3, "fpgaFromImgList")[0]);
            Assert.Equal(DeviceId, Get<short>(h3, "imgDeviceId"));
            // DfuModel_2838x sets multiDSPType: H3_E_28388D gives 1, H3_E_28377D gives 0.
            h3.LoadImgFile(MakeImg("d.h36", "H3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\" DfuModel_2838x=\"H3_E_28388D\"", "<CPU1_28388 " + Sectors + ">" + Cpu1Text + "</CPU1_28388>"));
            Assert.Equal(1, Get<int>(h3, "multiDSPType"));
            h3.LoadImgFile(MakeImg("d.h36", "H3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\" DfuModel_2838x=\"H3_E_28377D\"", "<CPU1_28388 " + Sectors + ">" + Cpu1Text + "</CPU1_28388>"));
            Assert.Equal(0, Get<int>(h3, "multiDSPType"));

            var a3 = new UpgraderA3();
            a3.LoadImgFile(MakeImg("d.a36", "A3", "Version=\"1.0\" Model=\"A3\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>"));
            Assert.True(a3.IsImgModelMatch("A3"));
            Assert.False(a3.IsImgModelMatch("E3_L"));
            // E3 reads Model E3_L and returns a nonzero checksum.
            Assert.True(new UpgraderE3().LoadImgFile(MakeImg("d.e36", "E3", "Version=\"2.0\" Model=\"E3_L\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>")) != 0);

            var v3 = new UpgraderV3();
            // Version 3.0 is newer than this upgrader accepts.
            Assert.Equal("This version of this file is not compatible with the version of tool, please upgrade tool.",
                Assert.Throws<DfuException>(() => v3.LoadImgFile(MakeImg("d.v33", "V3", "Version=\"3.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>"))).Message);
            // A file with the .h33 extension is refused by V3 even with a valid version.
            Assert.Throws<DfuException>(() => v3.LoadImgFile(MakeImg("d.h33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>")));
            // Without the block at 0x81FFC the image holds no device id.
            Assert.Equal("Device Id in the img file does not exist.",
                Assert.Throws<DfuException>(() => v3.LoadImgFile(MakeImg("e.v33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + BootText(Block(0x82000, 1)) + "</CPU1>"))).Message);
        }

        [Fact]
        public void Image_Data_Keeps_The_Sectors_Blocks_Encrypted_With_The_Project_Key()
        {
            var v3 = new UpgraderV3();
            v3.LoadImgFile(MakeImg("d.v33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>"));
            // FW 0x82000 - 0x8FFFF keeps the block at 0x82000 alone, from sector 1 to 4.
            ushort[] words = { 0x08AA, 0, 0, 0, 0, 0, 0, 0, 0, 0x0008, 0x0000, 4, 0x0008, 0x2000, 1, 2, 3, 4, 0 };
            // The block at 0x90000 is gone and the table ends after the 0x82000 block; even byte
            // positions are XORed with 0x5A and odd ones with 0xA5, as the stored data holds them.
            byte[] expected = words.SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).Select((b, i) => (byte)(b ^ (i % 2 == 0 ? 0x5A : 0xA5))).ToArray();
            Assert.Equal(expected, Get<byte[]>(v3, "cpu1WithCommEncrypted"));
            // Index 1 and length 4 come from the FW range.
            Assert.Equal((ushort)1, Get<ushort>(v3, "cpu1SectorIndex"));
            Assert.Equal((ushort)4, Get<ushort>(v3, "cpu1SectorLength"));
            // The stamp address is the FW_STAMP start.
            Assert.Equal(0xBFFFCu, Get<uint>(v3, "cpu1StampAddr"));
        }

        /// <summary>
        /// FakeSetFault is exported by the library built from lmusbdll.c; it selects which fault
        /// that library simulates.
        /// </summary>
        [DllImport("lmusbdll.dll")]
        private static extern void FakeSetFault(int fault);

        /// <summary>
        /// Mono binds a native call when it compiles the caller, so the call waits in a method of
        /// its own until the library is built.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetFault(int fault)
        {
            FakeSetFault(fault);
        }

        [Fact]
        public void Flash_And_Verify_Over_The_USB_Link_Send_Frames_Blocks_And_Check_Crc()
        {
            // The USB DLL is Windows-only: the test builds its double where Mono looks for it.
            string lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "liblmusbdll.so");
            // Compiles tests/FakeUsbDevice/lmusbdll.c from the repository root into liblmusbdll.so
            // beside the test binaries; the test stops if gcc fails.
            var gcc = Process.Start(new ProcessStartInfo("gcc", $"-shared -fPIC -o \"{lib}\" \"{Path.Combine(StandIn.RepoRoot(), "tests", "FakeUsbDevice", "lmusbdll.c")}\"") { UseShellExecute = false });
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);
            var v3 = new UpgraderV3();
            v3.LoadImgFile(MakeImg("d.v33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1><FPGA0>$A0000,\n01 80 F0 0F\n</FPGA0>"));
            // USB connector with vendor 0x1CBE, product 0x00FF and interface name A3_BULK.
            v3.Comm.Connector = new UsbConnector(0x1CBE, 0x00FF, Guid.Empty, "A3_BULK", "");
            v3.Comm.Open();
            try
            {
                // DetailText logs each command in order: Cpu1, erase, write, stamp, exit.
                v3.StartUpgrade(false);
                Assert.Contains(">> Exit", v3.DetailText);
                Assert.Contains("## cmd > Cpu1\r\n## cmd > Program_Erase\r\n## cmd > Program_Write\r\n## cmd > Program_Stamp\r\n## cmd > Program_Exit\r\n", v3.DetailText);
                // Verify succeeds and replaces DetailText, which no longer holds the upgrade's
                // exit line.
                Assert.True(v3.StartVerify());
                Assert.DoesNotContain(">> Exit", v3.DetailText);
                // Fault 1 breaks the CRC check: verify returns false and flashing throws at Dfu1.
                SetFault(1);
                Assert.False(v3.StartVerify());
                Assert.Equal("CRC error in Dfu1.", Assert.Throws<DfuException>(() => v3.StartUpgrade(false)).Message);
                // Fault 2 withholds the data acknowledgement, so flashing stops at address 0.
                SetFault(2);
                Assert.Equal("The device did not acknowledge the data at 0.", Assert.Throws<DfuException>(() => v3.StartUpgrade(false)).Message);
            }
            finally
            {
                // Resets the fault and closes the port even after a failed assert, so later code
                // starts without a fault set.
                SetFault(0);
                v3.Comm.Close();
            }

            // An H3 drive that is not a 2838x gets its FPGA images too.
            var h3 = new UpgraderH3();
            h3.LoadImgFile(MakeImg("d.h36", "H3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1_28388 " + Sectors + ">" + Cpu1Text + "</CPU1_28388><FPGA0>$A0000,\n01 80 F0 0F\n</FPGA0>"));
            h3.Comm.Connector = new UsbConnector(0x1CBE, 0x00FF, Guid.Empty, "A3_BULK", "");
            h3.Comm.Open();
            try
            {
                // Programs the FPGA image using the FPGA_STAMP address 0xBFFF4; the log shows the
                // Fpga command, erase and write.
                h3.ProgramFpga(0xBFFF4);
                Assert.Contains("## cmd > Fpga\r\n## cmd > Program_Erase\r\n## cmd > Program_Write\r\n", h3.DetailText);
            }
            finally
            {
                h3.Comm.Close();
            }
        }

        [Fact]
        public void Sector_Parser_Finds_Sector_Index_And_Length()
        {
            // Parse reports Index and Length through static members, so each call replaces the
            // previous result.
            List<StartEndSector> sectors;
            SectorParser.Parse("0x80000 - 0x8FFFF", out sectors);
            // 0x80000 to 0x8FFFF starts at sector 0 and spans 5 sectors.
            Assert.Equal(0, SectorParser.Index);
            Assert.Equal(5, SectorParser.Length);
            // A start inside a sector, or above the last sector start, counts from its own sector.
            SectorParser.Parse("0x83000-0x83FFF, 0xA0000 - 0xA7FFF", out sectors);
            // Both comma-separated ranges are kept, with or without spaces around the dash; Index
            // 1 and Length 7 cover them together.
            Assert.Equal(2, sectors.Count);
            Assert.Equal(1, SectorParser.Index);
            Assert.Equal(7, SectorParser.Length);
            Assert.Equal(0xA7FFFu, sectors[1].EndAddress);
            // A single word at 0xBFFFC lies in sector 13 with length 1.
            SectorParser.Parse("0xBFFFC - 0xBFFFC", out sectors);
            Assert.Equal(13, SectorParser.Index);
            Assert.Equal(1, SectorParser.Length);
            SectorParser.Parse("none", out sectors);
            Assert.Empty(sectors);
            // With no range, Length is 0 - 14 + 1 wrapped to ushort, 65523.
            Assert.Equal(unchecked((ushort)(0 - 14 + 1)), SectorParser.Length);
        }

        [Fact]
        public void Link_Crc_Lrc_And_Address()
        {
            var link = new HCT_USB();
            byte[] frame = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0, 0 };
            // The CRC of the first 6 bytes is written at offsets 6 and 7, 0x84 first, then 0x0A.
            link.App_CRC(frame, 6);
            Assert.Equal(new byte[] { 0x84, 0x0A }, frame.Skip(6).ToArray());
            byte[] ascii = new byte[9];
            Encoding.ASCII.GetBytes(":0103").CopyTo(ascii, 0);
            // App_LRC is private; the buffer leaves room for two hex digits and CR LF after :0103.
            typeof(HCT_USB).GetMethod("App_LRC", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { ascii, 5 });
            // LRC: 0x01 + 0x03 = 0x04, negated in one byte to 0xFC, appended as ASCII with CR LF.
            Assert.Equal(":0103FC\r\n", Encoding.ASCII.GetString(ascii));
            // GetAdr(2, 5) gives 0x020A: 2 in the high byte, 0x0A in the low.
            Assert.Equal(0x020A, link.GetAdr(2, 5));
        }

        [Fact]
        public void Controller_Picks_Upgrader_By_Extension_And_Knows_Boot_Ports()
        {
            // The controller is built with null for its first argument.
            var controller = new MainController(null);
            // Extension matching ignores case: h3 picks UpgraderH3.
            Assert.IsType<UpgraderH3>(controller.CreateDfuModel("h3"));
            Assert.IsType<UpgraderV3>(controller.CreateDfuModel("V3"));
            Assert.False(controller.IsE3Model);
            // BANDING picks the banding machine upgrader and sets IsE3Model.
            Assert.IsType<UpgraderBandingMachine>(controller.CreateDfuModel("BANDING"));
            Assert.True(controller.IsE3Model);
            // An unknown extension falls back to UpgraderB3.
            Assert.IsType<UpgraderB3>(controller.CreateDfuModel("ZZ"));

            // A port whose id carries VID_05DD&PID_0603 is known; a plain ACPI serial port and
            // null are not.
            controller.UpdateIsKnownPort(new Port("COM3", "ASDA-USB (COM3)", "USB\\VID_05DD&PID_0603\\1", 0));
            Assert.False(controller.IsUnknownPort);
            controller.UpdateIsKnownPort(new Port("COM1", "Communications Port (COM1)", "ACPI\\PNP0501\\0", 0));
            Assert.True(controller.IsUnknownPort);
            controller.UpdateIsKnownPort(null);
            Assert.True(controller.IsUnknownPort);
        }

        [Fact]
        public void Reconnect_To_Serial_Boot_Port_Fails_Headless_When_It_Never_Appears()
        {
            var dfu = new UpgraderA3();
            var controller = new MainController(null, dfu);
            // Asks the private handler for a COM port connector; its exception arrives wrapped in
            // TargetInvocationException because of reflection.
            var e = Assert.Throws<TargetInvocationException>(() => typeof(MainController).GetMethod("Comm_SetConnectorInvoked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(controller, new object[] { dfu.Comm, new DfuConnectorEventArgs(DfuConnectorType.Comport, new Stopwatch()) }));
            Assert.Equal("COM port enumeration fail.", e.InnerException.Message);
            // The connector is closed before the failure is raised, as DetailText records.
            Assert.Contains("comm.Close", dfu.DetailText);
            // The USB boot device is listed again after the failed search.
            Assert.False(controller.UpdatePortList_flag);
        }

        [Fact]
        public void Headless_Mode_Leaves_Fail_With_The_Reason()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLRADEX_Firmware_Update_Tool.exe");
            string output = Path.Combine(work, "result.txt");
            // Runs the exe with img, port, Flash and a result file path, returning its exit code.
            Func<string, string, int> run = (img, port) =>
            {
                var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{img}\" {port} Flash \"{output}\"") { UseShellExecute = false });
                p.WaitForExit();
                return p.ExitCode;
            };
            // Version 0.9 fails the load; the result file holds Fail and the message on two lines.
            Assert.Equal(1, run(MakeImg("old.v33", "V3", "Version=\"0.9\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>"), "COM1"));
            Assert.Equal("Fail" + Environment.NewLine + "This version of this file is not compatible with the version of tool, please upgrade tool.", File.ReadAllText(output));
            // A valid image on COM99 fails on the port instead, so only the first line and the
            // message are checked.
            Assert.Equal(1, run(MakeImg("new.v33", "V3", "Version=\"2.0\" FpgaZoneSize=\"0x20000\"", "<CPU1 " + Sectors + ">" + Cpu1Text + "</CPU1>"), "COM99"));
            string result = File.ReadAllText(output);
            Assert.StartsWith("Fail", result);
            Assert.Contains("COM port cannot be null.", result);
        }
    }
}
