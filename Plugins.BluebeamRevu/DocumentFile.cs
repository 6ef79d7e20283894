/*
 * One immutable entry from the document database. The retriever keys on FileName, builds the path
 * from FolderPath and uses LastWriteTimeUtc to choose among duplicates.
 */
using System;

internal class DocumentFile
{
  public string FolderPath { get; }
  public string FileName { get; }
  public DateTime LastWriteTimeUtc { get; }
  public int Number { get; }
  public string Category { get; }
  public string Label { get; }

  public DocumentFile(
    string folderPath,
    string fileName,
    DateTime lastWriteTimeUtc,
    int number,
    string category,
    string label)
  {
    FolderPath = folderPath;
    FileName = fileName;
    LastWriteTimeUtc = lastWriteTimeUtc;
    Number = number;
    Category = category;
    Label = label;
  }
}
