/*
 * Loads import text from a local file or an HTTP/HTTPS address under a 16 MB byte cap and a 30
 * second time limit, then turns that text into media or guide entries. Read picks the source and
 * feeds a stream into ReadBounded, which counts bytes as it copies and decodes the result.
 * Playlist reads M3U lines, carrying #EXTINF title, group and tvg-id forward to the next address
 * line, and resolves relative addresses against the playlist's own location. Podcast and Guide
 * parse RSS and XMLTV through one XML reader setup, capping how many items they keep.
 */
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LorneTra;

public static partial class Imports
{
    /// <summary>
    /// One shared client serves every import, so this timeout and the user agent set in the static
    /// constructor apply to all requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public const int Limit = 16 * 1024 * 1024;
    static Imports() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("LorneTra/0.1"); }
    public static bool IsWeb(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http";

    public static async Task<string> Read(string source, CancellationToken token)
    {
        // The linked source adds a 30 second deadline on top of the caller's token, and the
        // local-file branch is bound by it as well.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        token = linked.Token;
        if (IsWeb(source))
        {
            // Reading only the headers first lets the declared length be checked before any of the
            // body is pulled into memory.
            using var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Reject an oversized declared payload before reading (the stream is still
            // length-checked, so a server can't lie past the bound).
            if (response.Content.Headers.ContentLength is > Limit) throw new InvalidDataException("Import exceeds the 16 MB limit.");
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            return await ReadBounded(stream, token);
        }
        // Anything that is neither a web address nor a fully qualified path is refused, so a
        // relative path never resolves against the current directory.
        if (!Path.IsPathFullyQualified(source)) throw new InvalidDataException("Choose a local file or an HTTP/HTTPS address.");
        await using var local = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true);
        if (local.Length > Limit) throw new InvalidDataException("Import exceeds the 16 MB limit.");
        return await ReadBounded(local, token);
    }

    private static async Task<string> ReadBounded(Stream stream, CancellationToken token)
    {
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            // Bound memory during the read — the length was checked up front but a source
            // can lie.
            if (output.Length + read > Limit) throw new InvalidDataException("Import exceeds the 16 MB limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
        // The copy leaves the position at the end, so it is rewound before decoding; StreamReader
        // honours a byte-order mark and otherwise reads UTF-8.
        output.Position = 0;
        using var reader = new StreamReader(output);
        return await reader.ReadToEndAsync(token);
    }

    public static List<MediaEntry> Playlist(string text, string origin)
    {
        if (text.Length > Limit) throw new InvalidDataException("Playlist too large.");
        // Any HLS tag marks the text as a single stream, so the whole import becomes one entry
        // pointing at the origin rather than a list of segments.
        if (text.Contains("#EXT-X-", StringComparison.Ordinal)) return [new("HLS stream", origin, "Live TV", "", "")];
        var entries = new List<MediaEntry>();
        var title = ""; var group = ""; var tvg = "";
        foreach (var raw in text.Split('\n'))
        {
            // Strip the BOM so a byte-order-marked playlist parses on its first line.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // The title starts after the first comma outside quotes, so a quoted attribute
                // such as group-title="News, Local" does not split it.
                var inQuotes = false; var comma = -1;
                for (var i = 0; i < line.Length; i++)
                {
                    if (line[i] == '"') inQuotes = !inQuotes;
                    if (line[i] == ',' && !inQuotes) { comma = i; break; }
                }
                title = comma >= 0 ? line[(comma + 1)..].Trim() : "";
                var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match match in Attributes().Matches(line)) attributes[match.Groups[1].Value] = match.Groups[2].Value;
                group = attributes.GetValueOrDefault("group-title") ?? "";
                tvg = attributes.GetValueOrDefault("tvg-id") ?? "";
                continue;
            }
            // Blank lines and other directives are skipped, keeping the pending #EXTINF data for
            // the next address line.
            if (line.Length is 0 || line.StartsWith('#')) continue;
            string source;
            if (IsWeb(line)) source = line;
            else if (IsWeb(origin))
            {
                // A relative line under a web origin is resolved against it, and the result must
                // still be HTTP or HTTPS or the line is dropped.
                if (!Uri.TryCreate(new(origin), line, out var uri) || !IsWeb(uri.AbsoluteUri)) continue;
                source = uri.AbsoluteUri;
            }
            else
            {
                // Absolute non-file URIs are skipped. Relative lines resolve against the playlist
                // file's own folder.
                // A line written as a file: address takes its local path.
                if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && !uri.IsFile) continue;
                try { source = Path.GetFullPath(uri is { IsFile: true } && line.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? uri.LocalPath : line, Path.GetDirectoryName(Path.GetFullPath(origin))!); } catch { continue; }
            }
            // With no #EXTINF title, a web entry is named by its position, for example "Stream 3"
            // when two entries already exist, and a local entry by its file name.
            entries.Add(new(string.IsNullOrEmpty(title) ? IsWeb(source) ? $"Stream {entries.Count + 1}" : Path.GetFileName(source) : title, source, IsWeb(source) ? "Live TV" : MediaFiles.Kind(source) ?? "Media", group, tvg));
            // Clearing these ensures one #EXTINF line labels only the address that directly
            // follows it.
            group = ""; tvg = ""; title = "";
            if (entries.Count >= 25000) break;
        }
        return entries;
    }

    private static XDocument Xml(string text)
    {
        // DTDs are prohibited and no resolver is set, so the XML cannot pull in external content,
        // and the character cap matches the byte limit.
        using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = Limit });
        return XDocument.Load(reader);
    }

    public static List<MediaEntry> Podcast(string text)
    {
        var document = Xml(text);
        // The channel title becomes the group of every episode, falling back to "Podcast".
        var title = document.Descendants("channel").Elements("title").FirstOrDefault()?.Value ?? "Podcast";
        // Items lacking a web enclosure URL are dropped before the 1000-item cap, so the cap
        // counts only playable episodes.
        return document.Descendants("item")
            .Select(item => new { Title = item.Element("title")?.Value ?? "Episode", Url = item.Element("enclosure")?.Attribute("url")?.Value })
            .Where(x => x.Url is not null && IsWeb(x.Url)).Take(1000)
            .Select(x => new MediaEntry(x.Title, x.Url!, "Podcast", title, "")).ToList();
    }

    public static List<GuideEntry> Guide(string text)
    {
        var result = new List<GuideEntry>();
        foreach (var item in Xml(text).Descendants("programme").Take(100000))
        {
            // Programmes with a missing or unparsable time, or an end not after the start, are
            // skipped.
            if (!ParseDate(item.Attribute("start")?.Value, out var start) || !ParseDate(item.Attribute("stop")?.Value, out var end) || end <= start) continue;
            result.Add(new(item.Attribute("channel")?.Value ?? "", item.Element("title")?.Value ?? "Programme", start, end, item.Element("desc")?.Value ?? ""));
        }
        return result;
    }

    public static bool ParseDate(string? text, out DateTimeOffset value)
    {
        // An XMLTV offset written as "+0130" sits at index 15 of a 20-character value; inserting a
        // colon turns it into "+01:30" so the zzz pattern accepts it, and values without an offset
        // are read as UTC.
        text = text?.Trim(); if (text?.Length == 20 && (text[15] == '+' || text[15] == '-')) text = text.Insert(18, ":");
        return DateTimeOffset.TryParseExact(text, ["yyyyMMddHHmmss zzz", "yyyyMMddHHmmss"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out value);
    }

    [GeneratedRegex("([\\w-]+)=\"([^\"]*)\"")]
    private static partial Regex Attributes();
}
