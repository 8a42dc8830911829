using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// GateHost made by its own constructor and shown, so that its Shown handler runs Start; the
// stand-in browser's acts are called on the test's thread, which pumps the window's messages.
public class GateHostTests
{
    const BindingFlags Inner = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// A unique folder per test, since xUnit makes a new instance for each test, so saved reports
    /// never carry over between tests.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "gate-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();

    public GateHostTests()
    {
        // Set before any host is made, so Start uses this root; the first test instead writes a
        // file at this path to make Start fail.
        Environment.SetEnvironmentVariable("GATE_DATA_DIR", root);
        Console.SetOut(output);
    }

    static GateHost Create() => (GateHost)Activator.CreateInstance(typeof(GateHost), true);

    static GateHost Shown()
    {
        GateHost host = Create();
        host.Show();
        Until(() => Web(host) != null);
        return host;
    }

    static CoreWebView2 Web(GateHost host) =>
        ((WebView2)typeof(GateHost).GetField("View", Inner).GetValue(host)).CoreWebView2;

    static void Until(Func<bool> done)
    {
        // Pumps messages for up to 300 rounds of 10 ms, about three seconds, and returns quietly
        // on timeout, leaving the caller's assertion to fail.
        for (int i = 0; i < 300 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    string Post(CoreWebView2 web, string json)
    {
        // Cleared first so the result holds only what this one message printed: the reply
        // PostWebMessageAsJson wrote, or empty when the host sent none.
        output.GetStringBuilder().Clear();
        web.PostMessage(json);
        return output.ToString().Trim();
    }

    [Fact]
    public void StartFailsWhenTheDataRootIsAFile()
    {
        File.WriteAllText(root, "");
        // Start runs on a host that was never shown, and the IOException surfaces when the
        // returned task is awaited.
        var start = (Task)typeof(GateHost).GetMethod("Start", Inner).Invoke(Create(), null);
        Assert.ThrowsAny<IOException>(() => start.GetAwaiter().GetResult());
    }

    [Fact]
    public void StartLoadsTheBundledPageAndCloseAsksItOnlyWhenReady()
    {
        GateHost host = Shown();
        Assert.True((bool)typeof(GateHost).GetField("Ready", Inner).GetValue(host));
        Assert.Equal("cancelled", Web(host).Navigate("https://other.example/"));
        host.Close();
        // Closing while ready does not close at once: it runs a script mentioning #download, and
        // the form stays open until that script's answer arrives.
        Assert.Contains("#download", output.ToString());
        Assert.False(host.IsDisposed);
        // Answers the pending script with JSON false, after which the host finishes closing.
        Web(host).Input("false");
        Until(() => host.IsDisposed);
        Assert.True(host.IsDisposed);

        host = Shown();
        // The page is missing, so this navigation fails, and Close then disposes the host at once
        // without running a script.
        Web(host).Navigate("https://gate.local/missing.html");
        host.Close();
        Assert.True(host.IsDisposed);
    }

    [Fact]
    public void PageIsConfinedToGateLocal()
    {
        CoreWebView2 web = Web(Shown());
        Assert.Equal(new[] { "cancelled", "cancelled", "cancelled" }, new[] { web.Navigate("http://gate.local/"),
            web.Navigate("https://gate.local:444/"), web.Navigate("https://other.example/") });
        // Requests outside gate.local get 403 from the host. The exceptions are POST and OPTIONS
        // to this exact feedback endpoint with no query, which pass through as network traffic, as
        // do blob and data URIs.
        Assert.Equal(new[] { "403", "403", "403" }, new[] { web.Request("GET", "https://other.example/a.js"),
            web.Request("POST", "https://updates.example/api/feedback?a=1"), web.Request("GET", "https://updates.example/api/feedback") });
        Assert.Equal(new[] { "network", "network", "network", "network", "404" }, new[] {
            web.Request("POST", "https://updates.example/api/feedback"), web.Request("OPTIONS", "https://updates.example/api/feedback"),
            web.Request("GET", "blob:https://gate.local/1"), web.Request("GET", "data:text/plain,a"),
            web.Request("GET", "https://gate.local/missing.css") });
        Assert.Equal("blocked", web.Open("https://gate.local/index.html"));
        Assert.Equal("camera Deny", web.Permission("camera"));
    }

    [Fact]
    public void FeedbackBridgeSavesListsAndRefuses()
    {
        CoreWebView2 web = Web(Shown());
        var json = new JavaScriptSerializer();
        string id = Guid.NewGuid().ToString("D");
        var reply = json.Deserialize<Dictionary<string, object>>(Post(web,
            "{\"feedbackRequest\":\"" + id + "\",\"report\":{\"kind\":\"issue\",\"name\":\"Ann\",\"message\":\"It broke.\"}}"));
        // The reply echoes the request's GUID, and the saved report comes back with the id that
        // names its file under FeedbackReports.
        Assert.Equal(id, reply["feedbackReply"]);
        var report = (Dictionary<string, object>)((Dictionary<string, object>)reply["value"])["report"];
        Assert.Equal("It broke.", report["message"]);
        Assert.True(File.Exists(Path.Combine(root, "FeedbackReports", report["id"] + ".json")));

        id = Guid.NewGuid().ToString("D");
        // An empty report lists the saved reports instead of saving one.
        reply = json.Deserialize<Dictionary<string, object>>(Post(web, "{\"feedbackRequest\":\"" + id + "\",\"report\":{}}"));
        var reports = (System.Collections.ArrayList)((Dictionary<string, object>)reply["value"])["reports"];
        Assert.Equal(report["id"], ((Dictionary<string, object>)Assert.Single(reports))["id"]);

        Assert.Equal("{\"feedbackReply\":\"" + id + "\",\"error\":\"Could not access feedback.\"}", Post(web,
            "{\"feedbackRequest\":\"" + id + "\",\"report\":{\"kind\":\"issue\",\"name\":\"\",\"message\":\" \"}}"));
        // A request id that is not a GUID gets no reply at all, as does any message once the page
        // has navigated away.
        Assert.Equal("", Post(web, "{\"feedbackRequest\":\"1\",\"report\":{}}"));
        web.Navigate("https://gate.local/other.html");
        Assert.Equal("", Post(web, "{\"feedbackRequest\":\"" + id + "\",\"report\":{}}"));
    }

    [Fact]
    public void DownloadsOutsideGateLocalOrOfOtherTypesAreCancelled()
    {
        CoreWebView2 web = Web(Shown());
        Assert.Equal("cancelled", web.Download("https://other.example/a.pdf", "a.pdf", "x"));
        // Even a blob from gate.local is cancelled when its file type is not accepted, here .exe.
        Assert.Equal("cancelled", web.Download("blob:https://gate.local/1", "a.exe", "x"));
    }
}
