/*
 * End-to-end tests of the main window. Each test starts the built program under Mono in a fresh
 * HOME through Programm, writes page events to its standard input and checks the lines it prints.
 * Input lines are commands such as navigieren, menue and speichern, or JSON messages. Output lines
 * such as antwort, skript, menue and gespeichert are matched by Warten in the order they arrive.
 * Some tests need an X display and xdotool to see windows and answer dialogs, and one reads the
 * registry files Mono keeps on disk.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZendaRen.Tests;

public class FensterTests
{
    /// <summary>
    /// At startup the page root is answered with status 200 and HTML, while an unknown path on the
    /// same host gets 404. After bereit, a zu message only makes the program call
    /// window.kmSchliessen() and it keeps running. zuJetzt ends it within 20 seconds.
    /// </summary>
    [Fact]
    public void Start_liefert_die_Seite_und_bedient_das_Fenster()
    {
        using var p = new Programm();
        // The trailing space limits the match to the root URL, so a later line such as one for
        // index.html cannot satisfy it.
        Assert.Contains(" 200 Content-Type: text/html", p.Warten("antwort https://legung.example/ "));
        p.Senden("navigieren https://legung.example/gibtsnicht.js");
        Assert.StartsWith("antwort https://legung.example/gibtsnicht.js 404", p.Warten("gibtsnicht.js"));
        p.Bereit();
        p.Senden("{\"a\":\"zu\"}");
        p.Warten("window.kmSchliessen()");
        Assert.False(p.Prozess.HasExited);
        p.Senden("{\"a\":\"zuJetzt\"}");
        Assert.True(p.Prozess.WaitForExit(20000));
    }

    /// <summary>
    /// Outside an input field the program suppresses the menu entirely and prints kein menue.
    /// Inside an input only the edit commands are left from the full menu, with the separators
    /// between their groups.
    /// </summary>
    [Fact]
    public void Kontextmenue_nur_mit_Bearbeitungsbefehlen_in_Eingabefeldern()
    {
        using var p = new Programm();
        p.Senden("menue");
        Assert.Equal("kein menue", p.Warten("menue"));
        p.Senden("menue eingabe");
        // Warten continues after the line matched by the previous call, so this finds the second
        // menu answer, not the first again.
        Assert.Equal("menue undo redo - cut copy paste - selectAll", p.Warten("menue"));
    }

    /// <summary>
    /// A link to another host is cancelled at NavigationStarting and never yields an antwort line.
    /// The program still serves its own pages afterwards.
    /// </summary>
    [Fact]
    public void Links_nach_aussen_werden_nicht_geladen()
    {
        using var p = new Programm();
        p.Senden("navigieren https://example.com/seite");
        Assert.Equal("abgebrochen https://example.com/seite", p.Warten("example.com"));
        p.Senden("navigieren https://legung.example/index.html");
        p.Warten("antwort https://legung.example/index.html 200");
        Assert.DoesNotContain(p.Zeilen, z => z.StartsWith("antwort https://example.com"));
    }

    /// <summary>
    /// The speichern line carries a file name and then the text to write. Return confirms the save
    /// dialog, and the file is expected in HOME under a name whose first part is the user name.
    /// Escape cancels, the page hears kmSpeichernAbgebrochen(), and the file keeps its first
    /// content.
    /// </summary>
    [Fact]
    public void Speichern_fragt_nach_dem_Ziel()
    {
        using var p = new Programm();
        p.Bereit();
        p.Senden("speichern Legung-24.12.2024_18.30.ginax Herz acht");
        Programm.Taste("Legung speichern", "Return");
        p.Warten("kmGespeichert()");
        var ziel = Path.Combine(p.Home, Environment.UserName + "-24.12.2024_18.30.ginax");
        Assert.Equal("gespeichert " + ziel, p.Warten("gespeichert "));
        Assert.Equal("Herz acht", File.ReadAllText(ziel));
        p.Senden("speichern Legung-24.12.2024_18.30.ginax Pik neun");
        Programm.Taste("Legung speichern", "Escape");
        p.Warten("kmSpeichernAbgebrochen()");
        Assert.Equal("Herz acht", File.ReadAllText(ziel));
    }

    [Fact]
    public void Legung_beim_Start_oeffnen()
    {
        var home = Programm.NeuesHome();
        File.WriteAllText(Path.Combine(home, "karo.ginax"), "Karo \"sieben\"\n");
        // The file argument is relative and is found through the working directory, which Programm
        // sets to HOME.
        using (var p = new Programm(home, args: "karo.ginax"))
        {
            p.Bereit();
            Assert.EndsWith("kmOeffnen(\"karo.ginax\",\"Karo \\u0022sieben\\u0022\\n\")", p.Warten("kmOeffnen"));
        }
        using (var p = new Programm(args: "fehlt.ginax"))
        {
            p.Bereit();
            Assert.Contains("kmMeldung(\"Die Legung lie\\u00DF sich nicht \\u00F6ffnen: ", p.Warten("kmMeldung"));
        }
    }

    /// <summary>
    /// A second program started with a file argument exits within 20 seconds and leaves the opening
    /// to the first one. This holds even before the first has received bereit.
    /// </summary>
    [Fact]
    public void Legung_im_laufenden_Programm_oeffnen()
    {
        using var erster = new Programm();
        erster.Warten("antwort https://legung.example/ ");
        File.WriteAllText(Path.Combine(erster.Home, "a.ginax"), "A");
        File.WriteAllText(Path.Combine(erster.Home, "b.ginax"), "B");
        // vor „bereit“: geöffnet wird, sobald die Seite bereit ist
        Assert.True(new Programm(erster.Home, args: "a.ginax").Prozess.WaitForExit(20000));
        erster.Bereit();
        erster.Warten("kmOeffnen(\"a.ginax\",\"A\")");
        Assert.True(new Programm(erster.Home, args: "b.ginax").Prozess.WaitForExit(20000));
        erster.Warten("kmOeffnen(\"b.ginax\",\"B\")");
    }

    /// <summary>
    /// The window titled ZendaRen startet stays visible until startbildWeg arrives. If the message
    /// comes before the window shows, the window does not appear; this is checked a second after
    /// bereit.
    /// </summary>
    [Fact]
    public void Startbild_bis_die_Seite_fertig_ist()
    {
        using (var p = new Programm())
        {
            Assert.True(Programm.Bis(() => Programm.Fenster("ZendaRen startet")));
            p.Senden("{\"a\":\"startbildWeg\"}");
            Assert.True(Programm.Bis(() => !Programm.Fenster("ZendaRen startet")));
        }
        // die Nachricht kommt vor dem Startbild
        using (var p = new Programm())
        {
            p.Senden("{\"a\":\"startbildWeg\"}");
            p.Bereit();
            Thread.Sleep(1000);
            Assert.False(Programm.Fenster("ZendaRen startet"));
        }
    }

    /// <summary>
    /// There are three cases. An old registration of this program is replaced by one whose open
    /// command quotes the current ZendaRen.exe and its argument, and the icon is copied. A working
    /// association with another program is left alone. A registration pointing to a moved program
    /// is rewritten with the current path. Key folders are looked up in lower case, for example
    /// zendaren.legung for ZendaRen.Legung.
    /// </summary>
    [Fact]
    public void Dateityp_wird_angemeldet()
    {
        var home = Programm.NeuesHome();
        var klassen = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes");
        Eintrag(Path.Combine(klassen, ".ginax"), "ZendaRen.Legung");
        Eintrag(Path.Combine(klassen, "zendaren.legung"), "Alt");
        using (var p = new Programm(home))
        {
            Beenden(p);
            Assert.Contains(">LANVEDOR-ZendaRen.ginax<", Lesen(Path.Combine(klassen, ".ginax")));
            Assert.Contains($"&quot;{Path.Combine(Programm.Ordner, "ZendaRen.exe")}&quot; &quot;%1&quot;",
                Lesen(Path.Combine(klassen, "lanvedor-zendaren.ginax", "shell", "open", "command")));
            Assert.True(File.Exists(Path.Combine(p.Lokal, "ginax.ico")));
            Assert.False(Directory.Exists(Path.Combine(klassen, "zendaren.legung")));
        }
        // eine funktionierende Zuordnung eines anderen Programms bleibt
        home = Programm.NeuesHome();
        Eintrag(Path.Combine(home, "registry", "ClassesRoot", ".ginax"), "Anderes.Programm");
        Eintrag(Path.Combine(home, "registry", "ClassesRoot", "anderes.programm", "shell", "open", "command"), "anderes %1");
        using (var p = new Programm(home))
        {
            Beenden(p);
            Assert.False(Directory.Exists(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes", ".ginax")));
        }
        // eine frühere Anmeldung zeigt auf ein Programm, das verschoben wurde
        home = Programm.NeuesHome();
        Eintrag(Path.Combine(home, "registry", "ClassesRoot", ".ginax"), "LANVEDOR-ZendaRen.ginax");
        Eintrag(Path.Combine(home, "registry", "ClassesRoot", "lanvedor-zendaren.ginax", "shell", "open", "command"),
            "&quot;/verschoben/ZendaRen.exe&quot; &quot;%1&quot;");
        klassen = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes");
        using (var p = new Programm(home))
        {
            Beenden(p);
            Assert.Contains(Path.Combine(Programm.Ordner, "ZendaRen.exe"),
                Lesen(Path.Combine(klassen, "lanvedor-zendaren.ginax", "shell", "open", "command")));
        }
    }

    /// <summary>Mono writes its registry to disk at the latest when the program ends.</summary>
    private static void Beenden(Programm p)
    {
        p.Senden("{\"a\":\"zuJetzt\"}");
        Assert.True(p.Prozess.WaitForExit(20000));
    }

    /// <summary>A key with a default value, as Mono keeps it on disk.</summary>
    private static void Eintrag(string schluessel, string wert)
    {
        Directory.CreateDirectory(schluessel);
        // The empty name marks the default value. wert is placed in the XML unescaped, so callers
        // pass text that is already escaped, such as &quot;.
        File.WriteAllText(Path.Combine(schluessel, "values.xml"), $"<values><value name=\"\" type=\"string\">{wert}</value></values>");
    }

    private static string Lesen(string schluessel) => File.ReadAllText(Path.Combine(schluessel, "values.xml"));
}
