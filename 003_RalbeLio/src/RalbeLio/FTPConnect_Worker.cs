using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace RalbeLio
{
    public static class FTPConnect_Worker
    {
        /// <summary>
        /// 每段命令阻塞时间
        /// </summary>
        public const int UploadFileCmd_TimeOut = 30000;//连接文件,0.5分钟超时
        /// <summary>
        /// Milliseconds. Also used as the ping timeout in CheckIfFolderExistsOnServer.
        /// </summary>
        public const int ListCmd_TimeOut = 10000;//查询(NLST)指令,10s超时

        //FTP
        public static string hostName = "192.168.1.4";
        /// <summary>
        /// Built from the working directory at type initialisation. Upload_AMIC_SBL reads the SBL
        /// image from here.
        /// </summary>
        public static string AMIC_SBL_Directory = Directory.GetCurrentDirectory() + "\\TFTP\\AMIC110\\";

        //ping message
        public static Ping pingSender;
        /// <summary>
        /// Shared static. It is overwritten by every ping in CheckIfFolderExistsOnServer.
        /// </summary>
        public static PingReply reply;
        /// <summary>
        /// The leading space means it only matches where the name follows a space, as it does in a
        /// LIST line such as "... EtherCAT_x.bin".
        /// </summary>
        public const string AMICFileName_KeyWord = " EtherCAT_";
        public const string AMIC_SBL_fileName = "0_SBL_A3_EU_aes.bin";

       

        #region 第三方FTP支持命令
        public static bool Check_AMIC_FW_Exist()
        {
            string temp = string.Empty;
            // The host here is the boot-mode address and does not follow the hostName field. On
            // any listing failure temp is empty, so the result is false.
            ListAMICDirectory(GlobalVar.strDefaultHostName, out temp);
            return temp.Contains(AMICFileName_KeyWord);
        }

        /// <summary>
        /// The parameter shadows the static hostName field, so the caller's host is used. The local
        /// pingSender below likewise shadows the static one.
        /// </summary>
        public static bool CheckIfFolderExistsOnServer(string hostName)
        {
            bool result = false;
            string ResponseString = string.Empty;
            int retryTimes = 3;
            try
            {
                using (Ping pingSender = new Ping())
                {
                    reply = pingSender.Send(hostName, ListCmd_TimeOut);
                    if (reply.Status != IPStatus.Success)
                    {
                        throw new Exception("Connect to FTP server failed : " + hostName + " reply status :" + reply.Status.ToString());
                    }
                }

                // At most three NLST attempts. With retryTimes 3 the sleep is 0, then 500 ms
                // before the attempts at 2 and 1, so a full failure waits about one second in
                // sleeps on top of the request timeouts.
                while (result == false && retryTimes>0)
                {
                    System.Threading.Thread.Sleep(retryTimes == 3?0:500);
                    result = ListServerDirectory(hostName, out ResponseString);
                    retryTimes--;
                }

                //第1次获取数据不可靠
                if (result == false)
                {
                    // A failed listing returns an empty string, so this message carries no server
                    // detail.
                    throw new Exception("Connect to FTP server failed : " + ResponseString);
                }

                // A plain substring test on the whole NLST text, so any root entry whose name
                // contains AMIC110 passes.
                if (ResponseString.Contains("AMIC110"))
                    return true;
                else
                {
                    throw new Exception("Connect to FTP server OK, but server directory incorrect.");
                }
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage("CheckIfFolderExistsOnServer failed : " + ex.Message);
            }
            return false;
        }       

        /// <summary>
        /// Lists the login directory with NLST. On success directoryStr holds the raw server text.
        /// On any failure it is empty and the result is false.
        /// </summary>
        public static bool ListServerDirectory(string hostName,out string directoryStr)
        {
            SetMethodRequiresCWD();
            string serverpath = "ftp://" + hostName + ":21";

            Uri uri = new Uri(serverpath);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential("user", "password"); //帐号密码  
            request.Method = "NLST";//指定执行什么命令,关键字 NLST
            // Active mode: the server opens the data connection back to this machine.
            request.UsePassive = false;
            request.EnableSsl = false;
            request.KeepAlive = true;
            request.UseBinary = true;   //传输二进制类型的文件

            // 指定请求返回超时时间
            request.Timeout = ListCmd_TimeOut;
            // Timeout bounds the wait for the response, and ReadWriteTimeout bounds reading the
            // listing stream.
            request.ReadWriteTimeout = ListCmd_TimeOut;

            FtpWebResponse response = null;
            Stream responseStream = null;
            StreamReader reader = null;

            try
            {
                GlobalVar.ShowMessage("ListServerDirectory :" + request.RequestUri.Host + ":" + request.RequestUri.Port);
                response = (FtpWebResponse)request.GetResponse();
                if (response != null)
                {
                    responseStream = response.GetResponseStream();
                    reader = new StreamReader(responseStream);

                    directoryStr = reader.ReadToEnd();

                    reader.Close();
                    response.Close();
                    responseStream.Close();

                    return true;
                }
            }
            catch (Exception ex)
            {
                // This text is replaced by the empty string below before returning, so callers
                // never see it.
                directoryStr = "exception :" + ex.Message;
            }
            finally
            {
                if (responseStream != null)
                    responseStream.Close();
                if (reader != null)
                    reader.Close();
                if (response != null)
                    response.Close();
                // Abort runs on success too, after the return value is fixed, so the KeepAlive
                // connection is not left open.
                if (request != null)
                    request.Abort();//断掉FTP链接
            }
            
            directoryStr = string.Empty;
            return false;
        }

        public static bool ListAMICDirectory(string hostName, out string directoryStr)
        {
            SetMethodRequiresCWD();
            // %2f encodes a leading slash, making the path absolute from the server root
            // (/AMIC110/) instead of relative to the login directory.
            string serverpath = "ftp://" + hostName + ":21/%2fAMIC110/";

            Uri uri = new Uri(serverpath);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential("user", "password"); //帐号密码  
            // LIST returns full detail lines, which Check_AMIC_FW_Exist searches for
            // AMICFileName_KeyWord.
            request.Method = "LIST";//指定执行什么命令,关键字 LIST
            request.UsePassive = false;
            request.EnableSsl = false;
            request.KeepAlive = true;
            request.UseBinary = true;   //传输二进制类型的文件

            // 指定请求返回超时时间
            request.Timeout = ListCmd_TimeOut;
            request.ReadWriteTimeout = ListCmd_TimeOut;

            FtpWebResponse response = null;
            Stream responseStream = null;
            StreamReader reader = null;
            
            try
            {
                GlobalVar.ShowMessage("ListAMICDirectory :" + request.RequestUri.Host + ":" + request.RequestUri.Port);
                response = (FtpWebResponse)request.GetResponse();
                if (response != null)
                {
                    responseStream = response.GetResponseStream();
                    reader = new StreamReader(responseStream);

                    directoryStr = reader.ReadToEnd();

                    reader.Close();
                    response.Close();
                    responseStream.Close();

                    return true;
                }
            }
            catch (Exception ex)
            {
                directoryStr = ex.Message;
            }
            finally
            {
                if(responseStream != null)
                    responseStream.Close();
                if(reader != null)
                    reader.Close();
                if(response != null)
                    response.Close();
                if(request != null)
                    request.Abort();//断掉FTP链接
            }
            
            directoryStr = string.Empty;
            return false;
        }

        public static bool Upload_AMIC_SBL()
        {
            // File.ReadAllBytes runs before UploadFile's try, so a missing or unreadable local SBL
            // file throws to the caller instead of returning false.
            return UploadFile(GlobalVar.strDefaultHostName, "AMIC110",  AMIC_SBL_fileName, File.ReadAllBytes(AMIC_SBL_Directory + AMIC_SBL_fileName));
        }

        public static bool UploadFile(string hostName, string TargetFolder,string FileName, byte[] fileContents)
        {
            SetMethodRequiresCWD();
            FtpWebResponse response;
            
            string filePathDir = "/%2f" + TargetFolder + "/" + FileName;
            string serverpath = "ftp://" + hostName + ":21" + filePathDir;

            Uri uri = new Uri(serverpath);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential("user", "password"); //帐号密码  
            request.Method = "STOR";//指定执行什么命令
            // No proxy: the request goes straight to the device.
            request.Proxy = null;
            request.UsePassive = false;
            request.EnableSsl = false;
            request.KeepAlive = true;
            request.UseBinary = true;   //传输二进制类型的文件

            // 指定请求返回超时时间
            request.Timeout = UploadFileCmd_TimeOut;
            request.ReadWriteTimeout = UploadFileCmd_TimeOut;

            // The whole array is sent in one write, so the length is known up front.
            request.ContentLength = fileContents.Length;


            try
            {
                GlobalVar.ShowMessage("UploadFile :" + request.RequestUri.Host + ":" + request.RequestUri.Port);
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(fileContents, 0, fileContents.Length);
                }
                using (response = (FtpWebResponse)request.GetResponse())
                {
                    // 226 is the FTP reply for a completed transfer. Any other status falls
                    // through to false without a message.
                    if (response.StatusDescription.Contains("226"))
                    {
                        response.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalVar.ShowMessage(FileName.ToString() + " Upload File failed: " + ex.Message );
            }
            finally
            {
                if(request != null)
                    request.Abort();//断掉FTP链接
            }
            return false;
        }
        #endregion

        #region 解决Method does not allow commands that specify a directory or use wildcards.
        /// <summary>
        /// 解决Method does not allow commands that specify a directory or use wildcards.
        /// </summary>
        private static void SetMethodRequiresCWD()
        {
            // Uses reflection to reach private fields of .NET Framework's FtpWebRequest.
            // KnownMethodInfo is a static table shared by every request, so ORing the bit into
            // each entry's Flags changes all FTP methods for the whole process. Calling it again
            // changes nothing further.
            Type type = typeof(FtpWebRequest);
            var fieldInfo = type.GetField("m_MethodInfo",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            // Mono's FtpWebRequest has no such field and no such limit.
            if (fieldInfo == null) return;
            var fieldType = fieldInfo.FieldType;
            var fieldInfoKnownMethodInfo = fieldType.GetField(
                "KnownMethodInfo", System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);
            Array knownMethodInfo = (Array)fieldInfoKnownMethodInfo.GetValue(null);
            var fieldInfoFlag = fieldType.GetField("Flags",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            int flagsToInclude = 0x100;
            foreach (object knownMethodInfoItem in knownMethodInfo)
            {
                int iFlagValue = (int)fieldInfoFlag.GetValue(knownMethodInfoItem);
                iFlagValue |= flagsToInclude;
                fieldInfoFlag.SetValue(knownMethodInfoItem, iFlagValue);
            }
        }
        #endregion
    }
}
