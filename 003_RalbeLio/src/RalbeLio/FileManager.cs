/*
 * Holds the shared state of a burn: the images loaded from a burn file and the type of that file,
 * which BootLoader's TFTP handler reads to choose its serving folder. An .ep3 file is unpacked
 * into separate FPGA, DSP and AMIC items, while a .bin file is kept whole as one Type_All item.
 * GetFileCheckSum runs the same loading on a local list and passes it to CheckSum, leaving
 * BurnDataList and burnTpye untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RalbeLio
{
    /// <summary>
    /// One firmware image: its part type, its file name without the archive folder, and its full
    /// contents.
    /// </summary>
    public class BurnFileItem
    {
        public FileType fileType;
        public string FileName;
        /// <summary>
        /// the type is byte[]
        /// </summary>
        public byte[] DataArr;

    }


    public static class FileManager
    {
        #region Public Members

        public static bool FPGA_finish = false;
        public static bool DSP_finish = false;
        public static bool AMIC_finish = false;
        public static bool AMIC_SBL_OK = false;
        public static bool NeedToUpload_AMICSBL = false;
        public static List<BurnFileItem> BurnDataList = new List<BurnFileItem>();
        /// <summary>
        /// Stays NONE until ImportToBurnFileList succeeds. BootLoader rejects every TFTP read while
        /// it is NONE.
        /// </summary>
        public static UploadType burnTpye = UploadType.NONE;

        #endregion

        #region Public Method

        /// <summary>
        /// Get BurnFileItem
        /// </summary>
        /// <param name="type">File type</param>
        public static BurnFileItem GetBurnFileItem(FileType type)
        {
            // Returns the last item of the given type. It returns null when the list is empty or
            // no item matches.
            BurnFileItem _SBurnFileItem = null;
            try
            {
                if (BurnDataList.Count == 0) throw new Exception("BurnDataList is empty.");

                for (int i = 0; i < BurnDataList.Count; i++)
                {
                    if (BurnDataList[i].fileType == type)
                    {
                        _SBurnFileItem = BurnDataList[i];
                    }
                }
                return _SBurnFileItem;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Get file item from burn file,(1.ep3 or 2.bin)
        /// </summary>
        public static bool ImportToBurnFileList(string srcPath)
        {
            // Reset before loading, so a failed import leaves NONE rather than the previous file's
            // type.
            burnTpye = UploadType.NONE;
            try
            {
                // Lower-cased, so ".EP3" and ".Bin" are accepted as well.
                string _extName = Path.GetExtension(srcPath).ToLower();
                if (_extName == ".ep3")
                {
                    // Replaces the list with the unpacked items. An empty result means
                    // DecomposeFile_EP3 already put the reason in GlobalVar.errMsg.
                    BurnDataList = FileCompress.DecomposeFile_EP3(srcPath);
                    if (BurnDataList.Count == 0)
                    {
                        throw new Exception("Decompose Burn File failed : " + GlobalVar.errMsg);
                    }
                    burnTpye = UploadType.INDIVIDUAL_BIN_FILES;
                }
                else if (_extName == ".bin")
                {
                    // Appends one Type_All item that holds the whole file to BurnDataList.
                    BurnDataList.Add(new BurnFileItem() { FileName = Path.GetFileName(srcPath), fileType = FileType.Type_All, DataArr = File.ReadAllBytes(srcPath) });
                    burnTpye = UploadType.ONE_ALL_IN_BIN;
                }
                else
                {
                    throw new Exception("Unsupported file format : " + _extName);                
                }
                return true;
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage(ex.Message);
            }
            return false;
        }
        
        /// <summary>
        /// Get checksum of the upload_file.
        /// </summary>
        public static uint GetFileCheckSum(string filePath)
        {
            try
            {
                string _extName = Path.GetExtension(filePath).ToLower();
                List<BurnFileItem> tempList = new List<BurnFileItem>();
                tempList.Clear();
                if (_extName == ".ep3")
                {
                    tempList = FileCompress.DecomposeFile_EP3(filePath);
                    if (tempList.Count == 0)
                    {
                        throw new Exception("Decompose Burn File failed : " + GlobalVar.errMsg);
                    }
                }
                else if (_extName == ".bin")
                {
                    tempList.Add(new BurnFileItem() { FileName = Path.GetFileName(filePath), fileType = FileType.Type_All, DataArr = File.ReadAllBytes(filePath) });
                }
                else
                {
                    throw new Exception("Unsupported file format : " + _extName);
                }

                // The checksum covers every item in the list, so for .ep3 it spans all three
                // unpacked images.
                return CheckSum.ComputeCheckSumOfFiles(tempList);
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage(ex.Message);
            }
            // Any failure, whether an unknown extension, a failed unpack or a read error, is
            // logged and gives 0.
            return 0;
        }

        #endregion
    }
}
