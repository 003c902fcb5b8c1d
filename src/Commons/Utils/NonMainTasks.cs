using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Housekeeping around the main run: V3 migration, the V3 task and the uninstall. Each task
    /// logs its failures and never throws.
    /// </summary>
    public static class NonMainTasks
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (NonMainTasks));

        /// <summary>
        /// Copies each ini of the V3 data folder that the data folder lacks, records its hash so
        /// that the ini check accepts it, then deletes the V3 folder.
        /// </summary>
        public static void MigrateV3DataIfNeeded()
        {
            try
            {
                if (!Directory.Exists(TouchpointAnalyticsClientConstants.V3DataFolder))
                {
                    return;
                }

                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.DataFolder);

                foreach (var iniFile in Directory.GetFiles(TouchpointAnalyticsClientConstants.V3DataFolder, "*.ini"))
                {
                    var target = Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, Path.GetFileName(iniFile));

                    if (!File.Exists(target))
                    {
                        File.Copy(iniFile, target);
                        HashStore.Instance.Update(target);
                    }
                }

                Directory.Delete(TouchpointAnalyticsClientConstants.V3DataFolder, true);
                LOG.Info("V3 data migrated.");
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to migrate V3 data: " + ex.Message);
            }
        }

        public static void DisableV3Task()
        {
            RunProgram("schtasks.exe", "/Change /TN \"" + TouchpointAnalyticsClientConstants.V3TaskName + "\" /DISABLE");
        }

        /// <summary>
        /// Runs the MSI uninstall; true when it exited with 0.
        /// </summary>
        public static bool Uninstall()
        {
            return RunProgram("msiexec.exe", "/x " + TouchpointAnalyticsClientConstants.ProductCode + " /qn") == 0;
        }

        /// <summary>
        /// Runs the program hidden and waits for it; its exit code, or -1 when it could not run.
        /// </summary>
        private static int RunProgram(string fileName, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    LOG.InfoFormat("{0} {1} exited with {2}", fileName, arguments, process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to run " + fileName + ": " + ex.Message);
                return -1;
            }
        }
    }
}
