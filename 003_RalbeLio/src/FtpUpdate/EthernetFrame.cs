/*
 * A user control for flashing a device over FTP: the user picks a .bin or .ep3 image, sees its
 * checksum, enters an IPv4 host and presses Flash. The file and host are handed to an
 * FTPController, whose upload runs on a worker thread while the inputs stay disabled. Its
 * ProgressValue drives the progress bar through data binding. The last chosen file path is stored
 * under the "folder" app setting, so the open dialog can start there next time.
 */
using System;
using System.Windows.Forms;
using RalbeLio;
using Delta;
using Delta.CSharp;
using Delta.Threading;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;

namespace FtpUpdate
{
    public partial class EthernetFrame : UserControl
    {
        public delegate void GuiControl(bool enable);
        public GuiControl GuiControlFunc;

        private FTPController _controller;
        public FTPController Controller
        {
            get
            {
                return _controller;
            }
            set
            {
                _controller = value;
                // Binding the bar's Value to the controller's ProgressValue lets the upload report
                // progress without touching the control directly. The bar's range of 0 to 100 is
                // set in both constructors.
                pgbFtpProgress.DataBindings.Add("Value", _controller, PropertyHelper.GetPropertyName(() => _controller.ProgressValue));
            }
        }

        /// <summary>
        /// Executable whose .config file SetConfigurationValue opens and saves.
        /// </summary>
        public string FileName = Application.ExecutablePath;

        public EthernetFrame()
        {
            InitializeComponent();
            pgbFtpProgress.Maximum = 100;
            pgbFtpProgress.Minimum = 0;
        }

        /// <summary>
        /// The parameterless constructor leaves _controller null, so Controller must be set before
        /// Flash is pressed.
        /// </summary>
        public EthernetFrame(FTPController pController)
        {
            InitializeComponent();

            pgbFtpProgress.Maximum = 100;
            pgbFtpProgress.Minimum = 0;

            this.Controller = pController;

            tbxHostName.Text = "192.168.1.4";
        }

        private void btnFtpOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // The "folder" setting holds the full path of the last chosen file, and the dialog
            // starts in its folder. If that file no longer exists, it starts in the user's
            // Documents folder.
            openFileDialog1.InitialDirectory = File.Exists(GetConfigurationValue("folder")) ? Path.GetDirectoryName(GetConfigurationValue("folder")) : defaultImportPath;
            openFileDialog1.Filter = "Binary file|*.bin|EP img files (*.ep3)|*.ep3";
            openFileDialog1.FilterIndex = 1;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                tbFtpPath.Text = openFileDialog1.FileName;
                SetConfigurationValue("folder", tbFtpPath.Text);
            }
            else
            { return; }

            tbFtpChecksum.Clear();
            // The checksum is shown in hex, for example 255 becomes "FF".
            uint checkSum = FileManager.GetFileCheckSum(tbFtpPath.Text);
            tbFtpChecksum.Text = checkSum.ToString("X");
            FileManager.BurnDataList.Clear();
        }
        string defaultImportPath = @"C:\Users\" + Environment.UserName + @"\Documents";
        private void btnFtpExecute_Click(object sender, EventArgs e)
        {
            if (!File.Exists(tbFtpPath.Text))
            {
                MessageBox.Show("Please check the file path is correct.", "Invalid file path.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                GlobalVar.ShowMessage("Burn file not exist.");
                return;
            }

            if (!IsValidIP(tbxHostName.Text))
            {
                MessageBox.Show("Please check the host name is valid IP addres.", "Invalid Host Name.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                GlobalVar.ShowMessage("Invalid IP Addres.");
                return;
            }
            // The static host name is set before LoadImgFile and the upload run.
            FTPConnect_Worker.hostName = tbxHostName.Text;

            // If loading fails, the click ends here and the inputs stay enabled.
            if (!_controller.LoadImgFile(tbFtpPath.Text))
                return;

            UIControl(false);
            // The finally block re-enables the inputs even when StartUploadProcess throws.
            // BeginInvoke moves that call back onto the UI thread.
            ThreadHelper.Start(() =>
            {
                try
                {
                    _controller.StartUploadProcess();
                }
                finally
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        this.UIControl(true);
                    }));
                }
            });
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
        }

        private void tbFtpPath_TextChanged(object sender, EventArgs e)
        {
            // Flash is enabled for any non-empty path; whether the file exists is only checked on
            // click.
            btnFtpExecute.Enabled = tbFtpPath.Text != string.Empty;
        }

        public void UIControl(bool enable)
        {
            this.tbFtpPath.Enabled = enable;
            this.btnFtpOpen.Enabled = enable;
            this.btnFtpExecute.Enabled = enable;
            this.btnRefresh.Enabled = enable;
            this.tbxHostName.Enabled = enable;
            // Lets a hosting form disable or enable its own controls together with this one.
            if (GuiControlFunc != null) GuiControlFunc(enable);
        }

        private bool IsValidIP(string strIP)
        {
            bool bRet = false;
            if (Regex.IsMatch(strIP, @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$"))
            {
                string[] strParts = strIP.Split('.');
                if (strParts.Length == 4)
                    if (int.Parse(strParts[0]) < 256 & int.Parse(strParts[1]) < 256 & int.Parse(strParts[2]) < 256 & int.Parse(strParts[3]) < 256)
                        bRet = true;
                    else
                        bRet = false;
                else
                    bRet = false;
            }
            else
                bRet = false;

            return bRet;
        }

        public string GetConfigurationValue(string key)
        {
            // Returns null for a missing key. File.Exists(null) is false, so the open dialog then
            // falls back to Documents.
            return ConfigurationManager.AppSettings[key];
        }

        public void SetConfigurationValue(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(FileName);
            // The key must already exist in the config file, or Settings[key] is null.
            config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, GetConfigurationValue would keep returning the cached old
            // value.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
