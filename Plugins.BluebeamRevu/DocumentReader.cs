/*
 * Reads SortDocDB.dat sequentially: a skipped 12-byte header, a uint count, then that many records
 * of fixed field order. Strings use BinaryReader's length-prefixed format.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
  public static DocumentFile[] ReadEntries(BinaryReader reader)
  {
    reader.ReadUInt32(); // Unknown
    reader.ReadInt64(); // Unknown

    uint count = reader.ReadUInt32(); // Document count

    // The range only repeats the read count times. ToArray forces every read before the caller
    // disposes the reader.
    return Enumerable
      .Range(1, (int)count)
      .Select(_ => ReadDocumentItem(reader))
      .ToArray();
  }

  private static DocumentFile ReadDocumentItem(BinaryReader reader)
  {
    reader.ReadInt64(); // Unknown
    reader.ReadBoolean(); // Unknown

    string folderPath = reader.ReadString();
    string fileName = reader.ReadString();
    var lastWriteTimeUtc = new DateTime(reader.ReadInt64());
    int number = reader.ReadInt32();
    string category = reader.ReadString();
    string label = reader.ReadString().Trim();

    return new DocumentFile(folderPath, fileName, lastWriteTimeUtc, number, category, label);
  }
}
