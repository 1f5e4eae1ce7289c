using System.Text.Json;

namespace LorneTra;

/// <summary>Searches the public Radio Browser directory through its JSON API.</summary>
public static class RadioDirectory
{
    /// <summary>The directory's address; a test points it at a server of its own.</summary>
    public static string Server { get; set; } = "https://all.api.radio-browser.info";

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private sealed record Station(string? Name, string? Url, string? UrlResolved, string? Country, string? Tags);

    /// <summary>
    /// Read through Imports.Read, which bounds size and time and sends a user agent. Only stations
    /// with an http or https address are kept.
    /// </summary>
    public static async Task<List<MediaEntry>> Search(string query, CancellationToken token)
    {
        string text = await Imports.Read($"{Server.TrimEnd('/')}/json/stations/search?name={Uri.EscapeDataString(query)}&limit=100&hidebroken=true", token);
        var result = new List<MediaEntry>();
        foreach (var station in JsonSerializer.Deserialize<List<Station?>>(text, Options) ?? [])
        {
            if (station is null) continue;
            string address = (string.IsNullOrWhiteSpace(station.UrlResolved) ? station.Url : station.UrlResolved)?.Trim() ?? "";
            if (!Imports.IsWeb(address)) continue;
            string group = string.Join(" · ", new[] { station.Country, station.Tags }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
            result.Add(new(string.IsNullOrWhiteSpace(station.Name) ? "Radio station" : station.Name.Trim(), address, "Radio", group, ""));
        }
        return result;
    }
}
