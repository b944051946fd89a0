using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Nova {
    /// <summary>
    /// Outcome of a trial run: the check result, a numeric error code and any fatal error text.
    /// </summary>
    internal class TrialResult {
        public DiscordCheck Check;
        public int ErrorCode;
        public string FatalError;
    }
}
