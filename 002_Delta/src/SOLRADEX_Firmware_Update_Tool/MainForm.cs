/*
 * Builds a two-tab window in code. The USB / COM tab drives a MainController for the port list,
 * image loading and the upgrade or verify run, and the Ethernet tab hosts an EthernetFrame backed
 * by an FTPController. Open picks an image, whose extension selects the upgrader model before the
 * file is loaded and Start is enabled. Start locks the inputs, runs the chosen operation on a
 * background thread and unlocks them on the UI thread when it ends. Every PropertyChanged from the
 * controller repaints the bound controls through ShowController.
 */
namespace SOLRADEX_Firmware_Update_Tool
{
    using Delta.Solradex.Dfu;
    using Delta.Threading;
    using FtpUpdate;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// The tool's window: the DFU upgrade of the image on a USB or COM port through
    /// MainController, and the Ethernet update through EthernetFrame.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Holds the DFU state shown on the first tab; it is built with this form, while the
        /// headless run in Program builds it with null.
        /// </summary>
        private readonly MainController controller;
        /// <summary>
        /// Caption is the member shown for each item; the items themselves come from
        /// controller.PortList.
        /// </summary>
        private readonly ComboBox cbPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Caption", Location = new Point(80, 12), Width = 400 };
        private readonly Button btnRefresh = new Button { Text = "Refresh", Location = new Point(490, 10) };
        private readonly Label lbUnknownPort = new Label { Text = "Unknown port", ForeColor = Color.Red, Location = new Point(575, 15), AutoSize = true };
        private readonly Button btnOpen = new Button { Text = "Open", Location = new Point(490, 42) };
        private readonly TextBox tbFile = new TextBox { ReadOnly = true, Location = new Point(80, 44), Width = 400 };
        private readonly TextBox tbCheckSum = new TextBox { ReadOnly = true, Location = new Point(80, 76), Width = 120 };
        private readonly ComboBox cbOperation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 76), Width = 120 };
        /// <summary>
        /// Starts disabled, and OpenImage turns it on only after an image loads without error;
        /// EnableControls(true) also turns it on.
        /// </summary>
        private readonly Button btnStart = new Button { Text = "Start", Location = new Point(490, 74), Enabled = false };
        private readonly Button btnResetUsb = new Button { Text = "Reset USB", Location = new Point(575, 74), Width = 90 };
        private readonly ProgressBar pbProgress = new ProgressBar { Location = new Point(80, 108), Width = 400 };
        private readonly Label lbProgressItem = new Label { Location = new Point(490, 112), AutoSize = true };
        private readonly TextBox tbDetail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 140), Size = new Size(760, 250) };
        private readonly EthernetFrame ethernetFrame;
        private readonly TextBox tbEthernetDetail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public MainForm()
        {
            this.Text = Cons.PRG_TXT + " " + Cons.VER;
            this.ClientSize = new Size(800, 440);
            this.controller = new MainController(this);
            this.controller.open_flag = true;
            this.controller.RefreshPortList();

            // The controller raises its changes on this form's thread; they are shown by hand, as
            // Mono's simple bindings do not follow INotifyPropertyChanged.
            this.cbPort.DataSource = this.controller.PortList;
            // SelectionChangeCommitted fires only when the user picks an item, not when
            // ShowController sets SelectedItem, so the two handlers do not feed back into each
            // other.
            this.cbPort.SelectionChangeCommitted += (s, e) => this.controller.SelectedPort = (Port)this.cbPort.SelectedItem;
            // Any property change repaints all the controls in ShowController, whatever the
            // changed property's name.
            this.controller.PropertyChanged += (s, e) => this.ShowController();
            this.ShowController();
            // Lists every Operations value with its Description text; the anonymous Value/Text
            // items let SelectedValue give back the enum value in the Start handler.
            this.cbOperation.DataSource = Enum.GetValues(typeof(Operations)).Cast<Operations>()
                .Select(o => new { Value = o, Text = OperationText(o) }).ToList();
            this.cbOperation.DisplayMember = "Text";
            this.cbOperation.ValueMember = "Value";

            this.btnRefresh.Click += (s, e) => this.controller.RefreshPortList();
            this.btnOpen.Click += this.BtnOpen_Click;
            this.btnStart.Click += (s, e) => this.Start((Operations)this.cbOperation.SelectedValue);
            this.btnResetUsb.Click += (s, e) => this.controller.ResetAsdaUsbDevice();

            FTPController ftpController = new FTPController(this);
            this.ethernetFrame = new EthernetFrame(ftpController) { Dock = DockStyle.Top };
            // Hands EnableControls to the frame, so it can lock or free the USB / COM inputs.
            this.ethernetFrame.GuiControlFunc = this.EnableControls;
            ftpController.PropertyChanged += (s, e) =>
            {
                // Only a DetailText change raised on this form's thread updates the Ethernet text
                // box; one raised from another thread is skipped here.
                if (e.PropertyName == "DetailText" && !this.InvokeRequired)
                {
                    this.tbEthernetDetail.Text = ftpController.DetailText;
                }
            };

            TabPage dfuPage = new TabPage("USB / COM");
            TabPage ethernetPage = new TabPage("Ethernet");
            this.Controls.Add(new TabControl { Dock = DockStyle.Fill, TabPages = { dfuPage, ethernetPage } });
            // The Fill text box is added before the Top frame because WinForms lays out docked
            // controls from the back of the z-order. The frame therefore takes the top strip
            // first, and the text box fills the rest.
            ethernetPage.Controls.Add(this.tbEthernetDetail);
            ethernetPage.Controls.Add(this.ethernetFrame);
            dfuPage.Controls.AddRange(new Control[]
            {
                new Label { Text = "Port", Location = new Point(12, 15), AutoSize = true }, this.cbPort, this.btnRefresh, this.lbUnknownPort,
                new Label { Text = "File", Location = new Point(12, 47), AutoSize = true }, this.tbFile, this.btnOpen,
                new Label { Text = "Checksum", Location = new Point(12, 79), AutoSize = true }, this.tbCheckSum, this.cbOperation, this.btnStart, this.btnResetUsb,
                this.pbProgress, this.lbProgressItem, this.tbDetail,
            });
        }

        private void ShowController()
        {
            // Compares references and sets SelectedItem only when they differ, so an unchanged
            // selection is not rewritten on every property change.
            if (this.cbPort.SelectedItem != this.controller.SelectedPort)
            {
                this.cbPort.SelectedItem = this.controller.SelectedPort;
            }
            this.lbUnknownPort.Visible = this.controller.IsUnknownPort;
            this.tbCheckSum.Text = this.controller.ImgCheckSum;
            // ProgressBar.Value throws ArgumentOutOfRangeException for a value outside Minimum to
            // Maximum, which are left at their defaults of 0 and 100 here.
            this.pbProgress.Value = this.controller.ProgressValue;
            this.lbProgressItem.Text = this.controller.ProgressItemName;
            this.tbDetail.Text = this.controller.DetailText;
        }

        /// <summary>
        /// Reads the Description attribute on the enum member. Single throws if the member carries
        /// none or more than one, and for a value that names no member GetField returns null.
        /// </summary>
        public static string OperationText(Operations operation)
        {
            DescriptionAttribute description = (DescriptionAttribute)typeof(Operations).GetField(operation.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).Single();
            return description.Description;
        }

        /// <summary>
        /// The upgrader's key in CreateDfuModel: .h36 gives H3, .banding gives BANDING.
        /// </summary>
        public static string ModelKey(string filePath)
        {
            // For example, fw.h36 gives H36 and then H3, m.banding gives BANDING, a two-letter
            // extension such as .a3 stays A3, and a path with no extension gives an empty key.
            string ext = Path.GetExtension(filePath).TrimStart('.').ToUpper();
            return ext.Length == 3 ? ext.Substring(0, 2) : ext;
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
            // Each upgrader here only supplies its filter; none of them is kept after the dialog
            // closes.
            DfuModel[] upgraders = { new UpgraderA3(), new UpgraderB3(), new UpgraderD3(), new UpgraderE3(), new UpgraderH3(), new UpgraderV3(), new UpgraderBandingMachine() };
            // Each filter loses its trailing semicolon before the join, so the dialog gets one
            // entry per upgrader, e.g. "B3 img files (*.b3?)|*.b3?|D3 img files (*.d3?)|*.d3?".
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = string.Join("|", upgraders.Select(u => u.OpenFileFilter.TrimEnd(';'))) })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    this.OpenImage(dialog.FileName);
                }
            }
        }

        private void OpenImage(string filePath)
        {
            this.tbFile.Text = filePath;
            try
            {
                // The model must exist before LoadImgFile runs, and ModelKey picks it from the
                // extension alone, not from the file's content.
                this.controller.CreateDfuModel(ModelKey(filePath));
                this.controller.open_flag = true;
                this.controller.LoadImgFile(filePath);
                this.btnStart.Enabled = true;
            }
            catch (Exception ex) when (ex is DfuException || ex is IOException || ex is XmlException || ex is CryptographicException)
            {
                this.btnStart.Enabled = false;
                // The checksum is blanked together with disabling Start, so no value from an
                // earlier image is left in the controller.
                this.controller.ImgCheckSum = "";
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void Start(Operations operation)
        {
            // The inputs and the Ethernet frame are locked before the worker starts, so the user
            // cannot begin a second Start or an Ethernet update while this run is on.
            this.EnableControls(false);
            this.ethernetFrame.Enabled = false;
            // ThreadHelper makes this a background thread, so closing the window does not wait for
            // the run to finish.
            ThreadHelper.Start(() =>
            {
                try
                {
                    if (operation == Operations.Flash)
                    {
                        this.controller.StartUpgrade();
                    }
                    else
                    {
                        this.controller.StartVerify();
                    }
                }
                finally
                {
                    // The finally block re-enables the inputs whether the operation returns or
                    // throws. BeginInvoke queues that work on the UI thread, because controls may
                    // only be touched from the thread that created them.
                    this.BeginInvoke(new Action(() =>
                    {
                        this.EnableControls(true);
                        this.ethernetFrame.Enabled = true;
                    }));
                }
            });
        }

        private void EnableControls(bool enable)
        {
            // The read-only file and checksum boxes are not in this list. The Ethernet frame is
            // not in it either; Start toggles the frame separately.
            foreach (Control control in new Control[] { this.cbPort, this.btnRefresh, this.btnOpen, this.cbOperation, this.btnStart, this.btnResetUsb })
            {
                control.Enabled = enable;
            }
        }
    }
}
