/*
 * Supplies the library's sort modes and size formatting, and refreshes a local entry's size and
 * modification time, which the incremental scan calls before comparing an entry with its known
 * state.
 */
using System.IO;

namespace LorneTra;

public static class LibraryOrganization
{
    public static readonly string[] SortModes = ["Added order", "Name", "File size", "Duration", "Date modified", "Type", "Folder / group"];

    /// <summary>
    /// Each unit applies from its own threshold upward, so 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    public static string FormatSize(long value) => value >= 1_073_741_824 ? $"{value/1_073_741_824d:0.##} GB" : value >= 1_048_576 ? $"{value/1_048_576d:0.##} MB" : value >= 1024 ? $"{value/1024d:0.##} KB" : $"{value} B";

    public static IEnumerable<MediaEntry> Sort(IEnumerable<MediaEntry> items, string mode, bool descending)
    {
        // Added order keeps the input sequence and only reverses it when descending.
        if (mode == "Added order") return descending ? items.Reverse() : items;
        Func<MediaEntry, object?> key = mode switch
        {
            "File size" => x => x.SizeBytes,
            "Duration" => x => x.DurationMs,
            "Date modified" => x => x.ModifiedUtc,
            "Type" => x => x.Kind,
            "Folder / group" => x => Imports.IsWeb(x.Source) ? x.Group : Path.GetDirectoryName(x.Source),
            _ => x => x.Title
        };
        // Missing optional metadata remains visible at the end rather than vanishing.
        var ordered = items.OrderBy(x => key(x) is null);
        // Title, ignoring case, breaks ties so equal keys still come out in a stable order.
        return (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key)).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase);
    }

    public static void ReadFileDetails(MediaEntry item)
    {
        if (Imports.IsWeb(item.Source)) return;
        try
        {
            var file = new FileInfo(item.Source);
            if (!file.Exists) return;
            // A changed size or write time clears the stored duration so that an outdated value
            // for an edited file is not kept.
            if (item.SizeBytes != file.Length || item.ModifiedUtc != file.LastWriteTimeUtc) item.DurationMs = null;
            item.SizeBytes = file.Length; item.ModifiedUtc = file.LastWriteTimeUtc;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
            // On these errors the entry keeps its previous details and the failure is only logged.
            DiagnosticLog.Write("metadata.failed", item, e);
        }
    }
}
