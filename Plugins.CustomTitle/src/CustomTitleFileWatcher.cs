using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _syncLock;
        private EventHandler _onChanged;
        private FileSystemWatcher _fileWatcher;
        private FileSystemWatcher _directoryWatcher;
        private readonly string _filePath;
        private readonly string _fileName;
        private readonly string _directoryPath;
        private readonly string _parentDirectoryPath;

        public event EventHandler Changed
        {
            add
            {
                EventHandler comparand;
                EventHandler eventHandler = _onChanged;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange(ref _onChanged, comparand + value, eventHandler);
                } while (eventHandler != comparand);
            }
            remove
            {
                EventHandler comparand;
                EventHandler eventHandler = _onChanged;
                do
                {
                    comparand = eventHandler;
                    eventHandler = Interlocked.CompareExchange(ref _onChanged, comparand - value, eventHandler);
                } while (eventHandler != comparand);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            _syncLock = new object();
            _onChanged = delegate { };
            _filePath = path;
            _fileName = Path.GetFileName(path);
            _directoryPath = Path.GetDirectoryName(path);
            _parentDirectoryPath = Path.GetDirectoryName(_directoryPath);
            return;
        }

        public void Start()
        {
            lock (_syncLock)
            {
                Stop();
                try
                {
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
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            object syncLock = _syncLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncLock, ref lockTaken);
                if (_fileWatcher != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Created -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Deleted -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Renamed -= new RenamedEventHandler(OnParentDirectoryRenamed);
                    _fileWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }
                if (_directoryWatcher == null)
                {
                    return;
                }
                _directoryWatcher.EnableRaisingEvents = false;
                _directoryWatcher.Renamed -= new RenamedEventHandler(OnParentDirectoryRenamed);
                _directoryWatcher.Dispose();
                _directoryWatcher = null;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncLock);
                }
            }
        }

        private void OnChanged(object source, FileSystemEventArgs eventArgs)
        {
            object syncLock = _syncLock;
            bool lockTaken = false;
            bool changed;
            try
            {
                Monitor.Enter(syncLock, ref lockTaken);
                changed = _fileWatcher != null && string.Compare(eventArgs.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncLock);
                }
            }
            // raised outside the lock: a handler may wait for a lock held by one who is stopping this watcher
            if (changed)
            {
                OnChanged();
            }
        }

        private void OnParentDirectoryRenamed(object source, RenamedEventArgs eventArgs)
        {
            if (string.Compare(eventArgs.OldFullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(eventArgs.FullPath, _fileName)) || string.Compare(eventArgs.FullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(eventArgs.FullPath, _fileName)) || string.Compare(eventArgs.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        private void OnChanged()
        {
            _onChanged.Invoke(this, EventArgs.Empty);
            return;
        }
    }
}
