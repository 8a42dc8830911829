/*
 * Connects the page's feedback requests to local report storage. Bind marks the exact start page
 * with a flag script. It then answers each matching web message with the saved reports or a newly
 * saved report, echoing the request's id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
namespace Productivity {
internal static class FeedbackWeb
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "HAA0603")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S4457")]
    internal static async Task Bind(CoreWebView2 web, string page, string root, string product)
    {
        SuiteFeedback store = new SuiteFeedback(root, product);
        await web.AddScriptToExecuteOnDocumentCreatedAsync(
            "if(window.top===window && location.href===" + store.Json.Serialize(page) + "){window.suiteFeedbackDesktop=true;}");
        web.WebMessageReceived += (sender, e) =>
        {
            // Messages from any other address, or arriving after the view has moved on, are
            // ignored.
            if (e.Source != page) { return; }
            if (e.Source != web.Source) { return; }
            string id = null;
            try
            {
                string json = e.WebMessageAsJson;
                // A plain text check skips unrelated messages before full parsing.
                if (json.IndexOf("\"feedbackRequest\"", StringComparison.Ordinal) < 0) { return; }
                var message = store.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                if (message == null || !message.ContainsKey("feedbackRequest")) { return; }
                id = message["feedbackRequest"] as string;
                if (!Guid.TryParseExact(id, "D", out _)) { return; }
                // An empty report object asks for the saved list, and any other is saved. A
                // missing key or wrong type throws into the catch, which replies with an error
                // only when the id was valid and the page is still shown.
                var report = (System.Collections.Generic.Dictionary<string, object>)message["report"];
                object data = report.Count == 0 ? (object)new { reports = store.Read() } : new { report = store.Save((string)report["kind"], (string)report["name"], (string)report["message"]) };
                web.PostWebMessageAsJson(store.Json.Serialize(new { feedbackReply = id, value = data }));
            }
            catch
            {
                if (id != null && web.Source == page)
                {
                    web.PostWebMessageAsJson(store.Json.Serialize(new { feedbackReply = id, error = "Could not access feedback." }));
                }
            }
        };
    }
}
}
