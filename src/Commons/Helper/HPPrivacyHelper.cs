using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    public static class HPPrivacyHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (HPPrivacyHelper));

        /// <summary>
        /// The companion app whose HKLM uninstall key the configuration's privacy.appUninstallKey
        /// names holds the user's privacy consent: when that key is gone, uploads are restricted,
        /// while collection goes on. Never throws.
        /// </summary>
        public static void HandleAppRemoval()
        {
            try
            {
                var uninstallKey = TaConfigurationFile.Instance.ReadString("privacy.appUninstallKey");

                if (string.IsNullOrEmpty(uninstallKey))
                {
                    return;
                }

                using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    if (key == null)
                    {
                        LOG.Warn("The privacy companion app was removed, uploads are restricted.");
                        BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to check the privacy companion app: " + ex.Message);
            }
        }
    }
}
