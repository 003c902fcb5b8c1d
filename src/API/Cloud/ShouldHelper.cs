using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class ShouldHelper
    {
        /// <summary>
        /// False only when the configuration's general.collectData is false.
        /// </summary>
        public static bool ShouldCollect()
        {
            return TaConfigurationFile.Instance.ReadBool("general.collectData") != false;
        }
    }
}
