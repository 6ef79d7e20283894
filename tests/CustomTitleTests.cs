/*
 * Tests the custom-title plug-in, which names documents from window titles using rules in
 * CustomTitle.txt, kept in the plug-in's folder under the host's data directory. A rule line has
 * four fields separated by '|': process, regular expression, group name and document type. The
 * tests cover the default rules written at load, a rule appended while the host runs, an older
 * rules file at the top of the data folder being moved into place, and parsing and matching single
 * rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private static DocumentInfo Document(PluginHost host, string process, string title) =>
        host.GetDocuments(new ApplicationInfo { ProcessName = process, ProcessId = 1, WindowTitle = title }).SingleOrDefault();

    private static string RulesFile(PluginHost host) =>
        Path.Combine(host.Settings.GetSnapshot().DataDir(), "Plugins.CustomTitle", "CustomTitle.txt");

    [Fact]
    public void DefaultRulesAreWrittenAndNameTheDocument()
    {
        using var host = TestHost.Load("Plugins.CustomTitle");

        Assert.StartsWith("# Custom title rules", File.ReadAllText(RulesFile(host)));
        var document = Document(host, "Notepad", "*todo.txt - Notepad");
        Assert.Equal(("Document", "Notepad", "todo.txt"), (document.DocumentType, document.DocumentGroupName, document.DocumentName));
        Assert.Null(Document(host, "Notepad", "todo.txt - Editor"));
        // Setting defaultListProvider to true still leaves the unmatched title without a document.
        host.Settings.Set("defaultListProvider", "true");
        Assert.Null(Document(host, "Notepad", "todo.txt - Editor"));
    }

    [Fact]
    public void ChangedRulesFileIsReadAgain()
    {
        using var host = TestHost.Load("Plugins.CustomTitle");
        Assert.Null(Document(host, "code", "main.cs - Editor"));

        // The fields in order are process code, the pattern, group Code and type Source, as the
        // assertion below reads them back.
        File.AppendAllText(RulesFile(host), "code | ^(.+) - Editor$ | Code | Source\n");

        DocumentInfo document = null;
        // The appended rule is not seen at once. The loop therefore polls up to 50 times with a
        // 100 ms sleep after each miss, about 5 seconds in all, before the assertion fails.
        for (var i = 0; i < 50 && document == null; i++, Thread.Sleep(100))
            document = Document(host, "code", "main.cs - Editor");
        Assert.Equal(("Source", "Code", "main.cs"), (document?.DocumentType, document?.DocumentGroupName, document?.DocumentName));
    }

    [Fact]
    public void OldRulesFileOfTheDataFolderMovesIntoPlace()
    {
        var dataDir = TestHost.NewFolder();
        var oldRules = TestHost.Write(dataDir, "CustomTitle.txt", "word | ^(.+) - Word$ | Word | Document\n");

        // The host is built directly on dataDir so that the old CustomTitle.txt is already there
        // when the plug-in loads.
        using var host = new PluginHost(dataDir, ["Plugins.CustomTitle"]);

        Assert.False(File.Exists(oldRules));
        Assert.Equal("word | ^(.+) - Word$ | Word | Document\n", File.ReadAllText(RulesFile(host)));
        // The process WORD matches the rule for word, so process names are compared without regard
        // to case.
        Assert.Equal("letter.docx", Document(host, "WORD", "letter.docx - Word")?.DocumentName);
    }

    [Fact]
    public void RuleLineNeedsFourFieldsAndNamesByItsGroupElseTheMatch()
    {
        Assert.Null(CustomTitleRule.Parse("notepad | ^(.+) - Notepad$ | Notepad"));

        var application = new ApplicationInfo { ProcessName = "Mail", WindowTitle = "Inbox - Mail" };
        // Without a capture group the whole title becomes the name; with one, group 1 does.
        Assert.Equal("Inbox - Mail", CustomTitleRule.Parse("mail | ^.+ - Mail$ | Mail | Folder").Match(application).DocumentName);
        Assert.Equal("Inbox", CustomTitleRule.Parse("mail | ^(.+) - Mail$ | Mail | Folder").Match(application).DocumentName);
        // A rule for a different process gives null even though its pattern fits the title.
        Assert.Null(CustomTitleRule.Parse("outlook | ^(.+) - Mail$ | Mail | Folder").Match(application));
    }
}
