namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// What the cloud tells the agent to do.
    /// </summary>
    public enum ControlInterventionLevel
    {
        NONE,
        UploadsDisabled,
        REMOTELY_DISABLE_APPLICATION,
        UNINSTALL_APPLICATION
    }
}
