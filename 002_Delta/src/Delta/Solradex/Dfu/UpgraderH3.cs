/*
 * Loads an encrypted XML H3 image and programs its FPGA part. LoadImgFile decrypts the document,
 * checks its extension and version, and reads the device id. It then fills inherited fields from
 * each child node: loaders, DFU and firmware arrays, sector ranges, stamp addresses and FPGA
 * buffers. It returns a 32-bit checksum folded from the MD5 of the decrypted XML. ProgramFpga
 * depends on fpgaWithCommEncryptedList, fpgaZoneSize and multiDSPType being set by that load, so
 * LoadImgFile has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Delta.IO;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.IO;

namespace Delta.Solradex.Dfu
{
    public class UpgraderH3 : UpgraderA3
    {
        public override string OpenFileFilter
        {
            get { return "H3 img files (*.h36)|*.h36;"; }
        }

        public override string Name
        {
            get { return "H3"; }
        }

        /// <summary>
        /// Load the img file
        /// </summary>
        /// <param name="filePath">the path of the img file</param>
        public override UInt32 LoadImgFile(string filePath)
        {
            // A new document is created on every load, so nothing from an earlier image survives
            // in imgFile.
            imgFile = new XmlDocument();
            imgFile.Load(filePath);

            // DecryptDocument replaces the encrypted elements that name the key "H3" with their
            // plain XML. Every attribute and node read below needs that decrypted content.
            TripleDESCryptoServiceProvider decryptionKey = new TripleDESCryptoServiceProvider();
            decryptionKey.Key = imgDecryptedKey;
            EncryptedXml xmlEncrypted = new EncryptedXml(imgFile);
            xmlEncrypted.AddKeyNameMapping("H3", decryptionKey);
            xmlEncrypted.DecryptDocument();

            // ToUpper makes the extension test case-insensitive, so ".h36" also passes. Only a
            // Version of "2.0" is accepted; any other value, or another extension, throws the
            // DfuException in the else branch.
            if (Path.GetExtension(filePath).ToUpper() == ".H36" && imgFile.FirstChild.Attributes["Version"].Value == "2.0")
            {
                imgSeries = "H3";
                multiDSPType = 0;
                // A missing DfuModel_2838x attribute makes the indexer return null and .Value
                // throw. The catch turns that into multiDSPType 0.
                try
                {
                    // Only these two model values select multiDSPType 1, which later keeps
                    // ProgramFpga from applying NewfpgaZoneSize. Any other value leaves
                    // multiDSPType at 0.
                    if (imgFile.FirstChild.Attributes["DfuModel_2838x"].Value == "H3_E_28388D" || imgFile.FirstChild.Attributes["DfuModel_2838x"].Value == "H3D_E_28388D")
                    {
                        multiDSPType = 1;
                        driveDSPType = 0;
                        
                    }
                }
                catch
                {
                    multiDSPType = 0;
                    driveDSPType = 0;
                }
                imgDfuArchitecture = DfuArchitecture._2DFU;
                // Substring(2) drops a two-character prefix before the hex parse; for example
                // "0x100000" becomes 1048576.
                fpgaZoneSize = UInt32.Parse(imgFile.FirstChild.Attributes["FpgaZoneSize"].Value.ToString().Substring(2), System.Globalization.NumberStyles.HexNumber);

                // The device id comes from the CPU1_28388 section, read before the loop. The regex
                // lookbehind finds the fixed marker and captures the 8 characters after it. If no
                // match is found, the load stops.
                if (!IntelHexHelper.GetInt16FromTiBootText(
                        IntelHexHelper.GetDataOnly(imgFile.SelectSingleNode("ImgFile/CPU1_28388").InnerText),
                        @"(?<=01000800FC1F)\w{8}", ref imgDeviceId))
                {
                    throw new DfuException(string.Format("Device Id in the img file does not exist."));
                }
            }
            else
                throw new DfuException("This version of this file is not compatible with the version of tool, please upgrade tool.");

            // The lists are cleared so that loading a second file does not append to the first
            // file's FPGA images. ProgramFpga takes its image count from
            // fpgaWithCommEncryptedList.
            fpgaFromImgList.Clear();
            fpgaWithCommEncryptedList.Clear();

            // One parser instance is reused. Each case calls Parse before building its array, so
            // the parser holds only the current node's text.
            TiBootText tiBootText = new TiBootText();
            List<StartEndSector> sectors;
            foreach (XmlNode childNode in imgFile.FirstChild.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "CPU1_LOADER":
                        tiBootText.Parse(childNode.InnerText, false);
                        cpu1Loader = CreateTiBootDataArray(tiBootText);
                        break;
                    case "CPU2_LOADER":
                        tiBootText.Parse(childNode.InnerText, false);
                        cpu2LoaderWithCommEncrypted = CreateTiBootDataArray(tiBootText);
                        EncryptDataArray(ref cpu2LoaderWithCommEncrypted);
                        break;
                    // The DFU1 and FW arrays are cut from the same parsed text by different sector
                    // ranges. Each stamp address is the StartAddress of the first range only.
                    case "CPU1":
                        tiBootText.Parse(childNode.InnerText, true);
                        SectorParser.Parse(childNode.Attributes["DFU1"].Value, out sectors);
                        dfu1SectorIndex = SectorParser.Index;
                        dfu1SectorLength = SectorParser.Length;
                        dfu1WithCommEncrypted = CreateTiBootDataArray(tiBootText, sectors);
                        EncryptDataArray(ref dfu1WithCommEncrypted);

                        SectorParser.Parse(childNode.Attributes["FW"].Value, out sectors);
                        cpu1SectorIndex = SectorParser.Index;
                        cpu1SectorLength = SectorParser.Length;
                        cpu1WithCommEncrypted = CreateTiBootDataArray(tiBootText, sectors);
                        EncryptDataArray(ref cpu1WithCommEncrypted);

                        SectorParser.Parse(childNode.Attributes["FW_STAMP"].Value, out sectors);
                        cpu1StampAddr = sectors[0].StartAddress;
                        SectorParser.Parse(childNode.Attributes["CPU2_STAMP"].Value, out sectors);
                        cpu2StampAddr = sectors[0].StartAddress;
                        SectorParser.Parse(childNode.Attributes["FPGA_STAMP"].Value, out sectors);
                        fpgaStampAddr = sectors[0].StartAddress;
                        break;
                    case "CPU2":
                        tiBootText.Parse(childNode.InnerText, true);
                        cpu2WithCommEncrypted = CreateTiBootDataArray(tiBootText);
                        EncryptDataArray(ref cpu2WithCommEncrypted);
                        break;

                    case "CPU1_LOADER_28388":
                        tiBootText.Parse(childNode.InnerText, false);
                        cpu1Loader_28388 = CreateTiBootDataArray(tiBootText);
                        break;
                    case "CPU2_LOADER_28388":
                        tiBootText.Parse(childNode.InnerText, false);
                        cpu2LoaderWithCommEncrypted_28388 = CreateTiBootDataArray(tiBootText);
                        EncryptDataArray(ref cpu2LoaderWithCommEncrypted_28388);
                        break;
                    // This case and "CPU1" write the same sector and stamp fields, so whichever of
                    // the two nodes comes later in the document decides their values.
                    case "CPU1_28388":
                        // imgDfuArchitecture was set to _2DFU earlier in this method, so this
                        // branch reads its ranges from the node's attributes.
                        if (imgDfuArchitecture == DfuArchitecture._2DFU) 
                        {
                            tiBootText.Parse(childNode.InnerText, true);
                            SectorParser.Parse(childNode.Attributes["DFU1"].Value, out sectors);
                            dfu1SectorIndex = SectorParser.Index;
                            dfu1SectorLength = SectorParser.Length;
                            dfu1WithCommEncrypted_28388 = CreateTiBootDataArray(tiBootText, sectors);
                            EncryptDataArray(ref dfu1WithCommEncrypted_28388);
                            SectorParser.Parse(childNode.Attributes["FW"].Value, out sectors);
                            cpu1SectorIndex = SectorParser.Index;
                            cpu1SectorLength = SectorParser.Length;
                            cpu1WithCommEncrypted_28388 = CreateTiBootDataArray(tiBootText, sectors);
                            EncryptDataArray(ref cpu1WithCommEncrypted_28388);

                            SectorParser.Parse(childNode.Attributes["FW_STAMP"].Value, out sectors);
                            cpu1StampAddr = sectors[0].StartAddress;
                            SectorParser.Parse(childNode.Attributes["CPU2_STAMP"].Value, out sectors);
                            cpu2StampAddr = sectors[0].StartAddress;
                            SectorParser.Parse(childNode.Attributes["FPGA_STAMP"].Value, out sectors);
                            fpgaStampAddr = sectors[0].StartAddress;
                        }
                        else
                        {                            
                            // Here the sector index, length, range and stamp addresses are fixed
                            // values rather than values read from attributes.
                            cpu1SectorIndex = 0x0000;
                            cpu1SectorLength = 0x000E;
                            tiBootText.Parse(childNode.InnerText, true);
                            SectorParser.Parse("0x80000-0xBFFFB", out sectors);
                            cpu1WithCommEncrypted_28388 = CreateTiBootDataArray(tiBootText, sectors);
                            EncryptDataArray(ref cpu1WithCommEncrypted_28388);
                            cpu1StampAddr = 0xBFFFC;                            
                            cpu2StampAddr = 0xBFFF8;                            
                            fpgaStampAddr = 0xBFFF4;                            
                        }
                        break;
                    case "CPU2_28388":
                        tiBootText.Parse(childNode.InnerText, true);
                        cpu2WithCommEncrypted_28388 = CreateTiBootDataArray(tiBootText);
                        EncryptDataArray(ref cpu2WithCommEncrypted_28388);
                        break;
                    default:
                        // Nodes that match no case and whose name lacks "FPGA" are skipped;
                        // continue moves on to the next node. Each FPGA node adds one entry, in
                        // document order, and ProgramFpga uses that order to compute zone offsets.
                        if (!childNode.Name.Contains("FPGA"))
                            continue;
                        //fpga
                        byte[] fpgaBuf = IntelHexHelper.ConvertDataZoneToByteArray(childNode.InnerText);
                        byte fpgaTemp = 0;
                        // Together the three swaps reverse the bit order of each byte. For
                        // example, 0xB4 becomes 0x4B, then 0x1E, then 0x2D (10110100 becomes
                        // 00101101).
                        for (int i = 0; i < fpgaBuf.Length; i++)
                        {
                            //realize fpga to DSP pin mapping
                            fpgaTemp = (byte)((fpgaBuf[i] >> 4 | (fpgaBuf[i] & 0x0F) << 4) & 0xFF); //reverse high nibble and low nibble
                            fpgaTemp = (byte)(((fpgaTemp & 0xCC) >> 2 | (fpgaTemp & 0x33) << 2) & 0xFF); //reverse bit pair
                            fpgaTemp = (byte)(((fpgaTemp & 0xAA) >> 1 | (fpgaTemp & 0x55) << 1) & 0xFF); //reverse bit
                            fpgaBuf[i] = fpgaTemp;
                        }
                        fpgaFromImgList.Add(fpgaBuf);

                        // The clone is encrypted instead of fpgaBuf, so the plain bytes already
                        // stored in fpgaFromImgList are left unchanged.
                        byte[] fpgaEncryptedBuf = (byte[])fpgaBuf.Clone();
                        EncryptDataArray(ref fpgaEncryptedBuf);
                        fpgaWithCommEncryptedList.Add(fpgaEncryptedBuf);
                        break;
                }
            }

            // The hash covers the decrypted document as saved. Position is reset because Save
            // leaves the stream at its end, which would otherwise give the hash of empty input.
            MemoryStream imgStream = new MemoryStream();
            imgFile.Save(imgStream);
            imgStream.Position = 0;
            byte[] md5Tmp = MD5.Create().ComputeHash(imgStream);
            UInt32 imgMD5 = 0;
            // The 16-byte digest is read as four little-endian 32-bit words that are summed and
            // kept to 32 bits. For example, the words 1, 2, 0xFFFFFFFF and 0 give 2.
            for (int i = 0; i < 16; i = i + 4)
            {
                imgMD5 = (UInt32)(imgMD5 + md5Tmp[i] + (md5Tmp[i + 1] << 8) + (md5Tmp[i + 2] << 16) + (md5Tmp[i + 3] << 24));
            }

            return imgMD5;
        }

        /// <summary>
        /// Program FPGA(s)
        /// </summary>
        public override void ProgramFpga(UInt32 stampAddr)
        {
            // Sends the FPGA images from the last LoadImgFile one per zone, checks each by CRC,
            // then optionally writes the stamp in CPU1 memory.
            ChkFPGAType();
            #region Set image info
            SetAction(DfuCmd.Fpga);
            int start = 0;
            if (multiDSPType == 0)
            {
                // The override applies only when multiDSPType is 0 and NewfpgaZoneSize is nonzero.
                // It overwrites fpgaZoneSize, so the new size also stays in place for later calls.
                if (NewfpgaZoneSize != 0)
                {
                    fpgaZoneSize = NewfpgaZoneSize;
                }
            }

            // Both branches below give the same value: the number of FPGA images loaded.
            int count = fpgaWithCommEncryptedList.Count;
            if (multiDSPType == 1) // 2838x
            {
                count = fpgaWithCommEncryptedList.Count;
            }
            else
            {
                count = fpgaWithCommEncryptedList.Count;
            }
            #endregion

            for (int i = start; i < count; i++)
            {
                ProgressItemName = string.Format("fpga{0}", i);

                UInt32 data_length = (UInt32)fpgaWithCommEncryptedList[i].Length;
                // Each image starts at its own zone. For example, with a zone size of 0x100000,
                // image 2 goes to offset 0x200000.
                UInt32 data_offset = (UInt32)(i - start) * fpgaZoneSize;


                // Offset and length are each split into two 16-bit words, high word first. For
                // example, offset 0x00200000 is sent as 0x0020 then 0x0000. Erase and write use
                // the same four words.
                SetActionWithRecvLength(DfuCmd.Program_Erase, 2, 350, new ushort[] { (ushort)((data_offset >> 16) & 0xffff), (ushort)(data_offset & 0xffff), (ushort)((data_length >> 16) & 0xffff), (ushort)(data_length & 0xffff) });
                SetAction(DfuCmd.Program_Write, new ushort[] { (ushort)((data_offset >> 16) & 0xffff), (ushort)(data_offset & 0xffff), (ushort)((data_length >> 16) & 0xffff), (ushort)(data_length & 0xffff) });
                // The image is sent in pieces of 64 with acknowledgements, then its CRC is
                // compared with the device's.
                SendLargeDataWithAck(fpgaWithCommEncryptedList[i], 64);
                CompareCrcOfLargeData(fpgaWithCommEncryptedList[i]);

                // This runs only after the first image. It exits programming, enables the panel,
                // and re-enters FPGA mode so that the remaining images can still be written.
                if (i == start)
                {
                    //trigger save to flash
                    
                    SetAction(DfuCmd.Program_Exit);
                    //turn on StationLED
                    SetAction(DfuCmd.EnablePanel);
                    SetAction(DfuCmd.Fpga);
                } 
            }
            //exit
            SetAction(DfuCmd.Program_Exit);
            // The stamp is written in CPU1 mode. The address goes low word first, the reverse of
            // the program commands. For example, 0xBFFFC is sent as 0xFFFC, 0x000B, then the value
            // 0x1. A stampAddr of 0 skips the write.
            SetAction(DfuCmd.Cpu1);
            //write cpu1 stamp
            if (stampAddr != 0)
            {
                //write 0x1 to the cpu1 stamp address
                SetAction(DfuCmd.Program_Stamp, new ushort[] { (ushort)(stampAddr & 0xFFFF), (ushort)(stampAddr >> 16 & 0xFFFF), 0x1 });
            }
            // The final exit closes the CPU1 session whether or not a stamp was written.
            SetAction(DfuCmd.Program_Exit);

        }


    }
}
