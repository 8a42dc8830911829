/*
 * Checks SuiteFeedback, which saves feedback reports tagged with an app name as JSON files under
 * FeedbackReports in a root folder and reads them back. Each test uses a fresh temporary root.
 */
using System;
using System.IO;
using System.Threading;
using Productivity;
using Xunit;

public class SuiteFeedbackTests
{
    static string NewRoot() => Path.Combine(Path.GetTempPath(), "gate-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void SavedReportsReadBackNewestFirst()
    {
        var store = new SuiteFeedback(NewRoot(), "GATE");
        store.Save("issue", " Ann ", " It broke. ");
        // Pauses so the second report is saved strictly later and the newest-first order is fixed.
        Thread.Sleep(5);
        store.Save("recommendation", null, "Add a tab.");
        var reports = store.Read();
        Assert.Equal(2, reports.Count);
        // A null name reads back as empty, and the older report below shows name and message
        // trimmed of surrounding spaces.
        Assert.Equal(new[] { "recommendation", "", "Add a tab.", "GATE" },
            new[] { reports[0].kind, reports[0].name, reports[0].message, reports[0].app });
        Assert.Equal(new[] { "issue", "Ann", "It broke.", "GATE" },
            new[] { reports[1].kind, reports[1].name, reports[1].message, reports[1].app });
    }

    [Fact]
    public void SaveRefusesEmptyMessageAndUnknownKind()
    {
        var store = new SuiteFeedback(NewRoot(), "GATE");
        Assert.Throws<InvalidDataException>(() => store.Save("issue", "Ann", "  "));
        Assert.Throws<InvalidDataException>(() => store.Save("praise", "Ann", "Nice."));
        Assert.Empty(store.Read());
    }

    [Fact]
    public void ReadSkipsOtherNamesAndFailsOnMismatchedReports()
    {
        string root = NewRoot();
        var store = new SuiteFeedback(root, "GATE");
        string saved = Path.Combine(root, "FeedbackReports", store.Save("issue", "", "Slow.").id + ".json");
        // A file whose name is not a report id is skipped rather than parsed.
        File.WriteAllText(Path.Combine(root, "FeedbackReports", "notes.json"), "not json");
        Assert.Single(store.Read());
        // The same files read under another app name fail instead of being filtered out.
        Assert.Throws<InvalidDataException>(() => new SuiteFeedback(root, "OTHER").Read());
        // A copy under a new id no longer matches the id inside it, so Read fails.
        File.Copy(saved, Path.Combine(root, "FeedbackReports", Guid.NewGuid().ToString("D") + ".json"));
        Assert.Throws<InvalidDataException>(() => store.Read());
    }
}
