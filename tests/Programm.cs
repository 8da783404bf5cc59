/*
 * Runs the built ZendaRen.exe under Mono for the tests and drives it. Programm starts it as a
 * child process with its own HOME, temporary folder, Mono registry path and server address. It
 * writes lines to the program's input and collects its output lines in a list, which Warten scans
 * forward from a cursor. Server runs Python's http.server on a free loopback port and keeps its
 * request log. Static helpers poll conditions and use xdotool to find windows and press keys.
 * Parallel tests are off for the whole assembly, so windows and key presses of different tests
 * cannot mix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendaRen.Tests;

/// <summary>The real program under Mono with a fresh HOME, played through the WebView2 stand-in's standard input and output.</summary>
internal sealed class Programm : IDisposable
{
    /// <summary>The program's build output, beside the tests' own.</summary>
    public static readonly string Ordner = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin"));
    /// <summary>
    /// Four levels up from a folder like src/bin/Debug/&lt;framework&gt;/ is the repository root,
    /// and stubs/server lies below it.
    /// </summary>
    public static readonly string StubServer = Path.GetFullPath(Path.Combine(Ordner, "..", "..", "..", "..", "stubs", "server"));
    /// <summary>A server address where nothing answers.</summary>
    public const string KeinServer = "http://127.0.0.1:9/";
    public readonly string Home;
    public readonly Process Prozess;
    /// <summary>
    /// The list is guarded by its own lock and also serves as the monitor that Warten waits on.
    /// gelesen is the index just past the last line Warten returned.
    /// </summary>
    private readonly List<string> zeilen = new();
    private int gelesen;

    public Programm(string? home = null, string server = KeinServer, params string[] args)
    {
        Home = home ?? NeuesHome();
        // Every argument is quoted and the exe comes first, for example mono
        // "<Ordner>/ZendaRen.exe" "karo.ginax".
        var info = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(Path.Combine(Ordner, "ZendaRen.exe")).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Home,
        };
        info.EnvironmentVariables["HOME"] = Home;
        // With XDG_DATA_HOME removed, local application data falls back to HOME/.local/share,
        // which is where Lokal points.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // its own temporary folder: a checkout under /tmp is still no temporary folder of the program
        info.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "registry");
        info.EnvironmentVariables["ZENDAREN_SERVER"] = server;
        Prozess = Process.Start(info)!;
        Prozess.OutputDataReceived += (_, e) =>
        {
            lock (zeilen)
            {
                // At the end of output e.Data is null and nothing is added, but waiting threads
                // are still woken to check again.
                if (e.Data != null) { zeilen.Add(e.Data); }
                Monitor.PulseAll(zeilen);
            }
        };
        Prozess.BeginOutputReadLine();
    }

    public static string NeuesHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zendaren-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Lokal => Path.Combine(Home, ".local", "share", "ZendaRen");

    public string[] Zeilen { get { lock (zeilen) { return zeilen.ToArray(); } } }

    public void Senden(string zeile) => Prozess.StandardInput.WriteLine(zeile);

    /// <summary>The next line that contains the text; the lines before it are passed over.</summary>
    public string Warten(string text)
    {
        var ende = DateTime.UtcNow.AddSeconds(30);
        lock (zeilen)
        {
            while (true)
            {
                // The search begins at gelesen, so a matched line is never returned twice. Two
                // kmLizenz lines in a row are therefore returned by two successive calls.
                var i = zeilen.FindIndex(gelesen, z => z.Contains(text));
                if (i >= 0)
                {
                    gelesen = i + 1;
                    return zeilen[i];
                }
                var rest = ende - DateTime.UtcNow;
                if (rest <= TimeSpan.Zero)
                {
                    // After 30 seconds without a match, every collected line goes into the
                    // exception text.
                    throw new TimeoutException($"Keine Zeile mit {text} in:\n" + string.Join("\n", zeilen));
                }
                // Waiting releases the lock so the output handler can add lines. It ends on
                // PulseAll or when the remaining time runs out.
                Monitor.Wait(zeilen, rest);
            }
        }
    }

    /// <summary>
    /// Sends bereit and waits for the kmFenster( call the program prints in reply.
    /// </summary>
    public void Bereit()
    {
        Senden("{\"a\":\"bereit\"}");
        Warten("kmFenster(");
    }

    /// <summary>Whether a window of that name is visible on the X display.</summary>
    public static bool Fenster(string name) => Ausfuehren("xdotool", $"search --onlyvisible --name \"{name}\"") != "";

    /// <summary>Presses a key once the window of that name shows.</summary>
    public static void Taste(string fenster, string taste)
    {
        Assert.True(Bis(() => Fenster(fenster)));
        // xdotool key without a target window goes to the focused window, and the half second
        // gives the dialog time to take focus.
        Thread.Sleep(500);
        Ausfuehren("xdotool", "key " + taste);
    }

    /// <summary>
    /// Checks the condition up to 100 times, 200 ms apart, so about 20 seconds, and returns the
    /// result of one last check.
    /// </summary>
    public static bool Bis(Func<bool> bedingung)
    {
        for (var i = 0; i < 100 && !bedingung(); i++)
        {
            Thread.Sleep(200);
        }
        return bedingung();
    }

    private static string Ausfuehren(string datei, string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo(datei, argumente) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var aus = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Trimming makes an empty search result equal "", which Fenster relies on.
        return aus.Trim();
    }

    public void Dispose()
    {
        // Kill throws if the program has already ended, as after zuJetzt. Waiting for exit before
        // deleting HOME keeps its files from being in use, and a failed delete is ignored.
        try { Prozess.Kill(); } catch { }
        Prozess.WaitForExit();
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>Python's static server on a free local port: the licence and update server's stand-in.</summary>
internal sealed class Server : IDisposable
{
    public readonly string Adresse;
    /// <summary>The request log, one line a request.</summary>
    public readonly List<string> Anfragen = new();
    private readonly Process prozess;

    public Server(string ordner)
    {
        // A listener on port 0 is given a free port by the system, then stopped so that Python can
        // bind that port.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        Adresse = $"http://127.0.0.1:{port}/";
        prozess = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{ordner}\"")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
        })!;
        // http.server logs each request to standard error as one line that contains "GET /<path>",
        // and Gefragt searches these lines.
        prozess.ErrorDataReceived += (_, e) => { lock (Anfragen) { Anfragen.Add(e.Data ?? ""); } };
        prozess.BeginErrorReadLine();
        // The constructor returns only once the port accepts connections, after about 20 seconds
        // at most.
        Assert.True(Programm.Bis(() =>
        {
            try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; }
        }));
    }

    public bool Gefragt(string pfad) { lock (Anfragen) { return Anfragen.Any(a => a.Contains("GET /" + pfad)); } }

    public void Dispose()
    {
        try { prozess.Kill(); } catch { }
    }
}
