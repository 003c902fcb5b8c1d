/*
 * Runs the collection providers and returns the files they produce. Before each run it deletes one
 * stored provider state file if the recorded deployer value has changed. The constructor wires a
 * ProviderRunner to a CoreProviderLoader and registers this object as the runner's unit
 * transformer. It also applies optional limits from the test properties and the configuration
 * file. GetFilesForProviders calls ResetState before the runner, so the state file is removed
 * before any provider starts. Transform has an empty body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Json
{
    /// <summary>
    /// This class will build our outlying JSON file.
    /// </summary>
    internal class JsonBuilder : IUnitTransformer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (JsonBuilder));

        /// <summary>
        /// Created once per builder, so every call to GetFilesForProviders reuses the limits set in
        /// the constructor.
        /// </summary>
        private readonly ProviderRunner _providerRunner;

        public JsonBuilder()
        {
            _providerRunner = new ProviderRunner(new CoreProviderLoader());
            // Registers this object as the runner's transformer, whose Transform method does
            // nothing.
            _providerRunner.UnitTransformer = this;

            // Only set this for testing/debugging purposes...
            if (TestingProperties.Instance.TestMode)
            {
                // The thread cap is overridden only in test mode and only when a value is set;
                // otherwise the runner keeps its own setting.
                if (TestingProperties.Instance.MaxConcurrentThreads != null)
                {
                    _providerRunner.MaxConcurrentProviders = TestingProperties.Instance.MaxConcurrentThreads.Value;
                }
            }

            int maxHistoryFileSizeBytes = 0;

            // Megabytes are converted to bytes and floored. For example, 1.5 gives 1.5 * 1024 *
            // 1024 = 1572864 bytes. A missing key leaves the value at 0.
            var maxHistoryFileSizeMB = TaConfigurationFile.Instance.ReadFloat("general.maxHistoryFileSizeMB");

            if (maxHistoryFileSizeMB != null)
            {
                maxHistoryFileSizeBytes = (int)Math.Floor(maxHistoryFileSizeMB.Value * 1024 * 1024);
            }

            // A missing setting, a zero or negative value, or one that floors to 0 bytes leaves
            // the runner's own history limit untouched.
            if (maxHistoryFileSizeBytes > 0)
            {
                _providerRunner.MaxHistoryFileSize = maxHistoryFileSizeBytes;
            }
        }

        /// <summary>
        /// Invokes each provider to retrieve telemetry.
        /// </summary>
        internal List<FileInfo> GetFilesForProviders()
        {
            // The reset runs before the providers, so they never load a state file that is about
            // to be removed.
            ResetState();

            return _providerRunner.Run();
        }

        private void ResetState()
        {
            try
            {
                var deployersBefore = TouchpointAnalyticsClientProperties.Deployers;
                var deployersNow = TaInstallerUtils.Deployers;

                LOG.Debug("Deployers: Old -> " + deployersBefore + " | New -> " + deployersNow);

                // Any difference between the stored deployer value and the one reported by the
                // installer utilities triggers the reset.
                if (deployersBefore != deployersNow)
                {
                    LOG.Info("Resetting state...");
                    // Only the system provider's state file is deleted; any other files in the
                    // provider state folder remain.
                    var systemProviderStateFile = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder,
                        "IXVEVO.TouchpointAnalyticsClient.Providers.System.SystemProvider.dat");

                    if (File.Exists(systemProviderStateFile))
                    {
                        LOG.Info("Resetting system state...");
                        File.Delete(systemProviderStateFile);
                        LOG.Info("Reset!");
                    }

                    // Storing the new value makes the next run see equal values and skip the
                    // reset. If the delete above throws, this line is not reached and the reset is
                    // tried again next run.
                    BaseTouchpointAnalyticsClientPropertiesIni.Deployers = deployersNow;
                }
                else
                {
                    LOG.Info("Not resetting state.");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed reset does not stop the providers
                // from running.
                LOG.Error("Exception while resetting state", ex);
            }

        }

        public void Transform(Unit unit)
        {
        }
    }
}
