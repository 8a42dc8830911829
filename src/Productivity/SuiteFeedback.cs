/*
 * Keeps feedback reports as one JSON file each, named by the report's identifier, in a folder
 * under the data root. Save validates and writes a report; Read loads all of them newest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
namespace Productivity {
internal sealed class SuiteFeedback
{
    private readonly string folder, app;
    internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    internal SuiteFeedback(string root, string product) { folder = Path.Combine(root, "FeedbackReports"); app = product; }
    internal Report Save(string kind, string name, string message)
    {
        if ((kind != "issue" && kind != "recommendation") || string.IsNullOrWhiteSpace(message)) throw new InvalidDataException("Write your feedback first.");
        Directory.CreateDirectory(folder);
        var report = new Report { id = Guid.NewGuid().ToString("D"), app=app, kind = kind, name = (name ?? "").Trim(), message = message.Trim(), at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) };
        // Writing to a .tmp file first and then renaming it means Read, which lists only .json
        // files, never sees a half-written report.
        string path = Path.Combine(folder, report.id); using (var file = new StreamWriter(new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))) file.Write(Json.Serialize(report));
        File.Move(path + ".tmp", path + ".json"); return report;
    }
    internal List<Report> Read()
    {
        var reports = new List<Report>(); Directory.CreateDirectory(folder);
        // Files whose names are not identifiers, or that are reparse points, are skipped; any
        // other file that fails the checks fails the whole read.
        foreach (string path in Directory.EnumerateFiles(folder, "*.json")) { Guid id; if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out id) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) { var report = Json.Deserialize<Report>(File.ReadAllText(path)); if (report == null || report.app != app || report.message == null || id.ToString("D") != report.id) throw new InvalidDataException("A saved report is unreadable."); reports.Add(report); } }
        // The fixed-width UTC timestamp sorts in time order as text, and comparing y to x puts the
        // newest first.
        reports.Sort((x, y) => string.CompareOrdinal(y.at, x.at)); return reports;
    }
    internal sealed class Report { public string id, app, kind, name, message, at; public override string ToString() { return (kind == "recommendation" ? "Recommendation" : "Issue") + (string.IsNullOrEmpty(name) ? "" : " · " + name) + " · " + at; } }
}
}
