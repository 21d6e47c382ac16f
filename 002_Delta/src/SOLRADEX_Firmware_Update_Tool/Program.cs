namespace SOLRADEX_Firmware_Update_Tool
{
    using Delta.Solradex.Dfu;
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Xml;

    static class Program
    {
        /// <summary>
        /// The result file of the headless mode.
        /// </summary>
        public static string OutputFilePath = "";

        /// <summary>
        /// Without arguments the window. With an image path, a port id (COM3, or the USB boot
        /// device id), an operation (Flash, Verify) and an output file, the headless mode: it
        /// leaves Pass or Fail and the detail text in the output file, and exits 1 on Fail.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }
            if (args.Length < 4 || !Enum.GetValues(typeof(Operations)).Cast<Operations>()
                .Any(o => string.Equals(args[2], MainForm.OperationText(o), StringComparison.OrdinalIgnoreCase)))
            {
                Console.Error.WriteLine("usage: SOLRADEX_Firmware_Update_Tool.exe IMAGE PORT Flash|Verify OUTPUT_FILE");
                return 2;
            }
            OutputFilePath = args[3];
            File.Delete(OutputFilePath);
            MainController controller = new MainController(null);
            try
            {
                controller.CreateDfuModel(MainForm.ModelKey(args[0]));
                controller.open_flag = true;
                controller.LoadImgFile(args[0]);
            }
            catch (Exception ex) when (ex is DfuException || ex is IOException || ex is XmlException || ex is CryptographicException)
            {
                File.WriteAllText(OutputFilePath, "Fail" + Environment.NewLine + ex.Message);
                return 1;
            }
            controller.SelectedPort = controller.PortList.FirstOrDefault(p => p.Id == args[1]);
            if (string.Equals(args[2], MainForm.OperationText(Operations.Verify), StringComparison.OrdinalIgnoreCase))
            {
                controller.StartVerify();
            }
            else
            {
                controller.StartUpgrade();
            }
            if (!File.Exists(OutputFilePath))
            {
                bool isPass = !controller.DetailText.Contains(">> Verify Fail");
                File.WriteAllText(OutputFilePath, (isPass ? "Pass" : "Fail") + Environment.NewLine + controller.DetailText);
            }
            return File.ReadAllText(OutputFilePath).StartsWith("Pass") ? 0 : 1;
        }
    }
}
