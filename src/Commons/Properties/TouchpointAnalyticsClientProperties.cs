namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Read view over the state and properties ini files.
    /// </summary>
    public static class TouchpointAnalyticsClientProperties
    {
        /// <summary>
        /// Read from the state ini, so that a remote disable holds on the next run.
        /// </summary>
        public static bool ApplicationEnabled
        {
            get { return BaseTouchpointAnalyticsClientStateIni.ApplicationEnabled; }
        }

        public static string Deployers
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.Deployers; }
        }
    }
}
