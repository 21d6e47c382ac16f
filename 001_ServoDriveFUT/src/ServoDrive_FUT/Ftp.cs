/*
 * Moves firmware images between the host and the CM's FTP server. upload takes the bytes from the
 * in-memory package or a host file, can insist on the encryption mark, and writes them under
 * FWUpg.root_fs_ftp_path; download copies a device file from there to a host path. Both build the
 * request from FWUpg.cm_ip_addr and the shell's login, so cm_ip_addr must be set first. Failures
 * surface as exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ServoDrive_FUT
{
    /// <summary>
    /// File transfer with the CM's FTP server, in and out of root_fs_ftp_path.
    /// </summary>
    static class Ftp
    {
        /// <summary>
        /// An encrypted image starts with this mark.
        /// </summary>
        private static readonly byte[] kEncodedMark = Encoding.ASCII.GetBytes("W3ENC");

        public struct ftp_info
        {
            public string file_name;
            public string file_path;
            public bool src_from_pkg;
            public bool src_encoded;

            /// <summary>
            /// The int only gives the struct a constructor, which sets the strings to empty instead
            /// of null.
            /// </summary>
            public ftp_info(int unused)
            {
                file_name = "";
                file_path = "";
                src_from_pkg = false;
                src_encoded = false;
            }
        }

        public static bool IsEncoded(byte[] data)
        {
            // Data shorter than the mark, an empty array included, cannot be encrypted.
            if (data.Length < kEncodedMark.Length) { return false; }
            for (int i = 0; i < kEncodedMark.Length; i++)
            {
                if (data[i] != kEncodedMark[i]) { return false; }
            }
            return true;
        }

        /// <summary>
        /// The package item of that name, or the file itself.
        /// </summary>
        public static byte[] ReadSource(ftp_info info)
        {
            // In package mode CreatePkgItemDataBase must have run, or GetPkgItem throws for the
            // missing name.
            return info.src_from_pkg ? Pkg.GetPkgItem(info.file_name) : File.ReadAllBytes(info.file_path);
        }

        private static FtpWebRequest Request(string path, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + FWUpg.cm_ip_addr + "/%2f" + path.TrimStart('/'));
            request.Credentials = new NetworkCredential(Shell_cmd.kUser, Shell_cmd.kPassword);
            request.Method = method;
            request.UseBinary = true;
            request.Timeout = 30000;
            return request;
        }

        public static void upload(ftp_info info)
        {
            byte[] data = ReadSource(info);
            // The mark is checked only when src_encoded is set.
            if (info.src_encoded && !IsEncoded(data))
            {
                throw new InvalidDataException(info.file_name + " is not an encrypted image");
            }
            FtpWebRequest request = Request(FWUpg.root_fs_ftp_path + info.file_name, WebRequestMethods.Ftp.UploadFile);
            request.ContentLength = data.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                // ClosingData (226) is the reply to a completed transfer; any other reply counts
                // as a failed upload.
                if (response.StatusCode != FtpStatusCode.ClosingData)
                {
                    throw new WebException("FTP upload " + info.file_name + ": " + response.StatusDescription);
                }
            }
        }

        public static void download(ftp_info info)
        {
            FtpWebRequest request = Request(FWUpg.root_fs_ftp_path + info.file_name, WebRequestMethods.Ftp.DownloadFile);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (Stream s = response.GetResponseStream())
            using (FileStream fs = File.Create(info.file_path))
            {
                // File.Create replaces any file already at file_path.
                s.CopyTo(fs);
            }
        }
    }
}
