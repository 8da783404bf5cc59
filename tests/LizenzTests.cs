/*
 * Tests of licence and update handling. Each test starts the program with ZENDAREN_SERVER set to
 * one of three addresses: Python's static server serving stubs/server, that server serving a
 * prepared folder, or an address where nothing answers. It then sends JSON messages and checks the
 * kmLizenz and kmUpdate calls the program prints. A kept licence key is simulated by a Lizenz.txt
 * file in the program's local data folder.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace ZendaRen.Tests;

public class LizenzTests
{
    /// <summary>
    /// The prefix of a kmLizenz call that reports an inactive licence; tests append the rest they
    /// expect.
    /// </summary>
    private const string Inaktiv = "kmLizenz({\"aktiv\":false";

    [Fact]
    public void Lizenzstand_ohne_Schluessel()
    {
        using var s = new Server(Programm.StubServer);
        using var p = new Programm(server: s.Adresse);
        p.Senden("{\"a\":\"lizenz\"}");
        Assert.Contains(Inaktiv, p.Warten("kmLizenz"));
        Assert.Contains(Inaktiv, p.Warten("kmLizenz"));
    }

    /// <summary>
    /// The static server's answer to lizenz?token=ABC is read as a rejection, and no key file is
    /// written. With no server at all the message says that the licence server does not answer.
    /// </summary>
    [Fact]
    public void Aktivieren_wird_abgelehnt()
    {
        using (var s = new Server(Programm.StubServer))
        using (var p = new Programm(server: s.Adresse))
        {
            p.Senden("{\"a\":\"lizenzAktivieren\",\"token\":\"ABC\"}");
            Assert.Contains(Inaktiv + ",\"meldung\":\"Dieser Lizenzschl\\u00FCssel ist nicht g\\u00FCltig.\"})", p.Warten("kmLizenz"));
            Assert.True(s.Gefragt("lizenz?token=ABC"));
            Assert.False(File.Exists(Path.Combine(p.Lokal, "Lizenz.txt")));
        }
        using (var p = new Programm())
        {
            p.Senden("{\"a\":\"lizenzAktivieren\",\"token\":\"ABC\"}");
            Assert.Contains(Inaktiv + ",\"meldung\":\"Der Lizenzserver antwortet nicht", p.Warten("kmLizenz"));
        }
    }

    [Fact]
    public void Lizenz_entfernen()
    {
        var home = Programm.NeuesHome();
        var datei = Schluessel(home);
        using var p = new Programm(home);
        p.Senden("{\"a\":\"lizenzEntfernen\"}");
        Assert.Contains(Inaktiv, p.Warten("kmLizenz"));
        Assert.False(File.Exists(datei));
    }

    [Fact]
    public void Nachpruefen_vergisst_nur_einen_abgelehnten_Schluessel()
    {
        // ohne Antwort des Servers bleibt der Schlüssel
        var home = Programm.NeuesHome();
        var datei = Schluessel(home);
        using (var p = new Programm(home))
        {
            p.Senden("{\"a\":\"lizenz\"}");
            p.Warten("kmLizenz");
            Assert.Contains("kmLizenz({\"aktiv\":true", p.Warten("kmLizenz"));
            Assert.True(File.Exists(datei));
        }
        // With a server answering, the kept key ALT is rejected and its file deleted.
        home = Programm.NeuesHome();
        datei = Schluessel(home);
        using (var s = new Server(Programm.StubServer))
        using (var p = new Programm(home, s.Adresse))
        {
            p.Senden("{\"a\":\"lizenz\"}");
            p.Warten("kmLizenz");
            Assert.Contains(Inaktiv, p.Warten("kmLizenz"));
            Assert.False(File.Exists(datei));
        }
    }

    /// <summary>
    /// The served version.json offers 1.1.0, so the answer is neu. Without a server the answer is
    /// fehler with the message from Aktualisierung.Fragen.
    /// </summary>
    [Fact]
    public void Nach_Updates_suchen()
    {
        using (var s = new Server(Programm.StubServer))
        using (var p = new Programm(server: s.Adresse))
        {
            p.Senden("{\"a\":\"update\"}");
            Assert.Contains("kmUpdate({\"a\":\"neu\",\"version\":\"1.1.0\",\"hinweis\":\"Neue", p.Warten("kmUpdate"));
        }
        using (var p = new Programm())
        {
            p.Senden("{\"a\":\"update\"}");
            Assert.Contains("kmUpdate({\"a\":\"fehler\",\"meldung\":\"Die Suche nach Updates ist fehlgeschlagen", p.Warten("kmUpdate"));
        }
    }

    /// <summary>
    /// Without a licence, updateLaden is refused and the installer is never requested. The menue
    /// round trip shows the program still answers afterwards.
    /// </summary>
    [Fact]
    public void Update_laden_nur_mit_Lizenz()
    {
        using var s = new Server(Programm.StubServer);
        using var p = new Programm(server: s.Adresse);
        p.Senden("{\"a\":\"updateLaden\"}");
        Assert.Contains("kmUpdate({\"a\":\"fehler\",\"meldung\":\"Updates gibt es nur mit einer aktiven Lizenz.\"})", p.Warten("\"fehler\""));
        Assert.False(s.Gefragt("ZendaRen-Setup"));
        p.Senden("menue");
        p.Warten("kein menue");
    }

    /// <summary>
    /// The cases are the own version, an older one and 1.0.1, which the test expects to count as
    /// newer than the own. Each round rewrites version.json, and the server reads it from disk on
    /// every request. Only the state field of the answer is checked.
    /// </summary>
    [Fact]
    public void Nur_eine_neuere_Version_wird_angeboten()
    {
        var ordner = Programm.NeuesHome();
        using var s = new Server(ordner);
        using var p = new Programm(server: s.Adresse);
        var eigene = AssemblyName.GetAssemblyName(Path.Combine(Programm.Ordner, "ZendaRen.exe")).Version.ToString();
        foreach (var (version, stand) in new[] { (eigene, "aktuell"), ("0.9.5", "aktuell"), ("1.0.1", "neu") })
        {
            File.WriteAllText(Path.Combine(ordner, "version.json"), $"{{\"version\":\"{version}\",\"url\":\"neu.exe\"}}");
            p.Senden("{\"a\":\"update\"}");
            Assert.Contains($"kmUpdate({{\"a\":\"{stand}\"", p.Warten("kmUpdate"));
        }
        Directory.Delete(ordner, true);
    }

    /// <summary>A kept licence key in a fresh HOME.</summary>
    private static string Schluessel(string home)
    {
        // The folder is the one Programm.Lokal names, and it applies because Programm removes
        // XDG_DATA_HOME.
        var lokal = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "ZendaRen")).FullName;
        File.WriteAllText(Path.Combine(lokal, "Lizenz.txt"), "ALT");
        return Path.Combine(lokal, "Lizenz.txt");
    }
}
