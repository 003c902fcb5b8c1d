using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Ends the GPU helper processes that a process started.
    /// </summary>
    public class GPUProcessInfoHandler
    {
        public void KillGpuProcessByParentId(int parentId)
        {
            foreach (var process in Process.GetProcesses())
            {
                if (ProcessUtils.GetParentProcessId(process) == parentId)
                {
                    process.Kill();
                }
            }
        }
    }
}
