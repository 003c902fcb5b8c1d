/*
 * Runs every provider the loader supplies, at most MaxConcurrentProviders at a time. Each provider
 * gets its saved state dictionary, collects units that UnitTransformer changes in place, and has
 * its state saved back. A non-empty result becomes a timestamped JSON file and a line in a
 * per-provider history log. State goes through FileVersioning, so inside a transaction it waits
 * for Commit, while the JSON and history files go straight to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Runs the providers, a few at a time, and writes what each collected to a JSON file and to
    /// its history log.
    /// </summary>
    public class ProviderRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (ProviderRunner));

        private readonly IProviderLoader _providerLoader;

        public ProviderRunner(IProviderLoader providerLoader)
        {
            _providerLoader = providerLoader;
        }

        public IUnitTransformer UnitTransformer { get; set; }

        public int MaxConcurrentProviders { get; set; } = 2;

        /// <summary>
        /// Size in bytes that a provider's history log may reach before it is emptied.
        /// </summary>
        public int MaxHistoryFileSize { get; set; } = 1048576;

        /// <summary>
        /// Runs every loaded provider; a failing one is logged and skipped. Returns the JSON files
        /// written.
        /// </summary>
        public List<FileInfo> Run()
        {
            var files = new List<FileInfo>();
            var options = new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentProviders };

            Parallel.ForEach(_providerLoader.LoadProviders(), options, provider =>
            {
                try
                {
                    var file = RunProvider(provider);

                    if (file != null)
                    {
                        // List<T> is not thread-safe and providers finish on different threads, so
                        // adds are serialized; the returned order follows completion, not load
                        // order.
                        lock (files)
                        {
                            files.Add(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catching here stops one provider's exception from ending the whole
                    // Parallel.ForEach.
                    LOG.Error("Provider " + provider.GetType().FullName + " failed", ex);
                }
            });

            return files;
        }

        private FileInfo RunProvider(IProvider provider)
        {
            var providerName = provider.GetType().FullName;
            var statePath = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, providerName + ".dat");
            // A missing state file reads as null, so a provider's first run starts with an empty
            // dictionary.
            var state = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                FileVersioning.Instance.ReadAllText(statePath) ?? "{}");

            var units = provider.Collect(state);

            foreach (var unit in units)
            {
                UnitTransformer.Transform(unit);
            }

            // State is saved even when nothing was collected, so the provider's changes to it
            // persist.
            FileVersioning.Instance.WriteAllText(statePath, JsonConvert.SerializeObject(state));

            if (units.Count == 0)
            {
                return null;
            }

            var json = JsonConvert.SerializeObject(new { provider = providerName, units });

            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.JsonFolder);
            // The name is the type's short name, an underscore, then the UTC time as
            // yyyyMMddHHmmssfff; state and history files use the full name instead.
            var jsonFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.JsonFolder,
                string.Format("{0}_{1:yyyyMMddHHmmssfff}.json", provider.GetType().Name, DateTime.UtcNow)));
            File.WriteAllText(jsonFile.FullName, json);

            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.HistoryFolder);
            var historyFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, providerName + ".log"));
            var line = json + Environment.NewLine;

            // Counts the new line's UTF-8 bytes: with the default 1048576 and a 1048000-byte log,
            // a 600-byte line gives 1048600, so the log is emptied and then holds only that line.
            // A line larger than the cap is still appended.
            if (historyFile.Exists && historyFile.Length + Encoding.UTF8.GetByteCount(line) > MaxHistoryFileSize)
            {
                File.WriteAllText(historyFile.FullName, string.Empty);
            }

            File.AppendAllText(historyFile.FullName, line);

            return jsonFile;
        }
    }
}
