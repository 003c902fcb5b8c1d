using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Ends the process with one of the agent's exit codes.
    /// </summary>
    public static class TouchpointAnalyticsClientApplication
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (TouchpointAnalyticsClientApplication));

        public enum ExitCode
        {
            SUCCESS = 0,
            DISABLED = 1,
            NOT_RUNNING_UNDER_SYSTEM = 2,
            SELF_VALIDATION_FAILED = 3,
            CONFIGURATION_SECURITY_EMERGENCY = 4,
            CONFIGURATION_UNAVAILABLE = 5,
            INVALID_INSTALLER_ASSEMBLY = 6,
            UNINSTALL_SUCCESS = 7,
            UNABLE_TO_UNINSTALL = 8,
            DISABLED_BY_CONFIGURATION = 9
        }

        /// <summary>
        /// Commits the open file transaction when validateHash is set (otherwise it is dropped),
        /// then logs the code, shuts the log down and exits.
        /// </summary>
        public static void Exit(ExitCode exitCode, bool validateHash = true)
        {
            if (validateHash)
            {
                FileVersioning.Instance.Commit();
            }

            LOG.InfoFormat("Exiting with code {0} ({1})", (int)exitCode, exitCode);
            TaLogManagement.ShutdownLog();
            Environment.Exit((int)exitCode);
        }
    }
}
