using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ZendaRen;

/// <summary>Entry point: the program's folders, the layout to open, and one running instance.</summary>
internal static class Start
{
    /// <summary>The program's folder under the user's local application data.</summary>
    public static readonly string Lokal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendaRen");
    /// <summary>WebView2's user data folder.</summary>
    public static readonly string WebDatenordner = Path.Combine(Lokal, "WebView2");
    /// <summary>Requests of later starts: each *.txt file holds the path of a layout to open.</summary>
    public static readonly string Aufrufordner = Path.Combine(Lokal, "Aufrufe");
    /// <summary>The layout to open once the page is ready; "" when there is none.</summary>
    public static string Oeffnen = "";

    /// <summary>Tells the user that the program could not start its window.</summary>
    public static void Fehler(Exception ex)
    {
        MessageBox.Show("ZendaRen konnte sein Fenster nicht starten: " + ex.Message, "ZendaRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        Oeffnen = args.Length > 0 ? args[0] : "";
        Directory.CreateDirectory(Lokal);
        var prozessdatei = Path.Combine(Lokal, "Prozess.txt");
        // Nur ein laufendes Programm: die Sperre gilt, solange dieser Prozess lebt.
        using var sperre = new FileStream(Path.Combine(Lokal, "Sperre"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            sperre.Lock(0, 1);
        }
        catch (IOException)
        {
            // Läuft schon: Legung als Aufforderung weitergeben (erst fertig schreiben, dann umbenennen)
            if (Oeffnen != "")
            {
                Directory.CreateDirectory(Aufrufordner);
                var datei = Path.Combine(Aufrufordner, Guid.NewGuid().ToString("N"));
                File.WriteAllText(datei, Path.GetFullPath(Oeffnen));
                File.Move(datei, datei + ".txt");
            }
            try { Hauptfenster.NachVorn(Process.GetProcessById(int.Parse(File.ReadAllText(prozessdatei))).MainWindowHandle); } catch { }
            return;
        }
        File.WriteAllText(prozessdatei, Process.GetCurrentProcess().Id.ToString());
        Verknuepfung.Anmelden();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Hauptfenster());
    }
}
