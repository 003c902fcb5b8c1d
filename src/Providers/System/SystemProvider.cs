/*
 * Collects five environment facts and returns as units only those that are new or changed compared
 * with the given state. It writes each reported value back into that state, so a later call with
 * the same dictionary reports nothing until a value changes.
 */
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.System
{
    /// <summary>
    /// Reports the machine's basic facts, each only when it differs from what the state holds.
    /// </summary>
    public class SystemProvider : IProvider
    {
        public IList<Unit> Collect(IDictionary<string, string> state)
        {
            var values = new Dictionary<string, string>
            {
                { "MachineName", Environment.MachineName },
                { "OSVersion", Environment.OSVersion.ToString() },
                { "ProcessorCount", Environment.ProcessorCount.ToString() },
                { "Is64BitOperatingSystem", Environment.Is64BitOperatingSystem.ToString() },
                { "CLRVersion", Environment.Version.ToString() }
            };

            var units = new List<Unit>();

            foreach (var value in values)
            {
                string known;

                // For example, if the state holds ProcessorCount "4" and the machine now has 8,
                // the values differ, so a unit is emitted and the state becomes "8".
                if (!state.TryGetValue(value.Key, out known) || known != value.Value)
                {
                    units.Add(new Unit { Name = value.Key, Value = value.Value });
                    // This updates the caller's dictionary in place, so the caller sees the new
                    // values.
                    state[value.Key] = value.Value;
                }
            }

            return units;
        }
    }
}
