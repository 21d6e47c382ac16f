using System.Management;

namespace SOLRADEX_Firmware_Update_Tool
{
  public static class DeviceHelper
  {
    /// <summary>
    /// Disables and enables again each device of the class whose id holds the fragment, as
    /// Device Manager does. Returns how many were reset.
    /// </summary>
    public static int ResetDevice(string className, string idFragment)
    {
      int count = 0;
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
        string.Format("SELECT * FROM Win32_PnPEntity WHERE PNPClass = '{0}' AND PNPDeviceId like '%{1}%'", className, idFragment)))
      {
        foreach (ManagementObject device in searcher.Get())
        {
          device.InvokeMethod("Disable", null);
          device.InvokeMethod("Enable", null);
          count++;
        }
      }
      return count;
    }
  }
}
