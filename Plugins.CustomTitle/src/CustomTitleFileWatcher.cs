/*
 * Raises Changed when one file is changed, created, deleted or renamed away, or when its folder is
 * renamed to or from its path while the file is inside. Two watchers sit on the folder one level
 * above the file's own folder: one is filtered to the file name across subdirectories, and the
 * other catches renames of any entry there. Start rebuilds both under a shared lock, and Stop
 * disposes them.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _syncLock;
        private FileSystemWatcher _fileWatcher;
        private FileSystemWatcher _directoryWatcher;
        private readonly string _filePath;
        private readonly string _fileName;
        private readonly string _directoryPath;
        private readonly string _parentDirectoryPath;

        public event EventHandler Changed;

        /// <summary>
        /// For "C:\a\b\title.txt" the fields become "title.txt", "C:\a\b" and "C:\a"; the empty
        /// delegate lets Changed be invoked with no subscribers.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            _syncLock = new object();
            Changed = delegate { };
            _filePath = path;
            _fileName = Path.GetFileName(path);
            _directoryPath = Path.GetDirectoryName(path);
            _parentDirectoryPath = Path.GetDirectoryName(_directoryPath);
        }

        public void Start()
        {
            lock (_syncLock)
            {
                // Stopping first lets Start be called again without leaving the previous watchers
                // running.
                Stop();
                try
                {
                    // Watching the grandparent folder with subdirectories included keeps the file
                    // in view while its own folder is renamed or recreated; the full-path check in
                    // OnChanged drops same-named files in other folders.
                    _fileWatcher = new FileSystemWatcher(_parentDirectoryPath, _fileName);
                    _fileWatcher.Changed += new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Created += new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Deleted += new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Renamed += new RenamedEventHandler(OnParentDirectoryRenamed);
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.EnableRaisingEvents = true;
                    _directoryWatcher = new FileSystemWatcher(_parentDirectoryPath);
                    _directoryWatcher.Renamed += new RenamedEventHandler(OnParentDirectoryRenamed);
                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // Failures, such as a parent folder that does not exist, are only logged and
                    // may leave the watcher raising no events.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (_syncLock)
            {
                if (_fileWatcher != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;
                    // Removing a newly created delegate works because delegates with the same
                    // target and method compare equal.
                    _fileWatcher.Created -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Deleted -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Renamed -= new RenamedEventHandler(OnParentDirectoryRenamed);
                    _fileWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }
                // The folder watcher is checked on its own because Start may have thrown after
                // creating only the file watcher.
                if (_directoryWatcher == null)
                {
                    return;
                }
                _directoryWatcher.EnableRaisingEvents = false;
                _directoryWatcher.Renamed -= new RenamedEventHandler(OnParentDirectoryRenamed);
                _directoryWatcher.Dispose();
                _directoryWatcher = null;
            }
        }

        private void OnChanged(object source, FileSystemEventArgs eventArgs)
        {
            bool changed;
            lock (_syncLock)
            {
                // A null file watcher means Stop has run, so events still queued from the disposed
                // watchers are ignored.
                changed = _fileWatcher != null && string.Compare(eventArgs.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0;
            }
            // raised outside the lock: a handler may wait for a lock held by one who is stopping this watcher
            if (changed)
            {
                OnChanged();
            }
        }

        private void OnParentDirectoryRenamed(object source, RenamedEventArgs eventArgs)
        {
            // Matches three cases: the file's folder is renamed away and still holds the file,
            // another folder is renamed to the folder's path and holds the file, or the file
            // itself is renamed away.
            if (string.Compare(eventArgs.OldFullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(eventArgs.FullPath, _fileName)) || string.Compare(eventArgs.FullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(eventArgs.FullPath, _fileName)) || string.Compare(eventArgs.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        private void OnChanged()
        {
            Changed.Invoke(this, EventArgs.Empty);
        }
    }
}
