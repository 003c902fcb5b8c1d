namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// One named telemetry value.
    /// </summary>
    public class Unit
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
