/*
 * Tests the Bluebeam Revu document plug-in through the example PluginHost. Each test writes the
 * SortDocDB.dat file that the plug-in reads, using a major version of its own, then asks for the
 * document of a window described by process name, major version and window title, and expects at
 * most one DocumentInfo back. The cases cover choosing among entries with the same file name,
 * which titles and processes are accepted, a rewritten file and a version with no file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class BluebeamRevuTests : IDisposable
{
    /// <summary>
    /// HOME is process-wide, so the static constructor sets it once for the whole class to the
    /// folder that holds Documents. The tests keep apart by each using a different major version
    /// (20, 21 and 22).
    /// </summary>
    private static readonly string Documents = Path.Combine(TestHost.NewFolder(), "Documents");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own host, which Dispose
    /// releases.
    /// </summary>
    private readonly PluginHost _host = TestHost.Load("Plugins.BluebeamRevu");

    static BluebeamRevuTests()
    {
        Directory.CreateDirectory(Documents);
        Environment.SetEnvironmentVariable("HOME", Path.GetDirectoryName(Documents));
    }

    /// <summary>Writes SortDocDB.dat of that major version in the format DocumentReader reads.</summary>
    private static void WriteDocDb(int majorVersion, params (string Folder, string File, int Year)[] documents)
    {
        var path = Path.Combine(Documents, $@"Bluebeam Software\Revu My Data\{majorVersion}\SortDocDB.dat");
        using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
        {
            writer.Write(0u);
            writer.Write(0L);
            writer.Write((uint)documents.Length);
            foreach (var document in documents)
            {
                writer.Write(0L);
                writer.Write(false);
                writer.Write(document.Folder);
                writer.Write(document.File);
                writer.Write(new DateTime(document.Year, 1, 1).Ticks);
                writer.Write(1);
                writer.Write("Category");
                writer.Write(" Label ");
            }
        }
        // The write time is pushed ahead by the version plus the entry count. Version 22 with one
        // entry is stamped 23 minutes ahead, then 24 minutes ahead when rewritten with two
        // entries, so the two writes get different times even inside one clock tick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(majorVersion + documents.Length));
    }

    /// <summary>
    /// SingleOrDefault gives null when no document comes back and throws if more than one does.
    /// </summary>
    private DocumentInfo Document(string process, int? majorVersion, string title) =>
        _host.GetDocuments(new ApplicationInfo { ProcessName = process, ProcessId = 1, ProductMajorPart = majorVersion, WindowTitle = title }).SingleOrDefault();

    [Fact]
    public void RevuWindowShowsTheNewestDocumentOfItsName()
    {
        // Three entries share Plan A.pdf, and the one dated 2026 is expected although it is second
        // in the file. The title is "Plan A*" with the " - Bluebeam Revu" suffix, yet it still
        // resolves to Plan A.pdf.
        WriteDocDb(20, ("/old", "Plan A.pdf", 2024), ("/new", "Plan A.pdf", 2026), ("/old", "Plan A.pdf", 2025), ("/docs", "Spec.pdf", 2025));

        var document = Document("Revu", 20, "Plan A* - Bluebeam Revu");

        Assert.Equal(("Document", "Plan A.pdf", Path.Combine("/new", "Plan A.pdf")), (document.DocumentType, document.DocumentGroupName, document.DocumentName));
    }

    [Fact]
    public void TitleFollowsEitherPatternOfEitherProcess()
    {
        WriteDocDb(21, ("/docs", "Spec.pdf", 2025));

        Assert.Equal("/docs/Spec.pdf", Document("notepad", 21, "Spec - Notepad")?.DocumentName);
        // Each null case breaks one condition: a suffix of neither pattern, a name that is not in
        // the file, another process, or no major version.
        Assert.Null(Document("Revu", 21, "Spec - Word"));
        Assert.Null(Document("Revu", 21, "Other - Bluebeam Revu"));
        Assert.Null(Document("Word", 21, "Spec - Bluebeam Revu"));
        Assert.Null(Document("Revu", null, "Spec - Bluebeam Revu"));
    }

    [Fact]
    public void RewrittenFileIsReadAgainAndAMissingOneGivesNothing()
    {
        WriteDocDb(22, ("/first", "Plan.pdf", 2025));
        Assert.Equal("/first/Plan.pdf", Document("Revu", 22, "Plan - Bluebeam Revu").DocumentName);

        WriteDocDb(22, ("/second", "Plan.pdf", 2025), ("/docs", "Spec.pdf", 2025));
        Assert.Equal("/second/Plan.pdf", Document("Revu", 22, "Plan - Bluebeam Revu").DocumentName);

        // Version 99 has no SortDocDB.dat written, so no document comes back.
        Assert.Null(Document("Revu", 99, "Plan - Bluebeam Revu"));
    }

    public void Dispose() => _host.Dispose();
}
