using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace ServoDrive_FUT
{
    /// <summary>
    /// OS patch archive extraction, and the temporary files of a run on the host and on the
    /// device, removed when the run ends.
    /// </summary>
    static class Utility
    {
        private static List<string> host_files = new List<string>();
        private static List<string> dev_files = new List<string>();

        /// <summary>
        /// Extracts a .tar.gz archive into a fresh folder under tmp_os_patch_path.
        /// </summary>
        public static bool UnGZipFile(string archive, ref string folder)
        {
            try
            {
                folder = Path.Combine(FWUpg.tmp_os_patch_path, "os_patch");
                if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
                Directory.CreateDirectory(folder);
                using (Stream gz = new GZipInputStream(File.OpenRead(archive)))
                using (TarArchive tar = TarArchive.CreateInputTarArchive(gz, Encoding.UTF8))
                {
                    tar.ExtractContents(folder);
                }
                return true;
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return false;
            }
        }

        public static void HostFileListInit()
        {
            host_files.Clear();
        }

        public static void DevFileListInit()
        {
            dev_files.Clear();
        }

        public static void PushHostFileToList(string path)
        {
            host_files.Add(path);
        }

        public static void PushDevFileToList(string path)
        {
            dev_files.Add(path);
        }

        public static void RemoveHostFiles()
        {
            foreach (string path in host_files)
            {
                if (File.Exists(path)) { File.Delete(path); }
            }
            host_files.Clear();
        }

        /// <summary>
        /// Needs the shell session, so it runs before the logout.
        /// </summary>
        public static void RemoveDevFiles()
        {
            foreach (string path in dev_files)
            {
                Shell_cmd.Cmd_Send_Line("rm " + path);
            }
            dev_files.Clear();
        }
    }
}
