/*
 * Black-box tests that run the agent as a child process through Agent. They check its exit code,
 * the stub's uploads and call log, the data folder and the registry. Each test builds its scenario
 * by writing the stub's config or control file or by seeding registry values and files. It calls
 * ResetData between runs whenever the next run must start from an empty data folder.
 */
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using Xunit;
using static IXVEVO.TouchpointAnalyticsClient.Commons.Handler.TouchpointAnalyticsClientApplication;

namespace TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Whole runs of the agent, each in a child process.
    /// </summary>
    public class AgentRunTests
    {
        /// <summary>
        /// The HKLM uninstall entry whose DisplayVersion the DaaS test sets, in the 32-bit registry
        /// view.
        /// </summary>
        private const string DAAS_UNINSTALL = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}";
        private const string DAAS_AGENT = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";

        [Fact]
        public void UnsignedBuildStopsAtSelfValidation()
        {
            using (var agent = new Agent())
            {
                // This runs the agent's own exe instead of the test driver, so the signature check
                // is on and fails for an unsigned build.
                Assert.Equal(ExitCode.SELF_VALIDATION_FAILED, agent.Run("TouchpointAnalyticsClient.exe"));
                Assert.Contains("didn't pass digital signature validation", File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.LogFolder, "TouchpointAnalyticsClient.log")));
            }
        }

        [Fact]
        public void CollectsUploadsAndReportsAgainWhenDeployersChange()
        {
            using (var agent = new Agent())
            {
                agent.StartCloud();

                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Contains("\"MachineName\"", agent.Uploads.Single());
                // The generated JSON is not kept once it has been uploaded.
                Assert.Empty(Directory.GetFiles(TouchpointAnalyticsClientConstants.JsonFolder));
                var hashStore = File.ReadAllText(Agent.Data("HashStore.dat"));
                Assert.Contains("TouchpointAnalyticsClientState.ini", hashStore);
                Assert.Contains("TouchpointAnalyticsClientProperties.ini", hashStore);

                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                // A second run with nothing changed sends nothing new, so there is still only one
                // upload.
                Assert.Single(agent.Uploads);

                // A changed Deployers value leads to a fresh report, so MachineName shows up in a
                // second upload.
                agent.SetRegistry(TouchpointAnalyticsClientConstants.RegistryKeyPath, "Deployers", "test-deployer");
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Equal(2, agent.Uploads.Count(upload => upload.Contains("\"MachineName\"")));
            }
        }

        [Fact]
        public void CloudControlLevelsAreObeyed()
        {
            using (var agent = new Agent())
            {
                agent.StartCloud();
                var control = Path.Combine(agent.CloudDir, "control");

                // The stub reads this control file and passes its level to the agent on each run.
                File.WriteAllText(control, "UploadsDisabled");
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Empty(agent.Uploads);

                // A fresh data folder keeps the previous level's effects from carrying into this
                // run.
                Agent.ResetData();
                File.WriteAllText(control, "REMOTELY_DISABLE_APPLICATION");
                // The first run answers the disable command with DISABLED_BY_CONFIGURATION. The
                // next run on the same data gives DISABLED, so the disabled state outlasts the
                // run.
                Assert.Equal(ExitCode.DISABLED_BY_CONFIGURATION, agent.Run());
                Assert.Equal(ExitCode.DISABLED, agent.Run());

                Agent.ResetData();
                File.WriteAllText(control, "UNINSTALL_APPLICATION");
                Assert.Equal(ExitCode.UNINSTALL_SUCCESS, agent.Run());
                Assert.Contains("msiexec.exe /x " + TouchpointAnalyticsClientConstants.ProductCode, agent.Calls);
            }
        }

        [Fact]
        public void ChangedConfigurationIsReplacedOrStopsTheRun()
        {
            using (var agent = new Agent())
            {
                agent.StartCloud();
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                var config = Agent.Data("config.json");

                // A changed local config that points at a closed port is replaced by the stub's
                // copy during a successful run.
                File.WriteAllText(config, "{ \"cloud\": { \"url\": \"http://127.0.0.1:1\" } }");
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Equal(File.ReadAllText(Path.Combine(agent.CloudDir, "config.json")), File.ReadAllText(config));

                agent.StopCloud();
                // With the stub stopped and the local config emptied, the run stops with
                // CONFIGURATION_SECURITY_EMERGENCY.
                File.WriteAllText(config, "{ }");
                Assert.Equal(ExitCode.CONFIGURATION_SECURITY_EMERGENCY, agent.Run());
            }
        }

        [Fact]
        public void UnsignedInstallerStopsTheRun()
        {
            var installer = Path.Combine(Agent.Bin, TouchpointAnalyticsClientConstants.InstallerExeName);

            using (var agent = new Agent())
            {
                try
                {
                    // Places a fake installer next to the binaries. The finally block removes it
                    // even when the assert fails, so later runs do not see it.
                    File.WriteAllText(installer, "not signed");
                    Assert.Equal(ExitCode.INVALID_INSTALLER_ASSEMBLY, agent.Run());
                }
                finally
                {
                    File.Delete(installer);
                }
            }
        }

        [Fact]
        public void DaasRecoveryDeletesDeviceInfoAndEnrollsDevice()
        {
            using (var agent = new Agent())
            {
                // Gives the stub TPM key settings with a newer build version for normal keys than
                // for recovery keys.
                agent.Config(", \"TPMKeys\": { \"ForceTPMHwKey\": true, \"NewTPMBuildVersion\": \"2.0\" }, \"TPMRecoverKeys\": { \"NewTPMBuildVersion\": \"1.0\" }");
                agent.StartCloud();
                // Registry state of a DaaS 1.0 device that is not enrolled, has hardware-id
                // enrollment off and has used three retries. Dispose puts every value back.
                agent.SetRegistry(DAAS_UNINSTALL, "DisplayVersion", "1.0");
                agent.SetRegistry(@"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager", "deviceID", "device-1");
                agent.SetRegistry(DAAS_AGENT, "HwIdEnrollment", "False");
                agent.SetRegistry(DAAS_AGENT, "PersistedRetryCount", "3");
                agent.SetRegistry(DAAS_AGENT, "DeviceEnrolled", "false");
                var deviceInfo = TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath;
                Directory.CreateDirectory(Path.GetDirectoryName(deviceInfo));
                File.WriteAllText(deviceInfo, "{}");

                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                // The run is expected to delete the device info, turn on hardware-id enrollment,
                // reset the retry count and mark the device enrolled.
                Assert.False(File.Exists(deviceInfo));
                Assert.Equal("True", Agent.GetRegistry(DAAS_AGENT, "HwIdEnrollment"));
                Assert.Equal("0", Agent.GetRegistry(DAAS_AGENT, "PersistedRetryCount"));
                Assert.Equal("True", Agent.GetRegistry(DAAS_AGENT, "DeviceEnrolled"));
            }
        }

        [Fact]
        public void V3DataIsMigratedAndItsTaskDisabled()
        {
            using (var agent = new Agent())
            {
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.V3DataFolder);
                File.WriteAllText(Path.Combine(TouchpointAnalyticsClientConstants.V3DataFolder, "Legacy.ini"), "Key=Value");

                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                // The ini is copied into the data folder unchanged, and the V3 folder is then
                // removed.
                Assert.Equal("Key=Value", File.ReadAllText(Agent.Data("Legacy.ini")));
                Assert.False(Directory.Exists(TouchpointAnalyticsClientConstants.V3DataFolder));
                Assert.Contains("schtasks.exe /Change /TN " + TouchpointAnalyticsClientConstants.V3TaskName + " /DISABLE", agent.Calls);
            }
        }

        [Fact]
        public void CollectionGateAndPrivacyRestrictionHold()
        {
            using (var agent = new Agent())
            {
                // With collectData false, no JSON folder is made and nothing is uploaded.
                agent.Config(", \"general\": { \"collectData\": false }");
                agent.StartCloud();
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.False(Directory.Exists(TouchpointAnalyticsClientConstants.JsonFolder));
                Assert.Empty(agent.Uploads);

                Agent.ResetData();
                // The doubled escaping yields the JSON string SOFTWARE\\Missing\\CompanionApp,
                // which names a key that does not exist.
                agent.Config(", \"privacy\": { \"appUninstallKey\": \"SOFTWARE\\\\Missing\\\\CompanionApp\" }");
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Empty(agent.Uploads);

                // The restriction outlives the setting: with new state and no key named, still nothing.
                agent.Config("");
                File.Delete(Agent.Data("config.json"));
                // The previous run must have made this folder; otherwise Directory.Delete throws
                // and fails the test.
                Directory.Delete(TouchpointAnalyticsClientConstants.ProviderStateFolder, true);
                Assert.Equal(ExitCode.SUCCESS, agent.Run());
                Assert.Empty(agent.Uploads);
            }
        }
    }
}
