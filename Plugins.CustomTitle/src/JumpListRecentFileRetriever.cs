/*
 * Looks up the full path of a recently used file by its bare name in Windows automatic jump list
 * files. Parsed files are cached by path and last write time, so an unchanged file is not parsed
 * again. Each lookup rescans the folder, drops cache entries whose files are gone, reparses
 * changed files, and picks the most recently used matching entry, comparing its time with the
 * start of the given process. The IsEnabled flag is only stored and reported here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a recent file by its name in the user's automatic jump lists.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Keyed by full file path and guarded by a lock on itself.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _destinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        /// <summary>
        /// volatile, so a flag set on one thread is seen by reads on others.
        /// </summary>
        private volatile bool _isEnabled;

        public bool IsEnabled => _isEnabled;

        public void SetIsEnabled(bool isEnabled)
        {
            _isEnabled = isEnabled;
        }

        private static string AutomaticDestinationsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        /// <summary>
        /// The path of the most recently used entry named fileName. isIncompleteFail is true when no entry was
        /// found, or only one last used before the process started (its jump list is not written yet).
        /// </summary>
        public (string path, bool isIncompleteFail) GetRecentFilePathDocument(string fileName, int processId)
        {
            // Names match ignoring case, so "Report.docx" matches C:\Docs\report.DOCX; across all
            // lists the entry with the latest LastUsed wins.
            var entry = LoadDestinations()
                .SelectMany(d => d.AutomaticDestination.DestListEntries)
                .Where(e => string.Equals(GetFileName(e.Path), fileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.LastUsed)
                .FirstOrDefault();
            if (entry == null)
                return (null, true);

            DateTime processStart;
            try
            {
                processStart = Process.GetProcessById(processId).StartTime;
            }
            catch (Exception)
            {
                // If the process start cannot be read, for example because the process has exited,
                // the path is still returned but flagged incomplete.
                return (entry.Path, true);
            }
            // Incomplete when the entry was last used before the process started, so the process's
            // own use of the file is not recorded yet.
            return (entry.Path, entry.LastUsed < processStart);
        }

        private static string GetFileName(string path)
        {
            // With no separator LastIndexOfAny gives -1, so the whole string is taken as the name.
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        private IEnumerable<AutomaticDestinationWithTimestamp> LoadDestinations()
        {
            string[] files = Directory.Exists(AutomaticDestinationsDir)
                ? Directory.GetFiles(AutomaticDestinationsDir, "*.automaticDestinations-ms")
                : new string[0];
            lock (_destinations)
            {
                foreach (var removed in _destinations.Keys.Except(files).ToArray())
                    _destinations.Remove(removed);
                foreach (var file in files)
                {
                    var timestamp = File.GetLastWriteTimeUtc(file);
                    // An unchanged write time means the cached parse is reused.
                    if (_destinations.TryGetValue(file, out var known) && known.Timestamp == timestamp)
                        continue;
                    try
                    {
                        _destinations[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        // A file that fails to parse is logged and removed, so no older parse of
                        // it is kept.
                        _destinations.Remove(file);
                    }
                }
                // A copy is returned so that the caller enumerates outside the lock.
                return _destinations.Values.ToArray();
            }
        }
    }
}
