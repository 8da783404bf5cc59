/*
 * Registers the .ginax extension under the current user's Software\Classes. It first removes
 * traces of an older ProgID from the extension key, its own key and both OpenWithProgids lists.
 * Then, only if .ginax has no working open command as seen through HKEY_CLASSES_ROOT, it copies
 * the icon from the resources and writes the extension key and, if needed, a ProgID whose open
 * command passes the file to this executable. The shell is notified only when something changed,
 * and registry errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZendaRen;

/// <summary>Verknüpfung mit der Legung: eigener ProgID mit Name und Icon, Doppelklick öffnet das festgelegte Programm.</summary>
internal static class Verknuepfung
{
    private const string ProgId = "LANVEDOR-ZendaRen.ginax";
    private const string Typname = "ZendaRen Legung";
    private const string AlteProgId = "ZendaRen.Legung";

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int ereignis, int art, IntPtr a, IntPtr b);

    /// <summary>
    /// True only when the ProgID has a non-empty open command whose quoted program path still
    /// exists, meaning double-click actually starts something.
    /// </summary>
    private static bool HatOeffnen(string progId)
    {
        try
        {
            using var k = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
            var befehl = (k?.GetValue("") as string)?.Trim();
            // Programm verschoben oder neu installiert: der alte Pfad gilt nicht mehr
            var programm = befehl?.StartsWith("\"") == true ? befehl.Substring(1).Split('"')[0] : null;
            // A quoted but relative path is accepted without checking the file.
            return !string.IsNullOrWhiteSpace(befehl) && (programm is null || !Path.IsPathRooted(programm) || File.Exists(programm));
        }
        catch
        {
            return false;
        }
    }

    public static void Anmelden()
    {
        try
        {
            var exe = Application.ExecutablePath;
            if (exe.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                // No registration at all when the program runs from the temp folder.
                return;                              // aus einem temporären Ordner: nicht – der Ordner verschwindet
            }
            // Entries go to the current user's key, which HKEY_CLASSES_ROOT merges in, so no
            // administrator rights are needed.
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            bool geaendert = false;

            // alte Zuordnung (frühere ProgID) entfernen
            using (var alt = classes.OpenSubKey(@".ginax", true))
            {
                // The extension's default value is removed only when it still names the old
                // ProgID; other associations stay untouched.
                if (alt is not null && (string?)alt.GetValue("") == AlteProgId)
                {
                    alt.DeleteValue("", false);
                    geaendert = true;
                }
            }
            try
            {
                using var altK = classes.OpenSubKey(AlteProgId);
                if (altK is not null)
                {
                    classes.DeleteSubKeyTree(AlteProgId, false);
                    geaendert = true;
                }
            }
            catch { }
            // „Öffnen mit" enthält von früher manchmal den alten ProgID-Namen
            foreach (var ow in new[]
            {
                @"Software\Classes\.ginax\OpenWithProgids",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.ginax\OpenWithProgids",
            })
            {
                // Only the old ProgID name is removed from each list; every other entry stays.
                try
                {
                    using var owK = Registry.CurrentUser.OpenSubKey(ow, true);
                    if (owK is not null && owK.GetValueNames().Contains(AlteProgId))
                    {
                        owK.DeleteValue(AlteProgId, false);
                        geaendert = true;
                    }
                }
                catch { }
            }

            // nur eintragen, wenn für .ginax noch kein funktionierender Eintrag besteht
            string? vorhanden = null;
            try
            {
                // It reads through ClassesRoot, so an association from the machine-wide part also
                // counts as existing.
                using var endung = Registry.ClassesRoot.OpenSubKey(".ginax");
                vorhanden = endung?.GetValue("") as string;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(vorhanden) || !HatOeffnen(vorhanden))
            {
                Directory.CreateDirectory(Start.Lokal);
                var icon = Path.Combine(Start.Lokal, "ginax.ico");
                // The icon file is rewritten on every registration; if the resource is missing, no
                // file is written.
                using (var quelle = typeof(Verknuepfung).Assembly.GetManifestResourceStream("ginax.ico"))
                {
                    if (quelle != null)
                    {
                        using var ziel = File.Create(icon);
                        quelle.CopyTo(ziel);
                    }
                }
                // Program and %1 are both quoted, so paths with spaces arrive as one argument.
                var befehl = $"\"{exe}\" \"%1\"";
                using (var k = classes.CreateSubKey(@".ginax"))
                {
                    // The extension is pointed at this ProgID even when the ProgID already exists.
                    k.SetValue("", ProgId);
                    k.SetValue("Content Type", "application/x-ginax");
                }
                // ProgID nur anlegen, wenn sie noch keinen Öffnen-Befehl hat
                if (!HatOeffnen(ProgId))
                {
                    using var k = classes.CreateSubKey(ProgId);
                    k.SetValue("", Typname);
                    using (var d = k.CreateSubKey(@"DefaultIcon")) d.SetValue("", icon);
                    using (var s = k.CreateSubKey(@"shell\open\command")) s.SetValue("", befehl);
                }
                geaendert = true;
            }
            if (geaendert)
            {
                // Tells the shell that associations changed, so Explorer can refresh names and
                // icons.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
        catch { }
    }
}
