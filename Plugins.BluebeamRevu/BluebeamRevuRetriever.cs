using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UseCache)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
  /// <summary>
  /// Last write time of each version's database file when it was last parsed; a mismatch forces
  /// FetchDocumentMappings to read it again.
  /// </summary>
  private readonly Dictionary<int, DateTime> _lastWriteTimeUtcs = new();
  /// <summary>
  /// Per major version, maps a file name without extension to its newest entry.
  /// </summary>
  private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentFile>> _documentNameMappings = new();

  /// <inheritdoc/>
  protected override bool CheckForProcess(ApplicationInfo application)
  {
    string? processName = application.ProcessName;
    if (processName == null)
    {
      return false;
    }

    return processName.IsAnyOfIgnoringCase("Notepad", "Revu");
  }

  /// <inheritdoc/>
  protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
  {
    // The major version selects the database folder, so without it no lookup is possible.
    if (application.ProductMajorPart == null)
    {
      return null;
    }

    try
    {
      string? text = ExtractWindowText(application.WindowTitle);
      if (text == null)
      {
        return null;
      }

      FetchDocumentMappings(application.ProductMajorPart.Value);

      DocumentFile? document = _documentNameMappings
        .GetValueOrDefault(application.ProductMajorPart.Value)
        ?.GetValueOrDefault(text.TrimEnd('*'));

      if (document == null)
      {
        ApplicationLog.WriteInfo($"Could not find document {text} in database", []);
        return null;
      }

      return ToDocumentInfo(document);
    }
    catch (Exception ex)
    {
      ApplicationLog.WriteError(ex);
      return null;
    }
  }

  private string? ExtractWindowText(string? windowTitle)
  {
    if (string.IsNullOrEmpty(windowTitle))
    {
      return null;
    }

    // Support multiple regex patterns
    string? result = MatchRegex("""^(.*) - Bluebeam Revu""", windowTitle);
    // The Notepad pattern runs only if the Revu one fails; the greedy (.*) makes the last " -
    // Bluebeam Revu" end the name.
    result ??= MatchRegex("""^(.*) - Notepad""", windowTitle);

    return result;
  }

  private void FetchDocumentMappings(int majorVersion)
  {
    var file = new FileInfo(BuildDocDbFilePath(majorVersion));
    if (!file.Exists)
    {
      // The error is logged once, since later calls find the empty entry. If the file appears
      // later, the missing timestamp cannot match it, so it is read then.
      if (!_documentNameMappings.ContainsKey(majorVersion))
      {
        ApplicationLog.WriteError($"File {file.FullName} does not exist", []);

        _documentNameMappings.Add(majorVersion, ReadOnlyDictionary<string, DocumentFile>.Empty);
      }

      return;
    }

    // Already fetched, no need to do this again
    if (_documentNameMappings.GetValueOrDefault(majorVersion) != null && file.LastWriteTimeUtc == _lastWriteTimeUtcs.GetValueOrDefault(majorVersion))
    {
      return;
    }

    // Build the mapping to get the full path of the file name
    _documentNameMappings[majorVersion] = FetchDocuments(file)
      .Select(document => new
      {
        Name = Path.GetFileNameWithoutExtension(document.FileName),
        Document = document,
      })
      .GroupBy(pair => pair.Name)
      .Select(group => group.OrderByDescending(s => s.Document.LastWriteTimeUtc).First())
      .ToDictionary(pair => pair.Name, pair => pair.Document);
    _lastWriteTimeUtcs[majorVersion] = file.LastWriteTimeUtc;
  }

  private DocumentFile[] FetchDocuments(FileInfo docFile)
  {
    try
    {
      // On a read failure the empty result still replaces the mapping and its timestamp is stored,
      // so an unchanged bad file is not retried.
      using var stream = docFile.OpenRead();
      using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8);

      return DocumentReader.ReadEntries(reader);
    }
    catch (Exception ex)
    {
      ApplicationLog.WriteError($"Unable to read file {docFile.FullName}: ", ex);
      return [];
    }
  }

  private DocumentInfo ToDocumentInfo(DocumentFile document)
  {
    // The group name keeps the extension, and the document name is the folder joined with the file
    // name.
    return new DocumentInfo
    {
      DocumentGroupName = document.FileName,
      DocumentName = Path.Combine(document.FolderPath, document.FileName),
      DocumentType = "Document",
    };
  }

  private string BuildDocDbFilePath(int majorVersion)
  {
    // For major version 20 this gives the Documents folder plus Bluebeam Software\Revu My
    // Data\20\SortDocDB.dat.
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), $@"Bluebeam Software\Revu My Data\{majorVersion}\SortDocDB.dat");
  }

  private static string? MatchRegex(string pattern, string content)
  {
    Match match;
    try
    {
      match = Regex.Match(content, pattern); // Parse content with regex
    }
    catch (Exception ex)
    {
      ApplicationLog.WriteError(ex);
      return null;
    }

    // Fewer than two groups means the pattern has no capture group.
    if (!match.Success || match.Groups.Count < 2)
    {
      return null;
    }

    // Notice we are using "match.Groups[1]" instead of "match.Groups[0]"
    return match.Groups.Cast<Group>().Skip(1).Select(x => x.ToString()!.Trim()).FirstOrDefault();
  }
}
