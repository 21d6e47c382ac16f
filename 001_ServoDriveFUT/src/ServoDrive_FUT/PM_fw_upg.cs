namespace ServoDrive_FUT
{
    class PM_fw_upg
    {
        /// <summary>
        /// event handler report to dialog
        /// </summary>
        public event ReportProgress ReportProgress;

        /// <summary>
        /// Power module MCU through the file exchange; 255 is the sub node of a module that is
        /// not a drive.
        /// </summary>
        public upg_sts PM_FwUpgradeWorker()
        {
            return FWUpg.Process(ReportProgress, fw_upg_type_sw.Power_MCU, 255);
        }
    }
}
