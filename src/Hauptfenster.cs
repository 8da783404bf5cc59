/*
 * Hosts a WebView2 page in a resizable window that has no Windows frame, and serves that page only
 * from resources embedded in the assembly, under one fixed local address. The page posts JSON
 * messages keyed by "a" for window buttons, dragging, resizing, license, update, links and colour.
 * The form answers by running optional window.km* functions in the page. A splash window covers
 * the client area from Shown until the page asks to remove it. A FileSystemWatcher receives paths
 * handed over by other starts; a path that arrives before the page reports "bereit" waits in
 * Start.Oeffnen. Closing goes through the page unless zuErlaubt is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZendaRen;

/// <summary>Eigenes Fenster ohne Windows-Rahmen: die Oberfläche (HTML) zeichnet die Titelleiste selbst.</summary>
internal sealed class Hauptfenster : Form
{
    /// <summary>
    /// Navigations stay in the view only when they start with this prefix, and the resource filter
    /// answers every request under it from the embedded files.
    /// </summary>
    private const string Adresse = "https://legung.example/";

    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Maps the resource name with forward slashes to the real manifest name; lookups ignore case,
    /// so "UI/Index.html" finds "ui/index.html".
    /// </summary>
    private readonly Dictionary<string, string> dateien = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until Shown creates the splash, and stays null if creating it fails; every use
    /// checks for that.
    /// </summary>
    private Startfenster? startfenster;
    /// <summary>
    /// Set once the page sends "bereit"; until then, window reports, opening files and routing the
    /// close through the page are all skipped.
    /// </summary>
    private bool bereit;
    private FileSystemWatcher? aufrufe;
    /// <summary>
    /// Remembers a request to hide the splash that arrives before the splash exists, so Shown can
    /// hide it as soon as it is created.
    /// </summary>
    private bool startWegGewuenscht;
    private readonly Lizenz lizenz = new();
    /// <summary>
    /// Kept from the "update" check so that "updateLaden" can reuse it without asking again.
    /// </summary>
    private Aktualisierung.Plan? updatePlan;
    /// <summary>
    /// Once true, OnFormClosing no longer hands the close to the page, so the window closes without
    /// a confirmation.
    /// </summary>
    private bool zuErlaubt;

    public Hauptfenster()
    {
        Text = "ZendaRen";
        // If the icon cannot be extracted, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(0x1F, 0x3A, 0x2A);
        web.DefaultBackgroundColor = Color.FromArgb(0xE9, 0xDC, 0xB8);
        // Sizable keeps the system's resize and maximize behaviour; the visible frame is removed
        // separately in WndProc.
        FormBorderStyle = FormBorderStyle.Sizable;
        // Groß starten, aber nicht über den gesamten Bildschirm (Symbolleiste, Uhr bleiben sichtbar).
        var flaeche = Screen.PrimaryScreen!.WorkingArea;
        // The minimum is capped at the working area, so small screens still fit. Example: a
        // 1920×1040 area gives a minimum of 1000×640 and a size of 1689×915 (integer 88 %), placed
        // at offset 115, 62.
        MinimumSize = new Size(Math.Min(flaeche.Width, 1000), Math.Min(flaeche.Height, 640));
        var breite = Math.Max(MinimumSize.Width, flaeche.Width * 88 / 100);
        var hoehe = Math.Max(MinimumSize.Height, flaeche.Height * 88 / 100);
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(flaeche.X + (flaeche.Width - breite) / 2, flaeche.Y + (flaeche.Height - hoehe) / 2, breite, hoehe);
        // The centred bounds set above become the size the window returns to when the user leaves
        // the maximized state.
        WindowState = FormWindowState.Maximized;
        Controls.Add(web);

        // Startbild: sofort, unabhängig von der WebView2-Laufzeit – deckt auch die Einrichtung ab
        Shown += (_, _) =>
        {
            try
            {
                // Owned by the form and placed exactly over its client area in screen coordinates.
                startfenster = new Startfenster { Owner = this, Bounds = RectangleToScreen(ClientRectangle) };
                startfenster.Show(this);
                if (startWegGewuenscht)
                {
                    startfenster.Ausblenden();
                }
                // The move and resize handlers are attached only after the splash exists, so
                // FensterGeaendert always has something to move.
                LocationChanged += FensterGeaendert;
                SizeChanged += FensterGeaendert;
            }
            catch
            {
                // A splash that fails is not fatal; the program goes on without it.
                startfenster = null;
            }
        };

        // eingebettete Dateien: Schlüssel sind die relativen Pfade (z. B. ui/index.html, karten/rws36)
        foreach (var name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
        {
            // Backslashes become slashes so Datei can look up URL-style paths.
            dateien[name.Replace('\\', '/')] = name;
        }

        // WebView2 starts asynchronously; WebStarten handles its own errors.
        Load += async (_, _) => await WebStarten();

        // Aufforderungen der Verknüpfung: neue Legung öffnen (ersetzt das alte Programmfenster)
        try
        {
            Directory.CreateDirectory(Start.Aufrufordner);
            // Leftover handover files from earlier runs are deleted so they are not opened again.
            foreach (var alt in Directory.GetFiles(Start.Aufrufordner))
            {
                try { File.Delete(alt); } catch { }
            }
            aufrufe = new FileSystemWatcher(Start.Aufrufordner, "*.txt") { EnableRaisingEvents = true };
            // Both Renamed and Created are handled, so a handover file counts whether it is
            // written directly or renamed into place. The events arrive on other threads and are
            // marshalled to the UI thread; before the handle exists they are dropped.
            aufrufe.Renamed += (_, e) =>
            {
                if (IsHandleCreated)
                {
                    try { BeginInvoke(new Action(() => AufrufLesen(e.FullPath))); } catch { }
                }
            };
            aufrufe.Created += (_, e) =>
            {
                if (IsHandleCreated)
                {
                    try { BeginInvoke(new Action(() => AufrufLesen(e.FullPath))); } catch { }
                }
            };
        }
        catch { }
    }

    /// <summary>
    /// Names of default WebView2 menu items that are removed even from the menus of edit fields.
    /// </summary>
    private static readonly HashSet<string> MenueWeg = new(StringComparer.OrdinalIgnoreCase)
    {
        "inspectElement", "emoji", "saveAs", "print",
        "reload", "back", "forward", "createQrCode", "share", "webCapture",
        "saveImageAs", "copyImage", "copyImageLocation", "openLinkInNewWindow",
        "saveLinkAs", "copyLinkLocation", "saveMediaAs", "copyVideoFrame",
        "loop", "showAllControls", "pictureInPicture", "openImageInNewWindow",
        "copyLinkToHighlight", "translate", "readAloud", "search", "visualSearch",
    };

    /// <summary>
    /// On non-editable targets, setting Handled without adding items hides the menu. On edit
    /// fields, the listed items go first, then stray separators. Both loops run backwards so that
    /// RemoveAt does not shift entries not yet visited. Example: [cut, copy, paste, separator,
    /// inspectElement] becomes [cut, copy, paste, separator], and the trailing separator then goes
    /// as well.
    /// </summary>
    private void MenueFiltern(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // Das Rechtsklick-Menü des Browsers abschalten: in der Oberfläche gibt es eigene Kontextmenüs.
        // Nur dort, wo das Programm Text EINGEBEN lässt (Eingabefeld, Bemerkung, Suchfeld), bleiben die
        // gewohnten Bearbeitungsbefehle: Rückgängig, Ausschneiden, Kopieren, Einfügen, Löschen, Alles markieren.
        if (!e.ContextMenuTarget.IsEditable)
        {
            e.Handled = true;
            return;
        }
        var eintraege = e.MenuItems;
        for (int i = eintraege.Count - 1; i >= 0; i--)
        {
            if (MenueWeg.Contains(eintraege[i].Name))
            {
                eintraege.RemoveAt(i);
            }
        }
        for (int i = eintraege.Count - 1; i >= 0; i--)        // Trennlinie am Rand oder doppelt → weg
        {
            // The end check uses the current Count, so a separator left at the end by earlier
            // removals is removed too; of two adjacent separators, the later one goes.
            if (eintraege[i].Kind == CoreWebView2ContextMenuItemKind.Separator
                && (i == 0 || i == eintraege.Count - 1 || eintraege[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
            {
                eintraege.RemoveAt(i);
            }
        }
        if (eintraege.Count == 0)
        {
            e.Handled = true;                                 // leeres Menü gar nicht erst zeigen
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int ecken = 2; // DWMWCP_ROUND
        // The DWM return values are ignored; where the attribute is not supported, the window
        // keeps its plain corners.
        DwmSetWindowAttribute(Handle, 33, ref ecken, 4); // Ecken: Windows zeichnet glatte runde Ecken
        var ränder = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref ränder); // lässt den Schatten des rahmenlosen Fensters erscheinen
    }

    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;
    private const int WM_SIZE = 0x0005;

    /// <summary>
    /// Returning zero for WM_NCCALCSIZE without calling base makes the whole window rectangle the
    /// client area. When maximized, Windows places the window beyond the monitor edge by its frame
    /// size, so the rectangle is shrunk by frame plus padding on each side; otherwise the edges of
    /// the content would be cut off.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            if (IsZoomed(Handle))
            {
                // Rechteck has the field order of the Windows RECT: left, top, right, bottom.
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                int rx = GetSystemMetrics(32) + GetSystemMetrics(92);   // SM_CXFRAME + SM_CXPADDEDBORDER
                int ry = GetSystemMetrics(33) + GetSystemMetrics(92);   // SM_CYFRAME + SM_CXPADDEDBORDER
                r.l += rx; r.r -= rx; r.o += ry; r.u -= ry;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            // Nicht-Client-Fläche ohne Windows-Rahmen: so bleibt kein Rest vom Rahmen neben der Fläche stehen.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        if (m.Msg == WM_SIZE)
        {
            // After every size change the page learns whether the window is maximized.
            FensterMelden();
        }
    }

    private void Nachricht(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? d = null;
        // Text that is not valid JSON leaves d null, so no case matches and the message is
        // ignored; unknown actions are ignored as well.
        try { d = JsonNode.Parse(e.TryGetWebMessageAsString()); } catch { }
        switch ((string?)d?["a"])
        {
            case "bereit":
                bereit = true;
                FensterMelden();
                if (Start.Oeffnen != "")
                {
                    // A handover that arrived before the page was ready is opened now, then
                    // cleared so it is not opened twice.
                    LegungOeffnen(Start.Oeffnen);
                    Start.Oeffnen = "";
                }
                break;
            case "min":
                WindowState = FormWindowState.Minimized;
                break;
            case "max":
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "zu":
                // Close goes through OnFormClosing, which may cancel it and ask the page.
                Close();
                break;
            case "zuJetzt":
                // The flag is set before Close, so OnFormClosing lets this close through instead
                // of asking the page again.
                zuErlaubt = true;
                Close();
                break;
            case "ziehen":
                // The WebView holds mouse capture, so it is released first; a non-client click on
                // the caption then starts the system's window drag.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
                break;
            case "rand":
                // Eigener Fensterrand: Größe ändern, wenn nicht gerade Vollbild
                int ht = (int?)d?["ht"] ?? 0;
                if (ht > 0 && WindowState != FormWindowState.Maximized)
                {
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, ht, IntPtr.Zero);
                }
                break;
            case "update":
                UpdateFragen();
                break;
            case "lizenz":
                LizenzMelden(lizenz.Zustand());   // sofort den gemerkten Stand, dann im Hintergrund prüfen
                _ = LizenzNachpruefen();
                break;
            case "lizenzAktivieren":
                // A missing token is passed on as an empty string.
                _ = LizenzAktivieren((string?)d?["token"] ?? "");
                break;
            case "lizenzEntfernen":
                lizenz.TokenEntfernen();
                LizenzMelden(lizenz.Zustand());
                break;
            case "link":
                try
                {
                    var url = (string?)d?["url"] ?? "";
                    // Only addresses under these two prefixes open in the default browser; all
                    // others are silently ignored.
                    if (url.StartsWith("https://tools.example/") || url.StartsWith("https://shop.example/"))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
                catch { }
                break;
            case "updateLaden":
                _ = UpdateLaden();
                break;
            case "startbildWeg":
                StartbildWeg();
                break;
            case "farbe":
                // Grundfarbe des Fensters an die Oberfläche anpassen: kein weißer Schimmer
                try { BackColor = ColorTranslator.FromHtml((string?)d?["hg"] ?? "#1f3a2a"); } catch { }
                break;
        }
    }

    /// <summary>Startbild jetzt wegnehmen (die Oberfläche ist fertig).</summary>
    private void StartbildWeg()
    {
        startWegGewuenscht = true;
        if (startfenster == null)                    // noch nicht erzeugt – ggf. nachholen, dann ausblenden
        {
            // If the splash does not exist yet, a queued check hides it should it exist by then;
            // otherwise Shown sees startWegGewuenscht when it creates the splash.
            BeginInvoke(new Action(() => { if (startfenster != null && startWegGewuenscht) { startfenster.Ausblenden(); } }));
            return;
        }
        startfenster.Ausblenden();
    }

    /// <summary>Schließen über die Oberfläche laufen lassen: sie fragt nach oder schließt sofort.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes, once the page is ready and before zuErlaubt is set, are
        // cancelled. The script calls the page's kmSchliessen if there is one; otherwise it posts
        // "zuJetzt" at once, which sets zuErlaubt and closes again. Other close reasons pass
        // straight through.
        if (!zuErlaubt && bereit && e.CloseReason == CloseReason.UserClosing && web.CoreWebView2 != null)
        {
            e.Cancel = true;
            _ = web.CoreWebView2.ExecuteScriptAsync(
                "window.kmSchliessen ? window.kmSchliessen() : window.chrome.webview.postMessage(JSON.stringify({a:'zuJetzt'}))");
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>Speichern einer Legung: eigenen Speichern-Dialog zeigen, Dateiname aus Benutzername und Datum.</summary>
    private void Herunterladen(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        var name = Path.GetFileName(e.ResultFilePath);
        if (name.EndsWith(".ginax", StringComparison.OrdinalIgnoreCase))
        {
            // Keeps a day.month.year_hour.minute stamp (seconds optional) from the suggested name;
            // without one, the current time in the same form is used.
            var treffer = System.Text.RegularExpressions.Regex.Match(name, @"\d{2}\.\d{2}\.\d{4}_\d{2}\.\d{2}(\.\d{2})?");
            // Characters not allowed in file names are removed from the user name; "Legung" is
            // used if nothing remains.
            var benutzer = string.Concat((Environment.UserName ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
            if (benutzer == "") { benutzer = "Legung"; }
            name = benutzer + "-" + (treffer.Success ? treffer.Value : DateTime.Now.ToString("dd.MM.yyyy_HH.mm")) + ".ginax";
        }

        // Das Ziel hier selbst wählen: Dialogfeld von Windows, beginnend in Eigene Dateien.
        var dlg = new SaveFileDialog
        {
            FileName = name,
            Filter = "Legung (*.ginax)|*.ginax|Alle Dateien (*.*)|*.*",
            Title = "Legung speichern",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        try
        {
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // The download is redirected to the chosen path, and Handled hides WebView2's own
                // download dialog.
                e.ResultFilePath = dlg.FileName;
                e.Handled = true;
                // Nach dem fertigen Speichern der Oberfläche Bescheid geben.
                var vorgang = e.DownloadOperation;
                // Only the Completed state is reported to the page; other end states send nothing.
                vorgang.StateChanged += (_, _) =>
                {
                    if (vorgang.State == CoreWebView2DownloadState.Completed && web.CoreWebView2 != null)
                    {
                        try { _ = web.CoreWebView2.ExecuteScriptAsync("window.kmGespeichert && window.kmGespeichert()"); }
                        catch { }
                    }
                };
            }
            else
            {
                // Cancelling the dialog cancels the download and tells the page, so it can undo
                // its waiting state.
                e.Cancel = true;
                if (web.CoreWebView2 != null)
                {
                    try { _ = web.CoreWebView2.ExecuteScriptAsync("window.kmSpeichernAbgebrochen && window.kmSpeichernAbgebrochen()"); }
                    catch { }
                }
            }
        }
        finally
        {
            // The dialog is disposed on every path, including exceptions from ShowDialog.
            dlg.Dispose();
        }
    }

    /// <summary>Lizenzstand an die Oberfläche melden.</summary>
    private void LizenzMelden(JsonObject z)
    {
        try
        {
            // The object is inserted as a JSON literal into the call; without a CoreWebView2,
            // nothing is sent.
            web.CoreWebView2?.ExecuteScriptAsync("window.kmLizenz && window.kmLizenz(" + z.ToJsonString() + ")");
        }
        catch { }
    }

    private async Task LizenzAktivieren(string token)
    {
        var (ok, meldung) = await lizenz.Aktivieren(token);
        var z = lizenz.Zustand();
        // On success "meldung" is "ok", otherwise the error text, together with the current
        // license state.
        z["meldung"] = ok ? "ok" : meldung;
        LizenzMelden(z);
    }

    /// <summary>Lizenz im Hintergrund nachprüfen und den Stand melden.</summary>
    private async Task LizenzNachpruefen()
    {
        // Errors in the background check are swallowed; the page keeps the state it was shown at
        // once.
        try { LizenzMelden(await lizenz.Nachpruefen()); } catch { }
    }

    /// <summary>Update-Stand an die Oberfläche melden.</summary>
    private void UpdateMelden(object o)
    {
        try { web.CoreWebView2?.ExecuteScriptAsync("window.kmUpdate && window.kmUpdate(" + System.Text.Json.JsonSerializer.Serialize(o) + ")"); }
        catch { }
    }

    private async Task UpdateFragen()
    {
        // Three outcomes: no plan means an error with a message, a plan with an empty Url means up
        // to date, and anything else is kept for downloading and announced with its version and
        // hint.
        var (plan, meldung) = await Aktualisierung.Fragen();
        if (plan == null)
        {
            UpdateMelden(new { a = "fehler", meldung });
            return;
        }
        if (plan.Url == "")
        {
            UpdateMelden(new { a = "aktuell" });
            return;
        }
        updatePlan = plan;
        UpdateMelden(new { a = "neu", version = plan.Version, hinweis = plan.Hinweis });
    }

    private async Task UpdateLaden()
    {
        if (updatePlan == null)
        {
            // If no plan is kept, it asks once more; if there is still none, the page has already
            // received "fehler" or "aktuell".
            await UpdateFragen();                    // falls die Meldung verschwunden ist: noch einmal prüfen
            if (updatePlan == null)
            {
                return;
            }
        }
        var (ok, meldung) = await Aktualisierung.LadenUndStarten(updatePlan, lizenz,
            (got, total) => BeginInvoke(new Action(() => UpdateMelden(new { a = "laden", getan = got, gesamt = total }))));
        if (!ok)
        {
            UpdateMelden(new { a = "fehler", meldung });
            return;
        }
        UpdateMelden(new { a = "start" });
        // The short wait lets the page show the "start" state before the window closes.
        await Task.Delay(1200);
        zuErlaubt = true;
        Close();                                 // kein Rückfragefenster
    }

    /// <summary>Legung aus der Aufforderung öffnen (Fenster nach vorn holen).</summary>
    private void AufrufLesen(string pfad)
    {
        try
        {
            // A short pause gives the writer time to finish the file before it is read.
            Thread.Sleep(50);
            // The file holds the path of the Legung to open; it is deleted after reading, and any
            // failure such as a missing or locked file is swallowed.
            var datei = File.ReadAllText(pfad).Trim();
            File.Delete(pfad);
            NachVorn(Handle);
            if (WindowState == FormWindowState.Minimized)
            {
                // A minimized window comes back maximized.
                WindowState = FormWindowState.Maximized;
            }
            if (bereit)
            {
                LegungOeffnen(datei);
            }
            else
            {
                Start.Oeffnen = datei;
            }
        }
        catch { }
    }

    private void LegungOeffnen(string datei)
    {
        try
        {
            var text = File.ReadAllText(datei);
            var name = Path.GetFileName(datei);
            // Name and content are serialized as JSON strings, so quotes and line breaks arrive as
            // string literals in the script.
            var p1 = System.Text.Json.JsonSerializer.Serialize(name);
            var p2 = System.Text.Json.JsonSerializer.Serialize(text);
            web.CoreWebView2.ExecuteScriptAsync($"window.kmOeffnen && window.kmOeffnen({p1},{p2})");
        }
        catch (Exception ex)
        {
            // A failed read reaches the page as a message with the exception text.
            web.CoreWebView2?.ExecuteScriptAsync("window.kmMeldung && window.kmMeldung(" +
                System.Text.Json.JsonSerializer.Serialize("Die Legung ließ sich nicht öffnen: " + ex.Message) + ")");
        }
    }

    private void FensterMelden()
    {
        // Nothing is sent before the page is ready; the "bereit" message sends the first report.
        if (!bereit || web.CoreWebView2 == null)
        {
            return;
        }
        web.CoreWebView2.ExecuteScriptAsync("window.kmFenster && window.kmFenster(" +
            (WindowState == FormWindowState.Maximized ? "true" : "false") + ")");
    }

    /// <summary>Synchron mit dem Startfenster wandern – derselbe Zustand, kein nachlaufender „Schwanz“.</summary>
    private void FensterGeaendert(object? sender, EventArgs e)
    {
        var sf = startfenster;
        // Keeps the splash over the client area while the window moves or resizes, as long as it
        // has not been disposed.
        if (sf != null && !sf.IsDisposed)
        {
            sf.Bounds = RectangleToScreen(ClientRectangle);
        }
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, nint w, IntPtr l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref Raender r);
    [StructLayout(LayoutKind.Sequential)] private struct Raender { public int l, r, o, u; }

    /// <summary>Fenster wenn nötig wecken und garantiert nach vorn holen (auch bei laufendem Programm).</summary>
    public static void NachVorn(IntPtr h)
    {
        ShowWindow(h, IsIconic(h) ? 9 /*SW_RESTORE*/ : 5 /*SW_SHOW*/);
        SetForegroundWindow(h);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rechteck { public int l, o, r, u; }

    private async Task WebStarten()
    {
        try
        {
            Directory.CreateDirectory(Start.WebDatenordner);
            // Browser data goes into Start.WebDatenordner, which is created first.
            var umgebung = await CoreWebView2Environment.CreateAsync(null, Start.WebDatenordner);
            await web.EnsureCoreWebView2Async(umgebung);
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;           // gewohnte Menüs (Kopieren, Einfügen …)
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;        // Zoom, F5, Tastenkürzel …
            // Host objects stay off; the page reaches the form only through web messages.
            core.Settings.AreHostObjectsAllowed = false;
            core.ContextMenuRequested += MenueFiltern;
            core.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Datei;
            core.WebMessageReceived += Nachricht;
            // No second window ever opens in the view; https addresses go to the default browser,
            // all others are dropped.
            core.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); };
            core.NavigationStarting += (_, e) =>
            {
                // Any navigation outside the local address is cancelled; https targets open in the
                // default browser instead.
                if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); }
            };
            core.DownloadStarting += Herunterladen;                  // Speichern einer Legung (Speichern-Dialog)
            core.Navigate(Adresse);
        }
        catch (Exception ex)
        {
            // If WebView2 cannot start, the error goes to Start.Fehler and the window closes.
            Start.Fehler(ex);
            Close();
        }
    }

    /// <summary>Eigene Adressen aus den eingebetteten Dateien liefern – es wird nichts aus dem Netz nachgeladen.</summary>
    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The URL path becomes a resource key: an empty path means "index.html"; paths under
        // "karten/" are used as they are; every other path is looked up under "ui/". Example:
        // "/app.js" becomes "ui/app.js", and "/schriften/x.woff2" becomes "ui/schriften/x.woff2".
        var pfad = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        if (pfad == "") { pfad = "index.html"; }
        var schlüssel = pfad.StartsWith("karten/") ? pfad : "ui/" + pfad;
        if (!dateien.TryGetValue(schlüssel, out var name))
        {
            // Unknown paths get an empty 404 response instead of reaching the network.
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The type is chosen from the file extension; unknown extensions are sent as binary data.
        var mime = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            ".json" => "application/json",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
        // Map and font files may be cached for one day; every other file is reloaded on each
        // request.
        var kopf = "Content-Type: " + mime
                 + "\nCache-Control: " + (pfad.StartsWith("karten/") || pfad.StartsWith("schriften/") ? "max-age=86400" : "no-store");
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name), 200, "OK", kopf);
    }

    private static void Oeffnen(string url)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
