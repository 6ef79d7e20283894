using System;
using System.IO;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Watches the custom title configuration file for changes,
    /// including we need it because the file could be renamed and
    /// the FileSystemWatcher would not notice as it monitors a specified file.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// A lock object for thread safety in Start, Stop functions.
        /// </summary>
        private readonly object _watcherLock = new object();

        /// <summary>
        /// The event is fired when the file is changed.
        /// We only publicize the event and accomplish all
        /// watching logic in the class itself, including
        /// the detection of file being renamed, moved, restored etc.
        /// </summary>
        public event EventHandler Changed = delegate { };

        /// <summary>
        /// Watches the file directly.
        /// </summary>
        private FileSystemWatcher _fileWatcher;

        /// <summary>
        /// Watches the parent directory.
        /// </summary>
        private FileSystemWatcher _directoryWatcher;

        private readonly string _path;

        /// <summary>
        /// Name of the file including the extension.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Path of the parent directory.
        /// </summary>
        private readonly string _parentDirectory;

        /// <summary>
        /// Path of the great parent directory.
        /// </summary>
        private readonly string _greatParentDirectory;

        public CustomTitleFileWatcher(string path)
        {
            _path = path;
            _name = Path.GetFileName(path);
            _parentDirectory = Path.GetDirectoryName(path);
            // For a file directly under a drive root this is null, and Start then fails inside its
            // try block and only logs.
            _greatParentDirectory = Path.GetDirectoryName(_parentDirectory);
        }

        public void Start()
        {
            lock (_watcherLock)
            {
                try
                {
                    // Clears earlier watchers so a repeated Start never leaves two sets raising
                    // events. The lock is re-entrant, so calling Stop while holding it does not
                    // block.
                    Stop();

                    // Watching from the great-parent with subdirectories keeps the file visible
                    // when its parent directory is renamed or recreated. The name filter also
                    // matches same-named files in other subdirectories, so OnChanged compares full
                    // paths.
                    _fileWatcher = new FileSystemWatcher(_greatParentDirectory, _name);
                    _fileWatcher.IncludeSubdirectories = true;

                    _fileWatcher.EnableRaisingEvents = true;
                    _fileWatcher.Changed += OnChanged;
                    _fileWatcher.Deleted += OnChanged;
                    _fileWatcher.Renamed += OnChanged;
                    _fileWatcher.Created += OnChanged;

                    // Only renames are handled here. They cover the parent directory being renamed
                    // away or another directory being renamed to the parent's name.
                    _directoryWatcher = new FileSystemWatcher(_greatParentDirectory);
                    _directoryWatcher.IncludeSubdirectories = true;

                    _directoryWatcher.EnableRaisingEvents = true;
                    _directoryWatcher.Renamed += OnDirectoryRenamed;
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown. A watcher created before the failure stays
                    // assigned until the next Stop.
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (_watcherLock)
            {
                if (_fileWatcher != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Changed -= OnChanged;
                    _fileWatcher.Deleted -= OnChanged;
                    _fileWatcher.Renamed -= OnChanged;
                    _fileWatcher.Created -= OnChanged;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;
                    _directoryWatcher.Renamed -= OnDirectoryRenamed;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            lock (_watcherLock)
            {
                // A queued event can arrive after Stop has cleared the watcher; this drops it.
                if (_fileWatcher == null) return;
                if (string.Compare(e.FullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    // If the file is modified, created (possibly restored) or deleted,
                    // we just inform that it could be changed in any case.
                    HandleChanged();
                }
            }
        }

        private void OnDirectoryRenamed(object sender, RenamedEventArgs e)
        {
            // The parent directory has been renamed and the renamed directory
            // contains a file with the configuration file's name.
            if (string.Compare(e.OldFullPath, _parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, _name)) ||

            // A directory has been renamed to the parent directory and
            // contains the configuration file, or the configuration file
            // itself has been renamed.
                string.Compare(e.FullPath, _parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, _name)) ||
                string.Compare(e.OldFullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                HandleChanged();
            }
        }

        /// <summary>
        /// Changed starts with an empty delegate, so it is never null. When called from OnChanged,
        /// subscribers run while the lock is held.
        /// </summary>
        private void HandleChanged()
        {
            Changed.Invoke(this, EventArgs.Empty);
        }
    }
}
