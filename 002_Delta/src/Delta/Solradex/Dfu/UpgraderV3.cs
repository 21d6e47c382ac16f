/*
 * Loads an encrypted XML V3 image into the inherited upgrade fields and returns a 32-bit
 * MD5-derived checksum of the decrypted document. It decrypts with the inherited key under the
 * name "V3", then accepts only the ".v33" extension with Version "1.0" or "2.0". From the root's
 * child nodes it builds the loader arrays, the CPU1 DFU and firmware arrays with their sector
 * ranges and stamp addresses, the CPU2 array, and bit-reversed FPGA buffers. Only the CPU1_LOADER,
 * CPU2_LOADER, CPU1 and CPU2 cases are handled here, plus nodes with FPGA in their name.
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
    public class UpgraderV3 : UpgraderB3
    {
        public override string OpenFileFilter
        {
            get { return "V3 img files (*.v33)|*.v33;"; }
        }

        public override string Name
        {
            get { return "V3"; }
        }

        /// <summary>
        /// Load the img file
        /// </summary>
        /// <param name="filePath">the path of the img file</param>
        public override UInt32 LoadImgFile(string filePath)
        {
            imgFile = new XmlDocument();
            imgFile.Load(filePath);

            TripleDESCryptoServiceProvider decryptionKey = new TripleDESCryptoServiceProvider();
            decryptionKey.Key = imgDecryptedKey;
            EncryptedXml xmlEncrypted = new EncryptedXml(imgFile);
            xmlEncrypted.AddKeyNameMapping("V3", decryptionKey);
            // Decryption has to come before the version and attribute reads below, which see only
            // plain XML.
            xmlEncrypted.DecryptDocument();

            // The extension test ignores case. Both the wrong extension and an unsupported version
            // throw the same message.
            if (Path.GetExtension(filePath).ToUpper() == ".V33")
            {
                if (imgFile.FirstChild.Attributes["Version"].Value == "1.0" || imgFile.FirstChild.Attributes["Version"].Value == "2.0")
                {
                    // Version "2.0" marks the image as series "B3" and "1.0" as "NA". Both
                    // versions use the _2DFU architecture and the same parsing.
                    if (imgFile.FirstChild.Attributes["Version"].Value == "2.0")
                    {
                        imgSeries = "B3";
                    }
                    else
                    {
                        imgSeries = "NA";
                    }
                    imgDfuArchitecture = DfuArchitecture._2DFU;
                    // The first two characters are dropped before the hex parse; for example
                    // "0x80000" gives 524288.
                    fpgaZoneSize = UInt32.Parse(imgFile.FirstChild.Attributes["FpgaZoneSize"].Value.ToString().Substring(2), System.Globalization.NumberStyles.HexNumber);

                    // Here the device id is taken from the CPU1 node. The same lookbehind regex
                    // captures the 8 characters after the marker; if none are found, the load
                    // fails.
                    if (!IntelHexHelper.GetInt16FromTiBootText(
                            IntelHexHelper.GetDataOnly(imgFile.SelectSingleNode("ImgFile/CPU1").InnerText),
                            @"(?<=01000800FC1F)\w{8}", ref imgDeviceId))
                    {
                        throw new DfuException(string.Format("Device Id in the img file does not exist."));
                    }
                }
                else
                    throw new DfuException("This version of this file is not compatible with the version of tool, please upgrade tool.");
            }
            else
                throw new DfuException("This version of this file is not compatible with the version of tool, please upgrade tool.");

            // The FPGA lists are emptied so that a reload does not keep images from an earlier
            // file.
            fpgaFromImgList.Clear();
            fpgaWithCommEncryptedList.Clear();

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
                    // The DFU1 and FW arrays come from one parse, cut by different ranges. Each
                    // stamp uses the StartAddress of its first range.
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
                    default:
                        // Unmatched nodes without "FPGA" in the name are skipped. Each FPGA node
                        // adds one buffer, in document order.
                        if (!childNode.Name.Contains("FPGA"))
                            continue;
                        //fpga
                        byte[] fpgaBuf = IntelHexHelper.ConvertDataZoneToByteArray(childNode.InnerText);
                        byte fpgaTemp = 0;
                        // Each byte's bit order is reversed by nibble, pair and bit swaps. For
                        // example, 0x01 becomes 0x10, then 0x40, then 0x80.
                        for (int i = 0; i < fpgaBuf.Length; i++)
                        {
                            //realize fpga to DSP pin mapping
                            fpgaTemp = (byte)((fpgaBuf[i] >> 4 | (fpgaBuf[i] & 0x0F) << 4) & 0xFF); //reverse high nibble and low nibble
                            fpgaTemp = (byte)(((fpgaTemp & 0xCC) >> 2 | (fpgaTemp & 0x33) << 2) & 0xFF); //reverse bit pair
                            fpgaTemp = (byte)(((fpgaTemp & 0xAA) >> 1 | (fpgaTemp & 0x55) << 1) & 0xFF); //reverse bit
                            fpgaBuf[i] = fpgaTemp;
                        }
                        fpgaFromImgList.Add(fpgaBuf);

                        // The copy is encrypted so that the buffer kept in fpgaFromImgList stays
                        // unencrypted.
                        byte[] fpgaEncryptedBuf = (byte[])fpgaBuf.Clone();
                        EncryptDataArray(ref fpgaEncryptedBuf);
                        fpgaWithCommEncryptedList.Add(fpgaEncryptedBuf);
                        break;
                }
            }

            MemoryStream imgStream = new MemoryStream();
            imgFile.Save(imgStream);
            // The stream is rewound after Save, which leaves it at its end.
            imgStream.Position = 0;
            byte[] md5Tmp = MD5.Create().ComputeHash(imgStream);
            UInt32 imgMD5 = 0;
            // The four little-endian words of the digest are summed, keeping only 32 bits.
            for (int i = 0; i < 16; i = i + 4)
            {
                imgMD5 = (UInt32)(imgMD5 + md5Tmp[i] + (md5Tmp[i + 1] << 8) + (md5Tmp[i + 2] << 16) + (md5Tmp[i + 3] << 24));
            }

            return imgMD5;
        }
        
    }
}
