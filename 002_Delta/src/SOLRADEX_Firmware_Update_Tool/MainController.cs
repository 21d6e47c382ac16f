/*
 * Drives firmware upgrade and verify runs from either a window or a command-line host, depending
 * on whether a dispatcher control was supplied. Serial ports and matching USB devices are found
 * through WMI in UpdatePortList, which fills the bound PortList and proposes a selection; setting
 * SelectedPort feeds back through MainController_PropertyChanged into IsUnknownPort. StartUpgrade
 * and StartVerify first call IdentifySelectedPort, which re-enumerates, confirms the port is still
 * present and installs a serial or USB connector on the model's Comm, and only then open the
 * connection and hand off to the DfuModel. During a run, model property changes are copied onto
 * this controller's bindable properties, and a connector request from Comm starts a
 * wait-and-reopen loop for the serial device. Failures end in a message box in window mode, or in
 * a Pass/Fail output file when there is no dispatcher.
 */
namespace SOLRADEX_Firmware_Update_Tool
{
    using Delta.Solradex.Dfu;
    using Delta.Communication.Connector;
    using Delta.CSharp;
    using Delta.Windows.Mvc;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Resources;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The dispatcher field from DispatcherBase decides every UI branch here: when it is null, work
    /// runs inline, prompts are skipped and errors go to the output file.
    /// </summary>
    public class MainController : DispatcherBase
    {
        /// <summary>Gets or sets the list of port.</summary>
        public BindingList<Port> PortList
        {
            get { return this.portList; }
            set { base.OnPropertyChanged<BindingList<Port>>(ref this.portList, value, () => this.PortList); }
        }

        /// <summary>Gets or sets the selected port.</summary>
        public Port SelectedPort
        {
            get { return this.selectedPort; }
            // MainController_PropertyChanged watches this property's name and recomputes
            // IsUnknownPort from the new port, including null.
            set { base.OnPropertyChanged<Port>(ref this.selectedPort, value, () => this.SelectedPort); }
        }

        /// <summary>
        /// True when the selected port lacks both identifiers accepted by UpdateIsKnownPort;
        /// IdentifySelectedPort also forces it true when the selected port has disappeared.
        /// </summary>
        public bool IsUnknownPort
        {
            get { return this.isUnknowPort; }
            set { base.OnPropertyChanged<bool>(ref this.isUnknowPort, value, () => this.IsUnknownPort); }
        }

        /// <summary>
        /// Null after the dispatcher-only constructor until CreateDfuModel assigns an upgrader; the
        /// run methods expect it to be set.
        /// </summary>
        public DfuModel Dfu
        {
            get { return this.dfu; }
        }

        /// <summary>Gets or sets the checksum of the loaded image.</summary>
        public string ImgCheckSum
        {
            get { return this.imgCheckSum; }
            // LoadImgFile stores the model's checksum here as eight upper-case hex digits.
            set { base.OnPropertyChanged<string>(ref this.imgCheckSum, value, () => this.ImgCheckSum); }
        }

        /// <summary>
        /// Mirrors the model's ProgressItemName through Dfu_PropertyChanged and is cleared after a
        /// finished upgrade or verify in window mode.
        /// </summary>
        public string ProgressItemName
        {
            get { return this.progressItemName; }
            set { base.OnPropertyChanged<string>(ref this.progressItemName, value, () => this.ProgressItemName); }
        }

        /// <summary>Gets or sets the progress value.</summary>
        public int ProgressValue
        {
            // Mirrors the model's ProgressValue and is reset to 0 when a run shows its result box.
            get { return this.progressValue; }
            set { base.OnPropertyChanged<int>(ref this.progressValue, value, () => this.ProgressValue); }
        }

        /// <summary>
        /// Mirrors the model's log; ShowErrorMessageBox looks for "&gt;&gt; Exit" in it to decide
        /// how to report a failure, so each run empties it before starting.
        /// </summary>
        public string DetailText
        {
            get { return this.detailText; }
            set { base.OnPropertyChanged<string>(ref this.detailText, value, () => this.DetailText); }
        }

        /// <summary>
        /// Set by the three-argument constructor for "E3" and by CreateDfuModel for E3 and BANDING;
        /// nothing in this class sets it back to false.
        /// </summary>
        public bool IsE3Model
        {
            get { return this.is_E3_model; }
            set { base.OnPropertyChanged<bool>(ref this.is_E3_model, value, () => this.IsE3Model); }
        }

        /// <summary>
        /// Shared with the PortList binding and passed by ref to UpdatePortList, which clears and
        /// refills this same instance rather than replacing it, so bound controls see each new
        /// enumeration.
        /// </summary>
        private BindingList<Port> portList = new BindingList<Port>();

        /// <summary>
        /// Interface class id handed to UsbConnector when the selected entry is a USB device rather
        /// than a COM port.
        /// </summary>
        private Guid GUID_DEVINTERFACE_A3_BOOT_BULK = new Guid("{D17C772B-AF45-4041-9979-AAFE96BF6398}");

        private string imgCheckSum = "";

        private string progressItemName = "";

        private string detailText = "";

        private Port selectedPort;

        /// <summary>
        /// Starts true, so a port counts as unknown until a selection has been checked.
        /// </summary>
        private bool isUnknowPort = true;

        private DfuModel dfu;

        private int progressValue = 0;

        private bool is_E3_model = false;

        /// <summary>
        /// 防止因連續動作而重複列舉
        /// </summary>
        public bool open_flag = false;

        /// <summary>
        /// While true, the PnP query thread in UpdatePortList discards its match, so only
        /// WIN32_SerialPort entries are listed; Comm_SetConnectorInvoked raises it around each of
        /// its searches.
        /// </summary>
        public bool UpdatePortList_flag = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainController"/> class.
        /// </summary>
        public MainController(Control dispatcher, DfuModel dfuModel)
            : base(dispatcher)
        {
            // Handlers are attached before the first enumeration so model progress and connector
            // requests reach this controller from the start.
            this.dfu = dfuModel;

            this.dfu.PropertyChanged += this.Dfu_PropertyChanged;
            this.dfu.Comm.SetConnectorInvoked += this.Comm_SetConnectorInvoked;

            this.PropertyChanged += this.MainController_PropertyChanged;

            // Any enumeration error, including the 20-second WMI timeout, is swallowed so
            // construction completes; UpdatePortList has already cleared the list, so it then
            // stays empty.
            try
            {
                this.SelectedPort = this.UpdatePortList(ref this.portList);
            }
            catch (Exception ) { }

            // Takes the first listed port when the enumeration returned no selection.
            if (this.SelectedPort == null && this.PortList.Count > 0)
            {
                this.SelectedPort = this.PortList[0];
            }
        }

        public MainController(Control dispatcher, DfuModel dfuModel, string model)
            : base(dispatcher)
        {
            this.dfu = dfuModel;

            this.dfu.PropertyChanged += this.Dfu_PropertyChanged;
            this.dfu.Comm.SetConnectorInvoked += this.Comm_SetConnectorInvoked;

            this.PropertyChanged += this.MainController_PropertyChanged;

            try
            {
                this.SelectedPort = this.UpdatePortList(ref this.portList);
            }
            catch (Exception ) { }

            if (this.SelectedPort == null && this.PortList.Count > 0)
            {
                this.SelectedPort = this.PortList[0];
            }

            // Only the exact, case-sensitive string "E3" marks the controller as an E3 model.
            if (model == "E3")
            {
                this.IsE3Model = true;
            }
        }

        /// <summary>
        /// No model is attached, so no model events are wired until LoadImgFile runs after
        /// CreateDfuModel.
        /// </summary>
        public MainController(Control dispatcher)
            : base(dispatcher)
        {
            this.dfu = null;
            this.PropertyChanged += MainController_PropertyChanged;

            // RefreshPortList enumerates only when open_flag is true; with its initial false value
            // this call leaves the list as it was.
            this.RefreshPortList();

            if (this.SelectedPort == null && this.PortList.Count > 0)
            {
                this.SelectedPort = this.PortList[0];
            }
        }

        /// <summary>
        /// Lists candidate ports into portList and returns the one to select. Two WMI queries run
        /// on separate threads into one local collection, the calling thread polls until both
        /// finish or 20 seconds pass, and the results are then filtered by the loaded image model.
        /// Order within the collection follows whichever thread adds first, so the place of the PnP
        /// match among the serial ports can vary between calls.
        /// </summary>
        private Port UpdatePortList(ref BindingList<Port> portList)
        {
            bool isCompletionA;
            bool isCompletionB;

            Port _selectedPort = null;

            portList.Clear();

            // Both worker threads add to ports, so every Add goes through this lock; the flag
            // check in the second thread is also made under it.
            object lockObj = new object();

            ObservableCollection<Port> ports = new ObservableCollection<Port>();
            
            Thread tmWorking_A = new Thread(() =>
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceId, Caption, PNPDeviceId, ConfigManagerErrorCode FROM WIN32_SerialPort"))
				{
				    foreach (ManagementBaseObject queryObj in searcher.Get())
					{
                        // ConfigManagerErrorCode is parsed to an int and later checked by
                        // IdentifySelectedPort, where any nonzero value raises a warning.
                        Port port = new Port(queryObj["DeviceId"].ToString(), queryObj["Caption"].ToString(),
                            queryObj["PNPDeviceId"].ToString(), int.Parse(queryObj["ConfigManagerErrorCode"].ToString()));

                        lock (lockObj)
                        {
                            ports.Add(port);
                        }
                    }
				        
				}

                isCompletionA = true;
            });
            // Reset right before Start so the wait loop below does not finish until the lambda,
            // which writes this captured local, has run to its end.
            isCompletionA = false;
            tmWorking_A.Start();

            Thread tmWorking_B = new Thread(() =>
            {
                // Looks only for PnP entities whose id contains the VID_1CBE&PID_00FF pair.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select DeviceId, Caption, PNPDeviceId, ConfigManagerErrorCode from Win32_PnPEntity where PNPDeviceId like '%VID_1CBE&PID_00FF%'"))
                {
                    foreach (ManagementBaseObject queryObj in searcher.Get())
                    {
                        Port port = new Port(queryObj["DeviceID"].ToString(), queryObj["Caption"].ToString(),
                            queryObj["PNPDeviceId"].ToString(), int.Parse(queryObj["ConfigManagerErrorCode"].ToString()));

                        lock (lockObj)
                        {
                            if(!this.UpdatePortList_flag)
                                ports.Add(port);
                        }
                        // Only the first matching entity is taken, so at most one entry comes from
                        // this query.
                        break;
                    }
                }

                isCompletionB = true;
            });
            isCompletionB = false;
            tmWorking_B.Start();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Polls every 10 ms; once more than 20000 ms have elapsed, about 2000 checks, a
            // DfuException is thrown and the caller's list stays empty from the earlier Clear.
            while (!isCompletionA || !isCompletionB)
            {
                if (sw.ElapsedMilliseconds > 20000)
                {
                    sw.Stop();
                    throw new DfuException("WMI query timeout.");
                }

                Thread.Sleep(10);
            }
            sw.Stop();

            // Without a model the filtering is skipped and the fallback below lists everything.
            if (this.dfu != null)
            {
                // For images other than E3_L every port is kept, and the first one carrying either
                // preferred identifier becomes the selection.
                if (!this.dfu.IsImgModelMatch("E3_L"))
                {
                    foreach (Port port in ports)
                    {
                        portList.Add(port);
                        if (_selectedPort == null)
                        {
                            if (port.PNPDeviceId.Contains("VID_05DD&PID_0603") || port.PNPDeviceId.Contains("VID_1CBE&PID_00FF"))
                            {
                                _selectedPort = port;
                            }
                        }
                    }
                }
                else
                {
                    // For an E3_L image only adapters with the VID_10C4&PID_EA60 pair are listed,
                    // and none is preselected here.
                    foreach (Port port in ports)
                    {
                        if (port.PNPDeviceId.Contains("VID_10C4&PID_EA60"))//ASDA-E3-L DownLoder
                        {
                            portList.Add(port);
                        }
                    }
                }
            }

            // If filtering kept nothing, or no model exists, all found ports are listed
            // unfiltered; an E3_L image with no matching adapter therefore shows every port.
            if (portList.Count == 0)
            {
                foreach (Port port in ports)
                {
                     portList.Add(port);
                }
            }

            // Falls back to the first listed port, so the result is null only when the list is
            // empty.
            if (_selectedPort == null && portList.Count > 0)
            {
                _selectedPort = portList.First();
            }

            return _selectedPort;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void RefreshPortList()
        {
            // Skipped entirely while open_flag is false.
            if (!this.open_flag) { return; }
            try
            {
                this.SelectedPort = this.UpdatePortList(ref this.portList);
            }
            catch (Exception ex)
            {
                // A failure such as the WMI timeout is reported instead of thrown, and the bound
                // list is left empty by the earlier Clear.
                this.ShowErrorMessageBox(ex);
            }
        }

        /// <summary>
        /// Chooses the upgrader from the image file extension, matched after upper-casing it: "a3"
        /// becomes "A3" and yields UpgraderA3. Unrecognised extensions get UpgraderB3, and E3 and
        /// BANDING also set IsE3Model. The new model replaces dfu without wiring its events;
        /// LoadImgFile does that.
        /// </summary>
        public DfuModel CreateDfuModel(string _fileExt)
        {
            string fileExt = _fileExt.ToUpper();
            if (fileExt == "B3")
            {
                this.dfu = new UpgraderB3();
                return this.dfu;
            }
            else if (fileExt == "A3")
            {
                this.dfu = new UpgraderA3();
                return this.dfu;
            }
            else if (fileExt == "V3")
            {
                this.dfu = new UpgraderV3();
                return this.dfu;
            }
            else if (fileExt == "H3")
            {
                this.dfu = new UpgraderH3();
                return this.dfu;
            }
            else if (fileExt == "E3")
            {
                this.IsE3Model = true;
                this.dfu = new UpgraderE3();
                return this.dfu;
            }
            else if (fileExt == "D3")
            {
                this.dfu = new UpgraderD3();
                return this.dfu;
            }
            else if (fileExt == "BANDING")
            {
                this.IsE3Model = true;
                this.dfu = new UpgraderBandingMachine();
                return this.dfu;
            }
            else
            {
                this.dfu = new UpgraderB3();
                return this.dfu;
            }
        }

        public void LoadImgFile(string filePath)
        {
            if (this.dfu != null)
            {
                // The checksum returned by the model is formatted as eight hex digits, so 0x1A2B
                // becomes "00001A2B".
                this.ImgCheckSum = this.dfu.LoadImgFile(filePath).ToString("X8");
                // Hooks the model created by CreateDfuModel into the progress mirroring and the
                // reconnect handler.
                this.dfu.PropertyChanged += this.Dfu_PropertyChanged;
                this.dfu.Comm.SetConnectorInvoked += this.Comm_SetConnectorInvoked;

                this.PropertyChanged += this.MainController_PropertyChanged;

                // The list is rebuilt after loading because UpdatePortList filters on
                // IsImgModelMatch("E3_L").
                this.RefreshPortList();

                if (this.SelectedPort == null && this.PortList.Count > 0)
                {
                    this.SelectedPort = this.PortList[0];
                }
            }
        }

        /// <summary>
        /// Runs one upgrade on the selected port. The port is validated and a connector installed
        /// first; a false result from IdentifySelectedPort means the user chose to stop, and the
        /// method ends quietly. The listed exception types are reported through
        /// ShowErrorMessageBox, any others propagate, and the connection is closed in every case.
        /// </summary>
        public void StartUpgrade()
        {
            try
            {
                if (this.dispatcher != null)
                {
                    // DetailText is emptied synchronously so the ">> Exit" check in
                    // ShowErrorMessageBox only sees output of this run.
                    this.dispatcher.Invoke(new Action(() =>
                    {
                        this.DetailText = "";
                    }));
                }
                else
                {
                    this.DetailText = "";
                }

                Boolean isTiBootUsb = false;
                if (this.IdentifySelectedPort(ref isTiBootUsb))
                {
                    this.dfu.Comm.Open();
                    // isTiBootUsb tells the model which path IdentifySelectedPort chose for this
                    // port.
                    this.dfu.StartUpgrade(isTiBootUsb);
                    if (this.dispatcher != null)
                    {
                        // The success box is queued without waiting; in command-line mode no
                        // success output is written here.
                        this.dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show("Update OK", "Tip", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            this.ProgressValue = 0;
                            this.ProgressItemName = "";
                        }));
                    }
                }
            }
            catch (DfuException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (TimeoutException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (IOException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (InvalidOperationException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            finally
            {
                try
                {
                    // Errors from Close are swallowed; an exception thrown here would otherwise
                    // replace one still propagating from the try block.
                    this.dfu.Comm.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs a verify pass with the same validation, reporting and closing steps as
        /// StartUpgrade, and shows Pass or Fail from the model's boolean result.
        /// </summary>
        public void StartVerify()
        {
            try
            {
                if (this.dispatcher != null)
                {
                    this.dispatcher.Invoke(new Action(() =>
                    {
                        this.DetailText = "";
                    }));
                }
                else
                {
                    this.DetailText = "";
                }

                Boolean isTiBootUsb = false;
                if (this.IdentifySelectedPort(ref isTiBootUsb))
                {
                    // Verify is refused only when isTiBootUsb stayed false and the image is not
                    // E3_L. Traced through IdentifySelectedPort, that is the ASDA-USB serial port
                    // (VID_05DD&PID_0603) with a non-E3_L image, since other COM ports and USB
                    // devices set isTiBootUsb. In command-line mode the refusal produces no
                    // output.
                    if (!isTiBootUsb && !this.dfu.IsImgModelMatch("E3_L"))
                    {
                        if (this.dispatcher != null)
                        {
                            this.dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("\"Verify\" function can't supported on this COM port.", "Tip", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                this.ProgressValue = 0;
                                this.ProgressItemName = "";
                            }));
                        }
                        return;
                    }

                    this.dfu.Comm.Open();
                    // isPass is captured before the queued box runs, so the result shown belongs
                    // to this call.
                    bool isPass = this.dfu.StartVerify();
                    if (this.dispatcher != null)
                    {
                        this.dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (isPass)
                            {
                                MessageBox.Show("Pass", "Tip", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            else
                            {
                                MessageBox.Show("Fail", "Tip", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            this.ProgressValue = 0;
                            this.ProgressItemName = "";
                        }));
                    }
                }
            }
            catch (DfuException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (TimeoutException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (IOException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            catch (InvalidOperationException ex)
            {
                this.ShowErrorMessageBox(ex);
            }
            finally
            {
                try
                {
                    this.dfu.Comm.Close();
                }
                catch { }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:RegexDefaultTimeoutRequired", MessageId = "System.Text.RegularExpressions.Regex.#ctor(System.String,System.Text.RegularExpressions.RegexOptions)")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", MessageId = "Delta.Solradex.Dfu.DfuException.#ctor(System.String)")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tmpPort")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private Boolean IdentifySelectedPort(ref Boolean isTiBootUsb)
        {
            Boolean isAbort = false;
            isTiBootUsb = false;

            if (this.SelectedPort == null)
            {
                throw new DfuException(string.Format("COM port cannot be null."));
            }

            BindingList<Port> tmpPortList = new BindingList<Port>();
            Port tmpPort = this.UpdatePortList(ref tmpPortList);

            Boolean isPortExist = false;
            foreach (Port port in tmpPortList)
            {
                if (this.SelectedPort.PNPDeviceId == port.PNPDeviceId)
                {
                    isPortExist = true;
                    break;
                }
            }

            if (!isPortExist)
            {
                if (this.dispatcher != null)
                {
                    this.dispatcher.Invoke(new Action(() =>
                    {
                        this.IsUnknownPort = true;
                    }));
                }

                // Source carries the enumeration result, the returned port id and every listed id,
                // which ShowErrorMessageBox adds to the Fail output in command-line mode.
                throw new DfuException(string.Format("{0} does not exist.", this.SelectedPort.Caption))
                {
                    Source = string.Format("tmpPort = {0}{1}tmpPortList = {2}", (tmpPort==null ? "null" : tmpPort.PNPDeviceId), Environment.NewLine,
                                                                                (tmpPortList.Count == 0 ? "null": string.Concat(from port in tmpPortList select (port == null ? "null" : port.PNPDeviceId+"\r\n"))))
                };
            }

            // Entries from WIN32_SerialPort carry COM names as their Id; anything else is handled
            // as a USB device.
            if (this.selectedPort.Id.Contains("COM"))
            {
                if (this.dfu.Comm.Connector != null)
                {
                    this.dfu.Comm.Close();
                }

                // A serial port other than the ASDA-USB one, with a non-E3_L image, takes the
                // isTiBootUsb path; the window asks first with No as the default, while
                // command-line mode continues without asking.
                if (!Regex.Match(this.selectedPort.PNPDeviceId, @"VID_05DD&PID_0603").Success
                    && !this.dfu.IsImgModelMatch("E3_L"))
                {
                    isTiBootUsb = true;

                    if (this.dispatcher != null)
                    {
                        this.dispatcher.Invoke(new Action(() =>
                        {
                            if (MessageBox.Show(string.Format("Unknown comport.\r\n{0}\r\nDo you keep running ?", this.selectedPort.Caption),
                                "Tip", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
                            {
                                isAbort = true;
                            }
                        }));
                    }

                    if (isAbort)
                    {
                        return false;
                    }
                }

                this.dfu.Comm.Connector = new SerialConnector(38400, this.selectedPort.Id);
            }
            else
            {
                // Reads the four characters after VID_ and PID_ as hex: an id containing
                // VID_1CBE&PID_00FF gives vid 0x1CBE (7358) and pid 0x00FF (255).
                ushort vid = ushort.Parse(Regex.Match(this.selectedPort.Id, @"(?<=VID_)\w{4}").Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                ushort pid = ushort.Parse(Regex.Match(this.selectedPort.Id, @"(?<=PID_)\w{4}").Value, System.Globalization.NumberStyles.AllowHexSpecifier);

                if (this.dfu.Comm.Connector != null)
                {
                    this.dfu.Comm.Close();
                }
                this.dfu.Comm.Connector = new UsbConnector(vid, pid, this.GUID_DEVINTERFACE_A3_BOOT_BULK, "A3_BULK", "");
                
                isTiBootUsb = true;

                #region TMS320F2838x USB Boot Loader
                // Sets the model's DriveDSPType from the bus-reported description of any PnP
                // entity with the matching Name: 1 for the boot-loader text, 0 otherwise. With no
                // such device the value is left unchanged, and with several the last one checked
                // wins.
                using (var usbDevicesQuery = new ManagementObjectSearcher(null, @"SELECT * FROM Win32_PnPEntity"))
                using (ManagementObjectCollection usbDevices = usbDevicesQuery.Get())
                foreach (ManagementObject device in usbDevices.OfType<ManagementObject>())
                {
                    string name = device["Name"] as string;
                    if (name != null && name.ToString() == @"Stellaris Device Firmware Upgrade")
                    {
                        string[] properties = { @"DEVPKEY_Device_BusReportedDeviceDesc" };
                        var invokeParameters = new object[] { properties, null };
                        // GetDeviceProperties writes its output into invokeParameters[1], which is
                        // read back below.
                        device.InvokeMethod("GetDeviceProperties", invokeParameters);

                        // Cast the second invoke parameter to ManagementBaseObject[].
                        var propertyList = (ManagementBaseObject[])invokeParameters[1];

                        if (propertyList.Length != 0)
                        {
                            var dpropData = propertyList[0];

                            PropertyData dprop = dpropData.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data");
                            if (dprop != null)
                            {
                                Console.WriteLine(dprop.Value);
                                if (dprop.Value.ToString() == @"TMS320F2838x USB Boot Loader")
                                {
                                    this.dfu.DriveDSPType = 1;
                                }
                                else
                                {
                                    this.dfu.DriveDSPType = 0;
                                }
                            }
                        }
                    }
                }
                #endregion
            }

            // A nonzero configuration manager error code is shown with text from the resource
            // named ConfigManagerErrorCode_ plus the code, for example ConfigManagerErrorCode_28.
            // The box offers only OK, so in window mode acknowledging it aborts; in command-line
            // mode the code is ignored and the run continues with the connector already installed.
            if (this.selectedPort.ConfigManagerErrorCode != 0)
            {
                if (this.dispatcher != null) // UI
                {
                    ResourceManager rm = new ResourceManager("SOLRADEX_Firmware_Update_Tool.Properties.Resources", Assembly.GetExecutingAssembly());
                    string resVal = rm.GetString("ConfigManagerErrorCode_" + this.selectedPort.ConfigManagerErrorCode.ToString());
                    
                    this.dispatcher.Invoke(new Action(() =>
                    {
                        if (MessageBox.Show(string.Format("ConfigManagerErrorCode : {0}\r\n{1}",
                                                            this.selectedPort.ConfigManagerErrorCode,
                                                            resVal),
                                                            "Tip", MessageBoxButtons.OK, MessageBoxIcon.Hand) == DialogResult.OK)
                        {
                            isAbort = true;
                        }
                    }));
                }
                if (isAbort)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports a failure either to the output file or to a message box. A log containing
        /// "&gt;&gt; Exit" marks an exit reported through the progress log: command-line mode then
        /// writes Pass, and window mode shows nothing.
        /// </summary>
        private void ShowErrorMessageBox(Exception ex)
        {
            // use for cmd
            if (this.dispatcher == null)
            {
                if (Regex.Match(this.DetailText, @">> Exit").Success)
                {
                    // The output file starts with Pass or Fail on its own line, followed by the
                    // log; a Fail also carries the exception text and its Source.
                    File.WriteAllText(Program.OutputFilePath, "Pass" + Environment.NewLine + this.DetailText);
                }
                else
                {
                    File.WriteAllText(Program.OutputFilePath, "Fail" + Environment.NewLine + ex.ToString() + Environment.NewLine + ex.Source + Environment.NewLine + this.DetailText);
                }
                return;
            }

            if (!Regex.Match(this.DetailText, @">> Exit").Success) // ignore when ProgressReport Exit.
            {
                this.dispatcher.BeginInvoke(new Action(() =>
                {
                    // Holding Shift alone when the box is dismissed opens a second box with the
                    // full exception text; Shift combined with other modifiers does not match.
                    if (MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand) == DialogResult.OK)
                    {
                        const Keys isHoldShift = Keys.Shift;
                        if (Control.ModifierKeys == isHoldShift)
                        {
                            MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Only the ASDA-USB pair and the VID_1CBE&amp;PID_00FF pair count as known; E3-L adapters
        /// and a null port are unknown.
        /// </summary>
        public void UpdateIsKnownPort(Port port)
        {
            if (port != null)
            {
                if (port.PNPDeviceId.Contains("VID_05DD&PID_0603") || port.PNPDeviceId.Contains("VID_1CBE&PID_00FF"))
                {
                    this.IsUnknownPort = false;
                }
                else
                {
                    this.IsUnknownPort = true;
                }
            }
            else
            {
                this.IsUnknownPort = true;
            }
        }

        /// <summary>
        /// reset the COMPONENT in Device Manager
        /// </summary>
        public void ResetAsdaUsbDevice()
        {
            // Hands the device class and the ASDA-USB id pair to DeviceHelper.
            DeviceHelper.ResetDevice("Ports", @"VID_05DD&PID_0603");
        }

        /// <summary>
        /// Copies the model's progress name, value and log onto this controller. With a dispatcher
        /// the copy is queued with BeginInvoke, so the model's thread does not wait, and the queued
        /// action reads the model's value when it runs, which may already be newer than the change
        /// that queued it.
        /// </summary>
        private void Dfu_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DfuModel dfu = (DfuModel)sender;

            if (e.PropertyName == PropertyHelper.GetPropertyName<string>(() => dfu.ProgressItemName))
            {
                if (this.dispatcher != null) // UI
                {
                    this.dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ProgressItemName = dfu.ProgressItemName;
                    }));
                }
                else
                {
                    this.ProgressItemName = dfu.ProgressItemName;
                }
            }
            else if (e.PropertyName == PropertyHelper.GetPropertyName<int>(() => dfu.ProgressValue))
            {
                if (this.dispatcher != null) // UI
                {
                    this.dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ProgressValue = dfu.ProgressValue;
                    }));
                }
                else
                {
                    this.ProgressValue = dfu.ProgressValue;
                }
            }
            else if (e.PropertyName == PropertyHelper.GetPropertyName<string>(() => dfu.DetailText))
            {
                if (this.dispatcher != null) // UI
                {
                    this.dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.DetailText = dfu.DetailText;
                    }));
                }
                else
                {
                    this.DetailText = dfu.DetailText;
                }
            }
        }

        /// <summary>
        /// Answers the communication layer's request for a new connector. For a comport request it
        /// closes the current link, waits for a serial port with the ASDA-USB pair to appear, then
        /// opens it at 38400 baud on the sender's Comm, retrying and prompting as needed.
        /// Exceptions thrown here, including a cancelled prompt, propagate out of the handler to
        /// the code that raised the event. USB bulk and other types are not handled.
        /// </summary>
        private void Comm_SetConnectorInvoked(object sender, DfuConnectorEventArgs e)
        {
            DfuComm comm = sender as DfuComm;
            BindingList<Port> tmpPortList = new BindingList<Port>();
            Port tmpPort = null;

            // If the ASDA-USB port is already selected it is reused directly, which skips the
            // search loop and reopens the same Id.
            if (this.SelectedPort != null && this.SelectedPort.PNPDeviceId.Contains(@"VID_05DD&PID_0603"))
            {
                tmpPort = this.SelectedPort;
            }

            switch (e.Type)
            {
                case DfuConnectorType.Comport:
                    int count = 0;
                    Stopwatch sw = null;
                    // An optional Stopwatch passed in the event times the close, and both readings
                    // are appended to the model's log.
                    if (e.Object != null)
                    {
                        if (e.Object is Stopwatch)
                        {
                            sw = e.Object as Stopwatch;
                        }
                    }
                    if (sw != null) { this.dfu.DetailText += string.Format("## cmd > ( {0}ms ) > comm.Close ", sw.ElapsedMilliseconds); }
                    this.dfu.Comm.Close();
                    if (sw != null) { sw.Stop(); this.dfu.DetailText += string.Format("> ( {0}ms )\r\n", sw.ElapsedMilliseconds); }

                    Thread.Sleep(200);

                    while (true)
                    {
                        // Up to six searches per round, each after a 500 ms pause, so a round
                        // lasts at least 3 seconds.
                        while ((tmpPort == null || !Regex.Match(tmpPort.PNPDeviceId, @"VID_05DD&PID_0603").Success) && count < 6)
                        {
                            Thread.Sleep(500);
                            // With the flag set only serial ports are returned, and the returned
                            // port is the first preferred one or else the first listed.
                            this.UpdatePortList_flag = true;
                            try
                            {
                                tmpPort = this.UpdatePortList(ref tmpPortList);
                            }
                            finally
                            {
                                // Cleared after each search, so a cancelled or failed reconnect
                                // leaves later port lists whole.
                                this.UpdatePortList_flag = false;
                            }
                            count++;
                        }

                        if (tmpPort != null && Regex.Match(tmpPort.PNPDeviceId, @"VID_05DD&PID_0603").Success)
                        {
                            this.UpdatePortList_flag = false; //重置
                            break;
                        }
                        else 
                        {
                            if (this.dispatcher != null)
                            {
                                // Retry starts a new round; Cancel throws from inside the invoked
                                // delegate, and Control.Invoke rethrows it on this thread.
                                this.dispatcher.Invoke(new Action(() =>
                                {
                                    if (MessageBox.Show("The device \"ASDA-USB (VID_05DD&PID_0603)\" can not found.", 
                                                        "Tip", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Cancel)
                                    { 
                                        throw new DfuException("COM port enumeration fail.");
                                    }
                                }));

                                count = 0; //if reconfirm, enumerate the ports again
                                tmpPort = null;
                            }
                            else
                            {
                                // Without a window there is no retry; one failed round ends the
                                // request.
                                throw new DfuException("COM port enumeration fail.");
                            }
                        }
                    }

                    // Open attempts start from a fresh count.
                    count = 0;
                    while (true)
                    {
                        try
                        {
                            // A new SerialConnector is built on every attempt.
                            comm.Connector = new SerialConnector(38400, tmpPort.Id);
                            comm.Open();
                        }
                        catch (Exception ex)
                        {
                            // count++ compares before incrementing, so the first seven failures
                            // just wait 500 ms and retry, and the eighth (count 7) prompts or
                            // throws; after Retry the count restarts at 0.
                            if (count++ > 6)
                            {
                                if (this.dispatcher != null)
                                {
                                    this.dispatcher.Invoke(new Action(() =>
                                    {
                                        if (MessageBox.Show("The device \"ASDA-USB (VID_05DD&PID_0603)\" can not open.", 
                                                            "Tip", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Cancel)
                                        {
                                            throw new DfuException(ex.Message.ToString());
                                        }
                                    }));
                                    
                                    count = 0;  //if reconfirm and will re-open port
                                }
                                else
                                {
                                    throw new DfuException(ex.Message.ToString());
                                }
                            }

                            Thread.Sleep(500);
                            continue;
                        }
                        break;
                    }
                    break;
                // USB bulk requests and unknown types throw NotSupportedException.
                case DfuConnectorType.UsbBulk:
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Keeps IsUnknownPort in step with every SelectedPort change.
        /// </summary>
        private void MainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyHelper.GetPropertyName<Port>(() => this.SelectedPort)) 
            {
                this.UpdateIsKnownPort(this.SelectedPort);
            }
        }
    }
}
