/*
 * Names the current document of a running application. The first rule in CustomTitle.txt that
 * matches its process and window title decides the name. If no rule matches, the jump lists are
 * asked. The rules are parsed on first use and cached, and a file watcher clears the cache on each
 * change, so the next lookup parses the file again. A file that can't be read or parsed is logged
 * and treated as having no rules until it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Names the document of any application by the rules of the local rules file (see Rules.txt),
    /// read again whenever the file changes; with no matching rule, asks the jump lists.
    /// </summary>
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _contentDir;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        /// <summary>
        /// Started in the constructor and stopped by Dispose.
        /// </summary>
        private readonly CustomTitleFileWatcher _fileWatcher;
        /// <summary>
        /// Null means the rules must be reloaded. The watcher's handler sets it from another
        /// thread, hence volatile.
        /// </summary>
        private volatile CustomTitleRule[] _rules;

        public CustomTitleRetreiver(string assemblyDir, string contentDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _contentDir = contentDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _fileWatcher = new CustomTitleFileWatcher(GetLocalRulesFilePath());
            // Only clears the cache, so the file is read lazily on the next GetDocument, not on
            // every change event.
            _fileWatcher.Changed += (_, _) => _rules = null;
            _fileWatcher.Start();
        }

        public string GetLocalRulesFilePath() => Path.Combine(_contentDir, "CustomTitle.txt");

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            // Rules are tried in file order, and the first non-null match wins. The jump-list
            // answer may itself be null.
            var rules = _rules ??= LoadRules();
            return rules.Select(rule => rule.Match(application)).FirstOrDefault(document => document != null)
                ?? _jumpListRecentFileRetriever.GetRecentDocument(application);
        }

        /// <summary>
        /// Blank lines and lines starting with '#' after leading spaces are skipped, and malformed
        /// lines are dropped. A missing file or an invalid regex throws, so every rule is lost and
        /// an empty set is cached until the file changes.
        /// </summary>
        private CustomTitleRule[] LoadRules()
        {
            try
            {
                return File.ReadAllLines(GetLocalRulesFilePath())
                    .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                    .Select(CustomTitleRule.Parse)
                    .Where(rule => rule != null)
                    .ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return Array.Empty<CustomTitleRule>();
            }
        }

        public void Dispose() => _fileWatcher.Stop();
    }

    /// <summary>One line of the rules file: process name | title pattern | document group | document type.</summary>
    public class CustomTitleRule
    {
        public string ProcessName { get; private set; }
        public Regex TitlePattern { get; private set; }
        public string DocumentGroup { get; private set; }
        public string DocumentType { get; private set; }

        /// <summary>
        /// Fields are split on " | " exactly, with a space on each side, and then trimmed. "notepad
        /// | ^(.*) - Notepad$ | Text | File" yields four fields, but a bare '|' without spaces does
        /// not split.
        /// </summary>
        public static CustomTitleRule Parse(string line)
        {
            var fields = line.Split(" | ");
            // Any field count other than four is logged, and the line is dropped.
            if (fields.Length != 4)
            {
                ApplicationLog.WriteError("Custom title rule needs four fields:", line);
                return null;
            }

            return new CustomTitleRule
            {
                ProcessName = fields[0].Trim(),
                TitlePattern = new Regex(fields[1].Trim()),
                DocumentGroup = fields[2].Trim(),
                DocumentType = fields[3].Trim()
            };
        }

        /// <summary>
        /// The process name is compared without case. A null window title is matched as an empty
        /// string.
        /// </summary>
        public DocumentInfo Match(ApplicationInfo application)
        {
            if (!string.Equals(application.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase))
                return null;

            var match = TitlePattern.Match(application.WindowTitle ?? "");
            if (!match.Success)
                return null;

            // With a capture group, the name is group 1; otherwise it is the whole match. Pattern
            // "^(.*) - Notepad$" on "notes.txt - Notepad" gives "notes.txt".
            return new DocumentInfo
            {
                DocumentName = match.Groups.Count > 1 ? match.Groups[1].Value : match.Value,
                DocumentGroupName = DocumentGroup,
                DocumentType = DocumentType,
                Title = application.WindowTitle
            };
        }
    }
}
