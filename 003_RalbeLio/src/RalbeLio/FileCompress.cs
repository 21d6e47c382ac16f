/*
 * Packs three firmware images into one password-protected zip, the .ep3 burn file, and unpacks
 * such a file back into in-memory items. Each image is stored under a folder named for its part:
 * AMIC110, FPGA or DSP. Unpacking classifies entries by those same names, so the two methods must
 * agree on them. Both use the same password constant, so an archive made with another password
 * fails to unpack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace RalbeLio
{
    public static class FileCompress
    {
        private const string password = "CHANGE_ME_ARCHIVE_PASSWORD";

        /// <summary>
        /// 生成burn文件
        /// </summary>
        /// <param name="AMICPath">AMIC路径</param>
        /// <param name="FPGAPath">FPGA路径</param>
        /// <param name="DSPPath">DSP路径</param>
        /// <param name="exportPath">导出路径</param>
        /// <returns></returns>
        public static bool CombineBinaryFile(string AMICPath, string FPGAPath, string DSPPath, string exportPath)
        {
            // Save writes the archive to exportPath, the name given here.
            using (ZipFile zip_file = new ZipFile(exportPath)) 
            {
                try
                {
                    // Set before the files are added, so the password applies to all three
                    // entries.
                    zip_file.Password = password;
                    // The second argument is the folder inside the archive. An entry is stored as,
                    // for example, FPGA/top.bin.
                    zip_file.AddFile(AMICPath, "AMIC110");
                    zip_file.AddFile(FPGAPath, "FPGA");
                    zip_file.AddFile(DSPPath, "DSP");
                    //开始压缩
                    zip_file.Save();
                    zip_file.Dispose();

                    // Any failure, such as a missing input file, gives false and records no
                    // message.
                    return true;
                }
                catch(Exception ex)
                {
                }
                finally 
                {
                    zip_file.Dispose();
                }
                return false;
            }
        }

        /// <summary>
        /// 读取burn文件
        /// </summary>
        /// <param name="targFileStream">burn文件路径</param>
        /// <returns>解包出来的BIN文件结合体(FPGA->DSP->AMIC)</returns>
        public static List<BurnFileItem> DecomposeFile_EP3(string targFileStream)
        {
            List<BurnFileItem> items = new List<BurnFileItem>();
            string _AMICFileName = string.Empty;
            string _DSPFileName = string.Empty;
            string _FPGAFileName = string.Empty;
            try
            {
                items.Clear();
                using (ZipFile zip1 = ZipFile.Read(targFileStream))
                {
                    zip1.Password = password;//解压时的密码
                    //输出解压出来的文件
                    foreach (ZipEntry e in zip1)
                    {
                        // Each entry is extracted whole into memory. A wrong password throws here
                        // and ends in an empty list.
                        MemoryStream ms1 = new MemoryStream();
                        e.Extract(ms1);

                        // The three tests are independent substring checks on the full entry path,
                        // so an entry matching more than one keyword is added once per match. The
                        // list follows the archive's entry order.
                        if (e.FileName.Contains("AMIC110"))
                        {
                            // Example: "FPGA/top.bin" has '/' at index 4, so Substring(5) gives
                            // "top.bin". A name with no '/' gives IndexOf -1 and is kept whole.
                            _AMICFileName = e.FileName.Substring(e.FileName.IndexOf('/') + 1);//去掉目录前缀
                            items.Add(new BurnFileItem() { FileName = _AMICFileName, fileType = FileType.Type_AMIC, DataArr = ms1.ToArray() });
                        }
                        if (e.FileName.Contains("DSP"))
                        {
                            _DSPFileName = e.FileName.Substring(e.FileName.IndexOf('/') + 1);//去掉目录前缀
                            items.Add(new BurnFileItem() { FileName = _DSPFileName, fileType = FileType.Type_DSP, DataArr = ms1.ToArray() });
                        }
                        if (e.FileName.Contains("FPGA"))
                        {
                            _FPGAFileName = e.FileName.Substring(e.FileName.IndexOf('/') + 1);//去掉目录前缀
                            items.Add(new BurnFileItem() { FileName = _FPGAFileName, fileType = FileType.Type_FPGA, DataArr = ms1.ToArray() });
                        }
                    }
                }
                // If any part is missing, the list comes back empty and GlobalVar.errMsg names
                // the part, so callers that test Count == 0 refuse a partial archive.
                if (_FPGAFileName == string.Empty) throw new Exception("FPGA file not exist.");
                if (_DSPFileName == string.Empty) throw new Exception("DSP file not exist.");
                if (_AMICFileName == string.Empty) throw new Exception("AMIC file not exist.");
            }
            catch (Exception ex)
            {
                GlobalVar.errMsg = ex.Message;
                items.Clear();
            }
            return items;
        }
    }
}
