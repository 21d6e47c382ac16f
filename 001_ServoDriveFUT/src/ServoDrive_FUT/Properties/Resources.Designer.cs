namespace ServoDrive_FUT.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("ServoDrive_FUT.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The boot script run.sh that CM_UpgradeBootSh uploads.
        /// </summary>
        internal static byte[] run
        {
            get { return (byte[])ResourceManager.GetObject("run"); }
        }
    }
}
