using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Collects telemetry; the state it is handed is kept between runs and may be changed.
    /// </summary>
    public interface IProvider
    {
        IList<Unit> Collect(IDictionary<string, string> state);
    }
}
