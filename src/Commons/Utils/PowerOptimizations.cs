using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Keeps the agent from competing with the user's work.
    /// </summary>
    public class PowerOptimizations
    {
        public void Setup()
        {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
        }
    }
}
