using Modbus;
using Modbus.Device;
using System.Runtime.Serialization.Json;
using System.Net.Sockets;
using Constant;

namespace ServoDrive_FUT
{
    class DM_fw_upg
    {
        /// <summary>
        /// event handler report to dialog
        /// </summary>
        public event ReportProgress ReportProgress;

        /// <summary>
        /// FW Download interface
        /// </summary>
        public upg_sts DM_FwUpgradeWorker(fw_upg_type_sw type, int dm_id)
        {
            // dm_id passes through unchanged, and progress goes to this instance's ReportProgress
            // handlers.
            return FWUpg.Process(ReportProgress, type, dm_id);
        }
    }
}
