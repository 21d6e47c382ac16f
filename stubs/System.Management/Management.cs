// Stand-in for Windows WMI (System.Management), which Mono does not implement: answers the
// Win32_SerialPort and Win32_PnPEntity queries the SOLRADEX tool makes from the serial ports and
// USB devices this machine shows under /sys, named as Windows names them (COMn,
// USB\VID_xxxx&PID_xxxx\...). A USB device's Disable and Enable write 0 and 1 to its sysfs
// `authorized` file, as a reset on Linux does; no bus reported description is known.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> Items = new List<PropertyData>();

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            foreach (var v in values) { properties.Items.Add(new PropertyData(v.Key, v.Value)); }
        }

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        public object this[string propertyName]
        {
            get
            {
                PropertyData p = properties.Items.FirstOrDefault(d => string.Equals(d.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (p == null) { throw new ManagementException("Not found " + propertyName); }
                return p.Value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values)
        {
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName == "GetDeviceProperties" && args != null && args.Length > 1)
            {
                args[1] = new ManagementBaseObject[0];
            }
            string usbFolder = (string)this["UsbFolder"];
            if (usbFolder != null && (methodName == "Disable" || methodName == "Enable"))
            {
                File.WriteAllText(Path.Combine(usbFolder, "authorized"), methodName == "Enable" ? "1" : "0");
            }
            return 0u;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Runs "SELECT ... FROM class [WHERE name = 'v' AND name like '%v%' ...]".
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"from\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase);
            if (!m.Success) { throw new ManagementException("Invalid query " + query); }
            IEnumerable<Dictionary<string, object>> rows = string.Equals(m.Groups[1].Value, "Win32_SerialPort", StringComparison.OrdinalIgnoreCase)
                ? SerialPorts() : SerialPorts().Concat(UsbDevices());
            foreach (Match c in Regex.Matches(m.Groups[2].Value, @"(\w+)\s+(=|like)\s+'([^']*)'", RegexOptions.IgnoreCase))
            {
                string name = c.Groups[1].Value, value = c.Groups[3].Value;
                bool like = string.Equals(c.Groups[2].Value, "like", StringComparison.OrdinalIgnoreCase);
                rows = rows.Where(r => r.ContainsKey(name) && (like
                    ? ((string)r[name]).IndexOf(value.Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0
                    : string.Equals((string)r[name], value, StringComparison.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
        }

        private static Dictionary<string, object> Device(string id, string caption, string pnpId, string pnpClass, string usbFolder)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "DeviceId", id }, { "Caption", caption }, { "Name", caption }, { "PNPDeviceId", pnpId },
                { "PNPClass", pnpClass }, { "ConfigManagerErrorCode", 0u }, { "UsbFolder", usbFolder },
            };
        }

        /// <summary>
        /// The folder of the USB device at a sysfs path: it or a parent.
        /// </summary>
        private static string UsbFolder(string sysPath)
        {
            for (string dir = sysPath; !string.IsNullOrEmpty(dir) && dir != "/sys"; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "idVendor")))
                {
                    return dir;
                }
            }
            return null;
        }

        /// <summary>
        /// The USB vendor and product of the device in a USB folder.
        /// </summary>
        private static string UsbId(string dir)
        {
            return dir == null ? null : string.Format("USB\\VID_{0}&PID_{1}\\{2}", File.ReadAllText(Path.Combine(dir, "idVendor")).Trim().ToUpper(),
                File.ReadAllText(Path.Combine(dir, "idProduct")).Trim().ToUpper(), Path.GetFileName(dir));
        }

        private static string RealPath(string path)
        {
            var readlink = Diagnostics.Process.Start(new Diagnostics.ProcessStartInfo("readlink", "-f " + path) { UseShellExecute = false, RedirectStandardOutput = true });
            string real = readlink.StandardOutput.ReadToEnd().Trim();
            readlink.WaitForExit();
            return real;
        }

        private static IEnumerable<Dictionary<string, object>> SerialPorts()
        {
            if (!Directory.Exists("/sys/class/tty")) { yield break; }
            int n = 0;
            foreach (string tty in Directory.GetDirectories("/sys/class/tty").OrderBy(t => t))
            {
                if (!Directory.Exists(Path.Combine(tty, "device"))) { continue; }
                string name = "COM" + (++n);
                string usbFolder = UsbFolder(RealPath(Path.Combine(tty, "device")));
                string pnpId = UsbId(usbFolder) ?? "ACPI\\PNP0501\\" + Path.GetFileName(tty).ToUpper();
                yield return Device(name, string.Format("Communications Port ({0})", name), pnpId, "Ports", usbFolder);
            }
        }

        private static IEnumerable<Dictionary<string, object>> UsbDevices()
        {
            if (!Directory.Exists("/sys/bus/usb/devices")) { yield break; }
            foreach (string dev in Directory.GetDirectories("/sys/bus/usb/devices").Where(d => File.Exists(Path.Combine(d, "idVendor"))))
            {
                string product = Path.Combine(dev, "product");
                string id = UsbId(dev);
                yield return Device(id, File.Exists(product) ? File.ReadAllText(product).Trim() : id, id, "USB", dev);
            }
        }

        public void Dispose()
        {
        }
    }
}
