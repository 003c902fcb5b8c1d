/*
 * Entry point for a process that makes a single pass and then exits. The constructor runs start-up
 * gates in order: logging, a test crash switch, a SYSTEM account check, power setup, a signature
 * check on the executable, data migration, a file-versioning transaction, hash checks on two ini
 * files, and the enabled flag. A failing gate calls Exit. Run then validates the configuration,
 * may hand off to the installer, adjusts another agent's registry values and services, and
 * authenticates with the cloud handler. It collects and uploads JSON files, commits the
 * transaction, and calls Exit with SUCCESS in its finally block.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Json;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// The optional constructor flags let a caller skip the signature check, the ini validation and
    /// the power setup; Main passes none, so all three run.
    /// </summary>
    internal class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (Program));

        public static string ProgramFilesFolder = TouchpointAnalyticsClientConstants.ProgramFilesFolder;

        private const string PRE_RELEASE_STATE_ZIP_FORMAT = "{0}\\State.zip";
        private const string PRE_RELEASE_HISTORY_ZIP_FORMAT = "{0}\\History.zip";
        private const string PRE_RELEASE_JSONS_FOLDER_FORMAT = "{0}\\JSONs";

        /// <summary>
        /// Source name passed to the event log entries written by the configuration methods.
        /// </summary>
        private const string _className = "Core.Program";

        /// <summary>
        /// Expected hash text for the bundled config.json. UseDefaultConfigFile compares it with
        /// HashWithSha512 of that file's bytes before copying the file.
        /// </summary>
        private const string BUNDLED_CONFIG_HASH =
        "ppfrmtk18XhS0IK5/6jQ3jnZ7JCqP9R+Ef7WHWpOXq50GoyqjyMo3cuOK+oTvYVQDbPx3qPu/7NWDJl7GnpfmQ==";

        /// <summary>
        /// Set only when setupPowerOptimization is true; otherwise it stays null.
        /// </summary>
        private PowerOptimizations _powerOptimizations;

        /// <summary>
        /// Default JSON size limit: 2097152 = 2 * 1024 * 1024 bytes. Run replaces it only in test
        /// mode.
        /// </summary>
        int _maxJsonSize = 2097152;

        static void Main(string[] args)
        {
            // The constructor runs every start-up gate and may call Exit before Run is reached.
            new Program(args).Run();
        }

        public Program(string[] args,
            bool mustCheckSignature = true,
            bool validateIni = true,
            bool setupPowerOptimization = true)
        {
            // Logging is set up first so that every later gate can record why it stopped.
            TaLogManagement.InitializeLog();

            // When this test switch is on, the constructor calls Exit with DISABLED before any
            // other check.
            if (TestingProperties.Instance.TestEnableCoreCriticalCrash)
            {
                LOG.Error("Forcefully crash TouchpointAnalyticsClient to generate Critical logs.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED);
            }


            // 1. Verify if running as SYSTEM
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                // Any process not running as the local SYSTEM account stops here, so all later
                // registry, service and file work runs as SYSTEM.
                LOG.Warn("Not running under system account. Quitting.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.NOT_RUNNING_UNDER_SYSTEM,
                    validateHash: false);
            }


            if (setupPowerOptimization)
            {
                _powerOptimizations = new PowerOptimizations();
                _powerOptimizations.Setup();
            }


            string modeString = "RELEASE";

            if (TestingProperties.Instance.TestMode)
            {
                modeString += " (TEST MODE)";
            }

            LOG.WarnFormat("Starting {0} ({1}) version {2} (running on CLR {3})", TouchpointAnalyticsClientConstants.ApplicationName,
                modeString, TouchpointAnalyticsClientConstants.ApplicationVersion,
                Environment.Version.ToString());

            if (args != null)
            {
                LOG.DebugFormat("Arguments: {0} ", string.Join(" ", args));
            }

            // 2. Verify if the executable itself hasn't been changed
            if (mustCheckSignature)
            {
                // The running assembly's own file is checked against the same signer value that
                // InvokeUpdaterIfNeeded uses for the installer.
                var executableFile = new FileInfo(Assembly.GetExecutingAssembly().Location);

                if (!executableFile.VerifyFileSignature("ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                {
                    var msg =
                        string.Format("Touchpoint Analytics Client executable didn't pass digital signature validation. Execution" +
                            " aborted: [{0}]", executableFile.FullName);

                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.USELESS_EXECUTION);

                    LOG.Fatal(msg);
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SELF_VALIDATION_FAILED,
                        validateHash: false);
                }
            }


            // Stores whether this process is elevated in the shared context, where other
            // components can read it.
            TouchpointAnalyticsClientContext.Instance.Elevated = ElevatedProcessVerifier.IsProcessElevated(Process.GetCurrentProcess());

            // Migration runs before BeginTransaction opens the file-versioning transaction that
            // Run commits later.
            NonMainTasks.MigrateV3DataIfNeeded();

            // Opened once per process. Run calls Commit after collection, and the remote-disable
            // branches call Commit before their Exit.
            FileVersioning.Instance.BeginTransaction();

            #region Ini Validation
            // The non-short-circuit & still yields true only when both flags are true, so ini
            // validation runs only when the signature check is also requested.
            if (mustCheckSignature & validateIni)
            {
                // Results other than NOTHING_THERE and TAMPERED match no case, so the file is left
                // as it is.
                var stateInvalid = HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile);

                switch (stateInvalid)
                {
                    case HashStore.HashMatchingResult.NOTHING_THERE:
                        LOG.Debug("STATE INI does not exist in hash store, deleting it");
                        TouchpointAnalyticsClientStateIni.Reset();
                        break;
                    case HashStore.HashMatchingResult.TAMPERED:
                        var msg = "-- SECURITY WARNING -- TouchpointAnalyticsClientState.ini has been tampered with, resetting it";
                        LOG.Warn(msg);
                        EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error,
                            WindowsEventCodes.TAMPERED_STATE_INI);
                        TouchpointAnalyticsClientStateIni.Reset();
                        break;
                }

                var propInvalid = HashStore.Instance.Validate(TouchpointAnalyticsClientPropertiesIni.BackingFile);

                switch (propInvalid)
                {
                    case HashStore.HashMatchingResult.NOTHING_THERE:
                        LOG.Debug("PROPERTIES INI does not exist in hash store, deleting it");
                        // Unlike the state ini branches, both properties ini branches shut down
                        // and re-initialize logging after the reset.
                        TouchpointAnalyticsClientPropertiesIni.Reset();
                        LogManager.Shutdown();
                        TaLogManagement.InitializeLog();
                        break;
                    case HashStore.HashMatchingResult.TAMPERED:
                        var msg2 = "-- SECURITY WARNING -- TouchpointAnalyticsClientProperties.ini has been tampered with, resetting it";
                        LOG.Warn(msg2);
                        EventLogUtils.WriteEntryInEvents(msg2, EventLogEntryType.Error,
                            WindowsEventCodes.TAMPERED_STATE_INI);
                        TouchpointAnalyticsClientPropertiesIni.Reset();
                        LogManager.Shutdown();
                        TaLogManagement.InitializeLog();
                        break;
                }
            }
            #endregion

            // Read after the ini validation, so a properties file that was just reset is the one
            // consulted.
            if (!TouchpointAnalyticsClientProperties.ApplicationEnabled)
            {
                LOG.Info("IXVEVO Touchpoint Analytics Client is Disabled. It will now halt.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED);
            }

            LOG.InfoFormat("Internet connection {0} available",
                NetworkUtils.InternetConnectionAvailable ? "is" : "isn't");
        }

        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE as text. A missing key, a missing value or any
        /// exception returns an empty string, so callers never get null.
        /// </summary>
        private string GetRegValue(string RegPath, string RegKey)
        {
            // This function will return Registry value for a given Regkey and return a string
            string regValue = string.Empty;
            try
            {
                // OpenSubKey returns null for a missing path, which the next check handles; the
                // using block disposes the key on every path.
                using (RegistryKey localMachineSubKey = Registry.LocalMachine.OpenSubKey(RegPath))
                {
                    if (localMachineSubKey != null)
                    {
                        var regKeyValue = localMachineSubKey.GetValue(RegKey);
                        if (regKeyValue != null)
                        {
                            regValue = regKeyValue.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while fetching registry key", ex);
            }
            return regValue;
        }

        /// <summary>
        /// Opens the key for writing under HKEY_LOCAL_MACHINE and writes the value with the given
        /// kind. It returns true only if no exception was thrown. A missing path makes OpenSubKey
        /// return null, so SetValue throws; the catch logs that and the method returns false.
        /// </summary>
        private bool SetRegValue(string RegPath, string RegKey, string RegValue, RegistryValueKind registryValueKind)
        {
            // This function will set Registry value to RegKey as testing passed in RegValue as String
            bool isset = false;
            try
            {
                using (RegistryKey localMachineSubKey = Registry.LocalMachine.OpenSubKey(RegPath, true))
                {
                    localMachineSubKey.SetValue(RegKey, RegValue, registryValueKind);
                }
                isset = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while setting registry key", ex);
            }

            return isset;
        }


        /// <summary>
        /// Acts only on a TAMPERED result: the configuration file is deleted and RefreshFile is
        /// called. A match or NOTHING_THERE changes nothing. An exception from validation, deletion
        /// or refresh leads to UseDefaultConfigFile.
        /// </summary>
        private void ValidateConfiguration()
        {
            try
            {
                LOG.Debug("Validating if the configuration file hasn't been tampered with...");

                if (HashStore.Instance.Validate(TaConfigurationFile.Instance.BackingFile.FullName) ==
                    HashStore.HashMatchingResult.TAMPERED)
                {
                    var msg =
                        string.Format(
                            "-- SECURITY WARNING -- Configuration File '{0}' has been tampered with! It will be deleted.",
                            TaConfigurationFile.Instance.BackingFile.FullName);

                    LOG.WarnFormat(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information,
                        WindowsEventCodes.CONFIG_TAMPERED, _className, EventLogEntryType.Information, "HPTADiag",
                        "IXVEVO Analytics");

                    // The file is deleted before RefreshFile, so a refresh that throws leaves no
                    // local file and the catch falls back to the bundled copy.
                    TaConfigurationFile.Instance.BackingFile.Delete();

                    TaConfigurationFile.Instance.RefreshFile();
                }
            }
            catch (Exception ex)
            {
                var msg = "Couldn't download configuration file , using default one. Cause: " + ex.Message;

                LOG.Warn(msg, ex);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information,
                    WindowsEventCodes.CONFIGURATION_UNABLE_TO_INITIALIZE, _className, EventLogEntryType.Information,
                    "HPTADiag", "IXVEVO Analytics");

                UseDefaultConfigFile();
            }
        }

        /// <summary>
        /// Falls back to config.json in the executable's folder. If its hash differs from
        /// BUNDLED_CONFIG_HASH, LogFatalMsg is called with CONFIGURATION_SECURITY_EMERGENCY before
        /// any copy. If CopyConfigFromInstallPath reports failure, it is called with
        /// CONFIGURATION_UNAVAILABLE. Any exception, including a missing bundled file in
        /// ReadAllBytes, also goes to CONFIGURATION_UNAVAILABLE.
        /// </summary>
        private static void UseDefaultConfigFile()
        {
            try
            {
                // The hash is compared as an exact, case-sensitive string, so any difference in
                // encoding or case counts as tampering.
                if (File.ReadAllBytes(new FileInfo(TouchpointAnalyticsClientConstants.BaseExecutablePath + "\\config.json").FullName).HashWithSha512() != BUNDLED_CONFIG_HASH)
                {
                    // Each failure here is written to the event log twice: once as Information
                    // with source details, and once as Error inside LogFatalMsg.
                    EventLogUtils.WriteEntryInEvents("-- SECURITY EMERGENCY -- Unable to download configuration file and the bundled one was tampered with!",
                     EventLogEntryType.Information, WindowsEventCodes.CONFIGURATION_SECURITY_EMERGENCY,
                     _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");

                    LogFatalMsg("-- SECURITY EMERGENCY -- Unable to download configuration file and the bundled one was tampered with!",
                     WindowsEventCodes.CONFIGURATION_SECURITY_EMERGENCY, TouchpointAnalyticsClientApplication.ExitCode.CONFIGURATION_SECURITY_EMERGENCY);
                }

                if (!TaConfigurationFile.Instance.CopyConfigFromInstallPath())
                {
                    EventLogUtils.WriteEntryInEvents("Unable to replace local config file with the default version.", EventLogEntryType.Information,
                        WindowsEventCodes.CONFIGURATION_UNAVAILABLE, _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");

                    LogFatalMsg("Unable to replace local config file with the default version.",
                     WindowsEventCodes.CONFIGURATION_UNAVAILABLE, TouchpointAnalyticsClientApplication.ExitCode.CONFIGURATION_UNAVAILABLE);
                }

                LOG.Info("The local config file was replaced by the default version.");
            }
            catch (Exception ex)
            {
                var message = "Unable to override default configuration file. Reason: " + ex.Message;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.CONFIGURATION_UNAVAILABLE,
                    _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");

                LogFatalMsg(message, WindowsEventCodes.CONFIGURATION_UNAVAILABLE,
                 TouchpointAnalyticsClientApplication.ExitCode.CONFIGURATION_UNAVAILABLE);
            }
        }

        /// <summary>
        /// Logs the message as fatal, writes an Error event, then calls Exit with validateHash
        /// true; its callers put no work after it.
        /// </summary>
        private static void LogFatalMsg(string fatalMessage, WindowsEventCodes eventCode, TouchpointAnalyticsClientApplication.ExitCode exitCode)
        {
            LOG.Fatal(fatalMessage);
            EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error, eventCode);
            TouchpointAnalyticsClientApplication.Exit(exitCode, validateHash: true);
        }


        /// <summary>
        /// If this process was not started by the installer (matched by process name without
        /// extension), it starts the installer through cmd.exe and calls Exit. If it was, the
        /// method returns and Run continues. A missing installer file also returns without starting
        /// anything.
        /// </summary>
        private void InvokeUpdaterIfNeeded()
        {
            var parentProcess = ProcessUtils.GetParentProcess();

            LOG.Info("Parent process is: " + (parentProcess == null ? "[NULL]" : parentProcess.ProcessName));

            string installExeNameWithoutExtension =
                Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.InstallerExeName);

            // A null parent process counts as a non-installer parent, so the hand-off is still
            // attempted.
            if (parentProcess == null || parentProcess.ProcessName != installExeNameWithoutExtension)
            {
                var installerFile =
                    new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath,
                        TouchpointAnalyticsClientConstants.InstallerExeName));

                if (!installerFile.Exists)
                {
                    LOG.Info("Installer/Updater EXE not found.");
                    return;
                }

                //NOTE: The sleep prevents this process from being a child from the one which is gonna be terminated.
                string cmdExecutablePath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";
                // /C makes cmd.exe end after the command. The quotes keep an installer path that
                // contains spaces as one argument.
                string arguments = "/C timeout 5 & \"" + installerFile.FullName + "\" --run";

                // The signature is checked after the command is built but before anything starts;
                // a failure exits with INVALID_INSTALLER_ASSEMBLY.
                if (!installerFile.VerifyFileSignature("ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                {
                    LOG.Fatal("Installer/Updater EXE is not signed by IXVEVO. Quitting");
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.INVALID_INSTALLER_ASSEMBLY,
                        validateHash: false);
                }

                var psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                psi.WorkingDirectory = Path.GetTempPath();
                psi.FileName = cmdExecutablePath;
                psi.Arguments = arguments;

                LOG.Info("Quitting and running updater.");

                // Logging is shut down before the helper starts, so nothing else is logged on this
                // path.
                TaLogManagement.ShutdownLog();

                Process.Start(psi);

                // validateHash is true unless HashStore reports EvilAfoot.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS,
                    validateHash: !HashStore.Instance.EvilAfoot);
            }
        }

        /// <summary>
        /// Stages that can fail on their own have their own try blocks. The outer catch only logs
        /// the message, and the finally block calls Exit with SUCCESS and validateHash false.
        /// </summary>
        internal void Run()
        {
            try
            {
                ValidateConfiguration();

                InvokeUpdaterIfNeeded();

                // Reached only when InvokeUpdaterIfNeeded returned instead of handing off to the
                // installer.
                ForceDaasRecovery();

                // Only set this for testing/debugging purposes...
                if (TestingProperties.Instance.TestMode)
                {
                    if (TestingProperties.Instance.MaxJsonSize != null)
                    {
                        _maxJsonSize = TestingProperties.Instance.MaxJsonSize.Value;
                    }
                }

                NonMainTasks.DisableV3Task();

                CloudUploaderHandler cloudUploaderHandler = new CloudUploaderHandler();

                try
                {
                    // The result of Authenticate picks a control action, and results with no case
                    // fall through to collection. Exceptions from authentication or from these
                    // actions are logged as warnings and collection still follows.
                    switch (cloudUploaderHandler.Authenticate())
                    {
                        //Disable TPM activity completely.
                        case ControlInterventionLevel.UNINSTALL_APPLICATION:
                            {
                                // On both paths, and in the remote-disable case, Commit is called
                                // here because these branches call Exit before the Commit near the
                                // end of Run.
                                if (NonMainTasks.Uninstall())
                                {
                                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNINSTALL_SUCCESS);
                                }
                                else
                                {
                                    LOG.Fatal(
                                        "*** WARNING | UNABLE TO UNINSTALL APPLICATION, DISABLING FUTURE EXECUTIONS! | " +
                                        "WARNING ***");

                                    TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;

                                    FileVersioning.Instance.Commit();

                                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNABLE_TO_UNINSTALL);
                                }

                                break;
                            }
                        //Disable TPM activity completely.
                        case ControlInterventionLevel.REMOTELY_DISABLE_APPLICATION:
                            {
                                LOG.Fatal("*** WARNING | APPLICATION REMOTELY DISABLED! | WARNING ***");

                                TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;

                                FileVersioning.Instance.Commit();

                                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED_BY_CONFIGURATION);
                            }

                            break;

                        case ControlInterventionLevel.UploadsDisabled:
                            {
                                LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                                // Only transmission is switched off; execution continues into the
                                // collection step.
                                BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = false;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error while execution the cloud manager authentication process. Details: " + ex.Message);
                }

                // Data collection Providers and Handlers here.
                List<FileInfo> jsonFiles = null;

                // When upload is restricted, we continue to perform data collection.
                TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.HPPrivacyHelper.HandleAppRemoval();

                // When this returns false, neither collection nor upload runs, but the transaction
                // is still committed below.
                if (TouchpointAnalyticsClientAPI.Code.Cloud.Utils.ShouldHelper.ShouldCollect())
                {
                    LOG.Warn("ShouldCollect: True. Collecting data");

                    try
                    {
                        var jsonBuilder = new JsonBuilder();

                        // If this throws, jsonFiles stays null, which skips both the upload and
                        // the deletion further down.
                        jsonFiles = jsonBuilder.GetFilesForProviders();
                    }
                    catch (Exception ex)
                    {
                        var errorMsg = "Exception while generating JSON: " + ex.Message;
                        LOG.Error(errorMsg, ex);
                        EventLogUtils.WriteEntryInEvents(errorMsg, EventLogEntryType.Error, WindowsEventCodes.UNABLE_TO_GENERATE_JSON);
                    }

                    try
                    {
                        // Upload runs only when at least one file was produced, and its errors are
                        // logged apart from generation errors.
                        if (jsonFiles != null && jsonFiles.Count > 0)
                        {
                            cloudUploaderHandler.Process(jsonFiles);
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorMsg = "Exception while uploading data: " + ex.Message;
                        LOG.Error(errorMsg, ex);
                        EventLogUtils.WriteEntryInEvents(errorMsg, EventLogEntryType.Error, WindowsEventCodes.CLOUD_ERROR);
                    }
                }
                else
                {
                    LOG.Warn("ShouldCollect: False. No data will be collected/uploaded");
                }

                FileVersioning.Instance.Commit();

                if (!TestingProperties.Instance.JsonRetention)
                {
                    // Files are deleted even when the upload failed, unless test properties ask to
                    // keep them; the null-conditional skips this when nothing was collected.
                    jsonFiles?.ForEach(file => { file.Delete(); });
                }

                KillChildProcess();
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
            }
            finally
            {
                LOG.InfoFormat("Finishing {0}", TouchpointAnalyticsClientConstants.ApplicationName);
                // Reached on every path through Run that has not already called Exit.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, validateHash: false);
            }
        }

        /// <summary>
        /// Asks the GPU info handler to end processes whose parent is this process; any exception
        /// is swallowed.
        /// </summary>
        private void KillChildProcess()
        {
            try
            {
                GPUProcessInfoHandler gpuInfoHandler = new GPUProcessInfoHandler();
                gpuInfoHandler.KillGpuProcessByParentId(Process.GetCurrentProcess().Id);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// If required, this function recovers the IXVEVO DaaS(TechPulse) related changes to the TPM store(s).
        /// This could be required in cases in which IXVEVO DaaS(TechPulse) agent version has been upgraded from 0.x.x.x to 1.0.x.x.
        /// </summary>
        private void ForceDaasRecovery()
        {
            // Reads three configuration values and the installed agent version from its uninstall
            // registry entry. Depending on how they compare, it may rewrite agent registry values
            // and restart two services. Any parse failure throws and is caught by the outer
            // handler, which skips the rest of the method.
            try
            {
                var forceTPMKeys = TaConfigurationFile.Instance.ReadBool("TPMKeys.ForceTPMHwKey");
                string newHPVersion = TaConfigurationFile.Instance.ReadString("TPMKeys.NewTPMBuildVersion");
                string existBuildVersion = TaConfigurationFile.Instance.ReadString("TPMRecoverKeys.NewTPMBuildVersion");

                // On 64-bit Windows the uninstall entry is read from the WOW6432Node view, where
                // 32-bit installers register.
                string HPUninstallKeyPath = Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}" : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{24CB35EB-F445-4061-8C3A-67D5631996C5}";
                string TPMAgentPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
                string HPDaaSPolicyPath = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
                // GetRegValue returns an empty string when the entry is missing, and new
                // Version("") throws, so such a machine leaves the method through the outer catch.
                Version installedHPDaaSVersion = new Version(GetRegValue(HPUninstallKeyPath, "DisplayVersion"));
                Version HPVersion = new Version(newHPVersion);
                Version BuildVersion = new Version(existBuildVersion);

                //If machine has hp daas old version
                if (installedHPDaaSVersion == BuildVersion)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath);
                    }
                    catch (Exception ex)
                    {
                        LOG.Info("Exception while deleting DAAS Persisted deviceInfo file " + ex.Message);
                    }
                }


                //If it is 02F wait queue machine to recovery
                if (forceTPMKeys == true && installedHPDaaSVersion < HPVersion)
                {
                    // Version comparison goes Major, Minor, Build, then Revision. For example,
                    // installed 1.0.5 is less than configured 1.1.0, so with the flag true this
                    // branch runs.
                    string HwIdEnrollment = GetRegValue(TPMAgentPath, "HwIdEnrollment");
                    // Registry edits happen only when the policy key holds a non-blank deviceID,
                    // but the service restart below runs either way.
                    if (!string.IsNullOrWhiteSpace(GetRegValue(HPDaaSPolicyPath, "deviceID")))
                    {
                        //change the HwIdEnrollment value to True
                        if (HwIdEnrollment.Trim().ToLower().Equals("false"))
                        {
                            // The value is trimmed and lowercased before comparing, so "False "
                            // matches. A missing value is an empty string, does not match, and
                            // nothing is written.
                            SetRegValue(TPMAgentPath, "HwIdEnrollment", "True", RegistryValueKind.String);

                            //As we can collect data, set the Retry count as well to 0 if it is not set yet to reduce the number of log generations by task scheduler.
                            int retryValue = 0;
                            // TryParse leaves 0 on failure, so a missing or non-numeric count is
                            // not touched; only a positive count is written back as DWord 0.
                            int.TryParse(GetRegValue(TPMAgentPath, "PersistedRetryCount"), out retryValue);
                            if (retryValue > 0)
                            {
                                SetRegValue(TPMAgentPath, "PersistedRetryCount", "0", RegistryValueKind.DWord);
                            }

                            // DeviceEnrolled is changed only when it currently reads false; a
                            // missing value is left alone.
                            if (GetRegValue(TPMAgentPath, "DeviceEnrolled").Trim().ToLower().Equals("false"))
                            {
                                SetRegValue(TPMAgentPath, "DeviceEnrolled", "True", RegistryValueKind.String);
                            }
                        }
                    }

                    try
                    {
                        #region RestartService

                        // Each service gets a 120000 ms budget shared between its stop wait and
                        // its start wait. For example, if the stop takes 30000 ms, the start wait
                        // gets 90000 ms.
                        var timeoutMilliseconds = 120000;
                        using (ServiceController LHAgentservice = new ServiceController("hpLHAgent"))
                        using (ServiceController WatchDogservice = new ServiceController("hpLHWatchdog"))
                        {
                            int stopStartTickCount = Environment.TickCount;
                            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                            // Only a Running service is stopped. A service in a pending state is
                            // neither stopped nor started, because the start below needs Stopped.
                            if (LHAgentservice.Status == ServiceControllerStatus.Running)
                            {
                                LHAgentservice.Stop();
                                LHAgentservice.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            }

                            int runningStopTickCount = Environment.TickCount;
                            // WaitForStatus throws when its timeout passes, so this subtraction is
                            // reached only after a stop that succeeded or was skipped, and the
                            // result stays positive.
                            timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (runningStopTickCount - stopStartTickCount));

                            if (LHAgentservice.Status == ServiceControllerStatus.Stopped)
                            {
                                LHAgentservice.Start();
                                LHAgentservice.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            }


                            // The watchdog service gets its own full budget, computed the same way
                            // after the agent service is done.
                            int stopStartWDTickCount = Environment.TickCount;
                            var timeout2 = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                            if (WatchDogservice.Status == ServiceControllerStatus.Running)
                            {
                                WatchDogservice.Stop();
                                WatchDogservice.WaitForStatus(ServiceControllerStatus.Stopped, timeout2);
                            }

                            int runningStopWDTickCount = Environment.TickCount;
                            timeout2 = TimeSpan.FromMilliseconds(timeoutMilliseconds - (runningStopWDTickCount - stopStartWDTickCount));

                            if (WatchDogservice.Status == ServiceControllerStatus.Stopped)
                            {
                                WatchDogservice.Start();
                                WatchDogservice.WaitForStatus(ServiceControllerStatus.Running, timeout2);
                            }
                        }
                        #endregion
                    }
                    catch (Exception e)
                    {
                        // Both services share this catch, so a failure on the first service leaves
                        // the watchdog untouched.
                        LOG.Warn("Exception happened while trying to restart IXVEVO DaaS(TechPulse) services. Message: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Exception happened while trying to recover IXVEVO DaaS(TechPulse) installation. Message: " + e.Message);
            }
        }
    }
}
