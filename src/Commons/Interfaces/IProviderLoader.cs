/*
 * Supplies the providers that ProviderRunner runs in parallel.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IProviderLoader
    {
        IEnumerable<IProvider> LoadProviders();
    }
}
