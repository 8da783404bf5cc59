/*
 * Asks the update server whether a newer program version exists and, if the licence is active,
 * downloads that version's installer into the temporary folder and opens it. Fragen reads
 * version.json from Lizenz.Server through the shared Lizenz.Netz client. It returns a Plan whose
 * Url stays empty unless the listed version is newer than this assembly's. LadenUndStarten takes
 * that Plan. Neither method throws: each turns a failure into a message string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ZendaRen;

/// <summary>Updates: asks the update server for the newest version, downloads and starts its installer.</summary>
internal static class Aktualisierung
{
    /// <summary>What the server offers; an empty Url means this version is the newest.</summary>
    public sealed class Plan
    {
        public string Url { get; set; } = "";
        public string Version { get; set; } = "";
        public string Hinweis { get; set; } = "";
    }

    public static async Task<(Plan? plan, string meldung)> Fragen()
    {
        try
        {
            var d = JsonNode.Parse(await Lizenz.Netz.GetStringAsync(Lizenz.Server + "version.json"))!;
            // A missing version field gives null here, Version.Parse then throws, and the catch
            // turns that into the failure message.
            var version = (string)d["version"]!;
            // Nur eine neuere Version als die eigene wird angeboten; url darf relativ zum Server sein.
            var neuer = Version.Parse(version) > Assembly.GetExecutingAssembly().GetName().Version;
            var url = neuer ? new Uri(new Uri(Lizenz.Server), (string)d["url"]!).AbsoluteUri : "";
            return (new Plan { Url = url, Version = version, Hinweis = (string?)d["hinweis"] ?? "" }, "");
        }
        catch (Exception ex)
        {
            return (null, "Die Suche nach Updates ist fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// An empty plan.Url makes new Uri throw inside the try, so the caller gets a message instead
    /// of a download.
    /// </summary>
    public static async Task<(bool ok, string meldung)> LadenUndStarten(Plan plan, Lizenz lizenz, Action<long, long> fortschritt)
    {
        // Updates nur mit aktiver Lizenz
        if ((bool?)lizenz.Zustand()["aktiv"] != true)
        {
            return (false, "Updates gibt es nur mit einer aktiven Lizenz.");
        }
        try
        {
            // The file keeps the last segment of the URL path, so ".../neu.exe" lands in the
            // temporary folder as neu.exe, and File.Create overwrites an older file of that name.
            var ziel = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(plan.Url).LocalPath));
            using (var antwort = await Lizenz.Netz.GetAsync(plan.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                antwort.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is -1, and fortschritt receives that
                // value on every call.
                var gesamt = antwort.Content.Headers.ContentLength ?? -1;
                using var quelle = await antwort.Content.ReadAsStreamAsync();
                using var datei = File.Create(ziel);
                var puffer = new byte[81920];
                long getan = 0;
                int n;
                while ((n = await quelle.ReadAsync(puffer, 0, puffer.Length)) > 0)
                {
                    await datei.WriteAsync(puffer, 0, n);
                    getan += n;
                    fortschritt(getan, gesamt);
                }
            }
            // This runs only after the using block has closed both the response and the file. The
            // installer is therefore opened from a finished file, and the shell picks the program
            // that opens it.
            Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true });
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, "Das Update ließ sich nicht laden: " + ex.Message);
        }
    }
}
