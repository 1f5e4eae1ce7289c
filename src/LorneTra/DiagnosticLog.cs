using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorneTra;

public static class DiagnosticLog
{
    private static readonly object Gate = new();
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "Logs");

    /// <summary>
    /// The ID is the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 source, so the
    /// log gets a stable ID without storing the path.
    /// </summary>
    public static string MediaId(string source) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];

    /// <summary>
    /// Appends one JSON line to the day's log file. Media is named only by its MediaId and kind.
    /// Callers are catch blocks and the unhandled-error hooks, so a failed write is swallowed.
    /// </summary>
    public static void Write(string name, MediaEntry? media = null, Exception? exception = null, string? detail = null)
    {
        DateTime now = DateTime.UtcNow;
        string line = JsonSerializer.Serialize(new
        {
            Time = now, Name = name, Media = media is null ? null : MediaId(media.Source), Kind = media?.Kind,
            Error = exception?.GetType().FullName, exception?.Message, Detail = detail
        });
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
