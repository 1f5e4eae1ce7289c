using System.IO;

namespace LorneTra;

/// <summary>Recognises local media by extension, the same lists as the Open files filter.</summary>
public static class MediaFiles
{
    private static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".webm" };
    private static readonly HashSet<string> Music = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus" };
    private static readonly HashSet<string> Photo = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico", ".avif", ".heic", ".heif", ".psd", ".tga", ".dds", ".jxl" };

    /// <summary>What folder scans skip: system files, reparse points and inaccessible folders.</summary>
    public static readonly EnumerationOptions ScanOptions = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };

    public static string? Kind(string path)
    {
        string extension = Path.GetExtension(path);
        return Video.Contains(extension) ? "Video" : Music.Contains(extension) ? "Music" : Photo.Contains(extension) ? "Photo" : null;
    }

    public static MediaEntry FromFile(string path) => new(Path.GetFileName(path), Path.GetFullPath(path), Kind(path) ?? "Media");

    /// <summary>
    /// The media files of a folder and its subfolders in path order, and at most 25,000, the
    /// queue's limit.
    /// </summary>
    public static List<MediaEntry> Scan(string folder, CancellationToken token)
    {
        var paths = new List<string>();
        foreach (var path in Directory.EnumerateFiles(folder, "*", ScanOptions))
        {
            token.ThrowIfCancellationRequested();
            if (Kind(path) != null) paths.Add(path);
        }
        return paths.Order(StringComparer.OrdinalIgnoreCase).Take(25000).Select(FromFile).ToList();
    }
}
