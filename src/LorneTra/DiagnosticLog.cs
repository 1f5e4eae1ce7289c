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
}
