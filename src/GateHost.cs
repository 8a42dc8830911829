/*
 * Hosts a bundled web app in a WebView2 window and confines it to a mapped virtual host. The Shown
 * handler runs Start, which installs navigation, request, permission and download filters and
 * binds the feedback bridge before loading the start page. NavigationCompleted sets Ready unless the
 * navigation was cancelled; ConfirmClose reads Ready along with the close flags to decide whether
 * to ask the page about unsaved edits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S1133")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048")]
internal class GateHost : Form
{
    readonly WebView2 View = new WebView2();
    /// <summary>
    /// Ready holds whether the latest navigation that was not cancelled succeeded; CloseAllowed lets
    /// the next close pass unchecked; ClosingNow marks a close check that is still awaiting the page.
    /// </summary>
    bool Ready, ClosingNow, CloseAllowed;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S1354")]
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { Application.Run(new GateHost()); }
        catch (Exception exception)
        {
            Environment.ExitCode = 1;
            MessageBox.Show(exception.Message, "GATE could not open", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000")]
    GateHost()
    {
        Text = "GATE";
        Size = new Size(1280, 900);
        MinimumSize = new Size(750, 550);
        View.Dock = DockStyle.Fill;
        Controls.Add(View);
        // Start runs once the window is visible; if it fails, CloseAllowed lets ConfirmClose pass
        // without asking the page.
        Shown += async (s, e) =>
        {
            try { await Start(); }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "GATE could not open");
                CloseAllowed = true;
                Close();
            }
        };
        FormClosing += ConfirmClose;
    }

    /// <summary>
    /// Scheme, host and port must all match: a request on port 444 has ':444' in its left part and
    /// fails, and so does plain http.
    /// </summary>
    static bool Local(string value) => Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
        && uri.GetLeftPart(UriPartial.Authority) == "https://gate.local";

    /// <summary>
    /// Only POST and its OPTIONS preflight to one exact address pass; an added query string no
    /// longer matches.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S4040")]
    internal static bool FeedbackRequest(string method, string uri) => (method == "POST" || method == "OPTIONS") &&
        uri == "https://updates.example/api/feedback";

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Technical Debt Code Smell", "S3962")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S4508")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051")]
    async Task Start()
    {
        // A relative override is made absolute against the current directory below; the browser
        // profile and the feedback reports both live under this root.
        string root = Environment.GetEnvironmentVariable("GATE_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GATE");
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(Path.GetFullPath(root), "WebView"));
        await View.EnsureCoreWebView2Async(environment);

        CoreWebView2 web = View.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.Settings.IsPasswordAutosaveEnabled = false;
        web.SetVirtualHostNameToFolderMapping("gate.local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        web.NavigationStarting += (sender, eventArgs) => { if (!Local(eventArgs.Uri)) { eventArgs.Cancel = true; } };
        web.NewWindowRequested += (sender, eventArgs) => eventArgs.Handled = true;
        web.PermissionRequested += (sender, eventArgs) => eventArgs.State = CoreWebView2PermissionState.Deny;
        // The wildcard filter sends every request through the handler below; a request that is not
        // local, a local blob, inline data or the feedback call gets an empty 403 and never
        // reaches the network.
        web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (sender, eventArgs) =>
        {
            string uri = eventArgs.Request.Uri;
            if (Local(uri) || uri.StartsWith("blob:https://gate.local/", StringComparison.Ordinal) ||
                uri.StartsWith("data:", StringComparison.Ordinal) || FeedbackRequest(eventArgs.Request.Method, uri)) return;
            eventArgs.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403,
                "Offline application", "");
        };
        web.DownloadStarting += Downloading;
        // Binding and the Ready handler come before Source is set, so both are in place for the
        // first page load.
        await Productivity.FeedbackWeb.Bind(web, "https://gate.local/index.html", root, "GATE");
        web.NavigationCompleted += (sender, eventArgs) =>
        { if (eventArgs.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { Ready = eventArgs.IsSuccess; } };
        View.Source = new Uri("https://gate.local/index.html");
    }


    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S4586")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051")]
    async void ConfirmClose(object sender, FormClosingEventArgs e)
    {
        if (CloseAllowed || !Ready) { return; }
        // The cancel must be set before the first await, because the form reads e.Cancel as soon
        // as this async handler yields.
        e.Cancel = true;
        if (ClosingNow) { return; }
        ClosingNow = true;
        try
        {
            // The result comes back as JSON text, so it is true only when a download button exists
            // and is enabled; a missing or disabled button gives false, and the window closes
            // without asking.
            string saved = await View.CoreWebView2.ExecuteScriptAsync(
                "document.querySelector('#download')?.disabled===false");
            if (saved == "true" && MessageBox.Show(this, "Keep your edited PDF by using Download before closing. Close this window?",
                    "Close GATE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            // Close re-enters this handler, which now returns at once; declining simply leaves the
            // window open.
            CloseAllowed = true;
            Close();
        }
        finally { ClosingNow = false; }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S4584")]
    void Downloading(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        if (!e.DownloadOperation.Uri.StartsWith("blob:https://gate.local/", StringComparison.Ordinal)) { e.Cancel = true; return; }
        string name = Path.GetFileName(e.ResultFilePath);
        // For example, report.PDF lowers to .pdf, which offers PDF documents with pdf as the
        // default extension; an extension not listed cancels the download.
        string extension = Path.GetExtension(name).ToLowerInvariant();
        string filter;
        switch (extension)
        {
            case ".wav": filter = "WAV audio|*.wav"; break;
            case ".png": filter = "PNG image|*.png"; break;
            case ".json": filter = "JSON preset|*.json"; break;
            case ".pdf": filter = "PDF document|*.pdf"; break;
            default: e.Cancel = true; return;
        }
        using (var picker = new SaveFileDialog { Title = "Save a copy", Filter = filter, DefaultExt = extension.Substring(1),
            AddExtension = true, FileName = name, OverwritePrompt = true })
        {
            if (picker.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
            // An existing target that is a reparse point, such as a symbolic link, is refused.
            if (File.Exists(picker.FileName) && (File.GetAttributes(picker.FileName) & FileAttributes.ReparsePoint) != 0)
            { e.Cancel = true; MessageBox.Show(this, "Choose a regular file, not a link.", "GATE"); return; }
            e.ResultFilePath = picker.FileName;
            e.Handled = false;
        }
    }
}
