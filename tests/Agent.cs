/*
 * A harness that gives each agent-run test a clean environment. The constructor wipes the agent's
 * data folders, makes a temp dir for the cloud stub and writes the stub's config. StartCloud
 * launches the Python stub and polls its port, and Run starts a test exe under mono with the stub
 * folder first on PATH. Dispose undoes the registry writes in reverse order, stops the stub and
 * deletes the temp dir. Parallel tests are turned off because every instance shares the data
 * folders, HKLM and port 8780.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Core;
using Microsoft.Win32;
using Xunit;
using static IXVEVO.TouchpointAnalyticsClient.Commons.Handler.TouchpointAnalyticsClientApplication;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// One agent run test's surroundings: an empty data folder, the cloud stub serving a temp dir, the
    /// agent run as a child process, and the registry put back as it was.
    /// </summary>
    internal sealed class Agent : IDisposable
    {
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));

        /// <summary>
        /// A GUID makes the name unique per instance, so leftovers from an earlier run cannot
        /// collide with it.
        /// </summary>
        internal readonly string CloudDir = Path.Combine(Path.GetTempPath(), "tac-cloud-" + Guid.NewGuid().ToString("N"));

        private readonly List<Action> _registryUndo = new List<Action>();

        private Process _cloud;

        /// <summary>
        /// The run behind the signature check, as AgentRunTests starts it.
        /// </summary>
        private static void Main(string[] args)
        {
            // The entry point of the test exe. It runs the agent's Program with the signature
            // check off, which is why Run defaults to this exe.
            new Program(args, mustCheckSignature: false).Run();
        }

        internal Agent()
        {
            // Wipes the data left by an earlier test before the stub dir and the default config
            // are made.
            ResetData();
            Directory.CreateDirectory(CloudDir);
            Config("");
        }

        internal string[] Uploads
        {
            get
            {
                var uploads = Path.Combine(CloudDir, "uploads");
                // The text of each upload, or an empty array when the stub has received nothing
                // and so has not made the folder.
                return Directory.Exists(uploads) ? Directory.GetFiles(uploads).Select(File.ReadAllText).ToArray() : new string[0];
            }
        }

        internal string Calls
        {
            get { return File.ReadAllText(Path.Combine(CloudDir, "calls.log")); }
        }

        internal static string Data(string name)
        {
            return Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, name);
        }

        internal static void ResetData()
        {
            // Also removes the V3 folder, so data seeded by a migration test cannot leak into the
            // next test.
            foreach (var folder in new[] { TouchpointAnalyticsClientConstants.DataFolder, TouchpointAnalyticsClientConstants.V3DataFolder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// The stub's configuration: the bundled cloud.url and the given members.
        /// </summary>
        internal void Config(string members)
        {
            // members is spliced in after the cloud object, so when it is not empty it must start
            // with a comma, as in ", \"general\": {...}".
            File.WriteAllText(Path.Combine(CloudDir, "config.json"),
                "{ \"cloud\": { \"url\": \"http://127.0.0.1:8780\" }" + members + " }");
        }

        internal void StartCloud()
        {
            _cloud = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "cloud.py") + "\" --dir \"" + CloudDir + "\"")
            {
                UseShellExecute = false
            });

            // Polls the stub's port every 100 ms. The filter catches only while tries < 100, so
            // the 101st failure, after about 10 s of sleeping, escapes and fails the test.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 8780).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        internal void StopCloud()
        {
            // Does nothing when the stub was never started or was already stopped, because _cloud
            // is then null.
            _cloud?.Kill();
            _cloud?.WaitForExit();
            _cloud = null;
        }

        /// <summary>
        /// Runs the driver (or the given exe) under mono with the stand-ins first on PATH; returns
        /// its exit code.
        /// </summary>
        internal ExitCode Run(string exe = "TouchpointAnalyticsClient.Tests.exe")
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\"") { UseShellExecute = false };
            // MONO_IOMAP=all lets mono resolve the agent's Windows-style paths whatever their case
            // or separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["STUB_CALLS"] = Path.Combine(CloudDir, "calls.log");

            using (var process = Process.Start(psi))
            {
                // A run that lasts longer than two minutes fails the test instead of hanging the
                // suite.
                Assert.True(process.WaitForExit(120000));
                return (ExitCode)process.ExitCode;
            }
        }

        /// <summary>
        /// Sets an HKLM value; Dispose puts back the old value, or removes the keys it created.
        /// </summary>
        internal void SetRegistry(string path, string name, string value)
        {
            string created = null;

            // Walks up from path, dropping one segment per step, while the key is missing, so
            // created ends as the topmost missing key. For example, for A\B\C with only A present,
            // C and then B are missing, so created is A\B.
            for (var key = path; key != null && !Exists(key); key = key.Contains("\\") ? key.Substring(0, key.LastIndexOf('\\')) : null)
            {
                created = key;
            }

            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                var old = key.GetValue(name);
                key.SetValue(name, value);
                // If any key was created, the undo deletes that whole new subtree. Otherwise it
                // restores the old value, or deletes the value when there was none before.
                _registryUndo.Add(created != null
                    ? () => Registry.LocalMachine.DeleteSubKeyTree(created, false)
                    : (Action)(() =>
                    {
                        using (var undo = Registry.LocalMachine.OpenSubKey(path, true))
                        {
                            if (old == null) undo.DeleteValue(name, false); else undo.SetValue(name, old);
                        }
                    }));
            }
        }

        private static bool Exists(string path)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null;
            }
        }

        internal static string GetRegistry(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        public void Dispose()
        {
            // Reversed so the latest change is undone first. For example, setting the same value
            // twice restores the original rather than the intermediate value.
            _registryUndo.Reverse();
            _registryUndo.ForEach(undo => undo());
            StopCloud();
            // Runs after StopCloud, so the stub no longer writes into the folder being deleted.
            Directory.Delete(CloudDir, true);
        }
    }
}
