/*
 * Changes one collected unit in place before it is serialized.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IUnitTransformer
    {
        void Transform(Unit unit);
    }
}
