using System;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ZendaRen;

/// <summary>The licence: a key that the maker's licence server accepts, kept in a file in Start.Lokal.</summary>
internal sealed class Lizenz
{
    /// <summary>Base address of the licence and update server; ZENDAREN_SERVER sets another.</summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("ZENDAREN_SERVER") is { Length: > 0 } s
        ? s : "https://tools.example/zendaren/";
    public static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly string Datei = Path.Combine(Start.Lokal, "Lizenz.txt");

    private static string Token => File.Exists(Datei) ? File.ReadAllText(Datei).Trim() : "";

    /// <summary>Whether a licence is active (a key is kept), without asking the server.</summary>
    public JsonObject Zustand() => new() { ["aktiv"] = Token != "" };

    public async Task<(bool ok, string meldung)> Aktivieren(string token)
    {
        var (gueltig, meldung) = await Fragen(token);
        if (gueltig != true)
        {
            return (false, meldung);
        }
        File.WriteAllText(Datei, token);
        return (true, "");
    }

    /// <summary>Asks the server about a kept key again and forgets it once it is refused.</summary>
    public async Task<JsonObject> Nachpruefen()
    {
        var token = Token;
        if (token != "" && (await Fragen(token)).gueltig == false)
        {
            TokenEntfernen();
        }
        return Zustand();
    }

    public void TokenEntfernen()
    {
        try { File.Delete(Datei); } catch { }
    }

    /// <summary>The server's verdict on a key, or null and the reason when there is no answer.</summary>
    private static async Task<(bool? gueltig, string meldung)> Fragen(string token)
    {
        try
        {
            var antwort = JsonNode.Parse(await Netz.GetStringAsync(Server + "lizenz?token=" + Uri.EscapeDataString(token)));
            return ((bool?)antwort?["gueltig"] == true, (string?)antwort?["meldung"] ?? "");
        }
        catch (Exception ex)
        {
            return (null, "Der Lizenzserver antwortet nicht: " + ex.Message);
        }
    }
}
