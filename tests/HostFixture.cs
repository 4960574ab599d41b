/*
 * Gives a test class a host runtime in a fresh temporary data folder with all parts loaded, and
 * deletes both on dispose. The order matters: the folder is created, the optional callback writes
 * into it, and only then are parts loaded, so plugins find the prepared files at load time. The
 * assembly attribute keeps tests that set process-wide environment variables from running at the
 * same time.
 */
using System;
using System.IO;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host stand-in with every part loaded, in a data folder of its own.</summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Used when xUnit creates the fixture itself, and prepares nothing in the data folder.
        /// </summary>
        public HostFixture() : this(_ => { }, true)
        {
        }

        /// <param name="prepareDataDir">writes into the data folder before the parts load</param>
        public static HostFixture Create(Action<string> prepareDataDir)
        {
            return new HostFixture(prepareDataDir, true);
        }

        private HostFixture(Action<string> prepareDataDir, bool _)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own
            // folder name.
            DataDir = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            prepareDataDir(DataDir);
            Host = new HostRuntime(DataDir);
            Host.LoadParts();
        }

        public string DataDir { get; }
        public HostRuntime Host { get; }

        public DocumentInfo Doc(string processName, int processId, string title)
        {
            // Each call asks a newly created document tracker, so no tracking state carries over
            // between calls.
            return Host.CreateDocumentTracker().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title });
        }

        public void Dispose()
        {
            // The host is disposed first. The recursive delete then removes the folder with
            // everything tests wrote under it.
            Host.Dispose();
            Directory.Delete(DataDir, true);
        }
    }
}
