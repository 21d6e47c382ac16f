/*
 * Gives the form its Form base and the progress callback that package-mode upgrades report
 * through.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace ServoDrive_FUT
{
    partial class FutForm : Form
    {
        /// <summary>
        /// Both constructors set this; PKG_FWUpgrade invokes it with begin_of_upgrade before each
        /// module or drive starts.
        /// </summary>
        private ReportProgress PkgModeFwUpgProgress;   
        
    }
}
