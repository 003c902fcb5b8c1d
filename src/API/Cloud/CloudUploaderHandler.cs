/*
 * Sends requests to the cloud base URL named by the configuration's cloud.url. Authenticate
 * fetches and parses the agent's control level, and Process uploads files one at a time when the
 * state ini allows transmission. The URL is read again on every access, so a configuration
 * reloaded by RefreshFile or CopyConfigFromInstallPath takes effect on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Talks to the cloud at the configuration's cloud.url.
    /// </summary>
    public class CloudUploaderHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (CloudUploaderHandler));

        private static string CloudUrl
        {
            get { return TaConfigurationFile.Instance.ReadString("cloud.url"); }
        }

        /// <summary>
        /// Asks the cloud for this agent's control level. Throws on failure.
        /// </summary>
        public ControlInterventionLevel Authenticate()
        {
            using (var client = new WebClient())
            {
                var answer = JObject.Parse(client.DownloadString(CloudUrl + "/authenticate"));
                // The controlLevel text must be a member name of ControlInterventionLevel, matched
                // case-sensitively, or Enum.Parse throws; a missing field also throws.
                var level = (ControlInterventionLevel)Enum.Parse(typeof (ControlInterventionLevel), (string)answer["controlLevel"]);
                LOG.Info("Control level: " + level);
                return level;
            }
        }

        /// <summary>
        /// Uploads the files, unless transmission is disabled.
        /// </summary>
        public void Process(List<FileInfo> files)
        {
            if (!BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled)
            {
                LOG.Warn("Transmission is disabled, nothing is uploaded.");
                return;
            }

            using (var client = new WebClient())
            {
                foreach (var file in files)
                {
                    // Each file's bytes go as the body of an HTTP POST, with the name escaped into
                    // the query. An exception ends the loop, and files sent before it stay
                    // uploaded.
                    client.UploadData(CloudUrl + "/upload?name=" + Uri.EscapeDataString(file.Name), File.ReadAllBytes(file.FullName));
                    LOG.Info("Uploaded " + file.Name);
                }
            }
        }
    }
}
