/*
 * Holds values shared across the program: the boot-mode host name from app settings, a fixed port
 * and login, and a folder name for each file kind. It also keeps one process-wide message display
 * callback, which UI code registers through SetDisplayFunction and any code can then reach through
 * ShowMessage.
 */
using System.Configuration;
using System.Windows.Forms;

namespace RalbeLio
{
    public static class GlobalVar
    {
        public delegate void DisplayMessage(string message);

        /// <summary>
        /// Read once, when the class is first used; it is null if the BootModeHostName key is
        /// absent from the config file.
        /// </summary>
        public static readonly string strDefaultHostName = ConfigurationManager.AppSettings["BootModeHostName"];
        public const string strPort = "21";
        public const string strUserName = "user";
        public const string strPassword = "password";

        public const string All_Folder = "ALL";
        public const string AMIC_Folder = "AMIC110";
        public const string FPGA_Folder = "FPGA";
        public const string DSP_Folder = "DSP";

        private static DisplayMessage displayFunc;

        public static string errMsg = string.Empty;

        public static void SetDisplayFunction(DisplayMessage func)
        {
            // Each call replaces any callback set earlier.
            displayFunc = new DisplayMessage(func);
        }

        public static void ShowMessage(string message)
        {
            //若幫程式有呼叫SetDisplayFunction來哼Invoke的function話，則使用此function顯示錯誤訊息
            if (displayFunc != null)
                displayFunc(message);
        }
    }
}
