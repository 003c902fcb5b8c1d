namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Facts about this run that later code reads.
    /// </summary>
    public class TouchpointAnalyticsClientContext
    {
        public static TouchpointAnalyticsClientContext Instance { get; } = new TouchpointAnalyticsClientContext();

        public bool Elevated { get; set; }
    }
}
