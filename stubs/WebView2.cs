/*
 * Stand-in for the WebView2 package, compiled in its place where its Windows-only browser runtime
 * cannot run. It plays the browser and lets the console play the page and its user: each line on
 * standard input is one act (a web message, navigate, request, open, permission, download, close)
 * answered by one line on standard output, and the line after a printed script is its JSON result.
 * It renders nothing and reaches no network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// Only the status code is kept here and content, reason phrase and headers are dropped,
        /// whereas WebView2 builds its response from all of them.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase,
            string headers) => new CoreWebView2WebResourceResponse { StatusCode = statusCode };
    }

    public class CoreWebView2WebResourceResponse { public int StatusCode; }
    public class CoreWebView2WebResourceRequest { public string Method, Uri; }
    public class CoreWebView2DownloadOperation { public string Uri; }
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled, IsStatusBarEnabled, IsGeneralAutofillEnabled, IsPasswordAutosaveEnabled;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool Handled; }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source, WebMessageAsJson; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request;
        public CoreWebView2WebResourceResponse Response;
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation;
        public string ResultFilePath;
        public bool Cancel, Handled;
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool filtered;
        int scripts;
        TaskCompletionSource<string> script;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored here, unlike WebView2, which limits access to the mapped host
        /// by it.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = folderPath;

        /// <summary>
        /// The URI pattern and context are ignored: one call makes every later request raise
        /// WebResourceRequested, whereas WebView2 raises it only for requests matching a registered
        /// filter.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filtered = true;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult((++scripts).ToString());

        /// <summary>Prints the script; the next input line is its JSON result.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            script = new TaskCompletionSource<string>();
            Console.WriteLine(javaScript);
            return script.Task;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);

        /// <summary>One line of the console: the answer to a pending script, else an act.</summary>
        public void Input(string line)
        {
            TaskCompletionSource<string> answer = script;
            script = null;
            if (answer != null) { answer.SetResult(line); return; }
            if (line.StartsWith("{", StringComparison.Ordinal)) { PostMessage(line); return; }
            string[] word = line.Split(new[] { ' ' }, 4);
            switch (word[0])
            {
                case "navigate": Console.WriteLine(Navigate(word[1])); break;
                case "request": Console.WriteLine(Request(word[1], word[2])); break;
                case "open": Console.WriteLine(Open(word[1])); break;
                case "permission": Console.WriteLine(Permission(word[1])); break;
                case "download": Console.WriteLine(Download(word[1], word[2], word.Length > 3 ? word[3] : "")); break;
                default: Console.WriteLine("unknown act: " + word[0]); break;
            }
        }

        public void PostMessage(string json) => WebMessageReceived?.Invoke(this,
            new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });

        /// <summary>Returns "cancelled", or the IsSuccess that NavigationCompleted was given.</summary>
        public string Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Both navigation events are raised before Navigate returns, whereas WebView2's
            // Navigate returns at once and raises them later.
            NavigationStarting?.Invoke(this, starting);
            bool success = false;
            if (!starting.Cancel)
            {
                Source = uri;
                success = Request("GET", uri) == "200";
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success,
                WebErrorStatus = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown });
            return starting.Cancel ? "cancelled" : "IsSuccess " + success;
        }

        /// <summary>Returns the host's status, 200 or 404 for a mapped file, or "network".</summary>
        public string Request(string method, string uri)
        {
            var requested = new CoreWebView2WebResourceRequestedEventArgs
            { Request = new CoreWebView2WebResourceRequest { Method = method, Uri = uri } };
            if (filtered) { WebResourceRequested?.Invoke(this, requested); }
            if (requested.Response != null) { return requested.Response.StatusCode.ToString(); }
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address) || !folders.TryGetValue(address.Host, out string folder))
            { return "network"; }
            return File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'))) ? "200" : "404";
        }

        public string Open(string uri)
        {
            var requested = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, requested);
            return requested.Handled ? "blocked" : "opened";
        }

        public string Permission(string kind)
        {
            var requested = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, requested);
            return kind + " " + requested.State;
        }

        /// <summary>Returns "cancelled", or the path that TEXT was written to.</summary>
        public string Download(string uri, string name, string text)
        {
            var starting = new CoreWebView2DownloadStartingEventArgs
            {
                DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri },
                ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name)
            };
            DownloadStarting?.Invoke(this, starting);
            if (starting.Cancel) { return "cancelled"; }
            Directory.CreateDirectory(Path.GetDirectoryName(starting.ResultFilePath));
            File.WriteAllText(starting.ResultFilePath, text);
            return starting.ResultFilePath;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Setting it navigates and prints the result.</summary>
        public Uri Source { set => Console.WriteLine(CoreWebView2.Navigate(value.AbsoluteUri)); }

        /// <summary>Creates the browser and starts reading the console's acts onto the window's thread.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment is ignored, unlike WebView2, which starts the browser from it.
            CoreWebView2 = new CoreWebView2();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null && !IsDisposed;)
                {
                    try { Invoke((Action)(() => { if (line == "close") { FindForm().Close(); } else { CoreWebView2.Input(line); } })); }
                    catch (Exception exception) { Console.WriteLine(exception.Message); }
                }
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }
    }
}
