namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Event ids of the entries the agent writes to the Windows event log.
    /// </summary>
    public enum WindowsEventCodes
    {
        USELESS_EXECUTION = 1,
        TAMPERED_STATE_INI,
        CONFIG_TAMPERED,
        CONFIGURATION_UNABLE_TO_INITIALIZE,
        CONFIGURATION_SECURITY_EMERGENCY,
        CONFIGURATION_UNAVAILABLE,
        UNABLE_TO_GENERATE_JSON,
        CLOUD_ERROR
    }
}
