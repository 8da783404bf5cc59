// Stand-in for the WebView2 runtime, a browser engine that does not exist under Mono: only the types
// and members that Hauptfenster uses. It runs no HTML or JavaScript; it plays the page over standard
// input and output (see README.md): each input line is a page event, each output line what the
// program answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

public class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }

    /// <summary>
    /// browserExecutableFolder is ignored and no browser process starts here, unlike WebView2. Only
    /// the user data folder is created.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
    {
        if (userDataFolder != null)
        {
            Directory.CreateDirectory(userDataFolder);
        }
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        => new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
}

public class CoreWebView2WebResourceResponse
{
    internal Stream Content;
    internal int StatusCode;
    internal string ReasonPhrase, Headers;
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
}

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = new();
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string nachricht;

    internal CoreWebView2WebMessageReceivedEventArgs(string nachricht) => this.nachricht = nachricht;

    public string TryGetWebMessageAsString() => nachricht;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
}

public class CoreWebView2ContextMenuTarget
{
    public bool IsEditable { get; internal set; }
}

public class CoreWebView2ContextMenuItem
{
    public string Name { get; internal set; }
    public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
}

public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new();
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadOperation
{
    public CoreWebView2DownloadState State { get; private set; }

    public event EventHandler<object> StateChanged;

    internal void Fertig()
    {
        State = CoreWebView2DownloadState.Completed;
        StateChanged?.Invoke(this, null);
    }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2
{
    /// <summary>A browser's menu: edit commands, other entries and separators ("-").</summary>
    private static readonly string[] Browsermenue =
    {
        "back", "forward", "reload", "-", "undo", "redo", "-", "cut", "copy", "paste", "-",
        "selectAll", "-", "emoji", "-", "saveAs", "print", "-", "inspectElement",
    };

    private readonly Control fenster;
    private readonly List<Regex> filter = new();

    internal CoreWebView2(Control fenster, CoreWebView2Environment environment)
    {
        this.fenster = fenster;
        Environment = environment;
        new Thread(Lesen) { IsBackground = true }.Start();
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

    /// <summary>
    /// ResourceContext is ignored in this stub, so every URI matching the wildcard pattern counts,
    /// whatever kind of resource it is.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        => filter.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

    /// <summary>
    /// Navigation here is synchronous and loads nothing. It only raises NavigationStarting and, for
    /// a filtered URI, WebResourceRequested, then prints the response line. WebView2 navigates
    /// asynchronously and itself fetches URIs that no handler answers.
    /// </summary>
    public void Navigate(string uri)
    {
        var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, start);
        if (start.Cancel)
        {
            Console.WriteLine("abgebrochen " + uri);
            return;
        }
        if (!filter.Any(f => f.IsMatch(uri)))
        {
            return;
        }
        var anfrage = new CoreWebView2WebResourceRequestedEventArgs();
        anfrage.Request.Uri = uri;
        WebResourceRequested?.Invoke(this, anfrage);
        var r = anfrage.Response;
        if (r != null)
        {
            Console.WriteLine($"antwort {uri} {r.StatusCode} {r.Headers.Replace("\n", " | ")}");
        }
    }

    /// <summary>
    /// No script runs here: the script is printed and the result is always the text null, whereas
    /// WebView2 returns the script's result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Console.WriteLine("skript " + javaScript);
        return Task.FromResult("null");
    }

    /// <summary>Reads standard input line by line and hands each line to the UI thread.</summary>
    private void Lesen()
    {
        string zeile;
        while ((zeile = Console.In.ReadLine()) != null)
        {
            var z = zeile;
            try { fenster.BeginInvoke(new Action(() => Ausfuehren(z))); } catch { }
        }
    }

    private void Ausfuehren(string zeile)
    {
        var teile = zeile.Split(new[] { ' ' }, 3);
        var rest = zeile.Substring(teile[0].Length).Trim();
        switch (teile[0])
        {
            case "navigieren":
                Navigate(rest);
                break;
            case "fenster":
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = rest });
                break;
            case "menue":
                Menue(rest == "eingabe");
                break;
            case "speichern":
                Speichern(teile[1], teile.Length > 2 ? teile[2] : "");
                break;
            default:
                if (zeile.StartsWith("{"))
                {
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(zeile));
                }
                break;
        }
    }

    private void Menue(bool eingabe)
    {
        var e = new CoreWebView2ContextMenuRequestedEventArgs();
        e.ContextMenuTarget.IsEditable = eingabe;
        foreach (var name in Browsermenue)
        {
            e.MenuItems.Add(new CoreWebView2ContextMenuItem
            {
                Name = name == "-" ? "separator" : name,
                Kind = name == "-" ? CoreWebView2ContextMenuItemKind.Separator : CoreWebView2ContextMenuItemKind.Command,
            });
        }
        ContextMenuRequested?.Invoke(this, e);
        Console.WriteLine(e.Handled ? "kein menue" : "menue " + string.Join(" ",
            e.MenuItems.Select(i => i.Kind == CoreWebView2ContextMenuItemKind.Separator ? "-" : i.Name)));
    }

    private void Speichern(string name, string text)
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var e = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(home, "Downloads", name) };
        DownloadStarting?.Invoke(this, e);
        if (e.Cancel)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath));
        File.WriteAllText(e.ResultFilePath, text);
        e.DownloadOperation.Fertig();
        Console.WriteLine("gespeichert " + e.ResultFilePath);
    }
}
