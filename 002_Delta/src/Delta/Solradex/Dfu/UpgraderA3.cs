/*
 * Upgrades a device from an XML img file whose encrypted nodes are decrypted at load. LoadImgFile
 * reads the device id from the CPU1 node and turns each boot-table node into bytes, trimmed to the
 * sectors its attributes name and XOR-encrypted. Each FPGA node becomes bit-reversed, encrypted
 * bytes. StartUpgrade checks the device id, then for each image selects the target, erases, writes
 * it in 64-byte acknowledged blocks and compares CRCs; the FPGA images follow in fixed-size zones,
 * then the device is reset. StartVerify reuses the same arrays to compare CRCs only, so
 * LoadImgFile must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Delta.IO;

namespace Delta.Solradex.Dfu
{
  /// <summary>
  /// The A3 flow: load the DFU loader when the DSP waits in its USB boot ROM, check the device
  /// id, then erase, write and CRC-check each DSP image and the FPGA images, sector by sector,
  /// through HCT_USB. The later series derive from it.
  /// </summary>
  public class UpgraderA3 : DfuModel
  {
    /// <summary>
    /// Parameter groups of the DFU loader: the arguments of a command, and its status (done
    /// flag, CRC of the last data, FPGA type).
    /// </summary>
    private const int kArgGroup = 0x7F;
    /// <summary>
    /// Offsets read from this group: 0 is the done flag, 1 the CRC of the last data, 2 the FPGA
    /// type.
    /// </summary>
    private const int kStatusGroup = 0x7E;
    private const short kStatusDone = 1;
    /// <summary>
    /// Bytes per WriteData call; the last block of an image may be shorter.
    /// </summary>
    private const int kBlockSize = 64;

    /// <summary>
    /// TripleDES key of the img files' encrypted nodes.
    /// </summary>
    protected byte[] imgDecryptedKey = Encoding.ASCII.GetBytes("CHANGE_ME_IMG_KEY_3DES24");

    protected XmlDocument imgFile;
    protected string imgSeries = "";
    protected DfuArchitecture imgDfuArchitecture = DfuArchitecture._1DFU;
    protected Int16 imgDeviceId;
    protected int multiDSPType;
    protected UInt32 fpgaZoneSize;
    protected List<byte[]> fpgaFromImgList = new List<byte[]>();
    protected List<byte[]> fpgaWithCommEncryptedList = new List<byte[]>();
    protected byte[] cpu1Loader;
    protected byte[] cpu2LoaderWithCommEncrypted;
    protected byte[] dfu1WithCommEncrypted;
    protected byte[] cpu1WithCommEncrypted;
    protected byte[] cpu2WithCommEncrypted;
    protected byte[] cpu1Loader_28388;
    protected byte[] cpu2LoaderWithCommEncrypted_28388;
    protected byte[] dfu1WithCommEncrypted_28388;
    protected byte[] cpu1WithCommEncrypted_28388;
    protected byte[] cpu2WithCommEncrypted_28388;
    /// <summary>
    /// Sector index and count sent as Program_Erase arguments, taken from the DFU1 and FW
    /// attributes through SectorParser.
    /// </summary>
    protected ushort dfu1SectorIndex;
    protected ushort dfu1SectorLength;
    protected ushort cpu1SectorIndex;
    protected ushort cpu1SectorLength;
    /// <summary>
    /// A zero stamp address makes ProgramDsp and ProgramFpga skip Program_Stamp.
    /// </summary>
    protected UInt32 cpu1StampAddr;
    protected UInt32 cpu2StampAddr;
    protected UInt32 fpgaStampAddr;

    /// <summary>
    /// FPGA zone size of the model the device reports, 0 when unknown; set by ChkFPGAType.
    /// </summary>
    protected UInt32 NewfpgaZoneSize { get; set; }

    public override string OpenFileFilter
    {
      get { return "A3 img files (*.a3?)|*.a3?;"; }
    }

    public override string Name
    {
      get { return "A3"; }
    }

    /// <summary>
    /// Loads an img file of this series (extension .&lt;Name&gt;?, version 1.0 or 2.0) and
    /// returns its MD5 checksum folded to 32 bits.
    /// </summary>
    public override UInt32 LoadImgFile(string filePath)
    {
      imgFile = new XmlDocument();
      imgFile.Load(filePath);
      TripleDESCryptoServiceProvider decryptionKey = new TripleDESCryptoServiceProvider();
      decryptionKey.Key = imgDecryptedKey;
      // Encrypted elements are replaced in place by their plaintext, using the key mapped to the
      // key name equal to Name, so a subclass's Name must match the key name in its files.
      EncryptedXml xmlEncrypted = new EncryptedXml(imgFile);
      xmlEncrypted.AddKeyNameMapping(Name, decryptionKey);
      xmlEncrypted.DecryptDocument();

      XmlNode root = imgFile.FirstChild;
      // A missing Version attribute gives "", which fails the check below.
      string version = root.Attributes["Version"] == null ? "" : root.Attributes["Version"].Value;
      // The extension is upper-cased and must start with "." plus Name, e.g. "fw.a3x" passes for
      // A3, so Name must be upper case.
      if (!Path.GetExtension(filePath).ToUpper().StartsWith("." + Name) || (version != "1.0" && version != "2.0"))
      {
        throw new DfuException("This version of this file is not compatible with the version of tool, please upgrade tool.");
      }
      imgSeries = Name;
      // Without a Model attribute the series name is looked up; an unknown name leaves imgModel
      // null.
      imgModel = FindModel(m => m.Name == (root.Attributes["Model"] == null ? Name : root.Attributes["Model"].Value));
      imgDfuArchitecture = version == "2.0" ? DfuArchitecture._2DFU : DfuArchitecture._1DFU;
      // Substring(2) drops a two-character prefix before parsing hex, e.g. "0x20000" gives
      // 0x20000. Without the attribute, the model's size is used, or 0 when the model is unknown.
      fpgaZoneSize = root.Attributes["FpgaZoneSize"] != null
        ? UInt32.Parse(root.Attributes["FpgaZoneSize"].Value.Substring(2), System.Globalization.NumberStyles.HexNumber)
        : (imgModel == null ? 0 : imgModel.FpgaZoneSize);
      XmlNode cpu1Node = imgFile.SelectSingleNode("ImgFile/CPU1");
      // The lookbehind takes the 8 hex digits that follow that fixed sequence, and the first 4 are
      // read low byte first, e.g. "3412ABCD" gives 0x1234.
      if (cpu1Node == null || !IntelHexHelper.GetInt16FromTiBootText(IntelHexHelper.GetDataOnly(cpu1Node.InnerText), @"(?<=01000800FC1F)\w{8}", ref imgDeviceId))
      {
        throw new DfuException(string.Format("Device Id in the img file does not exist."));
      }

      // Clearing keeps no images from an earlier file. A file without DFU1 or CPU2 content leaves
      // those arrays null, and the upgrade then skips them.
      fpgaFromImgList.Clear();
      fpgaWithCommEncryptedList.Clear();
      dfu1WithCommEncrypted = null;
      cpu2WithCommEncrypted = null;
      // One parser is reused: each Parse replaces Reserved, EntryPoint and Blocks.
      TiBootText tiBootText = new TiBootText();
      List<StartEndSector> sectors;
      foreach (XmlNode childNode in root.ChildNodes)
      {
        if (childNode.Name == "CPU1_LOADER")
        {
          // false skips the flash-range check, so loader blocks may lie anywhere.
          tiBootText.Parse(childNode.InnerText, false);
          cpu1Loader = CreateTiBootDataArray(tiBootText);
        }
        else if (childNode.Name == "CPU1")
        {
          // true makes Parse throw for any block outside 0x80000..0xBFFFF.
          tiBootText.Parse(childNode.InnerText, true);
          if (imgDfuArchitecture == DfuArchitecture._2DFU)
          {
            SectorParser.Parse(childNode.Attributes["DFU1"].Value, out sectors);
            dfu1SectorIndex = SectorParser.Index;
            dfu1SectorLength = SectorParser.Length;
            dfu1WithCommEncrypted = CreateTiBootDataArray(tiBootText, sectors);
            EncryptDataArray(ref dfu1WithCommEncrypted);
          }
          SectorParser.Parse(childNode.Attributes["FW"].Value, out sectors);
          cpu1SectorIndex = SectorParser.Index;
          cpu1SectorLength = SectorParser.Length;
          cpu1WithCommEncrypted = CreateTiBootDataArray(tiBootText, sectors);
          EncryptDataArray(ref cpu1WithCommEncrypted);
          SectorParser.Parse(childNode.Attributes["FW_STAMP"].Value, out sectors);
          // Only the first FW_STAMP sector's start is kept.
          cpu1StampAddr = sectors[0].StartAddress;
        }
        else if (childNode.Name == "CPU2")
        {
          tiBootText.Parse(childNode.InnerText, true);
          cpu2WithCommEncrypted = CreateTiBootDataArray(tiBootText);
          EncryptDataArray(ref cpu2WithCommEncrypted);
        }
        else if (childNode.Name.Contains("FPGA"))
        {
          // Any node whose name contains "FPGA" is taken, in document order, and its list index
          // becomes its zone index in ProgramFpga.
          byte[] fpgaBuf = ReverseBits(IntelHexHelper.ConvertDataZoneToByteArray(childNode.InnerText));
          fpgaFromImgList.Add(fpgaBuf);
          // Encryption works in place, so the clone keeps fpgaFromImgList unencrypted.
          byte[] fpgaEncryptedBuf = (byte[])fpgaBuf.Clone();
          EncryptDataArray(ref fpgaEncryptedBuf);
          fpgaWithCommEncryptedList.Add(fpgaEncryptedBuf);
        }
      }

      // The hash covers the decrypted document as re-saved, not the file's bytes.
      MemoryStream imgStream = new MemoryStream();
      imgFile.Save(imgStream);
      imgStream.Position = 0;
      byte[] md5Tmp = MD5.Create().ComputeHash(imgStream);
      UInt32 imgMD5 = 0;
      // Folds the 16-byte hash into 32 bits as the wrapping sum of its four little-endian words.
      for (int i = 0; i < 16; i = i + 4)
      {
        imgMD5 = (UInt32)(imgMD5 + BitConverter.ToUInt32(md5Tmp, i));
      }
      return imgMD5;
    }

    /// <summary>
    /// Reverses the bit order of each byte, for the FPGA to DSP pin mapping.
    /// </summary>
    protected static byte[] ReverseBits(byte[] data)
    {
      for (int i = 0; i < data.Length; i++)
      {
        byte b = data[i];
        // Swaps nibbles, then bit pairs, then single bits, e.g. 0x01 becomes 0x10, then 0x40, then
        // 0x80.
        b = (byte)((b >> 4) | (b << 4));
        b = (byte)(((b & 0xCC) >> 2) | ((b & 0x33) << 2));
        data[i] = (byte)(((b & 0xAA) >> 1) | ((b & 0x55) << 1));
      }
      return data;
    }

    /// <summary>
    /// The boot table as the loader receives it: key, reserved words, entry point, blocks and the
    /// closing zero, each word low byte first.
    /// </summary>
    protected byte[] CreateTiBootDataArray(TiBootText tiBootText)
    {
      return CreateTiBootDataArray(tiBootText, null);
    }

    /// <summary>
    /// As above, keeping only the words whose addresses lie in one of the sectors' ranges.
    /// </summary>
    protected byte[] CreateTiBootDataArray(TiBootText tiBootText, List<StartEndSector> sectors)
    {
      List<ushort> words = new List<ushort> { TiBootText.KeyValue };
      words.AddRange(tiBootText.Reserved);
      words.Add((ushort)(tiBootText.EntryPoint >> 16));
      words.Add((ushort)tiBootText.EntryPoint);
      foreach (TiBootBlock block in tiBootText.Blocks)
      {
        // Splits each block into runs of consecutive in-sector words, each emitted with its own
        // size and address. For example, a 10-word block at 0x80000 with one sector
        // 0x80004..0x80007 skips words 0 to 3 and emits size 4, address 0x80004 and words 4 to 7;
        // the rest is skipped.
        for (int start = 0; start < block.Data.Length;)
        {
          if (!InSectors(block.Address + (uint)start, sectors)) { start++; continue; }
          int end = start;
          while (end < block.Data.Length && InSectors(block.Address + (uint)end, sectors)) { end++; }
          uint address = block.Address + (uint)start;
          words.Add((ushort)(end - start));
          words.Add((ushort)(address >> 16));
          words.Add((ushort)address);
          words.AddRange(block.Data.Skip(start).Take(end - start));
          start = end;
        }
      }
      // The zero size closes the table; each word is then sent low byte first, so the key 0x08AA
      // becomes AA 08.
      words.Add(0);
      return words.SelectMany(w => new byte[] { (byte)w, (byte)(w >> 8) }).ToArray();
    }

    private static bool InSectors(uint address, List<StartEndSector> sectors)
    {
      // A null list keeps every address; both sector bounds are inclusive.
      return sectors == null || sectors.Any(s => address >= s.StartAddress && address <= s.EndAddress);
    }

    /// <summary>
    /// Encrypts image data with Cons.ENC_PWD: even bytes with its low byte, odd bytes with its
    /// high byte.
    /// </summary>
    protected void EncryptDataArray(ref byte[] data)
    {
      for (int i = 0; i < data.Length; i++)
      {
        // Plain XOR, so a second call restores the data; each little-endian word is in effect
        // XORed with the whole value.
        data[i] ^= (byte)(i % 2 == 0 ? Cons.ENC_PWD & 0xFF : Cons.ENC_PWD >> 8);
      }
    }

    /// <summary>
    /// Sends the command, with its arguments first when there are any.
    /// </summary>
    protected void SetAction(DfuCmd cmd, ushort[] args = null)
    {
      // Arguments go to offset 0 of the argument group, reinterpreted as shorts. A refusal of
      // either step throws, and only success is logged.
      if (args != null && !Comm.Link.Write_N(kArgGroup, 0, (ushort)args.Length, args.Select(a => (short)a).ToArray()))
      {
        throw new DfuException(string.Format("{0}: the device refused the arguments.", cmd));
      }
      if (!Comm.Link.FlashCmd((int)cmd))
      {
        throw new DfuException(string.Format("{0}: the device did not answer.", cmd));
      }
      DetailText += string.Format("## cmd > {0}\r\n", cmd);
    }

    /// <summary>
    /// Sends the command, then reads recvLength status words until the first says done, within
    /// timeoutMs.
    /// </summary>
    protected void SetActionWithRecvLength(DfuCmd cmd, int recvLength, int timeoutMs, ushort[] args = null)
    {
      SetAction(cmd, args);
      short[] status = new short[recvLength];
      Stopwatch sw = Stopwatch.StartNew();
      // A failed read or a not-done status is retried every 10 ms. The timeout is checked only
      // between attempts, so a slow read can overrun it. recvLength must be at least 1.
      while (!Comm.Link.Read_N(kStatusGroup, 0, (ushort)recvLength, status) || status[0] != kStatusDone)
      {
        if (sw.ElapsedMilliseconds > timeoutMs)
        {
          throw new TimeoutException(string.Format("{0} did not finish in {1} ms.", cmd, timeoutMs));
        }
        Thread.Sleep(10);
      }
    }

    /// <summary>
    /// Sends the data in blocks; the device acknowledges each block.
    /// </summary>
    protected void SendLargeDataWithAck(byte[] data, int blockSize)
    {
      for (int offset = 0; offset < data.Length; offset += blockSize)
      {
        int length = Math.Min(blockSize, data.Length - offset);
        // TxBuff must hold blockSize bytes. With 200 bytes and blocks of 64, progress reads 32,
        // 64, 96 and 100.
        Array.Copy(data, offset, Comm.Link.TxBuff, 0, length);
        if (!Comm.Link.WriteData((uint)length, true))
        {
          throw new DfuException(string.Format("The device did not acknowledge the data at {0}.", offset));
        }
        ProgressValue = (offset + length) * 100 / data.Length;
      }
    }

    /// <summary>
    /// The CRC the device computed over the data it received equals the data's CRC.
    /// </summary>
    protected bool IsCrcOfLargeDataEqual(byte[] data)
    {
      // The two extra bytes hold the host CRC after App_CRC, read low byte first and compared with
      // the device's CRC at status offset 1.
      byte[] frame = new byte[data.Length + 2];
      data.CopyTo(frame, 0);
      Comm.Link.App_CRC(frame, data.Length);
      short[] crc = new short[1];
      if (!Comm.Link.Read_N(kStatusGroup, 1, 1, crc))
      {
        throw new DfuException("The device did not answer the CRC read.");
      }
      return (ushort)crc[0] == (ushort)(frame[data.Length] | (frame[data.Length + 1] << 8));
    }

    protected void CompareCrcOfLargeData(byte[] data)
    {
      if (!IsCrcOfLargeDataEqual(data))
      {
        // The message names ProgressItemName, so callers set it before checking.
        throw new DfuException(string.Format("CRC error in {0}.", ProgressItemName));
      }
    }

    /// <summary>
    /// Reads the FPGA type of the device, and with it the zone size of its model.
    /// </summary>
    protected void ChkFPGAType()
    {
      short[] type = new short[1];
      if (!Comm.Link.Read_N(kStatusGroup, 2, 1, type))
      {
        throw new DfuException("The device did not answer the FPGA type read.");
      }
      // An unknown type gives 0, which ProgramFpga treats as keeping the file's zone size.
      ModelConfig model = FindModel(m => m.Id == type[0]);
      NewfpgaZoneSize = model == null ? 0 : model.FpgaZoneSize;
    }

    private void CheckDeviceId()
    {
      short[] id = new short[1];
      if (!Comm.Link.ReadDevID(id))
      {
        throw new DfuException("The device did not answer the device id read.");
      }
      if (id[0] != imgDeviceId)
      {
        throw new DfuException(string.Format("Device Id 0x{0:X4} does not match the img file (0x{1:X4}).", id[0], imgDeviceId));
      }
    }

    private void ProgramDsp(DfuCmd cpu, byte[] data, ushort sectorIndex, ushort sectorLength, UInt32 stampAddr)
    {
      // Sets the item name before any step, so a failure's message names this image.
      ProgressItemName = cpu.ToString();
      SetAction(cpu);
      // Allows 350 ms per sector with a minimum of one, e.g. 4 sectors wait 1400 ms, and 0 sectors
      // (CPU2) wait 350 ms.
      SetActionWithRecvLength(DfuCmd.Program_Erase, 2, 350 * Math.Max(1, (int)sectorLength), new ushort[] { sectorIndex, sectorLength });
      // The length goes high word first, e.g. 0x12345 bytes sends {0x0001, 0x2345}, while stamp
      // addresses below go low word first.
      SetAction(DfuCmd.Program_Write, new ushort[] { (ushort)(data.Length >> 16), (ushort)data.Length });
      SendLargeDataWithAck(data, kBlockSize);
      CompareCrcOfLargeData(data);
      if (stampAddr != 0)
      {
        SetAction(DfuCmd.Program_Stamp, new ushort[] { (ushort)(stampAddr & 0xFFFF), (ushort)(stampAddr >> 16 & 0xFFFF), 0x1 });
      }
      SetAction(DfuCmd.Program_Exit);
    }

    /// <summary>
    /// Program FPGA(s), each in its zone.
    /// </summary>
    public virtual void ProgramFpga(UInt32 stampAddr)
    {
      // Without FPGA images, the type read, the zones and the FPGA stamp are all skipped.
      if (fpgaWithCommEncryptedList.Count == 0)
      {
        return;
      }
      ChkFPGAType();
      if (NewfpgaZoneSize != 0)
      {
        fpgaZoneSize = NewfpgaZoneSize;
      }
      SetAction(DfuCmd.Fpga);
      for (int i = 0; i < fpgaWithCommEncryptedList.Count; i++)
      {
        ProgressItemName = string.Format("fpga{0}", i);
        UInt32 data_length = (UInt32)fpgaWithCommEncryptedList[i].Length;
        // Each image starts at its own zone, e.g. the second image with zone size 0x20000 starts
        // at offset 0x20000, sent as {0x0002, 0x0000}. Erase and write share these four arguments.
        UInt32 data_offset = (UInt32)i * fpgaZoneSize;
        ushort[] zone = new ushort[] { (ushort)(data_offset >> 16), (ushort)data_offset, (ushort)(data_length >> 16), (ushort)data_length };
        SetActionWithRecvLength(DfuCmd.Program_Erase, 2, 350, zone);
        SetAction(DfuCmd.Program_Write, zone);
        SendLargeDataWithAck(fpgaWithCommEncryptedList[i], kBlockSize);
        CompareCrcOfLargeData(fpgaWithCommEncryptedList[i]);
      }
      SetAction(DfuCmd.Program_Exit);
      // After leaving FPGA mode, CPU1 is selected again so that the stamp is written there.
      SetAction(DfuCmd.Cpu1);
      if (stampAddr != 0)
      {
        SetAction(DfuCmd.Program_Stamp, new ushort[] { (ushort)(stampAddr & 0xFFFF), (ushort)(stampAddr >> 16 & 0xFFFF), 0x1 });
      }
      SetAction(DfuCmd.Program_Exit);
    }

    private bool Is2838x
    {
      get { return multiDSPType == 1 && driveDSPType == 1; }
    }

    /// <summary>
    /// Flash: o is true when the selected port is the DSP's USB boot ROM, which first gets the
    /// DFU loader; the device then comes back on its serial boot port.
    /// </summary>
    public override void StartUpgrade(object o = null)
    {
      DetailText = "";
      Stopwatch sw = Stopwatch.StartNew();
      // Only a boxed true selects the boot-ROM path; otherwise the DFU loader is expected to be
      // answering on the current connector already.
      if (o is bool && (bool)o)
      {
        ProgressItemName = "loader";
        DetailText += "## load the DFU loader over the USB boot port\r\n";
        if (!(Comm.Link.SendCommPwdData() && Comm.Link.DcsmUnlock() && Comm.Link.SendCPUBootData(Cons.CPU_CPU1_DFU)))
        {
          throw new DfuException("The DFU loader could not be loaded over the USB boot port.");
        }
        // The handler sets Comm.Connector, and Link reads through it, so every later call uses the
        // new connector's link.
        Comm.InvokeSetConnector(DfuConnectorType.Comport, sw);
      }
      CheckDeviceId();
      byte[] dfu1 = Is2838x ? dfu1WithCommEncrypted_28388 : dfu1WithCommEncrypted;
      byte[] cpu1 = Is2838x ? cpu1WithCommEncrypted_28388 : cpu1WithCommEncrypted;
      byte[] cpu2 = Is2838x ? cpu2WithCommEncrypted_28388 : cpu2WithCommEncrypted;
      byte[] cpu2Loader = Is2838x ? cpu2LoaderWithCommEncrypted_28388 : cpu2LoaderWithCommEncrypted;
      // DFU1 is written only for version 2.0 files that held that data.
      if (imgDfuArchitecture == DfuArchitecture._2DFU && dfu1 != null)
      {
        ProgramDsp(DfuCmd.Dfu1, dfu1, dfu1SectorIndex, dfu1SectorLength, 0);
      }
      ProgramDsp(DfuCmd.Cpu1, cpu1, cpu1SectorIndex, cpu1SectorLength, cpu1StampAddr);
      if (cpu2 != null)
      {
        // The CPU2 loader is sent right after the Cpu2 command, with no length arguments or CRC
        // check.
        if (cpu2Loader != null)
        {
          SetAction(DfuCmd.Cpu2);
          SendLargeDataWithAck(cpu2Loader, kBlockSize);
        }
        ProgramDsp(DfuCmd.Cpu2, cpu2, 0, 0, cpu2StampAddr);
      }
      ProgramFpga(fpgaStampAddr);
      ProgressValue = 100;
      DetailText += string.Format(">> Exit ( {0}ms )\r\n", sw.ElapsedMilliseconds);
      // Reset is sent last; progress and the log are updated before it.
      SetAction(DfuCmd.Reset);
    }

    /// <summary>
    /// Compares the CRC of each image in the device with the img file.
    /// </summary>
    public override bool StartVerify()
    {
      DetailText = "";
      CheckDeviceId();
      List<KeyValuePair<DfuCmd, byte[]>> images = new List<KeyValuePair<DfuCmd, byte[]>>
      {
        new KeyValuePair<DfuCmd, byte[]>(DfuCmd.Cpu1, Is2838x ? cpu1WithCommEncrypted_28388 : cpu1WithCommEncrypted),
        new KeyValuePair<DfuCmd, byte[]>(DfuCmd.Cpu2, Is2838x ? cpu2WithCommEncrypted_28388 : cpu2WithCommEncrypted),
      };
      images.AddRange(fpgaWithCommEncryptedList.Select(f => new KeyValuePair<DfuCmd, byte[]>(DfuCmd.Fpga, f)));
      bool isPass = true;
      // Absent images are skipped. &= keeps checking the remaining images after a failure, and
      // every FPGA image is selected with the same Fpga command.
      foreach (KeyValuePair<DfuCmd, byte[]> image in images.Where(i => i.Value != null))
      {
        ProgressItemName = image.Key.ToString();
        SetAction(image.Key);
        SetAction(DfuCmd.Program_Verify, new ushort[] { (ushort)(image.Value.Length >> 16), (ushort)image.Value.Length });
        isPass &= IsCrcOfLargeDataEqual(image.Value);
      }
      DetailText += isPass ? ">> Verify Pass\r\n" : ">> Verify Fail\r\n";
      return isPass;
    }
  }
}
