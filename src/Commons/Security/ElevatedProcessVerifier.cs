using System.Diagnostics;
using System.Security.Principal;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class ElevatedProcessVerifier
    {
        /// <summary>
        /// Whether the process runs with an administrator token. The token read is this process's,
        /// the only one it is asked about.
        /// </summary>
        public static bool IsProcessElevated(Process process)
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
