namespace SOLRADEX_Firmware_Update_Tool
{
    /// <summary>
    /// One enumerated port or boot device as reported by WMI. ConfigManagerErrorCode is 0 when
    /// Device Manager reports no problem.
    /// </summary>
    public class Port
    {
        /// <summary>Gets or sets the id.</summary>
        public string Id { get; set; }

        /// <summary>Gets or sets the caption.</summary>
        public string Caption { get; set; }

        /// <summary>Gets or sets the PNP device id.</summary>
        public string PNPDeviceId { get; set; }

        /// <summary>Gets or sets the configuration manager error code.</summary>
        public int ConfigManagerErrorCode { get; set; }

        public Port()
        {
        }

        public Port(string id, string caption, string pnpDeviceId, int configManagerErrorCode)
        {
            this.Id = id;
            this.Caption = caption;
            this.PNPDeviceId = pnpDeviceId;
            this.ConfigManagerErrorCode = configManagerErrorCode;
        }
    }
}
