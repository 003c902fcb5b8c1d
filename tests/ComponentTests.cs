/*
 * In-process tests of the hash store, the FileVersioning transaction, ProviderRunner and
 * TaConfigurationFile. The test class is its own provider loader, provider and unit transformer.
 * That way each runner test sets the provider list through _providers and gets one unit per run
 * stamped with the current ticks. xUnit makes a new instance for each test, so the constructor
 * wipes the data folders every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Xunit;

namespace TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The hash store, the file transaction, the provider runner and the configuration, in this
    /// process.
    /// </summary>
    public class ComponentTests : IProviderLoader, IProvider, IUnitTransformer
    {
        /// <summary>
        /// The GUID makes this temp file unique to each test instance.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "tac-component-" + Guid.NewGuid().ToString("N"));

        private IProvider[] _providers;

        public ComponentTests()
        {
            Agent.ResetData();
        }

        [Fact]
        public void HashStoreFlagsUnknownChangedAndDeletedFiles()
        {
            var store = HashStore.Instance;
            File.WriteAllText(_file, "one");
            // A file that was never recorded is NOTHING_THERE, not TAMPERED.
            Assert.Equal(HashStore.HashMatchingResult.NOTHING_THERE, store.Validate(_file));

            store.Update(_file);
            Assert.Equal(HashStore.HashMatchingResult.VALID, store.Validate(_file));

            File.WriteAllText(_file, "two");
            Assert.Equal(HashStore.HashMatchingResult.TAMPERED, store.Validate(_file));
            // A mismatch also raises the store's EvilAfoot flag.
            Assert.True(store.EvilAfoot);

            store.Update(_file);
            File.Delete(_file);
            // A recorded file that has since been deleted also counts as tampered.
            Assert.Equal(HashStore.HashMatchingResult.TAMPERED, store.Validate(_file));
        }

        [Fact]
        public void TransactionHoldsWritesUntilCommit()
        {
            FileVersioning.Instance.BeginTransaction();
            FileVersioning.Instance.WriteAllText(_file, "held");
            Assert.Equal("held", FileVersioning.Instance.ReadAllText(_file));
            // Until Commit, the write is visible only through FileVersioning, not on disk.
            Assert.False(File.Exists(_file));

            FileVersioning.Instance.Commit();
            Assert.Equal("held", File.ReadAllText(_file));
            // Commit also records the file's hash, so the store accepts it afterwards.
            Assert.Equal(HashStore.HashMatchingResult.VALID, HashStore.Instance.Validate(_file));
            File.Delete(_file);
        }

        [Fact]
        public void HistoryIsEmptiedBeforeItWouldPassItsLimit()
        {
            _providers = new IProvider[] { this };
            var runner = new ProviderRunner(this) { UnitTransformer = this };
            // The history file is named after the provider's full type name, which here is this
            // class.
            var history = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, GetType().FullName + ".log");

            runner.Run();
            runner.Run();
            // Each run appends one line, because each unit carries a new tick count.
            Assert.Equal(2, File.ReadAllLines(history).Length);

            // Setting the limit to the current size means the next append would pass it, so the
            // history is emptied first and holds only the new line.
            runner.MaxHistoryFileSize = (int)new FileInfo(history).Length;
            runner.Run();
            Assert.Single(File.ReadAllLines(history));
        }

        [Fact]
        public void FailingProviderDoesNotStopTheOthers()
        {
            _providers = new IProvider[] { new FailingProvider(), this };
            // The failing provider's exception is contained, and only this class's unit comes
            // back.
            Assert.Single(new ProviderRunner(this) { UnitTransformer = this }.Run());
        }

        [Fact]
        public void ConfigurationReadsDottedKeys()
        {
            var configuration = TaConfigurationFile.Instance;
            // Copies the installed config into the data folder, and the asserts below read its
            // values.
            Assert.True(configuration.CopyConfigFromInstallPath());

            Assert.Equal("http://127.0.0.1:8780", configuration.ReadString("cloud.url"));
            Assert.Equal(1f, configuration.ReadFloat("general.maxHistoryFileSizeMB"));
            // An unset bool reads as null rather than false, and a missing key reads as null too.
            Assert.Null(configuration.ReadBool("general.collectData"));
            Assert.Null(configuration.ReadString("missing.key"));
        }

        public IEnumerable<IProvider> LoadProviders()
        {
            return _providers;
        }

        public IList<Unit> Collect(IDictionary<string, string> state)
        {
            return new[] { new Unit { Name = "Run", Value = DateTime.UtcNow.Ticks.ToString() } };
        }

        /// <summary>
        /// Leaves each unit unchanged, so the runner tests see the raw values.
        /// </summary>
        public void Transform(Unit unit)
        {
        }

        private class FailingProvider : IProvider
        {
            public IList<Unit> Collect(IDictionary<string, string> state)
            {
                // Always throws, to show that the runner isolates one provider's failure from the
                // others.
                throw new InvalidOperationException("provider failed");
            }
        }
    }
}
