using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TaInstallerUtils
    {
        /// <summary>
        /// The Deployers value that the installer writes under HKLM; null when absent.
        /// </summary>
        public static string Deployers
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(TouchpointAnalyticsClientConstants.RegistryKeyPath))
                {
                    return key?.GetValue("Deployers")?.ToString();
                }
            }
        }
    }
}
