/*
 * Finds an application's most recent file through the user's automatic jump lists, but only while
 * enabled. Jump-list files are taken from newest to oldest by write time, and only those whose
 * AppIdDescription equals the process name, ignoring case, are kept. The newest entry of the first
 * such file becomes the document, identified by its full path.
 */
using System;
using System.IO;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// When enabled, answers an application's most recent file from the user's jump lists,
    /// the newest jump-list file first.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Volatile because SetIsEnabled and GetRecentDocument may run on different threads.
        /// </summary>
        private volatile bool _isEnabled;

        public void SetIsEnabled(bool isEnabled) => _isEnabled = isEnabled;

        /// <summary>
        /// Returns null when disabled, when the folder is missing, or when no entry matches. Every
        /// jump-list file is loaded on each call, because ordering needs all of them.
        /// </summary>
        public DocumentInfo GetRecentDocument(ApplicationInfo application)
        {
            var folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Recent", "AutomaticDestinations"));
            if (!_isEnabled || !folder.Exists)
                return null;

            // The newest matching file wins, even if an older matching file holds a more recently
            // modified entry.
            var path = folder.GetFiles("*.automaticDestinations-ms")
                .Select(file => new AutomaticDestinationWithTimestamp(JumpList.Automatic.AutomaticDestination.LoadFile(file.FullName), file.LastWriteTimeUtc))
                .OrderByDescending(destination => destination.Timestamp)
                .Where(destination => string.Equals(destination.AutomaticDestination.AppIdDescription, application.ProcessName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(destination => destination.AutomaticDestination.DestListEntries.OrderByDescending(entry => entry.LastModified))
                .Select(entry => entry.Path)
                .FirstOrDefault();

            // The full path is the document name, and the bare file name is its group.
            return path == null ? null : new DocumentInfo
            {
                DocumentName = path,
                DocumentGroupName = Path.GetFileName(path),
                DocumentType = ApplicationDocumentTypes.File,
                Title = application.WindowTitle
            };
        }
    }
}
