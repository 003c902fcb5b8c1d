using System;
using System.IO;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The configuration that the cloud hands out, kept in the data folder and read by dotted keys
    /// such as "general.maxHistoryFileSizeMB".
    /// </summary>
    public class TaConfigurationFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (TaConfigurationFile));

        private static readonly string BundledFile = Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "config.json");

        public static TaConfigurationFile Instance { get; } = new TaConfigurationFile();

        public FileInfo BackingFile { get; } =
            new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, "config.json"));

        private JObject _configuration = new JObject();

        /// <summary>
        /// Loads the local file, or downloads it when it is missing; on failure the configuration
        /// stays empty for this run.
        /// </summary>
        private TaConfigurationFile()
        {
            try
            {
                if (File.Exists(BackingFile.FullName))
                {
                    Load();
                }
                else
                {
                    RefreshFile();
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Configuration file unavailable, running without one. Cause: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads the configuration from the cloud whose URL the bundled file names, so that a
        /// changed local copy cannot redirect it. Throws on failure.
        /// </summary>
        public void RefreshFile()
        {
            var cloudUrl = (string)JObject.Parse(File.ReadAllText(BundledFile)).SelectToken("cloud.url");

            using (var client = new WebClient())
            {
                var content = client.DownloadString(cloudUrl + "/config");
                Directory.CreateDirectory(BackingFile.DirectoryName);
                File.WriteAllText(BackingFile.FullName, content);
            }

            HashStore.Instance.Update(BackingFile.FullName);
            Load();
            LOG.Info("Configuration file downloaded.");
        }

        /// <summary>
        /// Replaces the local file with the bundled one. Returns false when that fails.
        /// </summary>
        public bool CopyConfigFromInstallPath()
        {
            try
            {
                Directory.CreateDirectory(BackingFile.DirectoryName);
                File.Copy(BundledFile, BackingFile.FullName, true);
                HashStore.Instance.Update(BackingFile.FullName);
                Load();
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to copy the bundled configuration file", ex);
                return false;
            }
        }

        public string ReadString(string key)
        {
            return (string)_configuration.SelectToken(key);
        }

        public bool? ReadBool(string key)
        {
            return (bool?)_configuration.SelectToken(key);
        }

        public float? ReadFloat(string key)
        {
            return (float?)_configuration.SelectToken(key);
        }

        private void Load()
        {
            _configuration = JObject.Parse(File.ReadAllText(BackingFile.FullName));
        }
    }
}
