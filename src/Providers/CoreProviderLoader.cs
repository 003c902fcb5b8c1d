/*
 * Supplies the fixed list of providers that a run collects from: only a SystemProvider, created
 * fresh on each call.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Providers.System;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers
{
    /// <summary>
    /// The providers that the program runs.
    /// </summary>
    internal class CoreProviderLoader : IProviderLoader
    {
        public IEnumerable<IProvider> LoadProviders()
        {
            return new IProvider[] { new SystemProvider() };
        }
    }
}
